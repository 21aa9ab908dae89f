/*
 * Replaces placeholder tokens in dialogue text with strings from a caller-supplied dictionary, and
 * optionally with runtime values from a lookup callback. Fill scans the text once, character by
 * character. On '{', '%' or '$' it tries to resolve a token and append its value; otherwise it
 * copies the character. Brace and dollar keys go through Aliases, and percent keys through the
 * case-insensitive Percent table, before the dictionary lookup. A token that does not resolve is
 * kept as written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ALIVE.Server.Runtime
{
    // Mod-side placeholder substitution for structured dialogue.
    // Syntax: {key}, %key%, $key / $key.subkey, and %kind:arg%
    // named runtime values (quest/counter/var/line/answer). No formula/code
    // evaluation. Single-pass: a substituted value is never re-scanned, so
    // player text equal to "{player.name}" is output literally and named
    // lookups can nest to only one level after the outer text.
    // A NULL lookup source yields NO named substitution (deterministic
    // standalone fixtures); callers supply one only at display points.
    public static class DialogueText
    {
        public const string PlayerName = "player.name";
        public const string NpcName = "npc.display_name";
        public const string NpcSubtitle = "npc.subtitle";
        public const string QuestName = "quest.display_name";
        public const string CurrencySymbol = "currency.symbol";
        public const string Current = "current";
        public const string Required = "required";
        public const string Left = "left";
        public const string Handed = "handed";
        public const string Item = "item";
        public const string PovPath = "pov.path";
        public const string PovLevel = "pov.level";
        public const string Reputation = "reputation";
        public const string PlaceReputation = "placereputation";
        public const string Place = "place";

        /// <summary>
        /// Named compares the lowercased text before the colon against these, so %QUEST:x% is
        /// accepted too.
        /// </summary>
        public static readonly IReadOnlyList<string> NamedKinds = new[]
        { "quest", "counter", "var", "line", "answer" };

        /// <summary>
        /// Used only by TryValue for brace and dollar tokens, and case-sensitive. A key not listed
        /// here is looked up as written, so {npc.display_name} still resolves.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
        {
            ["player_name"] = PlayerName,
            ["npc_name"] = NpcName,
            ["npc.name"] = NpcName,
            ["player"] = PlayerName,
        };

        /// <summary>
        /// Percent tokens resolve only through this table: %PlayerName% maps to player.name, while
        /// an unlisted %foo% is never looked up in the values dictionary.
        /// </summary>
        private static readonly Dictionary<string, string> Percent = new(StringComparer.OrdinalIgnoreCase)
        {
            ["playername"] = PlayerName, ["player_name"] = PlayerName, ["player.name"] = PlayerName, ["player"] = PlayerName,
            ["npcname"] = NpcName, ["npc_name"] = NpcName, ["npc.name"] = NpcName, ["npc.display_name"] = NpcName, ["npc"] = NpcName,
            ["npcsubtitle"] = NpcSubtitle, ["npc.subtitle"] = NpcSubtitle,
            ["questname"] = QuestName, ["quest_name"] = QuestName, ["quest.display_name"] = QuestName, ["quest"] = QuestName,
            ["currency"] = CurrencySymbol, ["currencysymbol"] = CurrencySymbol, ["currency.symbol"] = CurrencySymbol,
            ["current"] = Current, ["required"] = Required, ["left"] = Left, ["handed"] = Handed, ["item"] = Item,
            ["pov_path"] = PovPath, ["pov.path"] = PovPath, ["povpath"] = PovPath,
            ["pov_level"] = PovLevel, ["pov.level"] = PovLevel, ["povlevel"] = PovLevel,
            ["reputation"] = Reputation, ["placereputation"] = PlaceReputation, ["place_reputation"] = PlaceReputation,
            ["place"] = Place,
        };

        /// <summary>
        /// A bare '$' does not count here, only the "$player." or "$npc." prefixes. Text whose only
        /// token is "$gold" is returned unchanged by Fill even when values holds "gold".
        /// </summary>
        public static bool HasPlaceholders(string text)
        {
            return !string.IsNullOrEmpty(text) &&
                (text.Contains('{', StringComparison.Ordinal) || text.Contains('%', StringComparison.Ordinal) ||
                    text.Contains("$player.", StringComparison.Ordinal) || text.Contains("$npc.", StringComparison.Ordinal));
        }

        public static string Fill(string text, IReadOnlyDictionary<string, string> values)
        {
            return Fill(text, values, null, 0);
        }

        public static string Fill(
            string text,
            IReadOnlyDictionary<string, string> values,
            Func<string, string, string> lookup)
        {
            return Fill(text, values, lookup, 0);
        }

        private static string Fill(
            string text,
            IReadOnlyDictionary<string, string> values,
            Func<string, string, string> lookup,
            int depth)
        {
            // This check runs before the placeholder test, so a null dictionary throws even for
            // plain text.
            if (values == null) throw new ArgumentNullException("values");
            // Null text comes back as an empty string, not null.
            if (!HasPlaceholders(text)) return text ?? string.Empty;
            var source = text;
            var output = new StringBuilder(source.Length + 16);
            for (var i = 0; i < source.Length; i++)
            {
                var c = source[i];
                if (c == '{')
                {
                    // Pairs with the first '}' after the brace, and the inner key may be 1 to 39
                    // characters. For "{player.name}", i=0 and j=12, giving an 11-character key.
                    var j = source.IndexOf('}', i + 1);
                    string value;
                    if (j > i + 1 && j - i <= 40 && TryValue(source.Substring(i + 1, j - i - 1), values, out value))
                    { output.Append(value); i = j; continue; }
                }
                else if (c == '%')
                {
                    // Named tokens may span up to 159 inner characters. Plain percent tokens are
                    // capped at 39 further down.
                    var j = source.IndexOf('%', i + 1);
                    // quest:<id> / counter:<key> / var:<key> / line:<key> /
                    // answer:<key> — runtime values resolved via $LOOKUP.
                    // Single-pass: a resolved value is NEVER re-scanned
                    // (player text cannot re-expand). Nested tokens INSIDE
                    // a lookup value are filled exactly once — at depth 1
                    // only (lookup-supplied durable text may embed one
                    // structured token; it is NEVER scanned again).
                    string kind; string arg;
                    // If the lookup returns null, the plain branch below also fails because Plain
                    // rejects ':'. The token is then copied literally.
                    if (lookup != null && j > i + 1 && j - i <= 160 && Named(source, i + 1, j, out kind, out arg))
                    {
                        var fetched = lookup(kind, arg);
                        if (fetched != null)
                        {
                            output.Append(depth == 0 && HasPlaceholders(fetched)
                                ? Fill(fetched, values, lookup, depth + 1) : fetched);
                            // Setting i to the closing '%' lets the loop increment step past it.
                            i = j;
                            continue;
                        }
                    }
                    string value; string alias;
                    // On failure only the opening '%' is emitted, and the scan resumes at the next
                    // character. In "50% off %player%", the '%' at index 2 pairs with index 8 and
                    // fails on the spaces. The '%' at index 8 then pairs with index 15 and
                    // resolves.
                    if (j > i + 1 && j - i <= 40 && Plain(source, i + 1, j) &&
                        Percent.TryGetValue(source.Substring(i + 1, j - i - 1), out alias) &&
                        values.TryGetValue(alias, out value) && value != null)
                    { output.Append(value); i = j; continue; }
                }
                else if (c == '$')
                {
                    // Takes the longest run of letters, digits, '.' and '_'. Trailing dots are
                    // trimmed, so in "$player.name." the key is "player.name". Because i advances
                    // only by the key length, the final period is copied as ordinary text.
                    var j = i + 1;
                    while (j < source.Length && (char.IsLetterOrDigit(source[j]) || source[j] == '.' || source[j] == '_')) j++;
                    var token = source.Substring(i + 1, j - i - 1).TrimEnd('.');
                    string value;
                    // Once HasPlaceholders has passed for the text, any dollar key present in
                    // values resolves, not just player. and npc. ones.
                    if (token.Length > 0 && TryValue(token, values, out value))
                    { output.Append(value); i += token.Length; continue; }
                }
                output.Append(c);
            }
            return output.ToString();
        }

        private static bool Named(string t, int from, int to, out string kind, out string arg)
        {
            kind = string.Empty; arg = string.Empty;
            // The colon may be found beyond the token's closing '%'. The range test rejects that
            // case as well as an empty kind (colon at from) or an empty arg (colon at to-1).
            var colon = t.IndexOf(':', from);
            if (colon <= from || colon >= to - 1) return false;
            // Both parts are lowercased, so %Quest:Main/Intro% calls lookup("quest",
            // "main/intro").
            var k = t.Substring(from, colon - from).ToLowerInvariant();
            if (!NamedKinds.Contains(k)) return false;
            // A space or any other character outside letters, digits, _ / . - makes the whole
            // token fall back to literal text.
            for (var i = colon + 1; i < to; i++)
            {
                var c = t[i];
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '/' && c != '.' && c != '-') return false;
            }
            kind = k;
            arg = t.Substring(colon + 1, to - colon - 1).ToLowerInvariant();
            return true;
        }

        /// <summary>
        /// An empty range returns true, but every caller first ensures the token is non-empty.
        /// </summary>
        private static bool Plain(string t, int from, int to)
        {
            for (var i = from; i < to; i++)
            {
                var c = t[i];
                if (!char.IsLetterOrDigit(c) && c != '.' && c != '_') return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the alias, then reads the dictionary. A null stored value counts as missing, so
        /// the token stays literal.
        /// </summary>
        private static bool TryValue(string key, IReadOnlyDictionary<string, string> values, out string value)
        {
            string alias;
            var requested = Aliases.TryGetValue(key, out alias) ? alias : key;
            string candidate;
            if (values.TryGetValue(requested, out candidate) && candidate != null)
            { value = candidate; return true; }
            value = string.Empty;
            return false;
        }
    }
}
