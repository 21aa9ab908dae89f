/*
 * Serializes the remove-placement request as a u64 placement id followed by a reason string of at
 * most 256 bytes, and Read takes the fields back in that order.
 */
namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// 0x12E. Remove a placement by its id, with a reason.
/// </summary>
public sealed class AdminNpcRemoveRequest : IWireMessage
{
    /// <summary>
    /// 302 is the decimal form of the 0x12E given in the summary.
    /// </summary>
    public ushort MessageType => 302;
    public ulong PlacementId { get; init; }
    public string Reason { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new System.ArgumentNullException(nameof(writer));
        writer.WriteU64(PlacementId);
        writer.WriteString(Reason, 256);
    }

    public static AdminNpcRemoveRequest Read(WireReader r)
    {
        if (r is null) throw new System.ArgumentNullException(nameof(r));
        return new AdminNpcRemoveRequest
        {
            PlacementId = r.ReadU64(),
            Reason = r.ReadString(256),
        };
    }
}
