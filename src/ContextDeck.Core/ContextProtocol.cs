/*
 * Declares immutable records for deck controls, a desktop state snapshot, the active app context
 * and commands tagged with deck and revision; records compare by value and copy with "with".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ContextDeck.Core;

public record Control(
    string Id,
    string Label,
    string Shortcut,
    string System,
    bool Disabled = false);

public record DesktopSnapshot(
    string Executable,
    string AppName,
    bool Locked,
    double Volume,
    bool Muted,
    string? ProductName = null,
    string? Publisher = null,
    string? FileDescription = null,
    string? AppVersion = null,
    string? ExecutablePath = null);

/// <summary>
/// Callers may omit the last three arguments, which default to no match, matching enabled and
/// version 1.
/// </summary>
public record AppContext(
    string Executable,
    string AppName,
    string DeckId,
    long Revision,
    bool Locked,
    double Volume,
    bool Muted,
    bool Automatic,
    AppMatch? Matching = null,
    bool MatchingEnabled = true,
    int MatchingVersion = 1);

/// <summary>
/// Shortcut and Value default to null when omitted.
/// </summary>
public record Command(
    string Id,
    string DeckId,
    string ControlId,
    long Revision,
    long SentAt,
    string? Shortcut = null,
    double? Value = null);
