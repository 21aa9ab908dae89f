// Stand-in for another mod, Epic Loot (magic items dropped by creatures), which can't be had here. Only its plug-in
// id, which ALIVE's SentryLoot orders its corpse patch after, and the switch that ALIVE's OtherMods turns off for a
// sentry's kill, doing their work plainly: a creature's death drops a magic item while the switch is on (it is on again
// after each death), and its corpse keeps the creature's name and lucky rolls.
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "1.0.0")]
    public sealed class EpicLootPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(EpicLootDropsHelper));
        }
    }

    [HarmonyPatch]
    public static class EpicLootDropsHelper
    {
        private static readonly Random Dice = new Random();

        /// <summary>Whether the death being handled drops its magic item.</summary>
        public static bool InstantDropsEnabled { get; set; } = true;

        // After the other prefixes on the death, which may turn the switch off for it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath)), HarmonyPriority(Priority.Last)]
        private static void Died(Character __instance)
        {
            if (__instance.IsPlayer()) return;
            EpicLootPlugin.Log.LogInfo("Epic Loot: " + Utils.GetPrefabName(__instance.gameObject)
                                       + (InstantDropsEnabled ? " drops a magic item." : " drops no magic item: its drops are off for this death."));
            InstantDropsEnabled = true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
        private static void Corpse(CharacterDrop characterDrop, ZNetView ___m_nview)
        {
            var character = characterDrop == null ? null : characterDrop.GetComponent<Character>();
            if (character == null || ___m_nview == null || !___m_nview.IsValid()) return;
            ___m_nview.GetZDO().Set("characterName", character.m_name);
            ___m_nview.GetZDO().Set("el-lky-rolls", Dice.Next(1, 4));
        }
    }
}
