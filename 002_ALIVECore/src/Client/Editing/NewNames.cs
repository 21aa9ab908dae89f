using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ALIVE.Core.Client.Editing
{
    /// <summary>
    /// What a thing built at a desk is called when its maker does not say.
    ///
    /// <para>
    /// An id is written as lower-case letters, digits, and single underscores between
    /// words.  So what a designer types here, "White Station", becomes white_station.
    /// When the letters do not make a name — punctuation, nothing at all — the fallback
    /// is used instead, and the next free one in line is given.
    /// </para>
    /// </summary>
    public static class NewNames
    {
        /// <summary>The longest slug made from typed words.</summary>
        public const int MaxLength = 48;

        /// <summary>
        /// Letters that decomposition does not split into a base letter and a mark. Keys are lower
        /// case because lookup comes after lower-casing, so "Æ" also finds "ae".
        /// </summary>
        private static readonly Dictionary<char, string> Spelled = new Dictionary<char, string>
        {
            { '\u00e6', "ae" }, // æ
            { '\u00f8', "o" },  // ø
            { '\u0153', "oe" }, // œ
            { '\u00fe', "th" }, // þ
            { '\u00f0', "d" },  // ð
            { '\u00df', "ss" }, // ß
            { '\u0142', "l" },  // ł
            { '\u0111', "d" },  // đ
        };

        /// <summary>
        /// What the typed words become: accents dropped, letters lower-cased, every run of
        /// other characters turned into one underscore, clipped to <see cref="MaxLength"/>.
        /// </summary>
        public static string Slug(string typed)
        {
            System.Text.StringBuilder word = new System.Text.StringBuilder();
            bool gap = false;

            // Decomposing first splits an accented letter into its base and a mark, such as "é"
            // into "e" and an accent; the mark is dropped below.
            foreach (char raw in (typed ?? string.Empty).Normalize(System.Text.NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(raw) == UnicodeCategory.NonSpacingMark) continue;

                char c = char.ToLowerInvariant(raw);
                string kept;
                // Anything else, symbols and letters of other scripts alike, keeps nothing.
                if (!Spelled.TryGetValue(c, out kept)) kept = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? new string(c, 1) : string.Empty;

                if (kept.Length == 0)
                {
                    // A word broken by an apostrophe — "Trader's" — reads as one word:
                    // the apostrophe itself is nothing to keep.
                    if (c != '\'' && c != '\u2019') gap = true;
                    continue;
                }

                // An underscore goes in only before a kept character, so leading and trailing
                // separators never show: "  White  Station!" becomes white_station.
                if (gap && word.Length > 0) word.Append('_');
                gap = false;
                word.Append(kept);
            }

            string slug = word.ToString();
            // A cut that lands on a gap loses its trailing underscore, so the slug can come out
            // shorter than MaxLength.
            return slug.Length <= MaxLength ? slug : slug.Substring(0, MaxLength).TrimEnd('_');
        }

        /// <summary>
        /// The id a typed name turns into: the slug when there is one, else the fallback's
        /// slug, else "new" — never one that is already in use.
        /// </summary>
        /// <param name="taken">Ids already taken, <paramref name="idPrefix"/> included in them.</param>
        /// <param name="displayName">The words as typed, when they made the id; otherwise the id made readable.</param>
        public static string Pick(string typed, string fallback, string idPrefix, IEnumerable<string> taken, out string displayName)
        {
            string words = (typed ?? string.Empty).Trim();
            string wanted = Slug(words);
            // A one-character slug is too thin to be an id, so a single letter falls back too.
            if (wanted.Length < 2)
            {
                wanted = Slug(fallback);
                if (wanted.Length < 2) wanted = "new";
            }

            HashSet<string> now = new HashSet<string>(taken ?? Array.Empty<string>(), StringComparer.Ordinal);
            string id = wanted;
            int next = 2;
            // Suffixes start at 2: white_station, then white_station_2, white_station_3. A
            // suffixed id can pass MaxLength.
            while (now.Contains(idPrefix + id)) { id = wanted + "_" + next.ToString(CultureInfo.InvariantCulture); next++; }

            // The same test as above, so the typed words name the thing only when they made the
            // id, with or without a suffix.
            bool typedWordsMadeTheId = Slug(words).Length >= 2;
            displayName = typedWordsMadeTheId
                ? (words.Length > 64 ? words.Substring(0, 64).TrimEnd() : words)
                : Readable(id);
            return id;
        }

        /// <summary>white_station read back as "White Station".</summary>
        public static string Readable(string name)
        {
            // Empty parts are dropped, so every part has a first letter; only that letter changes
            // case.
            return string.Join(" ",
                (name ?? string.Empty).Split(new[] { '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
        }
    }
}
