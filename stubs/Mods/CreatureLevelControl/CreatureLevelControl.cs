// Stand-in for another mod, Creature Level & Loot Control (infusions, extra effects and boss affixes on creatures),
// which can't be had here. Only what ALIVE's AliveCreatures looks up (this assembly's name and its API class), doing
// the work plainly: when a creature wakes, each part that is on in this mod's settings gives it a value, unless its
// object already carries one (as ALIVE writes them), and the API answers from the settings and the object.
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace CreatureLevelControl
{
    [BepInPlugin("example.creaturelevelcontrol", "Creature Level & Loot Control", "1.0.0")]
    public sealed class CllcPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Infusions;
        internal static ConfigEntry<bool> ExtraEffects;
        internal static ConfigEntry<bool> Affixes;

        private void Awake()
        {
            Log = Logger;
            Infusions = Config.Bind("Creatures", "Infusions", true, "Creatures may carry an infusion.");
            ExtraEffects = Config.Bind("Creatures", "Extra effects", true, "Creatures may carry an extra effect.");
            Affixes = Config.Bind("Bosses", "Affixes", true, "Bosses may carry an affix.");
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(API));
        }
    }

    [HarmonyPatch]
    public static class API
    {
        /// <summary>The numbers the object keeps: zero is none, 1 and up a kind.</summary>
        private const string Effect = "CL&LC effect";
        private const string Infusion = "CL&LC infusion";
        private const int Infusions = 6, ExtraEffects = 6, BossAffixes = 7;
        private static readonly Random Dice = new Random();

        public static bool IsInfusionEnabled() => CllcPlugin.Infusions.Value;
        public static bool IsExtraEffectEnabled() => CllcPlugin.ExtraEffects.Value;
        public static bool IsAffixEnabled() => CllcPlugin.Affixes.Value;

        public static bool HasInfusionCreature(Character character) => Zdo(character)?.GetInt(Infusion) > 0;
        public static bool HasExtraEffectCreature(Character character) => Zdo(character)?.GetInt(Effect) > 0;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        private static void Woke(Character __instance)
        {
            var zdo = __instance.IsPlayer() || !__instance.GetNView().IsOwner() ? null : Zdo(__instance);
            if (zdo == null) return;
            bool boss = __instance.IsBoss();
            if (!Has(zdo, Effect)) zdo.Set(Effect, (boss ? IsAffixEnabled() : IsExtraEffectEnabled()) ? Dice.Next((boss ? BossAffixes : ExtraEffects) + 1) : 0);
            if (!Has(zdo, Infusion)) zdo.Set(Infusion, IsInfusionEnabled() ? Dice.Next(Infusions + 1) : 0);
            CllcPlugin.Log.LogInfo("Creature Level & Loot Control: " + Utils.GetPrefabName(__instance.gameObject) + " " + zdo.m_uid
                                   + " has effect " + zdo.GetInt(Effect) + " and infusion " + zdo.GetInt(Infusion) + ".");
        }

        private static bool Has(ZDO zdo, string key) => zdo.GetInt(key, -1) >= 0;

        private static ZDO Zdo(Character character)
        {
            var view = character == null ? null : character.GetNView();
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }
    }
}
