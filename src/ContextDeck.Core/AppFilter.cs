namespace ContextDeck.Core;

/// <summary>
/// A process filter rule.
///
/// Patterns — when non-null, the rule is a set of regular expressions matched
///            against the process name.
/// Executables — when Patterns is null, the rule is a literal set of
///            executable names.
/// </summary>
public record AppFilter(string[] Executables, string[]? Patterns);
