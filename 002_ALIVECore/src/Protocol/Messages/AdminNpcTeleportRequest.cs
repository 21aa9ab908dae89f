namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// 0x131. Teleport to a placed NPC, identified by its placement id.
/// </summary>
public sealed class AdminNpcTeleportRequest : IWireMessage
{
    public ushort MessageType => 305;
    /// <summary>
    /// The whole payload is this one 64-bit placement id. Nothing else is written or read.
    /// </summary>
    public ulong PlacementId { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new System.ArgumentNullException(nameof(writer));
        writer.WriteU64(PlacementId);
    }

    public static AdminNpcTeleportRequest Read(WireReader r)
    {
        if (r is null) throw new System.ArgumentNullException(nameof(r));
        return new AdminNpcTeleportRequest { PlacementId = r.ReadU64() };
    }
}
