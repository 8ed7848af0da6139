/*
 * Asks a locally running Discord client for the signed-in user over its IPC named pipes.
 * GetLocalUserAsync tries the pipes numbered 0 through 9 in turn. On each pipe it sends a
 * handshake frame with WriteMessageAsync and reads one reply with ReadMessageAsync, which uses
 * ReadExactAsync to fill the header and the body completely. Each frame is an 8-byte header
 * holding the opcode and the payload length, followed by UTF-8 JSON. The first pipe that answers
 * with a READY event and a non-empty user id wins; otherwise the method returns null.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WWMTool.Services;

public static class DiscordRpcHelper
{
    private const string ClientId = "YOUR_DISCORD_CLIENT_ID";

    /// <summary>
    /// Fetch the currently logged-in Discord user via local Discord RPC.
    /// Discord must be running. Returns (DiscordId, DisplayName) or null.
    /// </summary>
    public static async Task<(string DiscordId, string DisplayName)?> GetLocalUserAsync(CancellationToken ct = default)
    {
        for (int i = 0; i <= 9; i++)
        {
            var pipeName = $"discord-ipc-{i}";
            try
            {
                using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Each connection attempt waits up to 1500 ms, so with no client present the loop
                // can take up to about 15 seconds.
                await pipe.ConnectAsync(1500, ct);

                // Step 1: handshake
                var handshakePayload = JsonSerializer.Serialize(new { v = 1, client_id = ClientId });
                await WriteMessageAsync(pipe, 0, handshakePayload, ct);

                var (resOpcode, resBody) = await ReadMessageAsync(pipe, ct);
                // A reply with any opcode other than 1 moves on to the next pipe.
                if (resOpcode != 1) continue;

                using var doc = JsonDocument.Parse(resBody);
                var root = doc.RootElement;

                if (!root.TryGetProperty("evt", out var evt) || evt.GetString() != "READY")
                    continue;

                if (!root.TryGetProperty("data", out var data)) continue;
                if (!data.TryGetProperty("user", out var user)) continue;

                string? userId = null;
                string? username = null;

                if (user.TryGetProperty("id", out var idProp))
                    userId = idProp.GetString();

                if (user.TryGetProperty("username", out var nameProp))
                    username = nameProp.GetString();

                // A missing or null username falls back to the id, so a user with only an id
                // yields (id, id).
                if (!string.IsNullOrEmpty(userId))
                    return (userId, username ?? userId);
            }
            catch { }
        }
        return null;
    }

    private static async Task WriteMessageAsync(Stream pipe, int opcode, string json, CancellationToken ct)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        var header = new byte[8];
        // Bytes 0–3 hold the opcode and bytes 4–7 the payload length, in machine byte order, the
        // same layout ReadMessageAsync decodes.
        BitConverter.TryWriteBytes(header.AsSpan(0, 4), opcode);
        BitConverter.TryWriteBytes(header.AsSpan(4, 4), payload.Length);

        await pipe.WriteAsync(header, ct);
        await pipe.WriteAsync(payload, ct);
        await pipe.FlushAsync(ct);
    }

    private static async Task<(int opcode, string body)> ReadMessageAsync(Stream pipe, CancellationToken ct)
    {
        var header = new byte[8];
        await ReadExactAsync(pipe, header, ct);
        int opcode = BitConverter.ToInt32(header, 0);
        int length = BitConverter.ToInt32(header, 4);

        // The body buffer is sized by the length field the peer sent.
        var body = new byte[length];
        await ReadExactAsync(pipe, body, ct);
        return (opcode, Encoding.UTF8.GetString(body));
    }

    private static async Task ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(offset), ct);
            // A zero-byte read means the pipe closed; the exception ends this pipe's attempt and
            // is swallowed by the caller's loop.
            if (read == 0) throw new EndOfStreamException("Discord IPC pipe closed unexpectedly.");
            offset += read;
        }
    }
}
