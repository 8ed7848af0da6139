/*
 * Starts a relay process on a free loopback port for each test and drives real SyncClient
 * connections against it, checking that clients in one room see each other's roles, broadcasts,
 * alerts and session messages while other rooms hear nothing. JoinAsync attaches an Inbox to each
 * client before connecting, and the Inbox records every received message for tests to poll by
 * type. Dispose kills the relay process tree, including a relay restarted by a test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using WWMTool.Models;
using WWMTool.Services;
using Xunit;

namespace WWMTool.Tests;

public class SyncClientTests : IDisposable
{
    private readonly int _port;
    /// <summary>
    /// Not readonly because the relay-restart test replaces it, so Dispose kills whichever process
    /// is current.
    /// </summary>
    private Process _relay;

    public SyncClientTests()
    {
        // Binding to port 0 lets the operating system pick a free port; the listener is stopped
        // straight away so the relay can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _relay = StartRelay();
    }

    public void Dispose() => _relay.Kill(true);

    private Process StartRelay() => StandIn.Start("Relay", $"--urls http://127.0.0.1:{_port}", "Now listening");

    private async Task<(SyncClient Client, Inbox Inbox)> JoinAsync(string room)
    {
        var client = new SyncClient();
        // The inbox subscribes before ConnectAsync, so messages that arrive on connect, such as
        // the peer count, are not missed.
        var inbox = new Inbox(client);
        await client.ConnectAsync($"ws://127.0.0.1:{_port}/ws?room={room}");
        return (client, inbox);
    }

    private static PlayerResult Player(string name, PlayerRole role) =>
        new() { Name = name, Role = role, Side = "Enemy", Priority = 1, Confidence = 1, RowY = 0 };

    [Fact]
    public async Task ARoomSharesRolesBroadcastsAndAlerts()
    {
        var (first, _) = await JoinAsync("r1");
        var (_, second) = await JoinAsync("r1");
        // NextAsync returns the first peerCount message the second client received, which should
        // count both members of r1.
        Assert.Equal(2, (await second.NextAsync("peerCount")).Count);

        // The assertions below expect " ann " to merge into Ann, and Cy, whose role is Nameless,
        // to stay out of the chat string and appear only in NamelessNames.
        await first.PublishRolesAsync([Player("Ann", PlayerRole.Healer), Player(" ann ", PlayerRole.Healer), Player("Bo", PlayerRole.Tank), Player("Cy", PlayerRole.Nameless)], "Enemy");
        await first.PublishBroadcastAsync(" Ann ", "push mid");
        // The alert assertion expects a null sender to arrive as "Unknown".
        await first.PublishAlertAsync(null, "boss");

        var roles = await second.NextAsync("healers");
        Assert.Equal("[Enemy] H: Ann | T: Bo", roles.ToChatString());
        Assert.Equal(["Cy"], roles.NamelessNames);
        var broadcast = await second.NextAsync("broadcast");
        Assert.Equal(("Ann", "push mid"), (broadcast.Sender, broadcast.BroadcastText));
        var alert = await second.NextAsync("alert");
        Assert.Equal(("Unknown", "boss"), (alert.Sender, alert.BroadcastText));
    }

    [Fact]
    public async Task BlankBroadcastsAreNotSentAndOtherRoomsHearNothing()
    {
        var (first, _) = await JoinAsync("r1");
        var (_, second) = await JoinAsync("r1");
        var (_, elsewhere) = await JoinAsync("r2");

        // Only "go" should reach the room, because whitespace-only text is expected to be dropped
        // before sending.
        await first.PublishBroadcastAsync("Ann", "  ");
        await first.PublishBroadcastAsync("Ann", "go");

        Assert.Equal("go", (await second.NextAsync("broadcast")).BroadcastText);
        // A message's absence can't be awaited, so a fixed pause gives any stray broadcast time to
        // reach the r2 client.
        await Task.Delay(300);
        Assert.DoesNotContain(elsewhere.Messages, m => m.Type == "broadcast");
    }

    [Fact]
    public async Task DisconnectingRaisesDisconnectedAndDoesNotReconnect()
    {
        var (client, _) = await JoinAsync("r1");
        var disconnected = new TaskCompletionSource();
        var reconnected = false;
        // TrySetResult keeps a second Disconnected event from throwing.
        client.Disconnected += (_, _) => disconnected.TrySetResult();
        client.Reconnected += (_, _) => reconnected = true;

        await client.DisconnectAsync();
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The first reconnect attempt would come two seconds after the drop.
        await Task.Delay(3000);

        Assert.False(reconnected);
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task SwitchingRoomsWhileConnectedStaysInTheNewRoom()
    {
        var (client, _) = await JoinAsync("r1");
        var reconnected = false;
        client.Reconnected += (_, _) => reconnected = true;
        var (_, listener) = await JoinAsync("r2");

        // Connecting again while already connected should move the client to r2 without the old
        // link's end starting a reconnect.
        await client.ConnectAsync($"ws://127.0.0.1:{_port}/ws?room=r2");
        // Past the first reconnect attempt, which would come two seconds after the old link ended.
        await Task.Delay(3000);
        await client.PublishBroadcastAsync("Ann", "here");

        Assert.Equal("here", (await listener.NextAsync("broadcast")).BroadcastText);
        Assert.False(reconnected);
    }

    [Fact]
    public async Task AfterTheRelayComesBackTheRoomHearsTheSessionAgain()
    {
        var (client, _) = await JoinAsync("r1");
        // A username and session start are set before the relay dies, so the client has a session
        // to announce once it reconnects.
        client.SetUsername("Ann");
        await client.PublishNameAsync("Ann");
        await client.PublishSessionStartAsync();
        var disconnected = new TaskCompletionSource();
        var reconnected = new TaskCompletionSource();
        client.Disconnected += (_, _) => disconnected.TrySetResult();
        client.Reconnected += (_, _) => reconnected.TrySetResult();

        _relay.Kill(true);
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Past the client's first attempt, so the listener below is in the room before the next.
        await Task.Delay(2200);
        _relay = StartRelay();
        // The listener joins only after the restart, so it can hear the session start the client
        // sends on reconnecting.
        var (_, listener) = await JoinAsync("r1");

        // Twenty seconds leaves room for more than one reconnect attempt.
        await reconnected.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(client.IsConnected);
        Assert.Equal("Ann", (await listener.NextAsync("sessionStart")).Sender);
    }

    private sealed class Inbox
    {
        private readonly List<SyncHealerMessage> _messages = new();

        public Inbox(SyncClient client) =>
            client.MessageReceived += (_, m) => { lock (_messages) _messages.Add(m); };

        public SyncHealerMessage[] Messages
        {
            // Copying under the lock gives callers a snapshot while events keep adding messages.
            get { lock (_messages) return _messages.ToArray(); }
        }

        public async Task<SyncHealerMessage> NextAsync(string type)
        {
            // Checks every 50 ms for up to 10 seconds, which is 200 checks. Messages are never
            // removed, so repeated calls for one type return the same earliest message.
            for (var waited = 0; waited < 10_000; waited += 50)
            {
                if (Messages.FirstOrDefault(m => m.Type == type) is { } found) return found;
                await Task.Delay(50);
            }
            throw new TimeoutException($"No {type} message arrived.");
        }
    }
}
