/*
 * Unit tests for the core pieces, without a network. They cover deck inheritance and validation in
 * Catalog, the shortcut rules and the embedded app catalog. They also cover SmartMatching's
 * resolution order, persistence, limit and scanning, PairingManager's expiry, approval and
 * revocation with a hand-moved clock, and Wire sealing.
 */
using System.Security.Cryptography;

namespace ContextDeck.Core.Tests;

public class CatalogTests
{
    /// <summary>
    /// Builds decks with only the id, parent and controls meaningful; the remaining fields get the
    /// id or empty values.
    /// </summary>
    static Deck D(string id, string? extends, params Control[] controls) => new(id, id, id, [], controls, null, extends);
    static Control C(string id, string shortcut) => new(id, id, shortcut, null!);

    [Fact]
    public void ExpandInheritsOverridesByIdAndRefusesBadDefinitions()
    {
        // The child lists only b. Expansion inherits a from base, child's b replaces base's, and
        // the parent may come later in the list.
        var child = Catalog.Expand([D("child", "base", C("b", "Ctrl+B")), D("base", null, C("a", "A"), C("b", "B"))])[0];
        Assert.Equal(["A", "Ctrl+B"], child.Controls.Select(c => c.Shortcut));
        // Refused: an unknown parent, a two-deck cycle and a duplicate id.
        Assert.Throws<InvalidDataException>(() => Catalog.Expand([D("a", "missing")]));
        Assert.Throws<InvalidDataException>(() => Catalog.Expand([D("a", "b"), D("b", "a")]));
        Assert.Throws<InvalidDataException>(() => Catalog.Expand([D("a", null), D("a", null)]));
    }

    [Fact]
    public void ShippedDecksResolveLegacyIdsAndApps()
    {
        // Covers the legacy id chrome, an executable matched ignoring case, and an unknown app
        // falling back to universal.
        Assert.Equal("browser-essentials", Catalog.Find("chrome").Id);
        Assert.Equal("browser-essentials", Catalog.Resolve("Chrome.EXE").Id);
        Assert.Equal("universal", Catalog.Resolve("notepad.exe").Id);
        Assert.Contains(Catalog.Find("media-essentials").Controls, c => c.System == "volume");
    }

    /// <summary>
    /// Only Ctrl+Shift+F24 is accepted; a repeated modifier, Win, a lowercase key and
    /// Ctrl+Alt+Shift+Delete are rejected.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Shift+F24", true)]
    [InlineData("Ctrl+Alt+Shift+Delete", false)]
    [InlineData("Ctrl+Ctrl+A", false)]
    [InlineData("Win+A", false)]
    [InlineData("Ctrl+a", false)]
    public void ValidShortcutRules(string shortcut, bool valid) => Assert.Equal(valid, Catalog.ValidShortcut(shortcut));

    [Fact]
    public void AppCatalogFindsSuggestsAndFilters()
    {
        Assert.Equal("vlc", AppCatalog.Find("VLC.exe")?.Id);
        // Tunes Music Player has no catalog entry but contains a media-family keyword; Calculator
        // matches no keyword.
        Assert.Equal("media", AppCatalog.Suggest(TestDesktop.App("tunes.exe", "Tunes Music Player"))?.Id);
        Assert.Null(AppCatalog.Suggest(TestDesktop.App("calc.exe", "Calculator")));
        // Filters ignore case, catching SVCHOST.exe, and setup64.exe is filtered too, while
        // notepad.exe passes.
        Assert.False(AppCatalog.IsUserFacing("SVCHOST.exe"));
        Assert.False(AppCatalog.IsUserFacing("setup64.exe"));
        Assert.True(AppCatalog.IsUserFacing("notepad.exe"));
    }
}

public class SmartMatchingTests
{
    static readonly DesktopSnapshot Chrome = TestDesktop.App("chrome.exe", "Chrome");

    [Fact]
    public void ResolveTakesDisabledThenUserThenBuiltinThenFallback()
    {
        var matching = new SmartMatching();
        // Formats Source, DeckId and SuggestedDeckId; an empty suggestion leaves the trailing
        // space seen in the expected strings.
        string Of(DesktopSnapshot app) { var m = matching.Resolve(app); return $"{m.Source} {m.DeckId} {m.SuggestedDeckId}"; }
        Assert.Equal("builtin browser-essentials ", Of(Chrome));
        // An unknown app falls back to universal but carries the suggested family deck.
        Assert.Equal("fallback universal media-essentials", Of(TestDesktop.App("tunes.exe", "Tunes Music")));
        // A mapping to the legacy id spotify, with differently cased executable, applies to
        // chrome.exe and is stored as media-essentials.
        matching.Set(new("CHROME.exe", "Chrome", "spotify"));
        Assert.Equal("user media-essentials ", Of(Chrome));
        matching.SetEnabled(false);
        // Disabling matching overrides even the user mapping.
        Assert.Equal("disabled universal ", Of(Chrome));
    }

    [Fact]
    public void MappingsAreSavedOrTemporaryUpToSixtyFour()
    {
        var path = TestDesktop.Temp("matching.json");
        var matching = new SmartMatching(path);
        matching.Set(new("a.exe", "A", "universal"));
        // Remember false keeps the mapping in memory only; Saved reads what a fresh instance loads
        // from the file.
        matching.Set(new("b.exe", "B", "universal", Remember: false));
        string[] Saved() => [.. new SmartMatching(path).State().Mappings.Select(m => m.Executable)];
        Assert.Equal(2, matching.State().Mappings.Length);
        Assert.Equal(["a.exe"], Saved());
        // 62 more mappings bring the count to 64, so a 65th new executable throws
        // ArgumentException.
        for (var i = 2; i < 64; i++) matching.Set(new($"app{i}.exe", "App", "universal", false));
        Assert.Throws<ArgumentException>(() => matching.Set(new("more.exe", "More", "universal")));
        // Setting an existing executable at the limit replaces it rather than adding, and since it
        // is remembered this time, b is saved.
        matching.Set(new("b.exe", "B", "media-essentials"));
        matching.Remove("a.exe");
        Assert.Equal(["b.exe"], Saved());
    }

    [Theory]
    [InlineData("null")]
    [InlineData("{\"enabled\":true")]
    [InlineData("{\"enabled\":true,\"mappings\":[{\"executable\":\"a.exe\",\"displayName\":\"A\",\"deckId\":\"universal\"},{\"executable\":\"A.EXE\",\"displayName\":\"A\",\"deckId\":\"universal\"}]}")]
    public void UnreadableSettingsBecomeAWarning(string text)
    {
        var path = TestDesktop.Temp("matching.json");
        File.WriteAllText(path, text);
        var matching = new SmartMatching(path);
        // An unreadable file becomes a warning in State instead of throwing, and resolution still
        // uses the built-in catalog.
        Assert.StartsWith("Saved app mappings could not be read", matching.State().ScanWarning);
        Assert.Equal("builtin", matching.Resolve(Chrome).Source);
    }

    [Fact]
    public async Task ScanListsUserFacingAppsMatchedFirst()
    {
        // Without an IAppDiscovery, Scan answers with a warning instead of apps.
        Assert.Equal("App discovery is unavailable in this companion.", (await new SmartMatching().Scan(default)).ScanWarning);
        var desktop = new TestDesktop { Installed = [TestDesktop.App("notepad.exe", "Notepad"), TestDesktop.App("svchost.exe", "Host"), Chrome] };
        var state = await new SmartMatching(null, desktop).Scan(default);
        // svchost.exe is filtered out, chrome.exe with its built-in deck comes before notepad.exe,
        // and only its deck is recommended.
        Assert.Equal(["chrome.exe", "notepad.exe"], state.Apps.Select(a => a.Executable));
        Assert.Equal(["browser-essentials"], state.RecommendedDeckIds);
    }
}

public class PairingTests
{
    /// <summary>
    /// A TimeProvider whose current time the test moves by hand.
    /// </summary>
    sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void CodesExpireApprovalReplacesTheDevicesCredentialAndRevokeRemovesIt()
    {
        var store = new FileCredentialStore(TestDesktop.Temp("devices.json"));
        var clock = new Clock();
        var pairing = new PairingManager(store, clock);
        var code = pairing.Create("host", 1, "pc");
        Assert.True(pairing.Find(code.Id)?.Pending);
        // Three minutes later the code is gone, so it can be neither found nor approved.
        clock.Now += TimeSpan.FromMinutes(3);
        Assert.Null(pairing.Find(code.Id));
        Assert.Null(pairing.Approve(code.Id, "phone", "Phone"));
        var first = pairing.Approve(pairing.Create("host", 1, "pc").Id, "phone", "Phone")!;
        var second = pairing.Approve(pairing.Create("host", 1, "pc").Id, "phone", "Phone")!;
        // Approving the same device id again replaces its earlier credential in the file, and the
        // first id no longer authorizes.
        Assert.Equal([second], new PairingManager(store).Devices);
        Assert.False(pairing.Authorized(first.Id, "phone"));
        Assert.False(pairing.Authorized(second.Id, "other"));
        pairing.Revoke(second.Id);
        Assert.Null(pairing.Find(second.Id));
        // Revocation removes the credential from memory and from the store.
        Assert.Empty(new PairingManager(store).Devices);
    }

    [Fact]
    public void WireOpensOnlyWithTheSameKeyChallengeDirectionAndSequence()
    {
        var key = Wire.Key();
        var envelope = Wire.Seal(key, "challenge", 3, "device", new { a = 1 });
        Assert.Equal(1, Wire.Open(key, "challenge", 3, "device", envelope).GetProperty("a").GetInt32());
        // A wrong sequence fails as InvalidDataException, while a wrong direction or key fails as
        // a cryptographic error.
        Assert.Throws<InvalidDataException>(() => Wire.Open(key, "challenge", 4, "device", envelope));
        Assert.ThrowsAny<CryptographicException>(() => Wire.Open(key, "challenge", 3, "companion", envelope));
        Assert.ThrowsAny<CryptographicException>(() => Wire.Open(Wire.Key(), "challenge", 3, "device", envelope));
    }
}
