/*
 * Builds the ClientIdentity describing this client: its role, its mod and game versions, a list of
 * loaded BepInEx plugins with file hashes, and a callback that gives the bytes of its own plugin
 * assembly or the core assembly by file name. The plugin list is a LazyPlugins, which scans
 * Chainloader.PluginInfos and hashes each file with SHA-256 only the first time any member is
 * read, then keeps that list. All file reads go through Read, which gives null for a missing,
 * oversized or unreadable file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using ALIVE.Core.Client;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Client
{
    /// <summary>
    /// Which plugins this game has loaded: their names, versions and file hashes.
    /// </summary>
    internal static class PluginInventory
    {
        /// <summary>A file over this size is neither read nor hashed.</summary>
        private const long MaxHashedFileBytes = 64 * 1024 * 1024;
        /// <summary>
        /// The own file name depends on the role. AssemblyBytes answers only that name and the core
        /// name, matched exactly and case-sensitively, and gives null for any other; the files are
        /// read again on each call.
        /// </summary>
        internal static ClientIdentity Identity(ClientRole role, string pluginPath)
        {
            string ownName = role == ClientRole.Admin ? "ALIVE.Client.Admin.dll" : "ALIVE.Client.Player.dll";
            string corePath = typeof(AliveProtocol).Assembly.Location;
            return new ClientIdentity
            {
                Role = role,
                ModVersion = "0.61.0",
                GameVersion = SafeGameVersion(),
                BuildId = string.Empty,
                Plugins = new LazyPlugins(),
                AssemblyBytes = name => string.Equals(name, ownName, StringComparison.Ordinal)
                    ? Read(pluginPath)
                    : string.Equals(name, "ALIVE.Core.dll", StringComparison.Ordinal)
                        ? Read(corePath)
                        : null
            };
        }

        private static string SafeGameVersion()
        {
            // Any exception while getting the game version gives an empty string.
            try { return Version.GetVersionString(false) ?? string.Empty; }
            catch (Exception) { return string.Empty; }
        }

        private static byte[] Read(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                // The size is checked before reading, so memory stays bounded: the limit is
                // 67,108,864 bytes, and a 70 MB file gives null.
                return info.Exists && info.Length <= MaxHashedFileBytes
                    ? File.ReadAllBytes(path) : null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static List<PluginReport> Scan()
        {
            // Paths are compared without regard to case, so plugins sharing one file are hashed
            // once.
            Dictionary<string, ByteString> hashes = new Dictionary<string, ByteString>(StringComparer.OrdinalIgnoreCase);
            List<PluginReport> plugins = new List<PluginReport>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                // A plugin with no location gets an empty path, which HashFile does not read.
                string file = info.Location ?? string.Empty;
                if (!hashes.TryGetValue(file, out ByteString hash))
                {
                    hash = HashFile(file);
                    hashes[file] = hash;
                }
                plugins.Add(new PluginReport
                {
                    PluginId = info.Metadata.GUID ?? string.Empty,
                    Version = info.Metadata.Version?.ToString() ?? string.Empty,
                    FileHash = hash
                });
            }
            return plugins;
        }

        private static ByteString HashFile(string path)
        {
            byte[] bytes = path.Length == 0 ? null : Read(path);
            // A file that has no path or cannot be read reports 32 zero bytes, the length of a
            // SHA-256 digest.
            if (bytes == null) return ByteString.Zeros(32);
            using (SHA256 sha = SHA256.Create())
                return ByteString.CopyFrom(sha.ComputeHash(bytes));
        }

        private sealed class LazyPlugins : IReadOnlyList<PluginReport>
        {
            private List<PluginReport> _items;
            public int Count => Items.Count;
            /// <summary>
            /// The scan runs on the first Count, index or enumeration, and its list is kept for
            /// every later read.
            /// </summary>
            private List<PluginReport> Items => _items ?? (_items = Scan());
            public PluginReport this[int index] => Items[index];
            public IEnumerator<PluginReport> GetEnumerator() => Items.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
