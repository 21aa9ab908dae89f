namespace ALIVE.Core.Protocol.Messages;

using System;
using System.Collections.Generic;

/// <summary>
/// What the Creatures panel was opened with: every living creature and every spawner the server
/// owns, already joined to where each one placed it, so a panel that knows nothing of the save
/// file can still draw the map and its legend. The count fields are the panel's own side caption ("3 alive, 2
/// of yours", "limit 6"), so its header never has to compute them.
/// </summary>
/// <remarks>
/// <c>alive</c> is the count of creatures that exist; <c>mine</c> is the slice of it that a placement
/// here answers for.
///
/// <code language="aml">
/// type_entry AdminCreatureListResult {
///   message_type: 277
///   field InReplyToSeq: u32
///   field Creatures: CreatureRow[0..500]
///   field Spawners: SpawnerRow[0..500]
///   field Placements: SpawnerPlacementRow[0..500]
///   field Alive: u32
///   field Mine: u32
///   field Limit: u32
///   field Cllc: bool
/// }
/// </code>
/// </remarks>
public sealed class AdminCreatureListResult : IWireMessage
{
    /// <summary>The most rows of any one kind a listing carries.</summary>
    public const int MaxRows = 500;

    /// <summary>
    /// Must equal the message_type 277 in the type_entry above. The number is how the receiver
    /// knows to call this Read.
    /// </summary>
    public ushort MessageType => 277;

    /// <summary>The sequence number of the request answered.</summary>
    public uint InReplyToSeq { get; init; }

    /// <summary>Creatures alive in the world.</summary>
    public IReadOnlyList<CreatureRow> Creatures { get; init; } = Array.Empty<CreatureRow>();

    /// <summary>Spawners the server knows of.</summary>
    public IReadOnlyList<SpawnerRow> Spawners { get; init; } = Array.Empty<SpawnerRow>();

    public IReadOnlyList<SpawnerPlacementRow> Placements { get; init; } = Array.Empty<SpawnerPlacementRow>();

    public uint Alive { get; init; }

    public uint Mine { get; init; }

    public uint Limit { get; init; }

    /// <summary>Whether CLLC is loaded at all, so the caption can say so.</summary>
    public bool Cllc { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        writer.WriteU32(InReplyToSeq);
        // Each list goes out as a count capped at MaxRows (500), then its rows. The three lists
        // and the four trailing fields must stay in this order, because Read consumes them in
        // exactly this sequence.
        writer.WriteCount(Creatures.Count, MaxRows);
        foreach (var row in Creatures)
        {
            row.Write(writer);
        }
        writer.WriteCount(Spawners.Count, MaxRows);
        foreach (var row in Spawners)
        {
            row.Write(writer);
        }
        writer.WriteCount(Placements.Count, MaxRows);
        foreach (var row in Placements)
        {
            row.Write(writer);
        }
        writer.WriteU32(Alive);
        writer.WriteU32(Mine);
        writer.WriteU32(Limit);
        writer.WriteBool(Cllc);
    }

    public static AdminCreatureListResult Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        var inReplyToSeq = r.ReadU32();
        // The array is sized from a count read against MaxRows, so a count from the wire never
        // sizes it past 500 rows.
        var creatures = new CreatureRow[r.ReadCount(MaxRows)];
        for (var i = 0; i < creatures.Length; i++)
        {
            creatures[i] = CreatureRow.Read(r);
        }
        var spawners = new SpawnerRow[r.ReadCount(MaxRows)];
        for (var i = 0; i < spawners.Length; i++)
        {
            spawners[i] = SpawnerRow.Read(r);
        }
        var placements = new SpawnerPlacementRow[r.ReadCount(MaxRows)];
        for (var i = 0; i < placements.Length; i++)
        {
            placements[i] = SpawnerPlacementRow.Read(r);
        }
        // Object initializer members are evaluated in textual order, so Alive, Mine, Limit and
        // Cllc are read in wire order. Reordering these lines would change which value lands in
        // which property.
        return new AdminCreatureListResult
        {
            InReplyToSeq = inReplyToSeq,
            Creatures = creatures,
            Spawners = spawners,
            Placements = placements,
            Alive = r.ReadU32(),
            Mine = r.ReadU32(),
            Limit = r.ReadU32(),
            Cllc = r.ReadBool(),
        };
    }
}
