/*
 * Applies the per-creature settings stored in a creature's ZDO once it wakes, then lets the game's
 * damage, drop, enmity and hurt hooks consult them. Awake reads the ZDO once and caches the values
 * on an AliveCreatureMark component. The Damage, Drops and Enemy patches look only at that mark,
 * so a creature without it keeps the game's behaviour. Hurt writes the angry flag back to the ZDO,
 * and the mark reads that flag live, which ends a passive creature's calm.
 */
using System;
using ALIVE.Core.Diagnostics;
using HarmonyLib;

namespace ALIVE.Client
{
    // Applies what an ALIVE creature carries in its ZDO: its size, damage factor, faction,
    // resistances, whether it drops loot, and whether it stays calm towards players until hurt.
    [HarmonyPatch]
    internal static class CreaturePatches
    {
        /// <summary>
        /// Shared by every creature, so only the first failure in the whole session is logged;
        /// later ones are silent.
        /// </summary>
        private static bool _saidFailed;

        // Once a marked creature wakes, its settings are read from the ZDO and applied. A failure
        // is logged once.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void Awake(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer()) return;
                var view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return;
                var zdo = view.GetZDO();
                // Only creatures whose ZDO carries a non-empty alive_creature entry are changed;
                // every other creature keeps its prefab settings untouched.
                if (zdo == null || zdo.GetString("alive_creature", string.Empty).Length == 0) return;
                var mark = __instance.gameObject.GetComponent<AliveCreatureMark>();
                // An existing mark is reused, so a creature that wakes again does not end up with
                // a second component.
                if (mark == null) mark = __instance.gameObject.AddComponent<AliveCreatureMark>();
                mark.View = view;
                // A missing value gives 1, and anything outside 0.1 to 20 is pulled to the nearest
                // bound: 30 becomes 20 and 0 becomes 0.1.
                mark.Damage = UnityEngine.Mathf.Clamp(zdo.GetFloat("alive_cr_damage", 1f), 0.1f, 20f);
                mark.Passive = zdo.GetInt("alive_cr_passive", 0) == 1;
                mark.NoDrops = zdo.GetInt("alive_cr_nodrops", 0) == 1;
                var scale = zdo.GetFloat("alive_cr_scale", 1f);
                // The scale multiplies the current local scale rather than replacing it, so 2 on a
                // prefab scaled 1.2 gives 2.4. Values outside 0.25 to 4, or within 0.001 of 1,
                // leave the size alone.
                if (scale >= 0.25f && scale <= 4f
                    && UnityEngine.Mathf.Abs(scale - 1f) > 0.001f)
                    __instance.transform.localScale *= scale;
                var faction = zdo.GetString("alive_cr_faction", string.Empty);
                // The faction name must match an enum name exactly, since case is not ignored; an
                // unknown name keeps the prefab's faction.
                if (faction.Length > 0 && Enum.TryParse(faction, false,
                        out Character.Faction chosen))
                    __instance.m_faction = chosen;
                var resists = zdo.GetString("alive_cr_resist", string.Empty);
                if (resists.Length > 0)
                    __instance.m_damageModifiers = Resist(__instance.m_damageModifiers, resists);
            }
            catch (Exception exception)
            {
                if (_saidFailed) return;
                _saidFailed = true;
                // The message goes through the log held by PlaceCreaturePatches; when that log is
                // null, nothing is written.
                PlaceCreaturePatches.Log?.Warning("ALIVE: a creature's changes could not be applied in "
                    + PlaceCreaturePatches.Game + ": " + exception.Message);
            }
        }

        // The creature's attack damage, scaled by its damage factor.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
        private static void Damage(Humanoid ___m_character, ref float __result)
        {
            if (___m_character == null) return;
            var mark = ___m_character.GetComponent<AliveCreatureMark>();
            // The game's level factor is multiplied by the mark's factor: level factor 1.2 with
            // damage 1.5 gives 1.8. Without a mark, the result is left as it was.
            if (mark != null) __result = __result * mark.Damage;
        }

        // A creature set to drop nothing rolls an empty loot list.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static bool Drops(CharacterDrop __instance,
            ref System.Collections.Generic.List<System.Collections.Generic.KeyValuePair
                <UnityEngine.GameObject, int>> __result)
        {
            var mark = __instance == null ? null : __instance.GetComponent<AliveCreatureMark>();
            if (mark == null || !mark.NoDrops) return true;
            __result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair
                <UnityEngine.GameObject, int>>();
            // Returning false skips the game's own roll, so the empty list set above is what
            // callers receive.
            return false;
        }

        // A passive creature and a player are no enemies, whichever way round they are asked,
        // until the creature has been angered.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
        private static void Enemy(Character a, Character b, ref bool __result)
        {
            // This patch can only turn enemies into non-enemies. A pair the game already finds
            // friendly is never changed.
            if (!__result) return;
            // Both orders are tried because the creature may be passed as either argument.
            if (Calm(a, b) || Calm(b, a)) __result = false;
        }

        // A passive creature hurt by a player turns angry; the owner of its ZDO records that.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void Hurt(Character __instance, HitData hit)
        {
            try
            {
                var mark = __instance == null ? null : __instance.GetComponent<AliveCreatureMark>();
                if (mark == null || !mark.Passive || hit == null) return;
                var attacker = hit.GetAttacker();
                if (attacker == null || !attacker.IsPlayer()) return;
                var view = mark.View;
                // Only the ZDO's owner writes the flag; on other peers the hit changes nothing
                // here.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                var zdo = view.GetZDO();
                // The flag is only ever set, never cleared here. Since Angry reads it straight
                // from the ZDO, the creature stops being calm wherever that flag is seen.
                if (!zdo.GetBool("alive_cr_angry", false)) zdo.Set("alive_cr_angry", true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True only when other is a player and creature carries a mark that is passive and not yet
        /// angry.
        /// </summary>
        private static bool Calm(Character creature, Character other)
        {
            if (creature == null || other == null || !other.IsPlayer()) return false;
            var mark = creature.GetComponent<AliveCreatureMark>();
            return mark != null && mark.Passive && !mark.Angry;
        }

        // Comma-separated "type=modifier" pairs set the creature's damage modifiers. Unknown types
        // and words are skipped; what is not named keeps the game's value.
        private static HitData.DamageModifiers Resist(HitData.DamageModifiers mods, string text)
        {
            // Example: "fire=weak, frost = immune,bad" sets fire to Weak and frost to Immune.
            // "bad" has no '=' and is skipped, and so is a pair starting with '='.
            foreach (var pair in text.Split(','))
            {
                var split = pair.IndexOf('=');
                if (split <= 0) continue;
                var type = pair.Substring(0, split).Trim();
                if (!Modifier(pair.Substring(split + 1).Trim(), out var modifier)) continue;
                switch (type)
                {
                    case "blunt": mods.m_blunt = modifier; break;
                    case "slash": mods.m_slash = modifier; break;
                    case "pierce": mods.m_pierce = modifier; break;
                    case "chop": mods.m_chop = modifier; break;
                    case "pickaxe": mods.m_pickaxe = modifier; break;
                    case "fire": mods.m_fire = modifier; break;
                    case "frost": mods.m_frost = modifier; break;
                    case "lightning": mods.m_lightning = modifier; break;
                    case "poison": mods.m_poison = modifier; break;
                    case "spirit": mods.m_spirit = modifier; break;
                }
            }
            // The modified value is returned so the caller can assign it back to the creature.
            return mods;
        }

        /// <summary>
        /// Matching is exact and case-sensitive. An unknown word returns false with Normal as the
        /// out value, and Resist ignores that value.
        /// </summary>
        private static bool Modifier(string word, out HitData.DamageModifier modifier)
        {
            switch (word)
            {
                case "normal": modifier = HitData.DamageModifier.Normal; return true;
                case "resistant": modifier = HitData.DamageModifier.Resistant; return true;
                case "very_resistant": modifier = HitData.DamageModifier.VeryResistant; return true;
                case "slightly_resistant": modifier = HitData.DamageModifier.SlightlyResistant; return true;
                case "weak": modifier = HitData.DamageModifier.Weak; return true;
                case "very_weak": modifier = HitData.DamageModifier.VeryWeak; return true;
                case "slightly_weak": modifier = HitData.DamageModifier.SlightlyWeak; return true;
                case "immune": modifier = HitData.DamageModifier.Immune; return true;
                case "ignore": modifier = HitData.DamageModifier.Ignore; return true;
            }
            modifier = HitData.DamageModifier.Normal;
            return false;
        }
    }

    // The settings read from an ALIVE creature's ZDO, kept on the creature; whether it is angry is
    // read from the ZDO each time.
    internal sealed class AliveCreatureMark : UnityEngine.MonoBehaviour
    {
        internal ZNetView View
        {
            get; set;
        }
        internal bool Passive
        {
            get; set;
        }
        internal bool NoDrops
        {
            get; set;
        }
        internal bool Angry
        {
            get
            {
                // Read from the ZDO on every call rather than cached, so a flag set by the owner
                // in Hurt takes effect without refreshing the mark.
                return View != null && View.IsValid()
                    && View.GetZDO().GetBool("alive_cr_angry", false);
            }
        }

        internal float Damage
        {
            get; set;
        } = 1f;
    }
}
