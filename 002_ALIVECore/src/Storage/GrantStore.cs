using System;
using System.Collections.Generic;

namespace ALIVE.Core.Storage
{
    /// <summary>
    /// A stored delivery order. Skill and POV grants are named with the prefixes in
    /// <see cref="GrantPrefixes"/>.
    /// </summary>
    public sealed class GrantRecord
    {
        public string GrantId { get; init; } = string.Empty;
        public string PlatformId { get; init; } = string.Empty;
        public string SourceKind { get; init; } = string.Empty;
        public string SourceId { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public byte Reason { get; init; }
        public IReadOnlyList<GrantItem> Items { get; init; } = Array.Empty<GrantItem>();
        public GrantState State { get; init; }
        public int Attempts { get; init; }
        public string Detail { get; init; } = string.Empty;
        public long CreatedMs { get; init; }
        public long UpdatedMs { get; init; }

        /// <summary>Wall-clock deadline of the grant.</summary>
        public long ExpiresMs { get; init; }
    }

    /// <summary>Prefixes that mark a granted name as a skill or POV rather than an item.</summary>
    public static class GrantPrefixes
    {
        public const string Skill = "@skill:";
        public const string PovTree = "@pov:tree:";
        public const string PovProfession = "@pov:prof:";

        public static bool IsSkill(string prefab)
            => prefab != null && prefab.StartsWith(Skill, StringComparison.Ordinal);

        public static bool IsPov(string prefab)
            => prefab != null && (prefab.StartsWith(PovTree, StringComparison.Ordinal) || prefab.StartsWith(PovProfession, StringComparison.Ordinal));

        /// <summary>
        /// Null is neither a skill nor a POV, so IsNotItem(null) is false.
        /// </summary>
        public static bool IsNotItem(string prefab) => IsSkill(prefab) || IsPov(prefab);
    }
}
