namespace ALIVE.Core.Protocol.Messages;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>One requirement of a quest as the player sees it.</summary>
public sealed class QuestObjectiveView
{
    /// <summary>The objective's id in the catalogue.</summary>
    public string ObjectiveId { get; init; } = string.Empty;

    /// <summary>What the player needs, plainly stated server-side.</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>Whether the player may see the counts. The server decides.</summary>
    public bool Revealed { get; init; } = true;

    /// <summary>What the player has brought so far.</summary>
    public long Current { get; init; }

    /// <summary>What the objective needs.</summary>
    public long Required { get; init; }

    /// <summary>Whether the objective is optional.</summary>
    public bool Optional { get; init; }

    /// <summary>Whether the objective is waiting on an outside result.</summary>
    public bool Waiting { get; init; }

    /// <summary>
    /// Revealed is declared before Optional but travels after it. Read below must keep this wire
    /// order, not the declaration order.
    /// </summary>
    internal void Write(WireWriter w)
    {
        w.WriteString(ObjectiveId, 64);
        w.WriteString(Text, 256);
        w.WriteI64(Current);
        w.WriteI64(Required);
        w.WriteBool(Optional);
        w.WriteBool(Revealed);
        w.WriteBool(Waiting);
    }

    /// <summary>
    /// Object initializer members are assigned in the order written, so these reads run in wire
    /// order. Reordering the lines would shift every field that follows.
    /// </summary>
    internal static QuestObjectiveView Read(WireReader r) => new()
    {
        ObjectiveId = r.ReadString(64),
        Text = r.ReadString(256),
        Current = r.ReadI64(),
        Required = r.ReadI64(),
        Optional = r.ReadBool(),
        Revealed = r.ReadBool(),
        Waiting = r.ReadBool(),
    };
}

/// <summary>One quest and where its holder stands.</summary>
public sealed class QuestView
{
    /// <summary>The instance's id.</summary>
    public ulong InstanceId { get; init; }

    /// <summary>The quest's id in the catalogue.</summary>
    public string QuestId { get; init; } = string.Empty;

    /// <summary>The quest's name.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>The NPC that gave the quest. May be empty.</summary>
    public string Giver { get; init; } = string.Empty;

    /// <summary>A plain summary of the task.</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>The quest's state.</summary>
    public byte State { get; init; }

    /// <summary>Whether the journal tracks this quest.</summary>
    public bool Tracked { get; init; } = true;

    /// <summary>Catalogue reward id.</summary>
    public string Reward { get; init; } = string.Empty;

    /// <summary>UTC millisecond timestamps. Zero when unknown.</summary>
    public ulong AcceptedUnixMs { get; init; }
    public ulong FinishedUnixMs { get; init; }

    /// <summary>Attempt count.</summary>
    public ushort Attempt { get; init; } = 1;

    /// <summary>True when the quest may be turned in remotely.</summary>
    public bool RemoteTurnIn { get; init; }

    /// <summary>The NPC where the quest is turned in.</summary>
    public string TurnIn { get; init; } = string.Empty;

    /// <summary>Objective progress.</summary>
    public IReadOnlyList<QuestObjectiveView> Objectives { get; init; } =
        Array.Empty<QuestObjectiveView>();

    /// <summary>The server's own words on how the quest stands.</summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>The quest's deadline as a UTC millisecond timestamp; 0 means it carries none.</summary>
    public ulong DeadlineUnixMs { get; init; }

    /// <summary>
    /// Milliseconds left at the moment of the list rather than the deadline itself,
    /// so the value does not depend on the two clocks agreeing. 0 means the quest
    /// carries no clock.
    /// </summary>
    public ulong TimeLeftMs { get; init; }

    /// <summary>The most objectives one quest carries on the wire.</summary>
    public const int MaxObjectives = 16;

    /// <summary>
    /// Status, DeadlineUnixMs and TimeLeftMs travel after the objective list, at the end of each
    /// quest. Read takes them from the same places.
    /// </summary>
    internal void Write(WireWriter w)
    {
        w.WriteU64(InstanceId);
        w.WriteString(QuestId, 128);
        w.WriteString(Title, 128);
        w.WriteString(Giver, 64);
        w.WriteString(Summary, 512);
        w.WriteU8(State);
        w.WriteBool(Tracked);
        w.WriteString(Reward, 128);
        w.WriteU64(AcceptedUnixMs);
        w.WriteU64(FinishedUnixMs);
        w.WriteU16(Attempt);
        w.WriteBool(RemoteTurnIn);
        w.WriteString(TurnIn, 64);
        // The objective count is bounded by MaxObjectives here and again on read, so a quest
        // carries at most 16 objectives.
        w.WriteCount(Objectives.Count, MaxObjectives);
        foreach (var item in Objectives) { item.Write(w); }
        w.WriteString(Status, 256);
        w.WriteU64(DeadlineUnixMs);
        w.WriteU64(TimeLeftMs);
    }

    /// <summary>
    /// Fields are read into locals in wire order first, because the initializer below lists the
    /// properties in a different order. Reading inside it would scramble the fields.
    /// </summary>
    internal static QuestView Read(WireReader r)
    {
        var instanceId = r.ReadU64();
        var questId = r.ReadString(128);
        var title = r.ReadString(128);
        var giver = r.ReadString(64);
        var summary = r.ReadString(512);
        var state = r.ReadU8();
        var tracked = r.ReadBool();
        var reward = r.ReadString(128);
        var acceptedMs = r.ReadU64();
        var finishedMs = r.ReadU64();
        var attempt = r.ReadU16();
        var remote = r.ReadBool();
        var turnIn = r.ReadString(64);
        var count = r.ReadCount(MaxObjectives);
        // The count is already bounded by ReadCount, so this array holds at most 16 entries.
        var objectives = new QuestObjectiveView[count];
        for (var i = 0; i < count; i++) { objectives[i] = QuestObjectiveView.Read(r); }
        var status = r.ReadString(256);
        var deadlineMs = r.ReadU64();
        var timeLeftMs = r.ReadU64();
        return new QuestView
        {
            Status = status,
            DeadlineUnixMs = deadlineMs,
            TimeLeftMs = timeLeftMs,
            InstanceId = instanceId,
            QuestId = questId,
            Title = title,
            Giver = giver,
            Summary = summary,
            State = state,
            Tracked = tracked,
            Reward = reward,
            AcceptedUnixMs = acceptedMs,
            FinishedUnixMs = finishedMs,
            Attempt = attempt,
            RemoteTurnIn = remote,
            TurnIn = turnIn,
            Objectives = objectives,
        };
    }
}

/// <summary>
/// A request for the caller's quests. Always the caller's own list: there is no
/// field naming another player.
/// </summary>
public sealed class QuestListRequest : IWireMessage
{
    /// <summary>Open quests only.</summary>
    public const byte ScopeOpen = 1;

    /// <summary>All quests including history.</summary>
    public const byte ScopeAll = 2;

    public ushort MessageType => (ushort)MessageTypes.QuestListReq;

    /// <summary>The scope to return (<see cref="ScopeOpen"/> or <see cref="ScopeAll"/>).</summary>
    public byte Scope { get; init; } = ScopeOpen;

    public void Write(WireWriter writer)
    {
        if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
        writer.WriteU8(Scope);
    }

    public static QuestListRequest Read(WireReader r)
    {
        if (r == null) { throw new ArgumentNullException(nameof(r)); }
        return new QuestListRequest { Scope = r.ReadU8() };
    }
}

/// <summary>The server's reply to a quest list request.</summary>
public sealed class QuestListResult : IWireMessage
{
    /// <summary>The ceiling on quests returned in one reply.</summary>
    public const int MaxQuests = 100;

    public ushort MessageType => (ushort)MessageTypes.QuestListResult;

    /// <summary>The request this answers.</summary>
    public uint InReplyToSeq { get; init; }

    /// <summary>The scope that was requested.</summary>
    public byte Scope { get; init; } = QuestListRequest.ScopeOpen;

    /// <summary>The player's quests.</summary>
    public IReadOnlyList<QuestView> Quests { get; init; } = Array.Empty<QuestView>();

    public void Write(WireWriter writer)
    {
        if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
        writer.WriteU32(InReplyToSeq);
        writer.WriteU8(Scope);
        // One reply can carry up to 100 quests, each with up to 16 objectives.
        writer.WriteCount(Quests.Count, MaxQuests);
        foreach (var quest in Quests) { quest.Write(writer); }
    }

    public static QuestListResult Read(WireReader r)
    {
        if (r == null) { throw new ArgumentNullException(nameof(r)); }
        var reply = r.ReadU32();
        var scope = r.ReadU8();
        var count = r.ReadCount(MaxQuests);
        var quests = new QuestView[count];
        for (var i = 0; i < count; i++) { quests[i] = QuestView.Read(r); }
        return new QuestListResult { InReplyToSeq = reply, Scope = scope, Quests = quests };
    }
}

/// <summary>Pushed to one player when their quest changes.</summary>
public sealed class QuestUpdated : IWireMessage
{
    public ushort MessageType => (ushort)MessageTypes.QuestUpdated;

    /// <summary>What kind of change happened.</summary>
    public byte Change { get; init; }

    /// <summary>The objective that moved, where there was one.</summary>
    public string ObjectiveId { get; init; } = string.Empty;

    /// <summary>The quest after the change.</summary>
    public QuestView Quest { get; init; } = new();

    public void Write(WireWriter writer)
    {
        if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
        writer.WriteU8(Change);
        writer.WriteString(ObjectiveId, 64);
        // The quest goes last, after the change kind and the objective id. QuestView writes no
        // length of its own, so its fields simply follow.
        Quest.Write(writer);
    }

    public static QuestUpdated Read(WireReader r)
    {
        if (r == null) { throw new ArgumentNullException(nameof(r)); }
        // Reads run in initializer order, which here matches the wire order: Change, ObjectiveId,
        // then the quest.
        return new QuestUpdated
        {
            Change = r.ReadU8(),
            ObjectiveId = r.ReadString(64),
            Quest = QuestView.Read(r),
        };
    }
}
