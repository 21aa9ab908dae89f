// Stand-in for another mod, Elite Creatures Reborn (it makes some creatures elites), which can't be had here. Only its
// plug-in id and the patch class that ALIVE's EliteLink looks up: when a creature wakes, CharacterLifecyclePatch.Attach
// makes it an elite, each creature by the chance in this mod's settings, and once (its object keeps the mark).
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace EliteCreaturesReborn
{
    [BepInPlugin("gglasgow.elitecreaturesreborn", "Elite Creatures Reborn", "1.0.0")]
    public sealed class ElitePlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> Chance;

        private void Awake()
        {
            Log = Logger;
            Chance = Config.Bind("Elites", "Chance", 1f, "The chance (0 to 1) that a creature becomes an elite.");
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(Patches.CharacterLifecyclePatch));
        }
    }
}

namespace EliteCreaturesReborn.Patches
{
    [HarmonyPatch]
    public static class CharacterLifecyclePatch
    {
        private static readonly Random Dice = new Random();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        private static void Woke(Character __instance) => Attach(__instance);

        /// <summary>An elite has twice its health and its name marked.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Attach(Character character)
        {
            var view = character == null || character.IsPlayer() ? null : character.GetNView();
            var zdo = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
            if (zdo == null || zdo.GetBool("ecr_looked")) return;
            zdo.Set("ecr_looked", true);
            if (Dice.NextDouble() >= ElitePlugin.Chance.Value) return;
            zdo.Set("ecr_elite", true);
            character.SetMaxHealth(character.GetMaxHealth() * 2f);
            character.SetHealth(character.GetMaxHealth());
            ElitePlugin.Log.LogInfo("Elite Creatures Reborn: " + Utils.GetPrefabName(character.gameObject) + " " + zdo.m_uid + " is an elite.");
        }
    }
}
