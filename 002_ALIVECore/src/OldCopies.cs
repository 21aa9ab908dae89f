using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ALIVE.Core
{
    /// <summary>
    /// ALIVE's files from an older release left in the plugins folder, found by their file
    /// version. An old copy beside a new one would load twice, so the plugins refuse to start.
    /// </summary>
    public static class OldCopies
    {
        /// <summary>
        /// Every ALIVE*.dll under the folder, its subfolders included, whose version is below this
        /// release's, as "path (version)". A file with no readable version is passed over.
        /// </summary>
        public static IReadOnlyList<string> Find(string pluginPath, Func<string, string?> versionOf)
        {
            var found = new List<string>();
            if (string.IsNullOrEmpty(pluginPath) || !Directory.Exists(pluginPath)) return found;
            var current = new Version(AliveCoreVersion.Value);
            foreach (var file in Directory.EnumerateFiles(pluginPath, "ALIVE*.dll", SearchOption.AllDirectories))
            {
                var said = versionOf(file);
                if (said != null && Version.TryParse(said, out var version) && version < current)
                    found.Add(file + " (" + said + ")");
            }
            return found;
        }

        /// <summary>The file's version as its maker wrote it, or null when it has none.</summary>
        public static string? VersionOfFile(string path)
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            return string.IsNullOrEmpty(info.FileVersion) ? null : info.FileVersion;
        }

        /// <summary>What the plugin logs when it will not start beside old copies.</summary>
        public static string Refusal(string plugin, string version, IReadOnlyList<string> found)
        {
            return plugin + " " + version + " is not starting: an older copy of ALIVE is in BepInEx/plugins ("
                + string.Join("; ", found) + "). Delete the older copy's files, keep the ones your mod manager installed, then start the game again.";
        }
    }
}
