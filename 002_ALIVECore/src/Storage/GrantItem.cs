using System;
using System.Collections.Generic;

namespace ALIVE.Core.Storage
{
    /// <summary>One stack in a grant: a prefab (or a skill or POV name), how many, and its quality.</summary>
    public sealed class GrantItem
    {
        public string Prefab { get; init; } = string.Empty;
        public int Count { get; init; }
        /// <summary>1 unless set: the store refuses a stack below quality 1.</summary>
        public int Quality { get; init; } = 1;
        public int Variant { get; init; }
    }

    /// <summary>A delivery order as it is asked for; the store gives it its state.</summary>
    public sealed class NewGrant
    {
        public string GrantId { get; init; } = string.Empty;
        public string PlatformId { get; init; } = string.Empty;
        public byte Reason { get; init; }
        public string SourceKind { get; init; } = string.Empty;
        public string SourceId { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public IReadOnlyList<GrantItem> Items { get; init; } = Array.Empty<GrantItem>();
        public long CreatedMs { get; init; }
        /// <summary>0 = never expires.</summary>
        public long ExpiresMs { get; init; }
    }
}
