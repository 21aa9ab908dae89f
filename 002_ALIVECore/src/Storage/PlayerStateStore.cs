using System;
using System.Collections.Generic;

namespace ALIVE.Core.Storage
{
    /// <summary>One player this server has met, keyed by platform id.</summary>
    public sealed class PlayerRecord
    {
        /// <summary>
        /// Platform id and character name throw on null; the times and session count are stored
        /// unchecked.
        /// </summary>
        public PlayerRecord(long playerId, string platformId, string characterName, long firstSeenMs, long lastSeenMs, long sessionCount)
        { PlayerId = playerId; PlatformId = platformId ?? throw new ArgumentNullException(nameof(platformId)); CharacterName = characterName ?? throw new ArgumentNullException(nameof(characterName)); FirstSeenMs = firstSeenMs; LastSeenMs = lastSeenMs; SessionCount = sessionCount; }

        public long PlayerId { get; }
        public string PlatformId { get; }
        public string CharacterName { get; }
        public long FirstSeenMs { get; }
        public long LastSeenMs { get; }
        public long SessionCount { get; }
    }

    /// <summary>A search over the long-term roster, one round trip per page. <see cref="Kind"/>
    /// says how the text is matched.</summary>
    public sealed class PlayerQuery
    {
        public string Text { get; init; } = string.Empty;
        /// <summary>
        /// Without a Kind, the text is matched as a name prefix.
        /// </summary>
        public PlayerQueryKind Kind { get; init; } = PlayerQueryKind.NamePrefix;
        /// <summary>The alternate spelling of a folded search.</summary>
        public string AlternateText { get; init; } = string.Empty;
        /// <summary>
        /// AfterName and AfterPlatformId together form the keyset position, so two players with the
        /// same display name still have distinct positions.
        /// </summary>
        public int Limit { get; init; } = 50;

        /// <summary>Keyset position: the last display name already shown.</summary>
        public string? AfterName { get; init; }

        /// <summary>Keyset position within one display name: the last platform id already shown.</summary>
        public string AfterPlatformId { get; init; } = string.Empty;
    }

    /// <summary>One relationship value and when it was last written, for the admin read.</summary>
    public sealed class RelationshipRow
    {
        public string PlatformId { get; init; } = string.Empty;
        /// <summary>
        /// An int here, while PlayerStateChange carries relationship values as long.
        /// </summary>
        public int Value { get; init; }
        public long ChangedMs { get; init; }
    }

    /// <summary>
    /// One settled engine event about one player. <see cref="AtMs"/> is when it happened; the
    /// counters and relationships are post-change absolute values, never deltas.
    /// </summary>
    public sealed class PlayerStateChange
    {
        /// <summary>
        /// Counters and relationships carry the value after the change. A counter going from 7 to 8
        /// is sent as 8, not as +1, so applying the same change twice gives the same result for
        /// them.
        /// </summary>
        public long AtMs { get; init; }
        public string GroupId { get; init; } = string.Empty;
        public string PlatformId { get; init; } = string.Empty;
        /// <summary>Flags to set, by canonical name.</summary>
        public IReadOnlyList<string> Flags { get; init; } = Array.Empty<string>();
        /// <summary>Flags to clear, by canonical name.</summary>
        public IReadOnlyList<string> ClearFlags { get; init; } = Array.Empty<string>();
        /// <summary>Counter name to its post-change value.</summary>
        public IReadOnlyDictionary<string, long> Counters { get; init; } = new Dictionary<string, long>();
        /// <summary>Relationship key to its post-change value.</summary>
        public IReadOnlyDictionary<string, long> Relationships { get; init; } = new Dictionary<string, long>();
        /// <summary>
        /// A list of pairs rather than a map, so the same byte key may appear more than once.
        /// </summary>
        public IReadOnlyList<KeyValuePair<byte, string>> Unlocks { get; init; } = Array.Empty<KeyValuePair<byte, string>>();
        /// <summary>This player's post-change roll placements, serialized by the caller.</summary>
        public string Rolls { get; init; } = string.Empty;
    }
}
