using System.Collections.Generic;

namespace ContextDeck.Core;

/// <summary>
/// A shortcut override from the supplementary app mapping (apps.json).
/// </summary>
public record ActionOverride(
    string? Shortcut = null,
    string? System = null,
    bool? Disabled = null
);

/// <summary>
/// An app family from the supplementary app mapping (apps.json).
/// </summary>
public record AppFamily(
    string Id,
    string DisplayName,
    string DeckId,
    string[] Keywords
);

/// <summary>
/// An app entry from the supplementary app mapping (apps.json).
/// </summary>
public record AppEntry(
    string Id,
    string DisplayName,
    string[] Executables,
    string[] Aliases,
    string Family,
    string DeckId,
    bool Verified,
    Dictionary<string, ActionOverride> Overrides
);
