/*
 * Keeps one WebSocket link to a relay URL, sends JSON text messages over it and turns incoming
 * JSON into SyncHealerMessage events. ConnectAsync opens the socket, starts ReceiveLoopAsync on a
 * thread-pool task and asks for the peer count. Every Publish method checks that the socket is
 * open, serializes one payload and sends it as a single UTF-8 text frame. When the receive loop
 * ends it raises Disconnected and, unless DisconnectAsync set the intentional flag, starts
 * ReconnectLoopAsync, which retries with growing delays and replays the stored username and
 * session state. The fields _socket and _cts are shared by all these paths and are replaced or
 * nulled together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WWMTool.Models;

namespace WWMTool.Services;

/// <summary>
/// WebSocket client that connects to the healer relay to share healer names and
/// broadcast text between tool instances on the same link.
/// Automatically reconnects on unexpected disconnection with increasing backoff.
/// </summary>
public sealed class SyncClient
{
    /// <summary>
    /// Current socket, replaced on every connect or reconnect and set to null by
    /// DisconnectInternalAsync, so every use first tests it for null.
    /// </summary>
    private ClientWebSocket? _socket;
    /// <summary>
    /// Cancels the current link's receive loop and sends; it is created with the socket and
    /// disposed with it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Used for both directions: outgoing SyncHealerMessage properties are written in camelCase
    /// (HealerNames becomes healerNames), and incoming property names match regardless of case.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };


    // Persisted so we can auto-reconnect
    private string? _lastUrl;
    /// <summary>
    /// Replayed through PublishNameAsync after a successful auto-reconnect when it is not blank.
    /// </summary>
    private string? _lastUsername;
    /// <summary>
    /// Set only by DisconnectAsync and cleared only by ConnectAsync; while true, the receive loop
    /// starts no reconnect and a running reconnect loop stops at its next check.
    /// </summary>
    private bool _intentionalDisconnect;
    /// <summary>
    /// True between a completed sessionStart send and a completed sessionEnd send; a reconnect
    /// re-sends sessionStart while it is set.
    /// </summary>
    private bool _sessionActive;

    /// <summary>
    /// Raised on the receive loop's thread-pool task, only for messages that ParseMessage accepts.
    /// </summary>
    public event EventHandler<SyncHealerMessage>? MessageReceived;
    /// <summary>
    /// Raised once each time a receive loop ends, whether by close frame, cancellation or error,
    /// including after DisconnectAsync.
    /// </summary>
    public event EventHandler? Disconnected;
    public event EventHandler? Reconnected;

    /// <summary>
    /// Turns false as soon as DisconnectInternalAsync nulls the socket, not only when the socket
    /// state changes.
    /// </summary>
    public bool IsConnected => _socket?.State == WebSocketState.Open;
    public bool IsIntentionalDisconnect => _intentionalDisconnect;

    /// <summary>
    /// If the connect fails or the 12-second timeout cancels it, the exception reaches the caller
    /// and no receive loop starts, so no auto-reconnect follows; the URL is stored either way.
    /// </summary>
    public async Task ConnectAsync(string url)
    {
        // Cleared first so that a later drop of this new link triggers auto-reconnect.
        _intentionalDisconnect = false;

        // Await the disconnect so the old socket and its CancellationTokenSource
        // are fully disposed before a new connection is opened.
        await DisconnectInternalAsync();

        _lastUrl = url;
        _socket = new ClientWebSocket();
        // Keep the TCP/WebSocket connection alive with periodic pings so the relay
        // server does not silently drop idle connections.
        _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        _cts = new CancellationTokenSource();

        // The connect is cancelled by whichever fires first: this 12-second timer or a cancel of
        // _cts from DisconnectInternalAsync.
        using var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, connectTimeout.Token);
        await _socket.ConnectAsync(new Uri(url), linked.Token);
        // The loop receives the socket and token as arguments, so once running it keeps reading
        // that socket even if the fields are later replaced.
        _ = Task.Run(() => ReceiveLoopAsync(_socket, _cts.Token));

        // Give the server a moment before we ask for the current peer count.
        await Task.Delay(500);
        // Re-checked after the delay because the link may have closed or been disposed meanwhile;
        // ParseMessage accepts a peerCount type among incoming messages.
        if (_socket?.State == WebSocketState.Open)
        {
            var peerCountRequest = JsonSerializer.Serialize(new { type = "requestPeerCount" }, _jsonOptions);
            var requestBuffer = Encoding.UTF8.GetBytes(peerCountRequest);
            await _socket.SendAsync(requestBuffer, WebSocketMessageType.Text, endOfMessage: true, _cts?.Token ?? CancellationToken.None);
        }
    }

    /// <summary>User explicitly clicked Disconnect — do NOT auto-reconnect.</summary>
    public async Task DisconnectAsync()
    {
        // Set before closing so the receive loop, which ends as a result, starts no reconnect.
        _intentionalDisconnect = true;
        await DisconnectInternalAsync();
    }

    /// <summary>Store the username so it can be re-sent after an auto-reconnect.</summary>
    public void SetUsername(string? name)
    {
        _lastUsername = name;
    }

    /// <summary>
    /// Closes and disposes the current link, and returns at once when there is none.
    /// </summary>
    private async Task DisconnectInternalAsync()
    {
        if (_socket is null) return;
        try
        {
            // A relay that has stopped answering would never send its close reply.
            _cts?.CancelAfter(TimeSpan.FromSeconds(5));
            // The close handshake is tried only on an open socket; if it fails or is cancelled
            // after 5 seconds, the exception is swallowed and the cleanup below still runs.
            if (_socket.State == WebSocketState.Open)
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "disconnect", _cts?.Token ?? CancellationToken.None);
        }
        catch { }
        finally
        {
            // Cancelling ends the receive loop's pending ReceiveAsync, which then raises
            // Disconnected.
            _cts?.Cancel();
            _cts?.Dispose();
            _socket.Dispose();
            // Null both fields so IsConnected is consistent immediately
            // and no stale reference lingers.
            _cts   = null;
            _socket = null;
        }
    }


    /// <summary>
    /// Sends setName with the trimmed name; does nothing when offline or when the name is null or
    /// blank, so "  " sends nothing.
    /// </summary>
    public async Task PublishNameAsync(string? name)
    {
        if (_socket is null || _socket.State != WebSocketState.Open)
            return;

        if (string.IsNullOrWhiteSpace(name))
            return;

        var payload = JsonSerializer.Serialize(new { type = "setName", name = name.Trim(), app = "app" }, _jsonOptions);
        var buffer = Encoding.UTF8.GetBytes(payload);
        await _socket.SendAsync(buffer, WebSocketMessageType.Text, endOfMessage: true, _cts?.Token ?? CancellationToken.None);
    }

    /// <summary>
    /// Builds one healers message with a name list per role; players whose role is none of the five
    /// listed here are left out.
    /// </summary>
    public async Task PublishRolesAsync(IEnumerable<PlayerResult> players, string side)
    {
        if (_socket is null || _socket.State != WebSocketState.Open)
            return;

        // Each list trims names, drops blanks and removes case-insensitive duplicates, keeping the
        // first one seen: healer names " Ann", "ann" and "" give ["Ann"]. Empty lists are still
        // sent.
        var payload = JsonSerializer.Serialize(new SyncHealerMessage
        {
            Type = "healers",
            Side = side,
            HealerNames = players
                .Where(p => p.Role == PlayerRole.Healer)
                .Select(p => p.Name.Trim())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            TankNames = players
                .Where(p => p.Role == PlayerRole.Tank)
                .Select(p => p.Name.Trim())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            DpsNames = players
                .Where(p => p.Role == PlayerRole.Dps)
                .Select(p => p.Name.Trim())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            NamelessNames = players
                .Where(p => p.Role == PlayerRole.Nameless)
                .Select(p => p.Name.Trim())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            FanUserNames = players
                .Where(p => p.Role == PlayerRole.FanUser)
                .Select(p => p.Name.Trim())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
        }, _jsonOptions);

        var buffer = Encoding.UTF8.GetBytes(payload);
        await _socket.SendAsync(buffer, WebSocketMessageType.Text, endOfMessage: true, _cts?.Token ?? CancellationToken.None);
    }

    /// <summary>
    /// A blank sender is sent as "Unknown"; blank text sends nothing.
    /// </summary>
    public async Task PublishBroadcastAsync(string? sender, string? text)
    {
        if (_socket is null || _socket.State != WebSocketState.Open)
            return;

        if (string.IsNullOrWhiteSpace(text))
            return;

        var payload = JsonSerializer.Serialize(new SyncHealerMessage
        {
            Type = "broadcast",
            Sender = string.IsNullOrWhiteSpace(sender) ? "Unknown" : sender.Trim(),
            BroadcastText = text.Trim(),
        }, _jsonOptions);

        var buffer = Encoding.UTF8.GetBytes(payload);
        await _socket.SendAsync(buffer, WebSocketMessageType.Text, endOfMessage: true, _cts?.Token ?? CancellationToken.None);
    }

    /// <summary>
    /// Same payload shape and rules as PublishBroadcastAsync, differing only in the type alert, so
    /// receivers tell the two apart by Type.
    /// </summary>
    public async Task PublishAlertAsync(string? sender, string? text)
    {
        if (_socket is null || _socket.State != WebSocketState.Open)
            return;

        if (string.IsNullOrWhiteSpace(text))
            return;

        var payload = JsonSerializer.Serialize(new SyncHealerMessage
        {
            Type = "alert",
            Sender = string.IsNullOrWhiteSpace(sender) ? "Unknown" : sender.Trim(),
            BroadcastText = text.Trim(),
        }, _jsonOptions);

        var buffer = Encoding.UTF8.GetBytes(payload);
        await _socket.SendAsync(buffer, WebSocketMessageType.Text, endOfMessage: true, _cts?.Token ?? CancellationToken.None);
    }

    /// <summary>Tells the room this user is an active (in-match) client.</summary>
    public async Task PublishSessionStartAsync()
    {
        if (_socket is null || _socket.State != WebSocketState.Open) return;
        var payload = JsonSerializer.Serialize(new { type = "sessionStart" }, _jsonOptions);
        var buffer  = Encoding.UTF8.GetBytes(payload);
        await _socket.SendAsync(buffer, WebSocketMessageType.Text, endOfMessage: true, _cts?.Token ?? CancellationToken.None);
        // Set only after SendAsync completes, so a failed send leaves the flag unchanged and the
        // exception reaches the caller.
        _sessionActive = true;
    }

    /// <summary>Tells the room this user's match has ended.</summary>
    public async Task PublishSessionEndAsync()
    {
        if (_socket is null || _socket.State != WebSocketState.Open) return;
        var payload = JsonSerializer.Serialize(new { type = "sessionEnd" }, _jsonOptions);
        var buffer  = Encoding.UTF8.GetBytes(payload);
        await _socket.SendAsync(buffer, WebSocketMessageType.Text, endOfMessage: true, _cts?.Token ?? CancellationToken.None);
        _sessionActive = false;
    }

    /// <summary>Sends a heartbeat to keep the room marked as active.</summary>
    public async Task PublishHeartbeatAsync()
    {
        if (_socket is null || _socket.State != WebSocketState.Open) return;
        var payload = JsonSerializer.Serialize(new { type = "heartbeat" }, _jsonOptions);
        var buffer  = Encoding.UTF8.GetBytes(payload);
        await _socket.SendAsync(buffer, WebSocketMessageType.Text, endOfMessage: true, _cts?.Token ?? CancellationToken.None);
    }

    /// <summary>
    /// Hidden timers are sent as null instead of their text; the jungle color goes only with a
    /// shown jungle timer, and playBossSound is always included.
    /// </summary>
    public async Task PublishTimersAsync(MatchTimerState timerState)
    {
        if (_socket is null || _socket.State != WebSocketState.Open) return;
        var payload = JsonSerializer.Serialize(new
        {
            type           = "timers",
            jungleText     = timerState.ShowJungleTimer ? timerState.JungleTimerText : null,
            jungleColor    = timerState.ShowJungleTimer ? timerState.JungleColor       : null,
            bossText       = timerState.ShowBossTimer    ? timerState.BossTimerText    : null,
            halftimeText   = timerState.ShowHalftimeTimer ? timerState.HalftimeTimerText : null,
            playBossSound  = timerState.PlayBossSound,
        }, _jsonOptions);
        var buffer = Encoding.UTF8.GetBytes(payload);
        await _socket.SendAsync(buffer, WebSocketMessageType.Text, endOfMessage: true, _cts?.Token ?? CancellationToken.None);
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // Messages larger than 8 KB arrive over several reads and are joined in the stream; a
        // 20,000-byte message needs at least three reads (8,192 + 8,192 + 3,616).
        var buffer = new byte[8 * 1024];
        try
        {
            while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                using var stream = new System.IO.MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                    // A close frame stops the read, and the check after the inner loop then leaves
                    // the outer loop without parsing.
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    stream.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Close) break;

                // Decoding waits until the whole message is in the stream, so a multi-byte
                // character split across reads still decodes correctly.
                var message = Encoding.UTF8.GetString(stream.ToArray());
                var parsed = ParseMessage(message);
                if (parsed is not null)
                    MessageReceived?.Invoke(this, parsed);
            }
        }
        catch (OperationCanceledException) { }
        catch { }

        Disconnected?.Invoke(this, EventArgs.Empty);

        // Also runs when ConnectAsync replaced this link; the reconnect loop then finds the new
        // open socket and returns.
        if (!_intentionalDisconnect && _lastUrl is not null)
            _ = Task.Run(ReconnectLoopAsync);
    }

    private async Task ReconnectLoopAsync()
    {
        // Delay before each try: tries one to five wait 2, 4, 8, 15 and 30 seconds, 59 in total,
        // and every later try waits 30.
        int[] delays = [2, 4, 8, 15, 30];
        int attempt = 0;
        while (!_intentionalDisconnect)
        {
            await Task.Delay(TimeSpan.FromSeconds(delays[Math.Min(attempt, delays.Length - 1)]));
            // A link opened by ConnectAsync meanwhile, such as a switch to another room, is kept.
            if (_intentionalDisconnect || _lastUrl is null
                || _socket?.State is WebSocketState.Open or WebSocketState.Connecting) return;
            try
            {
                // Disposes any dead socket left from the previous try before building a new one;
                // this leaves _intentionalDisconnect untouched.
                await DisconnectInternalAsync();
                _socket = new ClientWebSocket();
                _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                _cts    = new CancellationTokenSource();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                using var linked  = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, timeout.Token);
                // A failed or timed-out connect throws into the catch below, and the loop moves on
                // to the next, longer delay.
                await _socket.ConnectAsync(new Uri(_lastUrl), linked.Token);
                _ = Task.Run(() => ReceiveLoopAsync(_socket, _cts.Token));
                // Name and session state are replayed before Reconnected is raised, so the relay
                // has them by the time handlers run.
                if (!string.IsNullOrWhiteSpace(_lastUsername) && _socket?.State == WebSocketState.Open)
                    await PublishNameAsync(_lastUsername);
                if (_sessionActive && _socket?.State == WebSocketState.Open)
                    await PublishSessionStartAsync();
                Reconnected?.Invoke(this, EventArgs.Empty);
                break;
            }
            catch { }
            attempt++;
        }
    }

    /// <summary>
    /// Returns the message only when its Type is one of twelve known values, compared
    /// case-insensitively; a null Type, an unknown type or JSON that fails to parse gives null, and
    /// the receive loop drops it.
    /// </summary>
    private SyncHealerMessage? ParseMessage(string json)
    {
        try
        {
            var message = JsonSerializer.Deserialize<SyncHealerMessage>(json, _jsonOptions);
            if (message is null) return null;
            if (!string.Equals(message.Type, "healers", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(message.Type, "broadcast", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(message.Type, "alert", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(message.Type, "system", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(message.Type, "peerCount", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(message.Type, "timers", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(message.Type, "sessionStart", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(message.Type, "sessionEnd", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(message.Type, "hostStatus", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(message.Type, "roomShutdownWarning", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(message.Type, "roomShutdownCancelled", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(message.Type, "roomShutdown", StringComparison.OrdinalIgnoreCase))
                return null;
            return message;
        }
        catch { return null; }
    }
}
