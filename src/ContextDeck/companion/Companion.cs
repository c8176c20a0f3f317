/*
 * Hosts one WebSocket endpoint at the root path, where each connection runs one session. The
 * device first sends a pairing or credential id, and the companion answers with a fresh challenge.
 * Every later frame is sealed with that id's key, the challenge, a per-direction counter and a
 * direction label. A pending pairing id gets one credential back. A credential id bound to the
 * same device id gets two loops at once: one polls the desktop and pushes context changes, the
 * other runs commands and matching requests. The session ends when either loop ends or throws.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;

namespace ContextDeck.Core;

/// <summary>
/// The companion's WebSocket server: pairs devices, tells them which deck fits the app in front and runs their commands.
/// </summary>
public sealed class Companion
{
    public readonly PairingManager Pairing;
    public readonly SmartMatching Matching;
    public readonly WebApplication App;
    private readonly CommandExecutor executor;
    private readonly IDesktop desktop;

    public Companion(string data, IPAddress address, int port, IDesktop desktop, IAppDiscovery? discovery)
    {
        this.desktop = desktop;
        Pairing = new(new FileCredentialStore(Path.Combine(data, "devices.json")));
        Matching = new(Path.Combine(data, "matching.json"), discovery);
        executor = new(desktop, Matching);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Binds only the given address and port; port 0 lets Kestrel pick one, which can be read
        // back from App.Urls.
        builder.WebHost.ConfigureKestrel(options => options.Listen(address, port));
        App = builder.Build();
        App.UseWebSockets();
        App.Map("/", Session);
    }

    public static Task Send(WebSocket socket, object payload, CancellationToken cancellation) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(payload, Wire.Json), WebSocketMessageType.Text, true, cancellation);

    /// <summary>Reads one whole JSON text frame; null when the other side closes.</summary>
    public static async Task<JsonElement?> Receive(WebSocket socket, CancellationToken cancellation)
    {
        // Frames are joined across 4 KB reads until EndOfMessage. A close frame returns null even
        // if part of a message was buffered, and invalid JSON throws to the caller.
        using var message = new MemoryStream();
        var buffer = new byte[4096];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancellation);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return JsonSerializer.Deserialize<JsonElement>(message.ToArray(), Wire.Json);
        }
    }

    private async Task Session(HttpContext http)
    {
        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        // Cancelled when the client aborts or the host begins stopping, so pending receives and
        // the push delay end with either.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted, App.Lifetime.ApplicationStopping);
        try { await Serve(socket, stop.Token); }
        catch (Exception) { } // a frame that fails to open, or a dropped socket, ends the session
        finally
        {
            // Cancelling first stops whichever loop is still running after Task.WhenAny returned
            // for the other.
            stop.Cancel();
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        }
    }

    private async Task Serve(WebSocket socket, CancellationToken cancellation)
    {
        // The first frame is plain JSON, not sealed, because no challenge exists yet; a missing id
        // property throws and ends the session.
        var id = (await Receive(socket, cancellation))?.GetProperty("id").GetString();
        // Find yields the key and whether the id is an unapproved pairing code. Unknown or expired
        // ids close the connection before any challenge, which a device sees as a null reply.
        if (id is null || Pairing.Find(id) is not var (key, pending)) return;
        // A new challenge per connection binds every sealed frame to this session.
        var challenge = Wire.Key();
        await Send(socket, new { challenge }, cancellation);
        // Each direction counts its own frames from zero. Open throws on a sequence mismatch, so a
        // dropped, repeated or reordered frame ends the session.
        long sent = 0, received = 0;
        // Push and Listen both reply on this socket; the gate allows one send at a time, so sent++
        // follows the order in which frames go out.
        var gate = new SemaphoreSlim(1);

        async Task Reply(object payload)
        {
            await gate.WaitAsync(cancellation);
            try { await Send(socket, Wire.Seal(key, challenge, sent++, "companion", payload), cancellation); }
            finally { gate.Release(); }
        }

        async Task<JsonElement?> Next() => await Receive(socket, cancellation) is { } frame
            ? Wire.Open(key, challenge, received++, "device", frame.Deserialize<Envelope>(Wire.Json)!) : null;

        async Task Push()
        {
            AppContext? last = null;
            while (true)
            {
                var snapshot = desktop.Read();
                var match = Matching.Resolve(snapshot);
                // Revision is copied from the last sent context before comparing, so equality sees
                // only real changes. The first context goes out as revision 1, and a later change
                // goes out as 2.
                var context = new AppContext(snapshot.Executable, match.DisplayName, match.DeckId, last?.Revision ?? 0,
                    snapshot.Locked, snapshot.Volume, snapshot.Muted, match.Source == "builtin", match, Matching.Enabled);
                if (context != last) await Reply(last = context with { Revision = context.Revision + 1 });
                // Delay throws once the token is cancelled, and that is how this loop ends.
                await Task.Delay(250, cancellation);
            }
        }

        async Task Listen()
        {
            while (await Next() is { } message)
            {
                try
                {
                    // Frames without an action property are commands, and a successful command
                    // sends no reply.
                    if (!message.TryGetProperty("action", out _))
                    {
                        await executor.Execute(message.Deserialize<Command>(Wire.Json)!, cancellation);
                        continue;
                    }
                    var request = message.Deserialize<MatchingRequest>(Wire.Json)!;
                    if (request.Action == "set")
                        Matching.Set(new AppMapping(request.Executable!, request.DisplayName!, request.DeckId!, request.Remember));
                    else if (request.Action == "remove") Matching.Remove(request.Executable!);
                    else if (request.Action == "enable") Matching.SetEnabled(request.Enabled is true);
                    // Every matching request, including an unrecognised action, is answered with
                    // the full matching state, or with the scan result for scan.
                    await Reply(request.Action == "scan" ? await Matching.Scan(cancellation) : Matching.State());
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
                {
                    await Reply(new { error = exception.Message });
                }
            }
        }

        // The second frame, already sealed, carries the device id and name.
        if (await Next() is not { } hello) return;
        var deviceId = hello.GetProperty("deviceId").GetString()!;
        // A pairing session only approves and replies with the credential; the device must
        // reconnect with it to get context.
        if (pending)
        {
            if (Pairing.Approve(id, deviceId, hello.GetProperty("name").GetString()!) is { } credential) await Reply(credential);
        }
        else if (Pairing.Authorized(id, deviceId))
            await Task.WhenAny(Push(), Listen());
    }
}
