namespace ALIVE.Core.Storage
{
    /// <summary>One creature ALIVE spawned, while it lives and a while after.</summary>
    public sealed class AliveCreatureRecord
    {
        public string Uid { get; init; } = string.Empty;
        public string CreatureId { get; init; } = string.Empty;
        /// <summary>How it came: "hand" for an admin's spawn, else its spawner or quest.</summary>
        public string SpawnKind { get; init; } = string.Empty;
        public long PlacementId { get; init; }
        public string QuestId { get; init; } = string.Empty;
        public string OwnerPlatformId { get; init; } = string.Empty;
        /// <summary>"alive", then "dead", "removed" or "gone".</summary>
        public string State { get; init; } = string.Empty;
        public long SpawnedMs { get; init; }
        public long LastNearMs { get; init; }
        public long ExpiresMs { get; init; }
        public double X { get; init; }
        public double Y { get; init; }
        public double Z { get; init; }
        public string Step { get; init; } = string.Empty;
    }

    /// <summary>One place a spawner has been put down in the world.</summary>
    public sealed class SpawnerPlacementRecord
    {
        public long PlacementId { get; init; }
        public string SpawnerId { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public double X { get; init; }
        public double Y { get; init; }
        public double Z { get; init; }
        public double RotY { get; init; }
        public string ZdoId { get; init; } = string.Empty;
        public bool Enabled { get; init; }
        public string PlacedBy { get; init; } = string.Empty;
        public long PlacedMs { get; init; }
        public long UpdatedMs { get; init; }
        public long LastSpawnMs { get; init; }
        /// <summary>Empty when the placement is not tied to a spot.</summary>
        public string SpotKey { get; init; } = string.Empty;
    }
}
