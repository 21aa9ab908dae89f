using System;
using System.Collections.Generic;

namespace ALIVE.Core.Storage
{
    /// <summary>Per-objective counters of one quest instance.</summary>
    public sealed class ObjectiveProgress
    {
        public string ObjectiveId { get; init; } = string.Empty;
        /// <summary>How many required entries are done (0..<see cref="Required"/>).</summary>
        public long Current { get; init; }
        /// <summary>
        /// Example: Required 5 with Current 3 means three of five entries are done. IsDone reads
        /// only CompletedMs, so Current reaching Required does not by itself mark the objective
        /// done.
        /// </summary>
        public long Required { get; init; }
        /// <summary>When it finished; null while it is not.</summary>
        public long? CompletedMs { get; init; }
        /// <summary>True while the player can see it.</summary>
        public bool Revealed { get; init; } = true;

        /// <summary>Has the player done this objective: <see cref="CompletedMs"/> is set.</summary>
        public bool IsDone => CompletedMs.HasValue;

        /// <summary>The objective's position in the quest's order.</summary>
        public int OrderIndex { get; init; }

        /// <summary>
        /// Revealed defaults to true and OrderIndex to 0, so rows built without them are visible
        /// and share index 0.
        /// </summary>
        public bool Optional { get; init; }
    }

    /// <summary>
    /// The quest clock: the domain and the deadline columns, written in full on every row save.
    /// </summary>
    public sealed class QuestClock
    {
        /// <summary>
        /// One shared instance for rows without a clock. Sharing works because every property is
        /// init-only and With builds a new clock instead of changing this one.
        /// </summary>
        public static QuestClock Empty { get; } = new QuestClock();

        /// <summary>The clock domain; empty while no deadline is attached.</summary>
        public string Domain { get; init; } = "";
        /// <summary>
        /// Running reads only DeadlineMs and WorldDeadlineS, so LeftMs alone does not make it true.
        /// HasDeadline reads only Domain, so a clock can have a deadline attached while not
        /// running.
        /// </summary>
        public long? DeadlineMs { get; init; }
        public long? LeftMs { get; init; }
        public long? WorldDeadlineS { get; init; }
        /// <summary>What a blown deadline does.</summary>
        public string OnDeadline { get; init; } = string.Empty;
        public long GraceMs { get; init; }
        /// <summary>
        /// With keeps Domain, OnDeadline, GraceMs and BudgetMs and replaces the other four. A null
        /// hold becomes empty. Because Domain survives, HasDeadline stays true even when all three
        /// new deadline values are null.
        /// </summary>
        public long BudgetMs { get; init; }
        /// <summary>The hold pair; empty while nothing holds.</summary>
        public string Hold { get; init; } = "";

        /// <summary>Whether a deadline is attached at all.</summary>
        public bool HasDeadline => Domain.Length > 0;

        /// <summary>Whether a wall or world deadline is set.</summary>
        public bool Running => DeadlineMs is not null || WorldDeadlineS is not null;

        /// <summary>A copy with the deadline contents replaced.</summary>
        public QuestClock With(long? deadlineMs, long? leftMs, long? worldDeadlineS, string? hold)
            => new QuestClock { Domain = Domain, DeadlineMs = deadlineMs, LeftMs = leftMs,
                                WorldDeadlineS = worldDeadlineS, OnDeadline = OnDeadline,
                                GraceMs = GraceMs, BudgetMs = BudgetMs, Hold = hold ?? string.Empty };
    }

    /// <summary>
    /// A new quest row from a live instance the mod just created.
    /// </summary>
    public sealed class NewQuestInstance
    {
        /// <summary>
        /// State is Offered unless set, and nothing in this class limits it to the two states the
        /// summary names. Clock and Job may be null here, unlike the stored row's Clock.
        /// </summary>
        public string PlatformId { get; init; } = string.Empty;
        public string QuestId { get; init; } = string.Empty;
        /// <summary><see cref="QuestState.Offered"/> or <see cref="QuestState.Active"/>.</summary>
        public QuestState State { get; init; } = QuestState.Offered;
        public int DefinitionVersion { get; init; }
        public MigrationPolicy Policy { get; init; }
        public string Snapshot { get; init; } = string.Empty;
        public long OfferedMs { get; init; }
        public long? AcceptedMs { get; init; }
        public long? DeadlineMs { get; init; }
        /// <summary>The instance's objective rows as they are born.</summary>
        public IReadOnlyList<ObjectiveProgress> Objectives { get; init; } = Array.Empty<ObjectiveProgress>();

        /// <summary>The quest's row clock.</summary>
        public QuestClock? Clock { get; init; }

        /// <summary>The take row this instance came with.</summary>
        public JobTake? Job { get; init; }
    }

    /// <summary>
    /// The take row: provenance from a board offer to its quest instance, carrying the placed
    /// note, the board, the posting, and the rolled values.
    /// </summary>
    public sealed class JobTake
    {
        public long PlacedId { get; init; }
        public string Board { get; init; } = string.Empty;
        public string BoardNpc { get; init; } = string.Empty;
        public long Posting { get; init; }
        /// <summary>Canonical space-separated roll codes.</summary>
        public string Rolled { get; init; } = string.Empty;
        public string HandIn { get; init; } = string.Empty;
        public long? HandedMorning { get; init; }
    }

    /// <summary>One posted job.</summary>
    public sealed class JobPosting
    {
        public long PlacedId { get; init; }
        public long Number { get; init; }
        /// <summary><see cref="NeverDue"/> is a posting that is never due.</summary>
        public long Due { get; init; }
        public long PostedMs { get; init; }

        /// <summary>
        /// Due is a plain long carrying this sentinel. Compare against NeverDue before treating Due
        /// as a time, since long.MinValue sorts before every real value.
        /// </summary>
        public const long NeverDue = long.MinValue;
        /// <summary>
        /// Rolls defaults to an ordinal dictionary, so keys that differ only in case are distinct.
        /// A dictionary supplied by the caller keeps its own comparer.
        /// </summary>
        public IReadOnlyList<string> Notices { get; init; } = Array.Empty<string>();

        /// <summary>The rolls snapshotted on the posting row, keyed ordinally.</summary>
        public IReadOnlyDictionary<string, string> Rolls { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>The persisted travel fact of one instance: metres counted, and when it was done.</summary>
    public sealed class JobTravelRow
    {
        public long InstanceId { get; init; }
        public double CountedMetres { get; init; }
        public long? DoneMs { get; init; }
    }

    /// <summary>A durable quest instance row.</summary>
    public sealed class QuestInstanceRecord
    {
        public long InstanceId { get; init; }
        public string PlatformId { get; init; } = string.Empty;
        public string QuestId { get; init; } = string.Empty;
        /// <summary>
        /// Attempt counts from 1 and Tracked defaults to true, so a row built from defaults is a
        /// tracked first attempt.
        /// </summary>
        public int Attempt { get; init; } = 1;
        public QuestState State { get; init; }
        public int DefinitionVersion { get; init; }
        public MigrationPolicy Policy { get; init; }
        public long? OfferedMs { get; init; }
        public long? AcceptedMs { get; init; }
        public long? DeadlineMs { get; init; }
        public long? CompletedMs { get; init; }
        public long? LastProgressMs { get; init; }
        /// <summary>Why it is STALE; empty otherwise.</summary>
        public string StaleReason { get; init; } = string.Empty;
        public string Snapshot { get; init; } = string.Empty;
        public bool Tracked { get; init; } = true;
        /// <summary>The instance's reward group, or empty while none is granted.</summary>
        public string RewardGroupId { get; init; } = string.Empty;
        public long? CooldownUntilMs { get; init; }
        /// <summary>The row's clock.</summary>
        public QuestClock Clock { get; init; } = QuestClock.Empty;

        /// <summary>Present only for a row that came with its take row.</summary>
        public JobTake? Job { get; init; }

        /// <summary>
        /// Clock defaults to the shared QuestClock.Empty rather than null, unlike
        /// NewQuestInstance.Clock.
        /// </summary>
        public IReadOnlyList<ObjectiveProgress> Objectives { get; init; } = Array.Empty<ObjectiveProgress>();
        /// <summary>
        /// Open as QuestStates.IsOpen defines it, which includes Paused and Stale.
        /// </summary>
        public bool IsOpen => QuestStates.IsOpen(State);
    }

    /// <summary>One quest event to record: the transition and its field writes.</summary>
    public sealed class QuestTransition
    {
        public long InstanceId { get; init; }
        public QuestEventKind Kind { get; init; }
        public string Detail { get; init; } = string.Empty;
        public string Actor { get; init; } = string.Empty;
        public string Correlation { get; init; } = string.Empty;
        public long AtUnixMs { get; init; }

        /// <summary>The authoritative state.</summary>
        public QuestState State { get; init; }
        public long? AcceptedMs { get; init; }
        public long? DeadlineMs { get; init; }
        public long? CompletedMs { get; init; }
        /// <summary>True clears the timestamps (the re-offer reset).</summary>
        public bool ClearTimestamps { get; init; }

        /// <summary>Non-null sets the group column.</summary>
        public string? RewardGroupId { get; init; }
        public long? CooldownUntilMs { get; init; }
        /// <summary>Non-null sets the STALE reason.</summary>
        public string? StaleReason { get; init; }

        /// <summary>Objective progress written on this transition.</summary>
        public IReadOnlyDictionary<string, long>? Progress { get; init; }
        /// <summary>Objective ids whose reveal flips to revealed on this transition.</summary>
        public IReadOnlyCollection<string>? Reveal { get; init; }

        /// <summary>Non-null replaces the whole clock block on this row.</summary>
        public QuestClock? Clock { get; init; }
        /// <summary>True clears the cooldown clock.</summary>
        public bool ClearCooldown { get; init; }
    }

    /// <summary>One recorded quest event.</summary>
    public sealed class QuestEventRecord
    {
        /// <summary>
        /// A null detail, actor or correlation becomes empty instead of throwing, so these strings
        /// are never null.
        /// </summary>
        public QuestEventRecord(long eventId, long instanceId, QuestEventKind kind, string detail, string actor, string correlation, long atUnixMs)
        { EventId = eventId; InstanceId = instanceId; Kind = kind; Detail = detail ?? string.Empty; Actor = actor ?? string.Empty; Correlation = correlation ?? string.Empty; AtUnixMs = atUnixMs; }

        public long EventId { get; }
        public long InstanceId { get; }
        public QuestEventKind Kind { get; }
        public string Detail { get; }
        public string Actor { get; }
        public string Correlation { get; }
        public long AtUnixMs { get; }
    }

    /// <summary>Filters for the read path.</summary>
    public sealed class QuestInstanceQuery
    {
        public string PlatformId { get; init; } = string.Empty;
        public string QuestId { get; init; } = string.Empty;

        /// <summary>Empty = every state.</summary>
        public IReadOnlyList<QuestState> States { get; init; } = Array.Empty<QuestState>();

        /// <summary>Exclusive id cursor (newest first).</summary>
        public long? BeforeId { get; init; }

        /// <summary>
        /// BeforeId is exclusive: with BeforeId 40 the page holds ids 39 and below. Limit defaults
        /// to 100.
        /// </summary>
        public int Limit { get; init; } = 100;
    }

    /// <summary>Open and terminal classes of quest states, and the stored names of states and event kinds.</summary>
    public static class QuestStates
    {
        /// <summary>
        /// Paused and Stale are open, and Cooldown is terminal. A state in neither list is neither
        /// open nor terminal.
        /// </summary>
        public static bool IsOpen(QuestState state)
            => state == QuestState.Offered || state == QuestState.Active || state == QuestState.ReadyToTurnIn
               || state == QuestState.Paused || state == QuestState.Stale;

        public static bool IsTerminal(QuestState state)
            => state == QuestState.Completed || state == QuestState.Failed || state == QuestState.Abandoned
               || state == QuestState.Cooldown;

        /// <summary>
        /// These strings are what is stored, and Parse must map each one back. Renaming one leaves
        /// rows written under the old name unreadable, since Parse throws on any string it does not
        /// know.
        /// </summary>
        public static string Name(QuestState state) => state switch
        {
            QuestState.Offered => "offered",
            QuestState.Active => "active",
            QuestState.ReadyToTurnIn => "ready_to_turn_in",
            QuestState.Completed => "completed",
            QuestState.Failed => "failed",
            QuestState.Abandoned => "abandoned",
            QuestState.Paused => "paused",
            QuestState.Cooldown => "cooldown",
            QuestState.Stale => "stale",
            _ => throw new ArgumentOutOfRangeException(nameof(state), state, "NOT_OFFERED is the absence of a row and is never stored."),
        };

        /// <summary>
        /// Matching is exact and case-sensitive: "Active" or " active" throws rather than mapping
        /// to Active.
        /// </summary>
        public static QuestState Parse(string name) => name switch
        {
            "offered" => QuestState.Offered,
            "active" => QuestState.Active,
            "ready_to_turn_in" => QuestState.ReadyToTurnIn,
            "completed" => QuestState.Completed,
            "failed" => QuestState.Failed,
            "abandoned" => QuestState.Abandoned,
            "paused" => QuestState.Paused,
            "cooldown" => QuestState.Cooldown,
            "stale" => QuestState.Stale,
            _ => throw new ArgumentOutOfRangeException(nameof(name), name, "Unknown quest state."),
        };

        /// <summary>
        /// Stored event names, which ParseEvent must invert exactly. Several, such as "offered" and
        /// "completed", are also state names, so a string alone does not say which it is.
        /// </summary>
        public static string EventName(QuestEventKind kind) => kind switch
        {
            QuestEventKind.Offered => "offered",
            QuestEventKind.Accepted => "accepted",
            QuestEventKind.Progress => "progress",
            QuestEventKind.ObjectiveDone => "objective_done",
            QuestEventKind.Ready => "ready",
            QuestEventKind.Completed => "completed",
            QuestEventKind.Failed => "failed",
            QuestEventKind.Abandoned => "abandoned",
            QuestEventKind.Paused => "paused",
            QuestEventKind.Resumed => "resumed",
            QuestEventKind.Stale => "stale",
            QuestEventKind.Migrated => "migrated",
            QuestEventKind.AdminAdjusted => "admin_adjusted",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown quest event kind."),
        };

        /// <summary>
        /// An unknown or differently cased name throws ArgumentOutOfRangeException.
        /// </summary>
        public static QuestEventKind ParseEvent(string name) => name switch
        {
            "offered" => QuestEventKind.Offered,
            "accepted" => QuestEventKind.Accepted,
            "progress" => QuestEventKind.Progress,
            "objective_done" => QuestEventKind.ObjectiveDone,
            "ready" => QuestEventKind.Ready,
            "completed" => QuestEventKind.Completed,
            "failed" => QuestEventKind.Failed,
            "abandoned" => QuestEventKind.Abandoned,
            "paused" => QuestEventKind.Paused,
            "resumed" => QuestEventKind.Resumed,
            "stale" => QuestEventKind.Stale,
            "migrated" => QuestEventKind.Migrated,
            "admin_adjusted" => QuestEventKind.AdminAdjusted,
            _ => throw new ArgumentOutOfRangeException(nameof(name), name, "Unknown quest event kind."),
        };
    }
}
