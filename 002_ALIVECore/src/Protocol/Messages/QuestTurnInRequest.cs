namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// 0x8A. Turn in the quest instance with the given id.
/// </summary>
public sealed class QuestTurnInRequest : IWireMessage
{
    public ushort MessageType => 138;

    /// <summary>
    /// Sent as a 64-bit value. It is the message's only field, so nothing else follows it.
    /// </summary>
    public ulong InstanceId { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new System.ArgumentNullException(nameof(writer));
        writer.WriteU64(InstanceId);
    }

    public static QuestTurnInRequest Read(WireReader r)
    {
        if (r is null) throw new System.ArgumentNullException(nameof(r));
        return new QuestTurnInRequest { InstanceId = r.ReadU64() };
    }
}
