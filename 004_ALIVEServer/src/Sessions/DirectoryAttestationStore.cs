using System.Collections.Concurrent;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Server.Sessions
{
    /// <summary>
    /// Assemblies read from disk, laid out as {root}/{version}/{player|admin}/{assembly}. The version
    /// directory is the release's version; the folder is the audience — the two assemblies share a name, so
    /// the group is what keeps an admin from being asked for player bytes.
    /// </summary>
    public sealed class DirectoryAttestationStore : IAttestationStore
    {
        /// <summary>
        /// The extension a shipped copy carries. No client assembly carries it, so the copy
        /// cannot be reached by filename alone.
        /// </summary>
        public const string ShippedSuffix = ".attest";

        /// <summary>Big enough for the real assemblies with room to spare; small enough that a hostile file cannot be caught on.</summary>
        private const long MaxAssemblyBytes = 16 * 1024 * 1024;

        private readonly string _root;
        private readonly string _shipped;
        private readonly ConcurrentDictionary<string, byte[]> _cache =
            new ConcurrentDictionary<string, byte[]>(System.StringComparer.Ordinal);

        /// <summary>No shipped copies are consulted.</summary>
        public DirectoryAttestationStore(string root) : this(root, null) { }

        public DirectoryAttestationStore(string root, string shipped)
        {
            _root = root ?? throw new System.ArgumentNullException(nameof(root));
            // An empty shipped path counts as none, so the fallback read is skipped.
            _shipped = string.IsNullOrEmpty(shipped) ? null : shipped;
        }

        public byte[] AssemblyBytes(string modVersion, ClientRole role, string assembly)
        {
            if (!FieldRules.IsVersion(modVersion)) return null;
            var known = false;
            // Exact, case-sensitive match against the role's plan. Any other name, including one
            // with path segments, returns null before the disk is touched.
            foreach (var name in AttestationPlan.For(role)) known |= string.Equals(name, assembly, System.StringComparison.Ordinal);
            if (!known) return null;

            var key = modVersion + "/" + role + "/" + assembly;
            var folder = role == ClientRole.Admin ? "admin" : "player";
            // A null result is cached as well, so a file added after a miss is not seen by this
            // store. Under contention the factory may run more than once for a key, but only one
            // result is kept.
            return _cache.GetOrAdd(key, _ =>
            {
                var bytes = Read(System.IO.Path.Combine(_root, modVersion, folder, assembly));
                // The root copy wins. The shipped copy, named with the .attest suffix, is read
                // only when the root yields nothing.
                if (bytes == null && _shipped != null)
                    return Read(System.IO.Path.Combine(_shipped, modVersion, folder, assembly + ShippedSuffix));
                return bytes;
            });
        }

        private static byte[] Read(string path)
        {
            var info = new System.IO.FileInfo(path);
            // A missing file, one over 16 MiB (16,777,216 bytes), or a reparse point such as a
            // symlink all read as absent rather than throwing.
            if (!info.Exists || info.Length > MaxAssemblyBytes
                || (info.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) return null;
            return System.IO.File.ReadAllBytes(info.FullName);
        }
    }
}
