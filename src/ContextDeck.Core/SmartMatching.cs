/*
 * Records for smart matching: user mappings from executables to decks, match results with optional
 * per-control overrides, detected apps, scan results, and the state summary built from them.
 */
namespace ContextDeck.Core;

public record AppMapping(string Executable, string DisplayName, string DeckId, bool Remember = true);

public record MatchingSettings(bool Enabled, List<AppMapping> Mappings);

/// <summary>
/// CommandExecutor looks up Overrides by control id and merges each non-null field over that
/// control.
/// </summary>
public record AppMatch(bool Matched, string Source, string? AppId, string DisplayName, string? Family, string DeckId, bool Verified, string? SuggestedDeckId = null, Dictionary<string, ActionOverride>? Overrides = null);

public record DetectedApp(string Executable, string DisplayName, string DeckId, bool Matched, string Source);

public record DiscoveryResult(List<DesktopSnapshot> Apps, string? Warning = null);

public record MatchingState(bool Enabled, int CatalogVersion, AppMapping[] Mappings, DetectedApp[] Apps, string[] RecommendedDeckIds, bool Scanned, string? ScanWarning);
