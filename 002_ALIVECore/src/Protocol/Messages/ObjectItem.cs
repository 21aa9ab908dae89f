/*
 * Carries a snapshot of a room's interactables: a counted list of fixed-field items, then an
 * optional tail of hover-text and usable pairs, then an optional tail of board flags. Each tail
 * holds one entry per item, in list order. Write emits the hover pairs whenever either flag is
 * set, because the board flags can only be located after them. Read detects each tail by leftover
 * bytes and, because the properties are init-only, rebuilds every item to add its tail values.
 */
using System.Collections.Generic;

namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// One interactable in the character's room: its ids, name, prompt,
/// position and label. <c>Hover</c> and <c>Usable</c> travel in an optional
/// tail after the list, <c>Board</c> in a further one.
/// </summary>
public sealed class ObjectItem
{
    /// <summary>
    /// This is the byte bound for each hover string in the tail.
    /// </summary>
    public const int MaxHover = 300;
    public uint Id { get; init; }
    public string Uid { get; init; } = string.Empty;
    public string NpcId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Prompt { get; init; } = string.Empty;
    public long XCm { get; init; }
    public long YCm { get; init; }
    public long ZCm { get; init; }
    public string Label { get; init; } = string.Empty;
    public string Hover { get; init; } = string.Empty;
    /// <summary>
    /// Usable defaults to true, so items read from a payload without the hover tail count as
    /// usable, while Board stays false.
    /// </summary>
    public bool Usable { get; init; } = true;
    public bool Board { get; init; }

    /// <summary>
    /// Only the fixed fields go here; Hover, Usable and Board are written by ObjectsState after the
    /// whole list, so a payload without them still parses.
    /// </summary>
    internal void Write(WireWriter w)
    {
        w.WriteU32(Id); w.WriteString(Uid, 48); w.WriteString(NpcId, 128);
        w.WriteString(Name, 64); w.WriteString(Prompt, 64);
        w.WriteI64(XCm); w.WriteI64(YCm); w.WriteI64(ZCm); w.WriteString(Label, 64);
    }

    internal static ObjectItem Read(WireReader r) => new()
    {
        Id = r.ReadU32(), Uid = r.ReadString(48), NpcId = r.ReadString(128),
        Name = r.ReadString(64), Prompt = r.ReadString(64),
        XCm = r.ReadI64(), YCm = r.ReadI64(), ZCm = r.ReadI64(), Label = r.ReadString(64),
    };
}

/// <summary>
/// 0xB6 (server → client): the full set of interactables in the character's
/// room, as a snapshot.
/// </summary>
public sealed class ObjectsState : IWireMessage
{
    public ushort MessageType => 182;
    public const int MaxObjects = 600;

    public IReadOnlyList<ObjectItem> Objects { get; init; } = System.Array.Empty<ObjectItem>();

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new System.ArgumentNullException(nameof(writer));
        writer.WriteCount(Objects.Count, MaxObjects);
        foreach (ObjectItem o in Objects) o.Write(writer);
        // With neither flag set, the payload ends after the list and the reader sees no remaining
        // bytes.
        if (!WithHover && !WithBoards) return;
        foreach (ObjectItem o in Objects) { writer.WriteString(o.Hover, ObjectItem.MaxHover); writer.WriteBool(o.Usable); }
        if (!WithBoards) return;
        foreach (ObjectItem o in Objects) writer.WriteBool(o.Board);
    }

    /// <summary>
    /// The board flags as their own tail, after the hover pairs; the hover
    /// pairs are written whenever boards are.
    /// </summary>
    public bool WithBoards { get; init; }

    public bool WithHover { get; init; }

    public static ObjectsState Read(WireReader r)
    {
        if (r is null) throw new System.ArgumentNullException(nameof(r));
        int n = r.ReadCount(MaxObjects);
        var objects = new ObjectItem[n];
        for (int i = 0; i < n; i++) objects[i] = ObjectItem.Read(r);
        // Each item is rebuilt rather than edited, since every property is init-only.
        bool withHover = r.Remaining > 0;
        if (withHover)
            for (int i = 0; i < n; i++)
            {
                ObjectItem o = objects[i];
                objects[i] = new ObjectItem
                {
                    Id = o.Id, Uid = o.Uid, NpcId = o.NpcId, Name = o.Name, Prompt = o.Prompt,
                    XCm = o.XCm, YCm = o.YCm, ZCm = o.ZCm, Label = o.Label,
                    Hover = r.ReadString(ObjectItem.MaxHover), Usable = r.ReadBool(),
                };
            }
        // Board flags are looked for only after a hover tail, mirroring Write, which never emits
        // board flags without the hover pairs.
        bool withBoards = withHover && r.Remaining > 0;
        if (withBoards)
            for (int i = 0; i < n; i++)
            {
                ObjectItem o = objects[i];
                objects[i] = new ObjectItem
                {
                    Id = o.Id, Uid = o.Uid, NpcId = o.NpcId, Name = o.Name, Prompt = o.Prompt,
                    XCm = o.XCm, YCm = o.YCm, ZCm = o.ZCm, Label = o.Label,
                    Hover = o.Hover, Usable = o.Usable, Board = r.ReadBool(),
                };
            }
        // The flags record which tails were read, so writing this state again emits the same
        // tails.
        return new ObjectsState { Objects = objects, WithHover = withHover, WithBoards = withBoards };
    }
}
