using System;
using System.Collections.Generic;
using System.Linq;

namespace ALIVE.Core.Content.Mods
{
    /// <summary>
    /// A player's Path of Valheiman build: their level, path, ascendancy and the nodes they took.
    /// </summary>
    public sealed class PovBuild
    {
        /// <summary>
        /// Ordinal and case-sensitive, unlike Path, which is lower-cased.
        /// </summary>
        private readonly HashSet<string> _nodes;

        public PovBuild(int level, string path, string ascendancy, IEnumerable<string> nodes)
        {
            // A negative level becomes 0.
            Level = Math.Max(0, level);
            Path = (path ?? string.Empty).Trim().ToLowerInvariant();
            // Kept exactly as given, neither trimmed nor lower-cased like Path.
            Ascendancy = ascendancy ?? string.Empty;
            // Null and empty node names are dropped and duplicates collapse, so NodeCount counts
            // distinct nodes.
            _nodes = new HashSet<string>((nodes ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)),
                StringComparer.Ordinal);
        }

        public int Level { get; }

        /// <summary>The path's id, trimmed and in lower case.</summary>
        public string Path { get; }

        public string Ascendancy { get; }

        public int NodeCount => _nodes.Count;

        public bool HasNode(string node) => node != null && _nodes.Contains(node);
    }
}
