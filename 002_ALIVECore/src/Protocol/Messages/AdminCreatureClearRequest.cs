namespace ALIVE.Core.Protocol.Messages;

using System;

/// <summary>
/// Take out what the Creatures panel was opened to point at: every creature of one splat, or all of
/// them.
/// </summary>
/// <remarks>
/// The server owns despawn for the same reason it owns spawn.
/// <code language="aml">
/// type_entry AdminCreatureClearRequest {
///   message_type: 316
///   field Scope: u8
///   field PlacementId: u64
///   field Reason: String
/// }
/// </code>
/// </remarks>
public sealed class AdminCreatureClearRequest : IWireMessage
{
    public ushort MessageType => 316;

    /// <summary>
    /// Travels as one byte; Read refuses any value it does not define.
    /// </summary>
    public CreatureClearScope Scope { get; init; }

    public ulong PlacementId { get; init; }

    public string Reason { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        writer.WriteU8((byte)Scope);
        writer.WriteU64(PlacementId);
        writer.WriteString(Reason, 256);
    }

    public static AdminCreatureClearRequest Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        var raw = r.ReadU8();
        // Refuses every byte above CurrentMap, which assumes CurrentMap is the highest
        // CreatureClearScope value. A member added past it would be refused on read.
        if (raw > (byte)CreatureClearScope.CurrentMap)
        {
            throw new WireException(ErrorCode.FieldInvalid, "That is not a choice of creatures to remove.");
        }
        // The scope is checked before PlacementId and Reason are read. Initializer order is the
        // wire order: scope, id, then a reason of up to 256.
        return new AdminCreatureClearRequest { Scope = (CreatureClearScope)raw, PlacementId = r.ReadU64(), Reason = r.ReadString(256) };
    }
}
