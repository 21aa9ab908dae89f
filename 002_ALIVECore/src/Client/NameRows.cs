namespace ALIVE.Core.Client;

/// <summary>
/// Which known names to suggest for the name the player is typing, the way an autocompleter does.
/// </summary>
public sealed class NameRows
{
    /// <summary>How many suggestions are shown while typing.</summary>
    public const int MostSuggested = 8;

    private NameRows(bool open, IReadOnlyList<string> names, int more, int known)
    {
        Open = open;
        Names = names;
        More = more;
        Known = known;
    }

    public bool Open { get; }
    public IReadOnlyList<string> Names { get; }
    /// <summary>How many matches were left off the list.</summary>
    public int More { get; }
    /// <summary>How many names are held at all, matching or not.</summary>
    public int Known { get; }

    /// <summary>True when there is something worth drawing.</summary>
    public bool Shown => Open || Names.Count > 0;

    /// <summary>
    /// What 'name' should suggest right now. <paramref name="known"/> is every name held, as the caller
    /// stored it; they are compared with a leading <paramref name="prefix"/> taken off.
    /// </summary>
    public static NameRows Of(bool open, bool typing, string value, IReadOnlyList<string> known, string prefix)
    {
        // The prefix is taken off both the typed text and every known name, so "prefix+Ann" and
        // "Ann" compare equal.
        var typed = (value ?? string.Empty).Trim();
        if (typed.StartsWith(prefix ?? string.Empty, StringComparison.Ordinal) && !string.IsNullOrEmpty(prefix))
            typed = typed.Substring(prefix.Length);

        // Names that are empty after the prefix is removed are dropped, and duplicates collapse to
        // one.
        var names = (known ?? Array.Empty<string>())
            .Select(id => !string.IsNullOrEmpty(prefix) && id.StartsWith(prefix, StringComparison.Ordinal)
                ? id.Substring(prefix.Length) : id)
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // With the box open and nothing typed this is the whole list, in a stable order so it does not shift.
        if (open)
        {
            // The open list is not capped at MostSuggested, so More is always 0 here.
            var matching = names
                .Where(n => typed.Length == 0 || n.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
            return new NameRows(true, matching, 0, names.Count);
        }

        // When the box is closed, suggestions appear only while typing and only for non-empty
        // text.
        if (!typing || typed.Length == 0) return new NameRows(false, Array.Empty<string>(), 0, names.Count);

        // Prefix matches come first, because that is what the player has started to spell.
        var ranked = names
            .Where(n => n.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0 && !string.Equals(n, typed, StringComparison.Ordinal))
            .OrderBy(n => n.StartsWith(typed, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(n => n, StringComparer.Ordinal)
            .ToList();

        var shown = ranked.Take(MostSuggested).ToList();
        // For example, 11 matches give 8 names with More = 3.
        return new NameRows(false, shown, Math.Max(0, ranked.Count - shown.Count), names.Count);
    }
}
