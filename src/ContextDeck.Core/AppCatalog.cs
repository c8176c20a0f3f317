/*
 * Loads the embedded apps.json mapping once, when the class is first used, and answers three
 * lookups over it: which app entry lists an executable, which app family a desktop snapshot
 * suggests by keyword, and whether an executable passes the process filters.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ContextDeck.Core;

/// <summary>
/// The supplementary app mapping (apps.json): app families, apps with their decks and overrides, and process filters.
/// </summary>
public static class AppCatalog
{
    private record Mapping(int Version, AppFamily[] Families, AppEntry[] Apps, AppFilter[] Filters);

    /// <summary>
    /// The resource is read during static initialization, so a missing resource or unreadable JSON
    /// makes that initialization throw and every member then fails.
    /// </summary>
    private static readonly Mapping mapping = JsonSerializer.Deserialize<Mapping>(
        typeof(AppCatalog).Assembly.GetManifestResourceStream("ContextDeck.Core.apps.json")!, Wire.Json)!;

    public static readonly Dictionary<string, ActionOverride> NoOverrides = [];

    public static int Version => mapping.Version;

    public static IReadOnlyList<AppEntry> Apps => mapping.Apps;

    public static AppEntry? Find(string executable) =>
        mapping.Apps.FirstOrDefault(a => a.Executables.Contains(executable, StringComparer.OrdinalIgnoreCase));

    public static AppFamily? Suggest(DesktopSnapshot snapshot)
    {
        var names = string.Join(' ', snapshot.Executable, snapshot.AppName, snapshot.ProductName, snapshot.FileDescription).ToLowerInvariant();
        // Keywords are matched as ordinal substrings of the lowercased, space-joined names, so
        // only lowercase keywords can match, and the first family in file order wins.
        return mapping.Families.FirstOrDefault(f => f.Keywords.Any(names.Contains));
    }

    /// <summary>
    /// A filter with Patterns tests only its regexes, ignoring case; otherwise it tests its
    /// Executables list. An executable is user-facing only when no filter matches; svchost.exe and
    /// setup64.exe are both expected to be filtered out.
    /// </summary>
    public static bool IsUserFacing(string executable) => !mapping.Filters.Any(f => f.Patterns is null
        ? f.Executables.Contains(executable, StringComparer.OrdinalIgnoreCase)
        : f.Patterns.Any(p => Regex.IsMatch(executable, p, RegexOptions.IgnoreCase)));
}
