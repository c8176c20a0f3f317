/*
 * Starts the companion: reads --data and --port from the arguments, builds a StandInDesktop and
 * the WebSocket server, and prints the IPv4 addresses a device could pair with. A console loop
 * then runs beside the server. The word pair prints a fresh pairing code as JSON, devices lists
 * the paired devices, revoke takes a credential id, and deny cancels the last code printed.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using ContextDeck.Core;

// Returns the argument after the first occurrence of name, or null when the option is absent or is
// the last argument.
string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
var data = Option("--data") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ContextDeck");
// A non-numeric --port throws here, before anything starts.
var port = int.Parse(Option("--port") ?? "5737");
var desktop = new StandInDesktop(data);
var companion = new Companion(data, IPAddress.Any, port, desktop, desktop);

// Only up, non-loopback interfaces with IPv4 addresses are kept; the gateway and Wi-Fi flags let
// Prioritize order them, and the first entry becomes the address put into pairing codes.
var addresses = PairingAddresses.Prioritize(
    from nic in NetworkInterface.GetAllNetworkInterfaces()
    where nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
    from unicast in nic.GetIPProperties().UnicastAddresses
    where unicast.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(unicast.Address)
    select new PairingAddress(unicast.Address.ToString(), nic.Name, nic.GetIPProperties().GatewayAddresses.Count > 0,
        nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)).ToList();
Console.WriteLine($"ContextDeck companion on port {port}; data in {data}");
foreach (var address in addresses) Console.WriteLine(address.Display);

_ = Task.Run(() =>
{
    PairingCode? code = null;
    while (Console.ReadLine() is { } line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case "pair":
                code = companion.Pairing.Create(addresses.FirstOrDefault()?.Address ?? "localhost", port, Environment.MachineName);
                Console.WriteLine(JsonSerializer.Serialize(code, Wire.Json));
                break;
            case "devices":
                foreach (var device in companion.Pairing.Devices) Console.WriteLine($"{device.Id} {device.Name}");
                break;
            case "revoke" when words.Length > 1: companion.Pairing.Revoke(words[1]); break;
            // deny acts only after a pair command in this run, and always targets the latest code.
            case "deny" when code is not null: companion.Pairing.Deny(code.Id); break;
        }
    }
});
// Blocks until the web host stops; the console loop is a fire-and-forget task beside it.
await companion.App.RunAsync();
