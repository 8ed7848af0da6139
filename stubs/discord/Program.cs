// Stand-in for the local Discord client, a host program that isn't rebuilt. It serves the IPC pipe
// discord-ipc-0 and answers each connection's handshake frame with a READY frame for the user
// whose id and name are given on the command line.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: Discord <user id> <user name>");
    return 1;
}

var ready = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
{
    cmd = "DISPATCH",
    evt = "READY",
    data = new { v = 1, user = new { id = args[0], username = args[1] } },
}));
Console.WriteLine("Serving discord-ipc-0");

while (true)
{
    using var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    await pipe.WaitForConnectionAsync();
    try
    {
        // A frame is a 4-byte opcode and a 4-byte length, then that many bytes of UTF-8 JSON.
        var header = new byte[8];
        await pipe.ReadExactlyAsync(header);
        await pipe.ReadExactlyAsync(new byte[BitConverter.ToInt32(header, 4)]);
        BitConverter.TryWriteBytes(header.AsSpan(0, 4), 1);
        BitConverter.TryWriteBytes(header.AsSpan(4, 4), ready.Length);
        await pipe.WriteAsync(header);
        await pipe.WriteAsync(ready);
    }
    catch (IOException) { }
}
