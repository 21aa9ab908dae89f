/*
 * Keeps another plugin, identified by PluginId, from turning sentries and opted-out ALIVE
 * creatures into elites. Patch runs only when that plugin is loaded. It looks up the plugin's
 * Attach(Character) method by name and adds Prefix before it. Prefix skips Attach for any
 * character that LeftAlone accepts.
 */
using ALIVE.Core.Abstractions;
using HarmonyLib;

namespace ALIVE.Client
{
    // Elite Creatures Reborn, when it is loaded, is kept from turning sentries, and ALIVE creatures
    // whose ZDO asks for it, into elites: its CharacterLifecyclePatch.Attach(Character) is skipped
    // for them.
    internal static class EliteLink
    {
        internal const string PluginId = "gglasgow.elitecreaturesreborn";

        /// <summary>
        /// Checked against BepInEx's loaded plugins on every read, not cached.
        /// </summary>
        internal static bool Here => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PluginId);

        internal static void Patch(Harmony harmony, IAliveLog log, string where)
        {
            if (!Here) return;
            try
            {
                var type = AccessTools.TypeByName("EliteCreaturesReborn.Patches.CharacterLifecyclePatch");
                // The lookup needs the exact type name and a single Character parameter; a
                // different signature gives null and only a warning.
                var method = type == null ? null : AccessTools.Method(type, "Attach", new[] { typeof(Character) });
                if (method == null)
                {
                    log.Warning("ALIVE: this Elite Creatures Reborn has no CharacterLifecyclePatch.Attach(Character),"
                        + " so it may make sentries elites on " + where + ".");
                    return;
                }
                harmony.Patch(method, new HarmonyMethod(
                    AccessTools.Method(typeof(EliteLink), nameof(Prefix))));
                log.Info("ALIVE: Elite Creatures Reborn leaves sentries, and ALIVE's creatures that say"
                    + " so, alone on " + where + ".");
            }
            catch (System.Exception exception)
            {
                log.Warning("ALIVE: Elite Creatures Reborn may make sentries elites on " + where
                    + " (" + exception.Message + ").");
            }
        }

        private static bool Prefix(Character character)
        {
            try
            {
                // Returning false makes Harmony skip Attach, so a left-alone character is never
                // passed to it.
                return !LeftAlone(character);
            }
            catch (System.Exception)
            {
                // On any error Attach runs as usual rather than being blocked.
                return true;
            }
        }

        internal static bool LeftAlone(Character character)
        {
            if (character == null) return false;
            // Sentries are matched by prefab name alone, so they need no ZDO entry.
            if (string.Equals(Utils.GetPrefabName(character.gameObject), "ALIVE_Sentry",
                    System.StringComparison.Ordinal)) return true;
            var view = character.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Other characters are left alone only when their valid ZDO holds alive_cr_noelite
            // equal to 1.
            return zdo != null && zdo.GetInt("alive_cr_noelite", 0) == 1;
        }
    }
}
