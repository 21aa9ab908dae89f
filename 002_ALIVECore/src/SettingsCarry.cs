using System.IO;

namespace ALIVE.Core
{
    /// <summary>
    /// Settings saved under a plugin's old id, carried over to its new id the first time.
    /// </summary>
    public static class SettingsCarry
    {
        /// <summary>
        /// Copies oldId.cfg to newId.cfg when the old file exists and the new one does not yet,
        /// and says so; null when there was nothing to carry. The old file is left in place.
        /// </summary>
        public static string? FromOldId(string configDir, string oldId, string newId)
        {
            var from = Path.Combine(configDir, oldId + ".cfg");
            var to = Path.Combine(configDir, newId + ".cfg");
            if (!File.Exists(from) || File.Exists(to)) return null;
            File.Copy(from, to);
            return "the settings of " + oldId + ".cfg were carried over to " + newId + ".cfg.";
        }
    }
}
