/*
 * Runs a real companion on a loopback port the system chooses and talks to it through
 * DeviceClient. The tests cover pairing, refusal of unknown, mismatched and revoked devices,
 * context pushes as the TestDesktop's app changes, commands and matching requests. Each test gets
 * its own temporary data directory and companion, started before it and stopped after it.
 */
using System.Net;
using System.Text.Json;

namespace ContextDeck.Core.Tests;

public sealed class CompanionTests : IAsyncLifetime
{
    readonly TestDesktop desktop = new();
    /// <summary>
    /// One 20-second budget covers all receives in a test, so a message that never arrives fails
    /// the test instead of hanging it.
    /// </summary>
    readonly CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
    Companion companion = null!;
    Uri url = null!;

    public async Task InitializeAsync()
    {
        companion = new(Directory.CreateTempSubdirectory().FullName, IPAddress.Loopback, 0, desktop, desktop);
        await companion.App.StartAsync();
        // The bound http URL becomes the ws URL that devices connect to.
        url = new(companion.App.Urls.First().Replace("http", "ws"));
    }

    public Task DisposeAsync() => companion.App.StopAsync();

    async Task<(DeviceClient Client, DeviceCredential Credential)> Paired()
    {
        // Pairing uses a session of its own, and the credential is then used on a second
        // connection, as a phone would.
        var credential = (await DeviceClient.Pair(url, companion.Pairing.Create("host", 1, "pc"), "phone", "Phone"))!;
        return ((await DeviceClient.Connect(url, credential.Id, credential.Key, "phone", "Phone"))!, credential);
    }

    async Task<JsonElement> Next(DeviceClient client, string property)
    {
        // Skips messages without the property, since pushes and replies share one stream in any
        // order.
        while (true)
            if (await client.Receive(timeout.Token) is { } message && message.TryGetProperty(property, out _)) return message;
    }

    [Fact]
    public async Task PairingGivesACredentialThatConnects()
    {
        var (client, credential) = await Paired();
        Assert.Equal([credential], companion.Pairing.Devices);
        await Next(client, "revision");
    }

    [Fact]
    public async Task UnknownOrRevokedDevicesAreRefused()
    {
        Assert.Null(await DeviceClient.Connect(url, "unknown", Wire.Key(), "phone", "Phone"));
        var (_, credential) = await Paired();
        var other = (await DeviceClient.Connect(url, credential.Id, credential.Key, "other", "Other"))!;
        // Same credential with another device id: the companion closes after the hello, so the
        // first receive is null.
        Assert.Null(await other.Receive(timeout.Token));
        companion.Pairing.Revoke(credential.Id);
        // After revoke the id is unknown, so the companion closes before sending a challenge.
        Assert.Null(await DeviceClient.Connect(url, credential.Id, credential.Key, "phone", "Phone"));
    }

    [Fact]
    public async Task ContextFollowsTheAppInFront()
    {
        var (client, _) = await Paired();
        var first = await Next(client, "revision");
        // chrome.exe, the TestDesktop default, resolves to the browser deck from the built-in
        // source, so automatic is true.
        Assert.Equal(("browser-essentials", true), (first.GetProperty("deckId").GetString(), first.GetProperty("automatic").GetBoolean()));
        desktop.Snapshot = TestDesktop.App("spotify.exe", "Spotify");
        var second = await Next(client, "revision");
        // Switching to spotify.exe makes the next push revision 2.
        Assert.Equal(("media-essentials", 2), (second.GetProperty("deckId").GetString(), second.GetProperty("revision").GetInt32()));
    }

    [Fact]
    public async Task CommandsReachTheDesktopAndRefusalsAnswerError()
    {
        var (client, _) = await Paired();
        await client.Send(new Command("1", "browser-essentials", "new-tab", 1, 0));
        await client.Send(new Command("2", "media-essentials", "fullscreen", 1, 0));
        // The successful command sends nothing back, so the refusal is the first message with an
        // error property.
        Assert.Equal("This deck does not fit the app in front.", (await Next(client, "error")).GetProperty("error").GetString());
        Assert.Equal(["Ctrl+T chrome.exe"], desktop.Calls);
    }

    [Fact]
    public async Task SetMappingAnswersTheStateAndChangesTheDeck()
    {
        var (client, _) = await Paired();
        await Next(client, "revision");
        await client.Send(new MatchingRequest("set", "chrome.exe", "Chrome", "media-essentials"));
        var mapping = (await Next(client, "mappings")).GetProperty("mappings")[0];
        Assert.Equal("media-essentials", mapping.GetProperty("deckId").GetString());
        // A set both replies with the matching state and changes the deck pushed for chrome.exe.
        Assert.Equal("media-essentials", (await Next(client, "revision")).GetProperty("deckId").GetString());
        await client.Send(new MatchingRequest("set", "chrome.exe", "Chrome", "no-such-deck"));
        Assert.Equal("Choose an executable name and an available deck.", (await Next(client, "error")).GetProperty("error").GetString());
    }
}
