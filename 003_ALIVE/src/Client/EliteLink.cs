using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using ALIVE.Core.Abstractions;

namespace ALIVE.Client
{
    /// <summary>
    /// Enemy levels vs ALIVE sentries and ALIVE creatures.
    ///
    /// Elite Creatures Reborn can turn a creature into an elite. When it attaches to a creature, this prefix asks first
    /// whether that creature is to be left alone, and skips the attach if so. The ALIVE sentry prefab is always left alone.
    /// Any other creature is left alone when its ZDO carries the no-elite flag.
    /// </summary>
    internal static class EliteLink
    {
        internal const string PluginId = "modauthor.elitecreaturesreborn";

        /// <summary>
        /// Only checks that the scaler is loaded under this GUID, not which version it is.
        /// </summary>
        internal static bool Here => Chainloader.PluginInfos.ContainsKey(PluginId);

        /// <summary>
        /// Does nothing when the scaler is not installed. If its attach method cannot be found, or the patch fails, a warning is logged.
        /// </summary>
        internal static void Patch(Harmony harmony, IAliveLog log, string where)
        {
            if (!Here) return;

            try
            {
                var type  = AccessTools.TypeByName("EliteCreaturesReborn.Patches.CharacterLifecyclePatch");
                // A missing class and a missing method both leave attach null, so both end at the
                // same warning.
                var attach = type == null ? null : AccessTools.Method(type, "Attach", new[] { typeof(Character) });
                if (attach == null)
                {
                    log.Warning($"ALIVE: this Elite Creatures Reborn has no CharacterLifecyclePatch.Attach(Character), so it may make sentries elites on {where}.");
                    return;
                }

                // The target is found by name at runtime, so this mod needs no compile-time
                // reference to the scaler.
                harmony.Patch(attach, prefix: new HarmonyMethod(AccessTools.Method(typeof(EliteLink), nameof(Prefix))));
                log.Info($"ALIVE: Elite Creatures Reborn leaves sentries, and ALIVE's creatures that say so, alone on {where}.");
            }
            catch (Exception e)
            {
                log.Warning($"ALIVE: Elite Creatures Reborn may make sentries elites on {where} ({e.Message}).");
            }
        }

        // Returning false skips the scaler's attach; on any error the scaler runs as usual.
        private static bool Prefix(Character character)
        {
            try { return !LeftAlone(character); } catch (Exception) { return true; }
        }

        internal static bool LeftAlone(Character character)
        {
            if (character == null) return false;
            // The prefab name is checked before the ZDO, so a sentry is left alone even without a
            // valid network view. The match is ordinal and case-sensitive.
            if (string.Equals(Utils.GetPrefabName(character.gameObject), "ALIVE_Sentry", StringComparison.Ordinal)) return true;

            var view = character.GetComponent<ZNetView>();
            var zdo  = view != null && view.IsValid() ? view.GetZDO() : null;
            // Only exactly 1 counts. A missing key reads as 0, so the creature may become an
            // elite.
            return zdo != null && zdo.GetInt("alive_cr_noelite", 0) == 1;
        }
    }
}
