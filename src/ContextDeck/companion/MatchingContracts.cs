/*
 * SmartMatching decides which deck fits a desktop app. It holds saved per-executable mappings,
 * read once from a JSON file and rewritten on every change, plus session-only mappings that are
 * never written and take precedence. Resolve tries a user mapping, then a built-in catalog entry,
 * then falls back to the universal deck. Scan fills a capped list of installed apps that State
 * reports. One lock guards all mutable state, and a separate semaphore lets only one scan run at a
 * time. The interfaces below describe app discovery, desktop control and credential storage.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace ContextDeck.Core;

/// <summary>
/// Only Action is required; every other field is optional, and Remember defaults to true.
/// </summary>
public record MatchingRequest(
    string Action,
    string? Executable = null,
    string? DisplayName = null,
    string? DeckId = null,
    bool? Enabled = null,
    bool Remember = true);

public sealed class SmartMatching
{
    /// <summary>
    /// Guards settings, temporary, installed, scanned and warning; Monitor locks are reentrant, so
    /// Resolve can run inside State and Scan.
    /// </summary>
    private readonly object gate = new();
    private readonly string? path;
    private readonly IAppDiscovery? discovery;
    private MatchingSettings settings = new(true, []);
    /// <summary>
    /// Holds mappings made with Remember false, keyed case-insensitively; they shadow a saved
    /// mapping for the same executable.
    /// </summary>
    private readonly Dictionary<string, AppMapping> temporary = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps the last scan's apps, capped at 40.
    /// </summary>
    private List<DesktopSnapshot> installed = [];
    private bool scanned;
    private string? warning;
    /// <summary>
    /// Has a single permit; Scan waits zero time, so a second concurrent scan fails instead of
    /// queueing.
    /// </summary>
    private readonly SemaphoreSlim scanGate = new(1);

    public SmartMatching(string? path = null, IAppDiscovery? discovery = null)
    {
        this.path = path;
        this.discovery = discovery;
        // With no path or no file, the defaults stay: matching enabled and no mappings.
        if (path is null || !File.Exists(path)) return;
        try
        {
            // Files over 128 KiB are rejected before being read.
            if (new FileInfo(path).Length > 128 * 1024) throw new InvalidDataException();
            var loaded = JsonSerializer.Deserialize<MatchingSettings>(File.ReadAllText(path), Wire.Json)
                ?? throw new InvalidDataException();
            if (loaded.Mappings is null || loaded.Mappings.Count > 64)
                throw new InvalidDataException();
            // Validate lowercases each executable and canonicalises its deck id, and one bad entry
            // rejects the whole file.
            var mappings = loaded.Mappings.Select(Validate).ToList();
            // Duplicates are checked after lowercasing, so "App.exe" and "app.exe" together reject
            // the file.
            if (mappings.Select(m => m.Executable).Distinct(StringComparer.OrdinalIgnoreCase).Count() != mappings.Count)
                throw new InvalidDataException();
            this.settings = loaded with { Mappings = mappings };
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            // Only the listed exception types are absorbed, leaving the defaults in place; any
            // other exception leaves the constructor.
            warning = "Saved app mappings could not be read. Built-in matching is still available.";
        }
    }

    public bool Enabled
    {
        get { lock (gate) return settings.Enabled; }
    }

    /// <summary>
    /// The name must start with a letter or digit, continue with letters, digits, spaces, dots,
    /// underscores, parentheses or hyphens, and end in ".exe". For example, "My App (x64).exe"
    /// passes, while ".exe" and "a\b.exe" fail.
    /// </summary>
    public static bool ValidExecutable(string? executable) =>
        executable is not null && executable.Length <= 128 &&
        Regex.IsMatch(executable, @"^[\p{L}\p{N}][\p{L}\p{N} ._()\-]*\.exe$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static AppMapping Validate(AppMapping mapping)
    {
        if (mapping is null)
            throw new ArgumentException("Invalid mapping.");
        // A display name must be non-blank, at most 100 characters and free of control characters,
        // and the deck must exist in Catalog.
        if (!ValidExecutable(mapping.Executable) || string.IsNullOrWhiteSpace(mapping.DisplayName) ||
            mapping.DisplayName.Length > 100 || mapping.DisplayName.Any(char.IsControl) ||
            mapping.DeckId is null || Catalog.Find(mapping.DeckId) is null)
            throw new ArgumentException("Choose an executable name and an available deck.");
        return mapping with
        {
            Executable = mapping.Executable.ToLowerInvariant(),
            DeckId = Catalog.CanonicalId(mapping.DeckId)
        };
    }

    private void Save(MatchingSettings next)
    {
        // The file is written before memory is updated, so if Write throws, settings stay
        // unchanged.
        if (path is not null) Write(path, next);
        settings = next;
    }

    /// <summary>Writes a value as JSON through a temporary file, so a reader never sees half of it.</summary>
    public static void Write(string path, object next)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temporary file sits beside the target under a random name, so parallel writers never
        // share one, and the move stays inside one directory.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally block deletes the temporary file only when the move did not happen.
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(next, Wire.Json));
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public void Set(AppMapping mapping)
    {
        mapping = Validate(mapping);
        lock (gate)
        {
            // Saved and temporary mappings share the 64 limit. At 60 saved plus 4 temporary, a new
            // executable is refused, but an already-mapped one can still be replaced.
            if (settings.Mappings.Count + temporary.Count >= 64 &&
                !settings.Mappings.Any(m => m.Executable.Equals(mapping.Executable, StringComparison.OrdinalIgnoreCase)) &&
                !temporary.ContainsKey(mapping.Executable))
                throw new ArgumentException("The local limit is 64 app mappings. Remove one first.");
            if (!mapping.Remember)
            {
                // A saved mapping for the same executable stays on disk; the temporary one shadows
                // it until removed.
                temporary[mapping.Executable] = mapping;
                return;
            }
            // Any existing entry is filtered out and the new one appended, so an update moves it
            // to the end of the list.
            Save(settings with
            {
                Mappings = settings.Mappings.Where(m => !m.Executable.Equals(
                    mapping.Executable, StringComparison.OrdinalIgnoreCase)).Append(mapping).ToList()
            });
            // Dropping the session override lets the just-saved mapping take effect.
            temporary.Remove(mapping.Executable);
        }
    }

    public void Remove(string executable)
    {
        if (!ValidExecutable(executable)) throw new ArgumentException("Invalid executable name.");
        lock (gate)
        {
            // The file is rewritten even if the executable had no mapping.
            Save(settings with
            {
                Mappings = settings.Mappings.Where(m => !m.Executable.Equals(
                    executable, StringComparison.OrdinalIgnoreCase)).ToList()
            });
            temporary.Remove(executable);
        }
    }

    public void SetEnabled(bool enabled)
    {
        lock (gate) Save(settings with { Enabled = enabled });
    }

    public AppMatch Resolve(DesktopSnapshot snapshot, bool ignoreToggle = false)
    {
        lock (gate)
        {
            // The built-in entry is looked up before the toggle check so the label is available on
            // every path.
            var entry = AppCatalog.Find(snapshot.Executable);
            var label = entry?.DisplayName ?? CleanName(snapshot.ProductName ?? snapshot.AppName, snapshot.Executable);
            // A temporary mapping wins over a saved one.
            var mapping = temporary.GetValueOrDefault(snapshot.Executable) ??
                settings.Mappings.Find(m => m.Executable.Equals(snapshot.Executable, StringComparison.OrdinalIgnoreCase));
            // Callers passing ignoreToggle (Allows, State, Scan) still see real matches while
            // matching is off.
            if (!settings.Enabled && !ignoreToggle)
                return new AppMatch(false, "disabled", entry?.Id, label, null, "universal", false,
                    Overrides: AppCatalog.NoOverrides);
            // Built-in overrides are kept only when the user picked the same deck the catalog
            // would have chosen.
            if (mapping is not null)
                return new AppMatch(true, "user", entry?.Id, mapping.DisplayName,
                    Catalog.Find(mapping.DeckId)?.Family, mapping.DeckId, false,
                    Overrides: entry?.DeckId == mapping.DeckId ? entry.Overrides : AppCatalog.NoOverrides);
            if (entry is not null)
                return new AppMatch(true, "builtin", entry.Id, label, entry.Family, entry.DeckId,
                    entry.Verified, Overrides: entry.Overrides);
            // An unknown app stays unmatched on the universal deck; the suggested deck is only
            // reported alongside.
            var suggestion = AppCatalog.Suggest(snapshot);
            return new AppMatch(false, "fallback", null, label, suggestion?.Id,
                "universal", false, suggestion?.DeckId, AppCatalog.NoOverrides);
        }
    }

    /// <summary>
    /// Control characters are stripped and the name is cut to 100 characters; a blank name falls
    /// back to the executable.
    /// </summary>
    public static string CleanName(string? name, string fallback) =>
        string.IsNullOrWhiteSpace(name) ? fallback : new string(name.Where(c => !char.IsControl(c)).Take(100).ToArray());

    /// <summary>
    /// The deck is resolved regardless of the toggle and its Extends chain walked upward. If the
    /// resolved deck extends "base", then Allows(snapshot, "base") returns true.
    /// </summary>
    public bool Allows(DesktopSnapshot snapshot, string deckId)
    {
        var current = Catalog.Find(Resolve(snapshot, true).DeckId);
        while (current is not null)
        {
            if (current.Id == Catalog.CanonicalId(deckId)) return true;
            current = current.Extends is null ? null : Catalog.Find(current.Extends);
        }
        return false;
    }

    public MatchingState State()
    {
        lock (gate)
        {
            // Each installed app is re-resolved on every call, so mapping changes show up without
            // rescanning.
            var detected = installed.Select(s => { var match = Resolve(s, true); return new DetectedApp(s.Executable, match.DisplayName, match.DeckId, match.Matched, match.Source); }).ToArray();
            // A temporary mapping replaces the saved one for the same executable in this list.
            var mappings = settings.Mappings.Where(m => !temporary.ContainsKey(m.Executable))
                .Concat(temporary.Values).OrderBy(m => m.DisplayName).ToArray();
            // These are the distinct non-universal decks that at least one detected app matches.
            var specialized = detected.Where(a => a.Matched && a.DeckId != "universal").Select(a => a.DeckId).Distinct().ToArray();
            return new MatchingState(settings.Enabled, AppCatalog.Version, mappings, detected,
                specialized, scanned, warning);
        }
    }

    public async Task<MatchingState> Scan(CancellationToken cancellation)
    {
        // Waiting zero time returns false at once if another scan holds the permit.
        if (!await scanGate.WaitAsync(0, cancellation))
            throw new InvalidOperationException("An app scan is already running.");
        try
        {
            if (discovery is null)
            {
                lock (gate) { scanned = true; warning = "App discovery is unavailable in this companion."; }
                return State();
            }

            // Discovery is awaited outside the lock, since await cannot occur inside lock and
            // other callers would otherwise block.
            var result = await discovery.Scan(cancellation);
            lock (gate)
            {
                // Invalid or non-user-facing executables are dropped and duplicates removed
                // case-insensitively.
                var apps = result.Apps.Where(a => ValidExecutable(a.Executable) && AppCatalog.IsUserFacing(a.Executable))
                    .DistinctBy(a => a.Executable, StringComparer.OrdinalIgnoreCase).ToList();
                // Matched apps sort first, then by name, before the cap of 40.
                installed = apps.OrderByDescending(a => Resolve(a, true).Matched)
                    .ThenBy(a => a.AppName).Take(40).ToList();
                scanned = true;
                // A discovery warning takes precedence; the cap note counts apps before
                // truncation, so it appears only when some were cut.
                warning = result.Warning ?? (apps.Count > 40
                    ? "Showing up to 40 apps, with compatible apps first. Other apps can be mapped when opened."
                    : null);
            }
            return State();
        }
        finally { scanGate.Release(); }
    }
}

/// <summary>
/// SmartMatching.Scan reads Apps and Warning from the result; passing no implementation makes scans
/// report discovery as unavailable.
/// </summary>
public interface IAppDiscovery
{
    Task<DiscoveryResult> Scan(CancellationToken cancellation);
}

public interface IDesktop
{
    DesktopSnapshot Read();
    void Shortcut(string shortcut, string expectedExecutable);
    void SystemAction(string action);
    void SetVolume(double value);
}

/// <summary>
/// Load and Save exchange the whole device list at once.
/// </summary>
public interface ICredentialStore
{
    IReadOnlyList<DeviceCredential> Load();
    void Save(IReadOnlyList<DeviceCredential> devices);
}
