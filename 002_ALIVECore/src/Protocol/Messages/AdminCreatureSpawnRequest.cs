namespace ALIVE.Core.Protocol.Messages;

using System;

/// <summary>
/// Put a creature into the world by hand: the one named, now, wherever the admin chose.
/// </summary>
/// <remarks>
/// Neither the creature nor the place is free-form text: the id names a known creature, and the
/// coordinates are the admin's own position.
/// <code language="aml">
/// type_entry AdminCreatureSpawnRequest {
///   message_type: 315
///   field CreatureId: String
///   field Count: u8
///   field Spot: NpcSpot
/// }
/// </code>
/// </remarks>
public sealed class AdminCreatureSpawnRequest : IWireMessage
{
    /// <summary>The most creatures one request may ask for.</summary>
    public const int MaxCount = 5;

    /// <summary>
    /// Must equal message_type 315 in the type_entry above.
    /// </summary>
    public ushort MessageType => 315;

    public string CreatureId { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to one creature. It travels as a single byte, so any value from 0 to 255 passes
    /// through Write and Read.
    /// </summary>
    public byte Count { get; init; } = 1;

    /// <summary>Where they should appear: the admin's own position and heading when they asked.</summary>
    public NpcSpot Spot { get; init; } = NpcSpot.Zero;

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        // CreatureId is bounded at 128 both here and in Read. The two bounds must change together.
        writer.WriteString(CreatureId, 128);
        writer.WriteU8(Count);
        Spot.Write(writer);
    }

    public static AdminCreatureSpawnRequest Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        return new AdminCreatureSpawnRequest
        {
            CreatureId = r.ReadString(128),
            Count = r.ReadU8(),
            Spot = NpcSpot.Read(r),
        };
    }
}
