using System.Text.Json;

namespace ContextDeck.Core;

public record Deck(string Id, string Name, string ShortName, string[] TargetApps, Control[] Controls, string? Family = null, string? Extends = null);
