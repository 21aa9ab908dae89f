using System;
using System.Collections.Generic;

namespace ALIVE.Core.Storage
{
    /// <summary>
    /// One Held Name and how many hold it, for the admin view.
    /// </summary>
    public sealed class HeldName
    {
        public string Name { get; init; } = string.Empty;
        public int Holders { get; init; }
    }

    /// <summary>One live permanent Held Flag row.</summary>
    public sealed class HeldFlag
    {
        public string FlagId { get; init; } = string.Empty;
        public long SetMs { get; init; }
    }

    /// <summary>
    /// What a quest wipe changed: the instances, how many events it wrote, and how many grants
    /// it closed.
    /// </summary>
    public sealed class QuestWipe
    {
        /// <summary>Instances the wipe changed.</summary>
        public IReadOnlyList<long> Instances { get; init; } = Array.Empty<long>();
        /// <summary>
        /// Events and GrantsClosed are counts held apart from Instances, so neither is derived from
        /// Instances.Count.
        /// </summary>
        public int Events { get; init; }
        public int GrantsClosed { get; init; }
    }

    /// <summary>
    /// One stored world row.
    /// </summary>
    public sealed class WorldRow
    {
        /// <summary>
        /// Key and Body are stored as given; nothing here parses or checks Body.
        /// </summary>
        public long Id { get; init; }
        public string Key { get; init; } = string.Empty;
        public string Body { get; init; } = string.Empty;
        public long UpdatedMs { get; init; }
        public string UpdatedBy { get; init; } = string.Empty;
    }
}
