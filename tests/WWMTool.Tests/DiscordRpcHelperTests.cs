/*
 * Tests DiscordRpcHelper.GetLocalUserAsync: with a process started by StandIn.Start it must return
 * the id and name pair, and with nothing answering it must give null once a 300 ms token runs out.
 */
using WWMTool.Services;
using Xunit;

namespace WWMTool.Tests;

public class DiscordRpcHelperTests
{
    [Fact]
    public async Task ReadsTheSignedInUserFromTheLocalClient()
    {
        using var discord = StandIn.Start("Discord", "4242 Ann", "Serving");
        try
        {
            Assert.Equal(("4242", "Ann"), await DiscordRpcHelper.GetLocalUserAsync());
        }
        finally
        {
            discord.Kill();
        }
    }

    [Fact]
    public async Task GivesNullWhenNothingAnswersInTime()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        Assert.Null(await DiscordRpcHelper.GetLocalUserAsync(cts.Token));
    }
}
