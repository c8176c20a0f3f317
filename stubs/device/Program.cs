// Stand-in for the phone deck app: pairs with a companion, connects with the saved credential,
// prints each message it opens as a JSON line and seals and sends each JSON line typed on stdin.
using System.Text.Json;
using ContextDeck.Core;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: device ws://127.0.0.1:<port>/ <credential file> [<pairing code JSON>]");
    return 2;
}
var url = new Uri(args[0]);
if (args.Length > 2)
{
    var code = JsonSerializer.Deserialize<PairingCode>(args[2], Wire.Json)!;
    var paired = await DeviceClient.Pair(url, code, Guid.NewGuid().ToString("N"), Environment.MachineName)
        ?? throw new InvalidOperationException("The companion refused the pairing code.");
    File.WriteAllText(args[1], JsonSerializer.Serialize(paired, Wire.Json));
}
var credential = JsonSerializer.Deserialize<DeviceCredential>(File.ReadAllText(args[1]), Wire.Json)!;
var client = await DeviceClient.Connect(url, credential.Id, credential.Key, credential.DeviceId, credential.Name)
    ?? throw new InvalidOperationException("The companion refused this device.");
_ = Task.Run(async () =>
{
    while (Console.ReadLine() is { } line)
        try { await client.Send(JsonSerializer.Deserialize<JsonElement>(line)); }
        catch (JsonException exception) { Console.Error.WriteLine(exception.Message); }
});
while (await client.Receive() is { } message) Console.WriteLine(message.GetRawText());
return 0;
