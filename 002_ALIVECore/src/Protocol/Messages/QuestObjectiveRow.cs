/*
 * Holds one quest objective's progress and text, serialized as a fixed-order row.
 */
namespace ALIVE.Core.Protocol.Messages;

public sealed class QuestObjectiveRow
{
    public string ObjectiveId { get; init; } = string.Empty;
    /// <summary>
    /// Current and Required are signed 64-bit values.
    /// </summary>
    public long Current { get; init; }
    public long Required { get; init; }
    public bool Optional { get; init; }
    public bool Done { get; init; }
    public bool Manual { get; init; }
    public string Text { get; init; } = string.Empty;
    /// <summary>
    /// Fields go out in declaration order, with a 64-byte id and a 200-byte text, and Read below
    /// takes them in the same order.
    /// </summary>
    internal void Write(WireWriter w)
    {
        w.WriteString(ObjectiveId, 64);
        w.WriteI64(Current);
        w.WriteI64(Required);
        w.WriteBool(Optional);
        w.WriteBool(Done);
        w.WriteBool(Manual);
        w.WriteString(Text, 200);
    }
    internal static QuestObjectiveRow Read(WireReader r) => new()
    {
        ObjectiveId = r.ReadString(64), Current = r.ReadI64(),
        Required = r.ReadI64(), Optional = r.ReadBool(),
        Done = r.ReadBool(), Manual = r.ReadBool(),
        Text = r.ReadString(200),
    };
}
