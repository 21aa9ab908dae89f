/*
 * Encodes and decodes the admin NPC list reply: a u32 sequence value, then five counted lists
 * (placement rows followed by four string lists), then up to three nested trailing sections. Write
 * stops at the first trailing section whose flag is unset, so a set flag after an unset one
 * changes nothing on the wire. Read has no flags to go by and treats leftover bytes as the next
 * section. It never looks for a later section once an earlier one is absent, so the flags it sets
 * always come out nested.
 */
using System.Collections.Generic;

namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// 0x10F (server → admin). The admin's NPC list: the current placements,
/// the placeable set, people, names and shapes, followed by optional
/// trailing sections for the built-only set, the folders and the boards.
/// </summary>
public sealed class AdminNpcListResult : IWireMessage
{
    public ushort MessageType => 271;
    /// <summary>
    /// Every count in this message, including the pool flags, is capped by this one value; the
    /// string lists carry their own per-string byte bounds instead.
    /// </summary>
    public const int MaxRows = 200;

    public uint InReplyToSeq { get; init; }
    public IReadOnlyList<NpcPlacementRow> Placements { get; init; } = System.Array.Empty<NpcPlacementRow>();
    public IReadOnlyList<string> Placeable { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> People { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Names { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Shapes { get; init; } = System.Array.Empty<string>();

    public IReadOnlyList<string> BuiltOnly { get; init; } = System.Array.Empty<string>();
    /// <summary>
    /// This flag gates the whole tail: when it is false, Write ends after Shapes and neither
    /// folders nor boards are written, whatever their own flags say.
    /// </summary>
    public bool WithBuiltOnly { get; init; }

    // Folders: a trailing section, only written after the built-only set.
    public const int FolderMax = 97;
    public IReadOnlyList<string> Folders { get; init; } = System.Array.Empty<string>();
    public bool WithFolders { get; init; }

    // Boards: a trailing section, only written after the folders.
    public IReadOnlyList<string> Boards { get; init; } = System.Array.Empty<string>();
    /// <summary>
    /// The pool flags carry their own count, separate from Boards, so nothing in the encoding
    /// forces the two lists to have the same length.
    /// </summary>
    public IReadOnlyList<bool> BoardsUsePool { get; init; } = System.Array.Empty<bool>();
    public bool WithBoards { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new System.ArgumentNullException(nameof(writer));
        writer.WriteU32(InReplyToSeq);
        writer.WriteCount(Placements.Count, MaxRows);
        foreach (NpcPlacementRow row in Placements) row.Write(writer);
        writer.WriteCount(Placeable.Count, MaxRows);
        foreach (string n in Placeable) writer.WriteString(n, 128);
        writer.WriteCount(People.Count, MaxRows);
        foreach (string n in People) writer.WriteString(n, 128);
        writer.WriteCount(Names.Count, MaxRows);
        foreach (string n in Names) writer.WriteString(n, 64);
        writer.WriteCount(Shapes.Count, MaxRows);
        foreach (string n in Shapes) writer.WriteString(n, 128);
        // Each early return ends the payload; the reader notices a missing section only because no
        // bytes remain.
        if (!WithBuiltOnly) return;
        writer.WriteCount(BuiltOnly.Count, MaxRows);
        foreach (string n in BuiltOnly) writer.WriteString(n, 128);
        if (!WithFolders) return;
        writer.WriteCount(Folders.Count, MaxRows);
        foreach (string f in Folders) writer.WriteString(f, FolderMax);
        if (!WithBoards) return;
        writer.WriteCount(Boards.Count, MaxRows);
        foreach (string b in Boards) writer.WriteString(b, 128);
        // The board names and their pool flags are written as two counted lists, one after the
        // other.
        writer.WriteCount(BoardsUsePool.Count, MaxRows);
        foreach (bool u in BoardsUsePool) writer.WriteBool(u);
    }

    public static AdminNpcListResult Read(WireReader r)
    {
        if (r is null) throw new System.ArgumentNullException(nameof(r));
        uint seq = r.ReadU32();
        int n = r.ReadCount(MaxRows);
        var placements = new NpcPlacementRow[n];
        for (int i = 0; i < n; i++) placements[i] = NpcPlacementRow.Read(r);
        int pl = r.ReadCount(MaxRows);
        var placeable = new string[pl];
        for (int i = 0; i < pl; i++) placeable[i] = r.ReadString(128);
        int pe = r.ReadCount(MaxRows);
        var people = new string[pe];
        for (int i = 0; i < pe; i++) people[i] = r.ReadString(128);
        int nm = r.ReadCount(MaxRows);
        var names = new string[nm];
        for (int i = 0; i < nm; i++) names[i] = r.ReadString(64);
        int sh = r.ReadCount(MaxRows);
        var shapes = new string[sh];
        for (int i = 0; i < sh; i++) shapes[i] = r.ReadString(128);
        // Built-only set — trailing, so a payload without it still reads.
        bool withBuilt = r.Remaining > 0;
        string[] builtOnly = System.Array.Empty<string>();
        if (withBuilt)
        {
            int bo = r.ReadCount(MaxRows);
            builtOnly = new string[bo];
            for (int i = 0; i < bo; i++) builtOnly[i] = r.ReadString(128);
        }
        // The folders.
        bool withFolders = withBuilt && r.Remaining > 0;
        string[] folders = System.Array.Empty<string>();
        if (withFolders)
        {
            int fl = r.ReadCount(MaxRows);
            folders = new string[fl];
            for (int i = 0; i < fl; i++) folders[i] = r.ReadString(FolderMax);
        }
        // The boards, then whether each uses the pool.
        bool withBoards = withFolders && r.Remaining > 0;
        string[] boards = System.Array.Empty<string>();
        if (withBoards)
        {
            int bd = r.ReadCount(MaxRows);
            boards = new string[bd];
            for (int i = 0; i < bd; i++) boards[i] = r.ReadString(128);
        }
        bool[] usePool = System.Array.Empty<bool>();
        // A payload that ends right after the board names yields WithBoards true with an empty
        // BoardsUsePool.
        if (withBoards && r.Remaining > 0)
        {
            int up = r.ReadCount(MaxRows);
            usePool = new bool[up];
            for (int i = 0; i < up; i++) usePool[i] = r.ReadBool();
        }
        // The flags record which sections were on the wire, so writing this result again emits the
        // same sections.
        return new AdminNpcListResult
        {
            InReplyToSeq = seq, Placements = placements, Placeable = placeable, People = people,
            Names = names, Shapes = shapes, BuiltOnly = builtOnly, WithBuiltOnly = withBuilt,
            Folders = folders, WithFolders = withFolders,
            Boards = boards, WithBoards = withBoards, BoardsUsePool = usePool,
        };
    }
}
