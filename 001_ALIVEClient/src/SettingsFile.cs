using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ALIVE.Core;

namespace ALIVE.Client
{
    // How the settings saved under an older plugin id are carried over.
    internal static class SettingsFile
    {
        internal static void Carry(ConfigFile config, string oldId, string newId, ManualLogSource logger)
        {
            try
            {
                string from = SettingsCarry.FromOldId(
                    Path.GetDirectoryName(config.ConfigFilePath) ?? string.Empty,
                    oldId, newId);
                // Null means nothing was carried over, so the settings are not reloaded.
                if (from == null)
                {
                    return;
                }

                // Reloaded so the bound entries read the file as it now stands.
                config.Reload();
                logger.LogInfo("ALIVE: " + from);
            }
            catch (Exception e)
            {
                // Failure never stops startup. ALIVE then runs on its defaults.
                logger.LogWarning("ALIVE: could not carry over the settings of " + oldId + ".cfg (" +
                                  e.Message + "); ALIVE starts from its default settings. Copy " +
                                  "that file to " + newId + ".cfg by hand to keep them.");
            }
        }

        // True, with an error in the log, when an older copy of the plugin is
        // installed beside this one.
        internal static bool BesideOldCopy(string plugin, ManualLogSource logger)
        {
            // Nothing found means no older copy, and ALIVE runs.
            var found = OldCopies.Find(global::BepInEx.Paths.PluginPath, OldCopies.VersionOfFile);
            if (found.Count == 0)
            {
                return false;
            }
            logger.LogError(OldCopies.Refusal(plugin, "0.61.0", found));
            return true;
        }
    }
}
