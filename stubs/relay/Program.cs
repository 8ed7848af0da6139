// Stand-in for the healer relay server, which is the maker's and can't be had. It keeps WebSocket
// rooms and does only what SyncClient asks of it: names, peer counts and passing messages on to
// the rest of the room.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
app.UseWebSockets();
var clients = new ConcurrentDictionary<WebSocket, Client>();

app.Run(async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var me = new Client(socket, context.Request.Query["room"].ToString());
    clients[socket] = me;
    try
    {
        while (await ReceiveAsync(socket) is { } text)
        {
            var message = JsonNode.Parse(text)!.AsObject();
            // Only these types are acted on; this stub never sends system, host-status or
            // room-shutdown messages, so the window's handling of those is not exercised by it.
            switch (message["type"]?.GetValue<string>())
            {
                case "setName":
                    me.Name = message["name"]?.GetValue<string>() ?? "";
                    break;
                case "requestPeerCount":
                    await me.SendAsync(JsonSerializer.Serialize(new { type = "peerCount", count = clients.Values.Count(c => c.Room == me.Room) }));
                    break;
                case "healers" or "broadcast" or "alert" or "timers":
                    await SendToOthersAsync(me, text);
                    break;
                case "sessionStart" or "sessionEnd":
                    message["sender"] = me.Name;
                    await SendToOthersAsync(me, message.ToJsonString());
                    break;
            }
        }
        if (socket.State == WebSocketState.CloseReceived)
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
    }
    catch (WebSocketException) { }
    finally
    {
        clients.TryRemove(socket, out _);
    }
});

app.Run();

async Task SendToOthersAsync(Client sender, string text)
{
    foreach (var client in clients.Values.Where(c => c != sender && c.Room == sender.Room))
    {
        try { await client.SendAsync(text); }
        catch (WebSocketException) { }
    }
}

static async Task<string?> ReceiveAsync(WebSocket socket)
{
    var buffer = new byte[8 * 1024];
    using var stream = new MemoryStream();
    WebSocketReceiveResult result;
    do
    {
        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close) return null;
        stream.Write(buffer, 0, result.Count);
    }
    while (!result.EndOfMessage);
    return Encoding.UTF8.GetString(stream.ToArray());
}

sealed class Client(WebSocket socket, string room)
{
    // A WebSocket takes one send at a time, and messages from several senders can meet here.
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public string Room { get; } = room;
    public string Name { get; set; } = "";

    public async Task SendAsync(string text)
    {
        await _sendLock.WaitAsync();
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _sendLock.Release(); }
    }
}
