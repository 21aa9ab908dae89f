/*
 * Turns author text such as alive:npc/greta_ashfell into a checked kind-plus-name value, and back
 * again. TryParse checks the whole length, then the prefix, the slash, the kind token and the
 * name, in that order. It stops at the first failure with a message the author can act on, and
 * Parse throws that same message. KindToken and TryParseKind are the two directions of one
 * spelling table, which ToString relies on. Equality, hashing and the operators all compare kind
 * and name ordinally.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ALIVE.Core.Content.Ids
{
    /// <summary>
    /// A global content identifier: "alive:&lt;kind&gt;/&lt;name&gt;".
    /// The kind in the text selects the registry, so no global table of naming
    /// rules exists.
    /// </summary>
    public readonly struct AliveId : IEquatable<AliveId>
    {
        public const string Prefix = "alive:";
        public const int NameMinLength = 2;
        public const int NameMaxLength = 64;
        /// <summary>
        /// This is checked before anything else. The longest valid id is 6 + 12 (trade_recipe) + 1
        /// + 64 = 83 characters, well under it.
        /// </summary>
        private const int MaxTextLength = 128;                 // kinds are short, so this is generous
        /// <summary>
        /// This is used only in the unknown-kind message. It must list the same kinds as KindToken
        /// and TryParseKind, or the hint would offer a spelling that fails.
        /// </summary>
        private const string KindList =
            "npc, dialogue, shop, quest, currency, trade_recipe, price_rule, flag, counter, landmark, emote, economy, creature, spawner, var, spot, npc_talk, board";

        /// <summary>
        /// The constructor is private, so each non-default instance comes from TryParse with a name
        /// that passed IsValidName.
        /// </summary>
        private AliveId(AliveIdKind kind, string name)
        {
            Kind = kind;
            Name = name;
        }

        public AliveIdKind Kind { get; }
        public string Name { get; }

        /// <summary>
        /// Only default(AliveId) has a null Name, and that is what TryParse hands out on failure.
        /// </summary>
        public bool IsEmpty => Name == null;

        /// <summary>Parses an id or throws <see cref="FormatException"/> with a repair hint.</summary>
        public static AliveId Parse(string text)
        {
            if (!TryParse(text, out var result, out var error))
                throw new FormatException(error);
            return result;
        }

        public static bool TryParse(string text, out AliveId id, [NotNullWhen(false)] out string? error)
        {
            id = default;

            if (text == null || text.Length == 0)
            {
                error = "An id is required.";
                return false;
            }
            if (text.Length > MaxTextLength)
            {
                error = string.Format(CultureInfo.InvariantCulture, "An id cannot be longer than {0} characters.", MaxTextLength);
                return false;
            }
            // The comparison is ordinal, so ALIVE:npc/x is rejected here with the prefix hint
            // rather than the upper-case one.
            if (!text.StartsWith(Prefix, StringComparison.Ordinal))
            {
                error = string.Format(CultureInfo.InvariantCulture,
                    "'{0}' must start with '{1}', for example alive:npc/greta_ashfell.", text, Prefix);
                return false;
            }

            // The search starts after the prefix; for alive:npc/greta_ashfell the slash is at
            // index 9. Only the first slash splits kind from name, so a later slash lands in the
            // name and fails its character check.
            int slash = text.IndexOf('/', Prefix.Length);
            if (slash < 0)
            {
                error = string.Format(CultureInfo.InvariantCulture, "'{0}' is missing the '/' between the kind and the name.", text);
                return false;
            }

            // For the example above this takes characters 6 to 8, which is npc. The text alive:/x
            // gives an empty token, which matches no kind.
            string token = text.Substring(Prefix.Length, slash - Prefix.Length);
            if (!TryParseKind(token, out var kind))
            {
                // A token such as NPC gets the lower-case hint instead of the kind list, because
                // the spelling is what needs changing.
                error = HasUpper(token)
                    ? string.Format(CultureInfo.InvariantCulture, "'{0}' uses upper case. Ids are lower case only; they are not converted for you.", text)
                    : string.Format(CultureInfo.InvariantCulture, "'{0}' is not a kind of content. Expected one of: {1}.", token, KindList);
                return false;
            }

            string name = text.Substring(slash + 1);
            if (!IsValidName(name, out error))
            {
                // The error is prefixed with the whole input, for example 'alive:npc/Greta': the
                // name uses upper case.
                error = string.Format(CultureInfo.InvariantCulture, "'{0}': {1}", text, error);
                return false;
            }

            id = new AliveId(kind, name);
            error = null;
            return true;
        }

        /// <summary>The kind's spelling, without parsing a whole id. Throws for a kind that has none.</summary>
        public static string KindToken(AliveIdKind kind)
        {
            // Each case must spell its kind exactly as TryParseKind accepts it, so ToString output
            // parses back to an equal id.
            switch (kind)
            {
                case AliveIdKind.Npc: return "npc";
                case AliveIdKind.Dialogue: return "dialogue";
                case AliveIdKind.Shop: return "shop";
                case AliveIdKind.Quest: return "quest";
                case AliveIdKind.Currency: return "currency";
                case AliveIdKind.TradeRecipe: return "trade_recipe";
                case AliveIdKind.PriceRule: return "price_rule";
                case AliveIdKind.Flag: return "flag";
                case AliveIdKind.Counter: return "counter";
                case AliveIdKind.Landmark: return "landmark";
                case AliveIdKind.Emote: return "emote";
                case AliveIdKind.Economy: return "economy";
                case AliveIdKind.Creature: return "creature";
                case AliveIdKind.Spawner: return "spawner";
                case AliveIdKind.Var: return "var";
                case AliveIdKind.Spot: return "spot";
                case AliveIdKind.NpcTalk: return "npc_talk";
                case AliveIdKind.Board: return "board";
                default: throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown content kind.");
            }
        }

        public bool Equals(AliveId other)
        {
            return Kind == other.Kind && string.Equals(Name, other.Name, StringComparison.Ordinal);
        }

        public override bool Equals([NotNullWhen(true)] object? obj)
        {
            return obj is AliveId other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // This hashes the same two fields with the ordinal comparer Equals uses, so equal
                // ids hash alike. unchecked lets the multiply wrap instead of throwing.
                return ((int)Kind * 397) ^ (Name == null ? 0 : StringComparer.Ordinal.GetHashCode(Name));
            }
        }

        public override string ToString()
        {
            // An empty id prints as the empty string, so KindToken is not reached for the kind a
            // default value carries.
            return IsEmpty ? string.Empty : Prefix + KindToken(Kind) + "/" + Name;
        }

        public static bool operator ==(AliveId left, AliveId right) { return left.Equals(right); }
        public static bool operator !=(AliveId left, AliveId right) { return !left.Equals(right); }

        private static bool TryParseKind(string token, out AliveIdKind kind)
        {
            switch (token)
            {
                case "npc": kind = AliveIdKind.Npc; return true;
                case "dialogue": kind = AliveIdKind.Dialogue; return true;
                case "shop": kind = AliveIdKind.Shop; return true;
                case "quest": kind = AliveIdKind.Quest; return true;
                case "currency": kind = AliveIdKind.Currency; return true;
                case "trade_recipe": kind = AliveIdKind.TradeRecipe; return true;
                case "price_rule": kind = AliveIdKind.PriceRule; return true;
                case "flag": kind = AliveIdKind.Flag; return true;
                case "counter": kind = AliveIdKind.Counter; return true;
                case "landmark": kind = AliveIdKind.Landmark; return true;
                case "emote": kind = AliveIdKind.Emote; return true;
                case "economy": kind = AliveIdKind.Economy; return true;
                case "creature": kind = AliveIdKind.Creature; return true;
                case "spawner": kind = AliveIdKind.Spawner; return true;
                case "var": kind = AliveIdKind.Var; return true;
                case "spot": kind = AliveIdKind.Spot; return true;
                case "npc_talk": kind = AliveIdKind.NpcTalk; return true;
                case "board": kind = AliveIdKind.Board; return true;
                default: kind = default; return false;
            }
        }

        private static bool IsValidName(string name, out string? error)
        {
            // Length is tested first, so a one-letter name reports its length even if it is also
            // upper case. The shortest name accepted has two characters, such as ab.
            if (name.Length < NameMinLength || name.Length > NameMaxLength)
            {
                error = string.Format(CultureInfo.InvariantCulture,
                    "the name must be {0} to {1} characters long.", NameMinLength, NameMaxLength);
                return false;
            }
            // This runs before the character rules, so Greta gets the upper-case hint rather than
            // a complaint about G.
            if (HasUpper(name))
            {
                error = "the name uses upper case. Ids are lower case only; they are not converted for you.";
                return false;
            }
            // The first character may not be _ or -, so _x fails while x_ and x-1 pass.
            if (!IsLowerAlnum(name[0]))
            {
                error = "the name must start with a lower-case letter or a digit.";
                return false;
            }
            for (int i = 1; i < name.Length; i++)
            {
                char c = name[i];
                // Any other character, including /, a space or a non-ASCII letter such as é, is
                // named in the error at its first occurrence.
                if (!IsLowerAlnum(c) && c != '_' && c != '-')
                {
                    error = string.Format(CultureInfo.InvariantCulture,
                        "'{0}' is not allowed. Use lower-case letters, digits, '_' and '-'.", c);
                    return false;
                }
            }
            error = null;
            return true;
        }

        private static bool IsLowerAlnum(char c)
        {
            // Only ASCII ranges count, so letters from other scripts are rejected.
            return (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
        }

        private static bool HasUpper(string s)
        {
            foreach (char c in s)
            {
                if (c >= 'A' && c <= 'Z') return true;
            }
            return false;
        }
    }
}
