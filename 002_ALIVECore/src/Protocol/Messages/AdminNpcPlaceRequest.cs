namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// 0x12D. Submit a placement by NPC id, with a label and a reason. No
/// position is carried.
/// </summary>
public sealed class AdminNpcPlaceRequest : IWireMessage
{
    public ushort MessageType => 301;
    public string NpcId { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new System.ArgumentNullException(nameof(writer));
        // Label is capped at 64 and the other two at larger limits. Read applies the same caps in
        // the same order, so both must change together.
        writer.WriteString(NpcId, 128);
        writer.WriteString(Label, 64);
        writer.WriteString(Reason, 256);
    }

    public static AdminNpcPlaceRequest Read(WireReader r)
    {
        if (r is null) throw new System.ArgumentNullException(nameof(r));
        return new AdminNpcPlaceRequest
        {
            NpcId = r.ReadString(128),
            Label = r.ReadString(64),
            Reason = r.ReadString(256),
        };
    }
}
