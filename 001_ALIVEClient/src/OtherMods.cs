using System;
using System.Reflection;
using ALIVE.Core.Abstractions;
using HarmonyLib;

namespace ALIVE.Client
{
    /// <summary>
    /// Keeping another mod's toggle turned off while ALIVE needs it off.
    ///
    /// A sentry's kill must leave magic items behind only by ALIVE's own decision; Epic Loot's
    /// instant drops are turned off for it, when that Epic Loot offers the switch.
    /// </summary>
    internal static class OtherMods
    {
        /// <summary>
        /// One argument array, reused for every call.
        /// </summary>
        private static readonly object[] Off = { false };
        private static bool _lookedForEpicLoot;
        private static MethodInfo _epicLootDrops;
        private static bool _saidEpicLoot;

        /// <summary>Turns the drops switch off for the sentry's kill.</summary>
        internal static void NoEpicLootDrops(IAliveLog log)
        {
            try
            {
                // Looked up once; if Epic Loot is absent, nothing is done and nothing is said.
                if (!_lookedForEpicLoot)
                {
                    _lookedForEpicLoot = true;
                    var type = AccessTools.TypeByName("EpicLoot.EpicLootDropsHelper");
                    _epicLootDrops = type == null ? null : AccessTools.PropertySetter(type, "InstantDropsEnabled");
                    // Warned only when Epic Loot is present but lacks the setter.
                    if (type != null && _epicLootDrops == null)
                    {
                        _saidEpicLoot = true;
                        if (log != null) log.Warning("ALIVE: this Epic Loot has no 'InstantDropsEnabled' to turn off, so a sentry's kill may still drop its magic items.");
                    }
                }
                // A static setter, set again on every call, since something else may turn it back
                // on.
                _epicLootDrops?.Invoke(null, Off);
            }
            catch (Exception ex)
            {
                // Shares its flag with the missing-setter warning, so at most one Epic Loot
                // warning is logged.
                if (_saidEpicLoot) return;
                _saidEpicLoot = true;
                if (log != null) log.Warning("ALIVE: Epic Loot's drops could not be turned off for a sentry's kill: " + ex.Message);
            }
        }
    }
}
