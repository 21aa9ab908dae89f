namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// 0xB5 (client → server): hand over the key of the lock with the given id.
/// </summary>
public sealed class LockHandOverRequest : IWireMessage
{
    public ushort MessageType => 181;

    /// <summary>
    /// Sent as a 32-bit value, the same width as LockItem.Id.
    /// </summary>
    public uint LockId { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new System.ArgumentNullException(nameof(writer));
        writer.WriteU32(LockId);
    }

    public static LockHandOverRequest Read(WireReader r)
    {
        if (r is null) throw new System.ArgumentNullException(nameof(r));
        return new LockHandOverRequest { LockId = r.ReadU32() };
    }
}
