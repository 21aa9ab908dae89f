/*
 * Two data shapes for placed NPCs: the stored record, which adds an id, a ZDO string, an enabled
 * flag and an update time, and the input used to place a new one, which carries only the NPC,
 * label, position, rotation and who placed it.
 */
namespace ALIVE.Core.Storage
{
    /// <summary>The owned spec of one placed NPC.</summary>
    public sealed class NpcPlacementRecord
    {
        public long PlacementId { get; init; }
        /// <summary>The logical NPC.</summary>
        public string NpcId { get; init; } = string.Empty;
        /// <summary>The ZDO's string form, captured when the placement went live.</summary>
        public string ZdoId { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        /// <summary>
        /// A record built without setting Enabled starts out enabled.
        /// </summary>
        public bool Enabled { get; init; } = true;
        /// <summary>
        /// Position and yaw are doubles, stored with no range check.
        /// </summary>
        public double X { get; init; }
        public double Y { get; init; }
        public double Z { get; init; }
        public double RotY { get; init; }
        public long PlacedMs { get; init; }
        public long UpdatedMs { get; init; }
        public string PlacedBy { get; init; } = string.Empty;
    }

    /// <summary>One NPC to place.</summary>
    public sealed class NewNpcPlacement
    {
        public string NpcId { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public double X { get; init; }
        public double Y { get; init; }
        public double Z { get; init; }
        public double RotY { get; init; }
        public long PlacedMs { get; init; }
        public string PlacedBy { get; init; } = string.Empty;
    }
}
