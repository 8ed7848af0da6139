using System.Diagnostics;

namespace WWMTool.Tests;

/// <summary>
/// Runs a stand-in from stubs/, built beside the tests, until it prints the text that says it is
/// serving.
/// </summary>
internal static class StandIn
{
    public static Process Start(string program, string arguments, string readyText)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, program + ".dll");
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}") { RedirectStandardOutput = true })!;
        var ready = new TaskCompletionSource();
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.Contains(readyText) == true) ready.TrySetResult();
        };
        process.BeginOutputReadLine();
        if (!ready.Task.Wait(TimeSpan.FromSeconds(30)))
        {
            process.Kill(true);
            throw new TimeoutException($"{program} did not start.");
        }
        return process;
    }
}
