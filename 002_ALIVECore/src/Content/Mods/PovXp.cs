using System;
using System.Globalization;

namespace ALIVE.Core.Content.Mods
{
    /// <summary>
    /// One grant of Path of Valheiman experience — where it goes and how much, so the two can
    /// never be chosen apart. <c>IsTree</c> chooses between a prestige family's own meter and
    /// a profession's.
    /// </summary>
    public sealed class PovXp
    {
        /// <summary>A prestige family's id, for a grant that belongs to one of the paths.</summary>
        public string Kind { get; init; } = string.Empty;

        /// <summary>A profession's id, when the grant belongs to none of them.</summary>
        public string Profession { get; init; } = string.Empty;

        /// <summary>
        /// Not checked against PovTerms.MaxXpPerCall here.
        /// </summary>
        public int Amount { get; init; }

        /// <summary>
        /// A non-empty Kind wins, and Profession is then ignored.
        /// </summary>
        public bool IsTree => Kind.Length > 0;

        /// <summary>The key this grant is filed under.</summary>
        public string GrantPrefab => IsTree ? "@pov:tree:" + Kind : "@pov:prof:" + Profession;

        public override string ToString() => Words(GrantPrefab, Amount);

        /// <summary>The same words for a grant known only by its key.</summary>
        public static string Words(string prefab, long amount)
        {
            // Only the two known prefixes give words. Null or any other key gives an empty string.
            // A profession key "@pov:prof:Mining" with 250 reads "250 Mining XP (PoV)".
            string a = amount.ToString(CultureInfo.InvariantCulture);
            if (prefab == null) return string.Empty;
            if (prefab.StartsWith("@pov:tree:", StringComparison.Ordinal)) return a + " PoV " + prefab.Substring("@pov:tree:".Length) + " XP";
            if (prefab.StartsWith("@pov:prof:", StringComparison.Ordinal)) return a + " " + prefab.Substring("@pov:prof:".Length) + " XP (PoV)";
            return string.Empty;
        }
    }
}
