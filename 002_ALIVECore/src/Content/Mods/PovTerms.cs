using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ALIVE.Core.Content.Mods
{
    /// <summary>
    /// Path of Valheiman's words and values: the plugin id, the rarity names and their order,
    /// the path names, the 5,000-XP grant cap.
    /// </summary>
    public static class PovTerms
    {
        /// <summary>The mod's plugin id.</summary>
        public const string PluginId = "prirazo.pathofvalheiman";

        /// <summary>The name players know it by.</summary>
        public const string Name = "Path of Valheiman";

        /// <summary>The most XP one grant may carry.</summary>
        public const int MaxXpPerCall = 5000;

        /// <summary>The shape of an id.</summary>
        private static readonly Regex IdShape = new Regex("^[a-z0-9][a-z0-9_.-]{0,47}$",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

        /// <summary>
        /// Null is not an id. An id is 1 to 48 characters of lower-case letters, digits, '_', '.'
        /// and '-', starting with a letter or digit. A match taking longer than 50 ms throws
        /// RegexMatchTimeoutException.
        /// </summary>
        public static bool IsId(string id) => id != null && IdShape.IsMatch(id);

        /// <summary>Common → Magic → Rare → Unique → Legendary, lowest first. A name we do not
        /// know ranks below all of them.</summary>
        public static IReadOnlyList<string> Rarities { get; } = new[] { "common", "magic", "rare", "unique", "legendary" };

        /// <summary>
        /// Rarities without "common".
        /// </summary>
        public static IReadOnlyList<string> RaritiesAbove { get; } = new[] { "magic", "rare", "unique", "legendary" };

        /// <summary>
        /// Compared ignoring case. Null or an unknown name gives -1.
        /// </summary>
        public static int RarityRank(string name)
        {
            for (int i = 0; i < Rarities.Count; i++)
                if (string.Equals(Rarities[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// Any rank but 1 to 4, including -1 for an unknown name, gives "Common".
        /// </summary>
        public static string RarityTitle(int rank)
        {
            switch (rank)
            {
                case 1: return "Magic";
                case 2: return "Rare";
                case 3: return "Unique";
                case 4: return "Legendary";
                default: return "Common";
            }
        }

        /// <summary>The kinds of XP the mod knows.</summary>
        public static IReadOnlyList<string> XpKinds { get; } = new[]
        {
            "Combat", "Kills", "Crafting", "Gathering", "Mining", "Building", "Travel", "Map",
        };

        /// <summary>
        /// Valheiman's six paths, by id and title.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, string>> Paths { get; } = new[]
        {
            new KeyValuePair<string, string>("dreng", "Dreng"),
            new KeyValuePair<string, string>("skitalets", "Skitalets"),
            new KeyValuePair<string, string>("koldun", "Koldun"),
            new KeyValuePair<string, string>("ratnik", "Ratnik"),
            new KeyValuePair<string, string>("trickster", "Trickster"),
            new KeyValuePair<string, string>("warden", "Warden"),
        };

        /// <summary>
        /// Known ids match ignoring case. Any other id just has its first letter raised, so
        /// "berserker" gives "Berserker". Null or empty gives an empty title.
        /// </summary>
        public static string PathTitle(string id)
        {
            foreach (KeyValuePair<string, string> p in Paths)
                if (string.Equals(p.Key, id, StringComparison.OrdinalIgnoreCase)) return p.Value;
            return string.IsNullOrEmpty(id) ? string.Empty : char.ToUpperInvariant(id[0]) + id.Substring(1);
        }
    }
}
