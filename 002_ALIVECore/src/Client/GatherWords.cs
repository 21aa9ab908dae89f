/*
 * Writes a placeholder into a gather objective's counter line, and later replaces each placeholder
 * with how many of that item the player carries, capped at the count gathered. Token and Fill
 * share only the {{carry: and }} markers, so text made by Token must reach Fill unchanged for the
 * number to show.
 */
using System.Globalization;

namespace ALIVE.Core.Client;

/// <summary>A gather objective's counter line says how many the player already carries, so it is written where it is true.</summary>
public static class GatherWords
{
    private const string Open = "{{carry:";
    private const string Close = "}}";

    /// <summary>
    /// Negative counts become 0, so the number part is always digits that Fill can parse back.
    /// </summary>
    public static string Token(string item, long gathered) =>
        Open + (item ?? string.Empty) + ":" + Math.Max(0, gathered).ToString(CultureInfo.InvariantCulture) + Close;

    public static string Fill(string text, Func<string, int> carried = null)
    {
        // Text with no opening marker comes back untouched; null comes back as an empty string.
        if (string.IsNullOrEmpty(text) || text.IndexOf(Open, StringComparison.Ordinal) < 0) return text ?? string.Empty;

        var result = new System.Text.StringBuilder(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            var start = text.IndexOf(Open, index, StringComparison.Ordinal);
            var end = start < 0 ? -1 : text.IndexOf(Close, start + Open.Length, StringComparison.Ordinal);
            // An opening marker with no closing one is copied out as plain text along with the
            // rest.
            if (start < 0 || end < 0)
            {
                result.Append(text, index, text.Length - index);
                break;
            }

            result.Append(text, index, start - index);
            var body = text.Substring(start + Open.Length, end - start - Open.Length);
            // Splitting at the last colon keeps colons inside the item name. For example, a:b:3
            // gives item a:b and count 3.
            var split = body.LastIndexOf(':');
            // When there is no carried callback, or the count has a sign, spaces or other
            // non-digits, the token is simply dropped.
            if (split > 0 && carried != null
                && long.TryParse(body.Substring(split + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var gathered))
            {
                // For example, with 3 gathered and 5 carried, this gives "(3 ready to hand in)".
                // With 0 carried, nothing is written.
                var free = Math.Min(gathered, Math.Max(0, carried(body.Substring(0, split))));
                if (free > 0) result.Append('(').Append(free.ToString(CultureInfo.InvariantCulture)).Append(" ready to hand in)");
            }
            index = end + Close.Length;
        }
        // A spare space left where a bracketed line had to go out.
        return result.ToString().Replace("  ", " ").TrimEnd();
    }
}
