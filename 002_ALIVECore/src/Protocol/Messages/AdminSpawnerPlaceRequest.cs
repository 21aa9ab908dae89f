namespace ALIVE.Core.Protocol.Messages;

using System;

/// <summary>
/// The spawner manager panel's only write: put a spawner down where the admin stands, name and remove
/// the places spawners have been put down, or reset a place's timers.
/// </summary>
/// <remarks>
/// The spawner id is only a label until it is looked up in the server's own registry, and the
/// coordinates are applied to that spawner's own state, never spliced into a path. No field here is
/// used as a file name or a command.
/// <code language="aml">
/// type_entry AdminSpawnerPlaceRequest {
///   message_type: 317
///   field Action: u8
///   field SpawnerId: String
///   field PlacementId: u64
///   field Label: String
///   field Spot: NpcSpot
///   field Reason: String
/// }
/// </code>
/// </remarks>
public sealed class AdminSpawnerPlaceRequest : IWireMessage
{
    /// <summary>
    /// Must equal message_type 317 in the type_entry above.
    /// </summary>
    public ushort MessageType => 317;

    public SpawnerPlaceAction Action { get; init; }

    /// <summary>The spawner's own id, when the admin knew which one they wanted; else empty.</summary>
    public string SpawnerId { get; init; } = string.Empty;

    /// <summary>The placement to update, name, remove, or reset; zero for a new placement.</summary>
    public ulong PlacementId { get; init; }

    /// <summary>A human label for the placement register the panels show; empty for none.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>Where the placement sits.</summary>
    public NpcSpot Spot { get; init; } = NpcSpot.Zero;

    public string Reason { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        writer.WriteU8((byte)Action);
        // SpawnerId is bounded at 128, Label at 64 and Reason at 256. Read uses the same bounds in
        // the same order, so change both together.
        writer.WriteString(SpawnerId, 128);
        writer.WriteU64(PlacementId);
        writer.WriteString(Label, 64);
        Spot.Write(writer);
        writer.WriteString(Reason, 256);
    }

    public static AdminSpawnerPlaceRequest Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        var raw = r.ReadU8();
        // Remove must stay the highest-valued SpawnerPlaceAction. Any value past it is refused
        // before the rest of the request is read.
        if (raw > (byte)SpawnerPlaceAction.Remove)
        {
            throw new WireException(ErrorCode.FieldInvalid, "That is not something a spawner placement can do.");
        }
        // Initializer members run in textual order, which is the wire order Write uses.
        return new AdminSpawnerPlaceRequest
        {
            Action = (SpawnerPlaceAction)raw,
            SpawnerId = r.ReadString(128),
            PlacementId = r.ReadU64(),
            Label = r.ReadString(64),
            Spot = NpcSpot.Read(r),
            Reason = r.ReadString(256),
        };
    }
}
