// Stand-in for the phone deck app, which is not in this project: its side of the companion's sealed session.
using System.Net.WebSockets;
using System.Text.Json;
using ContextDeck.Core;

public sealed class DeviceClient(ClientWebSocket socket, string key, string challenge)
{
    private long sent, received;

    /// <summary>Says hello with a pairing id or credential id; null when the companion refuses the id.</summary>
    public static async Task<DeviceClient?> Connect(Uri url, string id, string key, string deviceId, string name)
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(url, default);
        await Companion.Send(socket, new { id }, default);
        if (await Companion.Receive(socket, default) is not { } hello) return null;
        var client = new DeviceClient(socket, key, hello.GetProperty("challenge").GetString()!);
        await client.Send(new { deviceId, name });
        return client;
    }

    public static async Task<DeviceCredential?> Pair(Uri url, PairingCode code, string deviceId, string name) =>
        await Connect(url, code.Id, code.Key, deviceId, name) is { } client && await client.Receive() is { } credential
            ? credential.Deserialize<DeviceCredential>(Wire.Json) : null;

    public Task Send(object payload) => Companion.Send(socket, Wire.Seal(key, challenge, sent++, "device", payload), default);

    /// <summary>The next opened message; null when the companion closes the session.</summary>
    public async Task<JsonElement?> Receive(CancellationToken cancellation = default) =>
        await Companion.Receive(socket, cancellation) is { } frame
            ? Wire.Open(key, challenge, received++, "companion", frame.Deserialize<Envelope>(Wire.Json)!) : null;
}
