using System;
using System.Collections.Generic;
using System.Globalization;

namespace ALIVE.Core.Content.Npcs
{
    /// <summary>
    /// What a sentry is wearing and holding, boiled down to the part of it that changes a
    /// fight: their weapon, their shield, their armour, how they hit and how easily they go down.
    /// </summary>
    public sealed class SentryKit
    {
        /// <summary>The four armour slots, head to toe.</summary>
        public static readonly IReadOnlyList<string> ArmourSlots = new[]
        {
            "helmet", "chest", "legs", "shoulder",
        };

        /// <summary>A weapon held in the hand and used up close.</summary>
        public static bool IsWeapon(string itemType, string skill)
            => (itemType == "OneHandedWeapon"
                || itemType == "TwoHandedWeapon"
                || itemType == "TwoHandedWeaponLeft")
               && !IsRanged(itemType, skill);

        /// <summary>A bow, a crossbow, or staff magic — things that fire rather than meeting you
        /// at arm's length.</summary>
        public static bool IsRanged(string itemType, string skill)
            => itemType == "Bow"
               || skill == "Bows"
               || skill == "Crossbows"
               || skill == "ElementalMagic"
               || skill == "BloodMagic";

        /// <summary>They need both hands, and so have no shield.</summary>
        public static bool IsTwoHanded(string itemType)
            => itemType == "TwoHandedWeapon" || itemType == "TwoHandedWeaponLeft";

        /// <summary>
        /// The kit a sentry carries. <paramref name="item"/> reads one item's type and skill;
        /// <c>null</c> is an item we cannot read at all. <paramref name="notes"/> is told what did
        /// not fit — a weapon the sentry will not use yet, a shield behind a two-hander, no weapon.
        /// </summary>
        /// <param name="held">which slot the wearer has which item in: only the hands and the
        /// <see cref="ArmourSlots"/> are kept.</param>
        public static SentryKit From(IReadOnlyDictionary<string, string> held, Func<string, (string itemType, string skill)?> item,
            double health, double damage, ICollection<string> notes)
        {
            // Both arguments are required. A null notes only means nothing is recorded.
            if (held == null) throw new ArgumentNullException(nameof(held));
            if (item == null) throw new ArgumentNullException(nameof(item));

            // A missing slot and an empty item both read as the empty string, which is why later
            // checks test Length > 0.
            string Held(string slot) => held.TryGetValue(slot, out var v) && !string.IsNullOrEmpty(v) ? v : string.Empty;

            string right = Held("right_hand");
            string left = Held("left_hand");
            (string itemType, string skill)? rightItem = right.Length > 0 ? item(right) : null;
            (string itemType, string skill)? leftItem = left.Length > 0 ? item(left) : null;

            // Strong hand first.
            bool rightWeapon = right.Length > 0 && (rightItem == null || IsWeapon(rightItem.Value.itemType, rightItem.Value.skill));
            // The two hands are treated differently. An unreadable right-hand item still counts as
            // the weapon, but an unreadable left-hand item never does.
            bool leftWeapon = left.Length > 0 && leftItem != null && IsWeapon(leftItem.Value.itemType, leftItem.Value.skill);

            // The left hand's weapon is used only when the right hand is empty. A right hand
            // holding a bow or a shield leaves the sentry with no weapon, even with a sword in the
            // left.
            string weapon = rightWeapon ? right : right.Length == 0 && leftWeapon ? left : string.Empty;
            (string itemType, string skill)? weaponItem = weapon == right ? rightItem : leftItem;
            // A shield is only taken from the left hand.
            string shield = left.Length > 0 && leftItem != null && leftItem.Value.itemType == "Shield" ? left : string.Empty;

            // A bow or a staff is still held, it just is not what the sentry fights with yet.
            if (rightItem != null && IsRanged(rightItem.Value.itemType, rightItem.Value.skill))
                notes?.Add("“" + right + "” in their right hand is not used to fight yet (bows, crossbows and staffs come later).");
            // Each hand is checked on its own, so a ranged item in both hands gives two notes.
            if (leftItem != null && IsRanged(leftItem.Value.itemType, leftItem.Value.skill))
                notes?.Add("“" + left + "” in their left hand is not used to fight yet (bows, crossbows and staffs come later).");

            // A two-handed weapon leaves no hand for a shield.
            if (weapon.Length > 0 && weaponItem != null && IsTwoHanded(weaponItem.Value.itemType) && shield.Length > 0)
            {
                notes?.Add("“" + weapon + "” takes both hands, so the shield “" + shield + "” is not used.");
                // The dropped shield is left out of the kit as well as noted.
                shield = string.Empty;
            }

            // This also covers an empty right hand with no usable weapon in the left.
            if (weapon.Length == 0)
                notes?.Add("They hold no weapon they can use, so they fight with their fists.");

            // Armour follows the order of ArmourSlots, with an empty string for each slot not
            // worn.
            var armour = new string[ArmourSlots.Count];
            for (int i = 0; i < armour.Length; i++) armour[i] = Held(ArmourSlots[i]);

            // Health and damage are stored as given here. Only TryParse clamps them to NpcSentry's
            // ranges.
            return new SentryKit { Weapon = weapon, Shield = shield, Armour = armour, Health = health, Damage = damage };
        }

        public string Weapon { get; init; } = string.Empty;
        public string Shield { get; init; } = string.Empty;

        /// <summary>Head, chest, legs, shoulder. Empty where nothing is worn.</summary>
        public IReadOnlyList<string> Armour { get; init; } = new[] { string.Empty, string.Empty, string.Empty, string.Empty };
        public double Health { get; init; } = NpcSentry.DefaultHealth;
        public double Damage { get; init; } = 1.0;

        /// <summary>
        /// Eight ';'-separated fields: weapon, shield, four armour slots, health, damage. For
        /// example, "sword;;helmet;;;;300;1". Clean strips ';' from names so none can shift the
        /// fields, and a short Armour list is padded with empties.
        /// </summary>
        public string ToKey()
        {
            var parts = new List<string> { Clean(Weapon), Clean(Shield) };
            for (int i = 0; i < ArmourSlots.Count; i++) parts.Add(i < Armour.Count ? Clean(Armour[i]) : string.Empty);
            parts.Add(Health.ToString("0.##", CultureInfo.InvariantCulture));
            parts.Add(Damage.ToString("0.###", CultureInfo.InvariantCulture));
            return string.Join(";", parts);
        }

        /// <summary>
        /// On failure the result is a default kit, never null. Item names are taken as they stand,
        /// while health and damage are clamped.
        /// </summary>
        public static bool TryParse(string key, out SentryKit kit)
        {
            kit = new SentryKit();
            if (string.IsNullOrEmpty(key)) return false;
            string[] parts = key.Split(';');
            // Exactly eight fields, matching ToKey.
            if (parts.Length != 8) return false;
            if (!double.TryParse(parts[6], NumberStyles.Float, CultureInfo.InvariantCulture, out double health)) return false;
            if (!double.TryParse(parts[7], NumberStyles.Float, CultureInfo.InvariantCulture, out double damage)) return false;
            kit = new SentryKit
            {
                Weapon = parts[0],
                Shield = parts[1],
                Armour = new[] { parts[2], parts[3], parts[4], parts[5] },
                Health = Math.Max(NpcSentry.MinHealth, Math.Min(NpcSentry.MaxHealth, health)),
                Damage = Math.Max(NpcSentry.MinDamage, Math.Min(NpcSentry.MaxDamage, damage)),
            };
            return true;
        }

        /// <summary>
        /// Null becomes empty, ';' is removed and the ends are trimmed.
        /// </summary>
        private static string Clean(string s) => (s ?? string.Empty).Replace(";", string.Empty).Trim();
    }
}
