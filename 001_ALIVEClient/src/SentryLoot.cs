using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client
{
    // What a character killed by a sentry leaves behind: nothing of its own,
    // and nothing of Epic Loot's either.
    [HarmonyPatch]
    internal static class SentryLoot
    {
        // The drops of characters a sentry killed; destroyed ones are cleared out
        // once the set grows.
        private static readonly HashSet<CharacterDrop> Spoiled = new HashSet<CharacterDrop>();

        /// <summary>
        /// Null is ignored. Unity makes a destroyed drop compare equal to null, so the sweep runs
        /// only past 64 entries and drops those.
        /// </summary>
        internal static void Spoil(CharacterDrop drops)
        {
            if (drops == null) return;
            if (Spoiled.Count > 64) Spoiled.RemoveWhere(d => d == null);
            Spoiled.Add(drops);
        }

        internal static bool IsSpoiled(CharacterDrop drops)
            => drops != null && Spoiled.Count > 0 && Spoiled.Contains(drops);

        /// <summary>
        /// Last priority, so entries added by other postfixes are cleared as well. The caller's
        /// list is emptied in place.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList"), HarmonyPriority(Priority.Last)]
        private static void Empty(CharacterDrop __instance,
                                  List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result != null && IsSpoiled(__instance)) __result.Clear();
        }

        // Runs after Epic Loot's own patch of the corpse, so what it wrote there
        // is cleared.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ragdoll), "Setup"), HarmonyPriority(Priority.Last)]
        [HarmonyAfter("randyknapp.mods.epicloot")]
        private static void Bare(CharacterDrop characterDrop, ZNetView ___m_nview)
        {
            // Corpses of characters a sentry did not kill are left untouched.
            if (!IsSpoiled(characterDrop) || ___m_nview == null || !___m_nview.IsValid()) return;
            ZDO zdo = ___m_nview.GetZDO();
            if (zdo == null) return;
            // Only written when set, so an unchanged corpse is left alone.
            if (zdo.GetString(EpicLootName) != string.Empty) zdo.Set(EpicLootName, string.Empty);
            if (zdo.GetInt(EpicLootLuckyRolls) != 0) zdo.Set(EpicLootLuckyRolls, 0);
        }

        /// <summary>
        /// These keys must match the ones Epic Loot writes on the corpse.
        /// </summary>
        private const string EpicLootName = "characterName";
        private const string EpicLootLuckyRolls = "el-lky-rolls";
    }
}
