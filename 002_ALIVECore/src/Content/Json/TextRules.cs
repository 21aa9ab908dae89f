using System.Globalization;

namespace ALIVE.Core.Content.Json
{
    /// <summary>
    /// What a player may read. A hostile dependency pack must not be able to make the game
    /// overlay unreadable or mislabel a choice, so these are fixed rules, not the author's
    /// choice (plan_v1 7.14, 7.16; RFC 004.3).
    /// </summary>
    internal static class TextRules
    {
        // More stacked marks than this on one letter spill out of the text box; an unreadable
        // tooltip is exactly what this rule is for.
        private const int MaxConsecutiveCombiningMarks = 3;

        /// <summary>
        /// Length as the author counts it: a surrogate pair is one character.
        /// .NET's <see cref="string.Length"/> counts UTF-16 units and would reject valid text.
        /// </summary>
        internal static int Length(string s)
        {
            int units = 0;
            for (int i = 0; i < s.Length; i++)
            {
                // Every UTF-16 unit counts except low surrogates, so a surrogate pair counts once.
                // Example: "a" followed by one character outside the Basic Multilingual Plane has
                // string.Length 3 and Length 2.
                if (!char.IsLowSurrogate(s[i])) units++;
            }
            return units;
        }

        /// <summary>
        /// The first thing a player could not safely read, as "what is wrong and where",
        /// or null when the text is clean.
        /// </summary>
        internal static string FindDisallowed(string s, bool allowNewlines)
        {
            int combining = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Categories are taken per UTF-16 unit. Each half of a surrogate pair has category
                // Surrogate and so passes both checks below.
                var category = CharUnicodeInfo.GetUnicodeCategory(c);

                if (category == UnicodeCategory.Control)
                {
                    // Only "\n" passes with allowNewlines. "\r" and "\t" are still Control, so
                    // text with "\r\n" line endings fails at the "\r". Reported positions are
                    // 1-based UTF-16 indexes.
                    if (!(allowNewlines && c == '\n'))
                        return string.Format(CultureInfo.InvariantCulture, "a control character (U+{0:X4}) at position {1}", (int)c, i + 1);
                }
                if (category == UnicodeCategory.Format)
                {
                    // Bidi marks reverse the direction a line is displayed in, so the sentence the
                    // author wrote is not the sentence the player reads back. ZWJ does the same job
                    // quietly: two different names come out looking identical.
                    return string.Format(CultureInfo.InvariantCulture,
                        "an invisible formatting character (U+{0:X4}) at position {1}. These can reverse the direction text is shown in or make two different names look identical",
                        (int)c, i + 1);
                }

                // Any unit that is not a non-spacing mark resets the run. Spacing and enclosing
                // marks are not counted. Example: "e" followed by four marks is reported at
                // position 5, the fourth mark; three are allowed.
                combining = category == UnicodeCategory.NonSpacingMark ? combining + 1 : 0;
                if (combining > MaxConsecutiveCombiningMarks)
                {
                    return string.Format(CultureInfo.InvariantCulture,
                        "more than {0} accent marks stacked on one letter, at position {1}. Stacked marks spill out of the text box",
                        MaxConsecutiveCombiningMarks, i + 1);
                }
            }
            return null;
        }

        /// <summary>True for something that looks like a markup tag or a player placeholder.</summary>
        internal static bool HasMarkup(string s)
        {
            // Stops one short of the end so s[i + 1] always exists; a final "<" is never markup.
            // Examples: "<b>", "</i>" and "<#name>" give true, while "a < b", "<3" and a trailing
            // "</" give false.
            for (int i = 0; i < s.Length - 1; i++)
            {
                if (s[i] != '<') continue;
                int n = i + 1;
                if (s[n] == '/' && n + 1 < s.Length) n++;
                char c = s[n];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '#') return true;
            }
            return false;
        }
    }
}
