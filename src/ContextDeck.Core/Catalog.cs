/*
 * Loads the deck definitions embedded in the assembly, flattens each deck's inheritance chain into
 * a complete control list, and keeps the result in a static list that lookups read. Decks are
 * found by id, with two alias ids mapped to other ids, or by executable through AppCatalog with
 * "universal" as the fallback. Shortcut strings are checked against a fixed grammar of modifiers
 * and key names.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ContextDeck.Core;

public record Deck(string Id, string Name, string ShortName, string[] TargetApps, Control[] Controls, string? Family = null, string? Extends = null);

public static partial class Catalog
{
    public static readonly List<Deck> Decks = Load();

    static List<Deck> Load()
    {
        using var stream = typeof(Catalog).Assembly.GetManifestResourceStream("ContextDeck.Core.catalog.json")!;
        var definitions = JsonSerializer.Deserialize<List<Deck>>(stream, Wire.Json)!;
        return Expand(definitions);
    }

    public static string CanonicalId(string id) => id switch
    {
        "chrome" => "browser-essentials",
        "spotify" => "media-essentials",
        _ => id
    };

    /// <summary>
    /// The alias mapping runs before matching, and List.Find yields null when no deck has the
    /// resulting id.
    /// </summary>
    public static Deck Find(string id) => Decks.Find(d => d.Id == CanonicalId(id));

    public static Deck Resolve(string exe) => Find(AppCatalog.Find(exe)?.DeckId ?? "universal");

    public static List<Deck> Expand(List<Deck> definitions)
    {
        var result = new Dictionary<string, Deck>();
        var visiting = new HashSet<string>();
        // Ids must be unique because the recursion below both looks decks up and caches results by
        // id.
        if (definitions.Select(d => d.Id).Distinct().Count() != definitions.Count) throw new InvalidDataException("Duplicate deck ID.");

        // Memoized depth-first resolution: an id stays in visiting while its parent chain
        // resolves, so a cycle such as a extends b extends a fails the Add check and throws, as
        // does a parent id no definition has.
        Deck Resolve(string id)
        {
            if (result.TryGetValue(id, out var done)) return done;
            var deck = definitions.Find(d => d.Id == id) ?? throw new InvalidDataException("Invalid deck inheritance.");
            if (!visiting.Add(id)) throw new InvalidDataException("Invalid deck inheritance.");
            var controls = (deck.Extends is null ? [] : Resolve(deck.Extends).Controls).ToDictionary(c => c.Id);
            // Own controls replace inherited ones with the same Id, e.g. parent controls A and B
            // plus child controls B' (id B) and C give A, B' and C.
            foreach (var control in deck.Controls) controls[control.Id] = control;
            visiting.Remove(id);
            return result[id] = deck with { Controls = [.. controls.Values] };
        }

        return definitions.Select(d => Resolve(d.Id)).ToList();
    }

    static readonly HashSet<string> Modifiers = ["Ctrl", "Alt", "Shift"];

    [GeneratedRegex("^(?:[A-Z]|D[0-9]|F(?:[1-9]|1[0-9]|2[0-4])|Left|Right|Up|Down|Space|Enter|Escape|Tab|Back|Delete|Home|End|PageUp|PageDown|Oem3|Oem4|Oem6|OemMinus|Oemplus)$")]
    private static partial Regex KeyPattern();

    /// <summary>
    /// Up to three distinct modifiers followed by one key, e.g. "Ctrl+Shift+T" passes, "Shift+Ctrl"
    /// fails because Ctrl is not a key, and an empty string fails the key pattern.
    /// </summary>
    public static bool ValidShortcut(string shortcut)
    {
        var parts = shortcut.Split('+');
        return parts.Length <= 4 && parts.Distinct().Count() == parts.Length
            && KeyPattern().IsMatch(parts[^1]) && parts[..^1].All(Modifiers.Contains) && !(parts.Contains("Ctrl") && parts.Contains("Alt") && parts.Contains("Delete"));
    }
}
