namespace ALIVE.Core.Storage
{
    /// <summary>An operation held for a second admin's approval, as it is asked for.</summary>
    public sealed class NewPendingOp
    {
        public string OpId { get; init; } = string.Empty;
        public string Action { get; init; } = string.Empty;
        public string Requester { get; init; } = string.Empty;
        public string SubjectKind { get; init; } = string.Empty;
        public string SubjectId { get; init; } = string.Empty;
        public string PayloadJson { get; init; } = string.Empty;
        public string Reason { get; init; } = string.Empty;
        public long CreatedMs { get; init; }
        public long ExpiresMs { get; init; }
    }

    /// <summary>A stored held operation and how it was decided.</summary>
    public sealed class PendingOpRecord
    {
        public string OpId { get; init; } = string.Empty;
        public string Action { get; init; } = string.Empty;
        public string Requester { get; init; } = string.Empty;
        public string SubjectKind { get; init; } = string.Empty;
        public string SubjectId { get; init; } = string.Empty;
        public string PayloadJson { get; init; } = string.Empty;
        public string Reason { get; init; } = string.Empty;
        public PendingOpState State { get; init; }
        public string Approver { get; init; } = string.Empty;
        public string DecideNote { get; init; } = string.Empty;
        public long CreatedMs { get; init; }
        public long ExpiresMs { get; init; }
        /// <summary>Null while undecided.</summary>
        public long? DecidedMs { get; set; }
    }

    /// <summary>How a decision went, and the operation as it then stood (null when there was none).</summary>
    public sealed class DecideResult
    {
        public DecideResult(DecideOutcome outcome, PendingOpRecord? op)
        { Outcome = outcome; Op = op; }

        public DecideOutcome Outcome { get; }
        public PendingOpRecord? Op { get; }
    }

    /// <summary>A quest an admin has refused one player, until a time or for good.</summary>
    public sealed class QuestDenialRecord
    {
        public QuestDenialRecord(string platformId, string questId, long? untilMs, string reason, string actor, long createdMs)
        { PlatformId = platformId; QuestId = questId; UntilMs = untilMs; Reason = reason; Actor = actor; CreatedMs = createdMs; }

        public string PlatformId { get; }
        public string QuestId { get; }
        /// <summary>Null = for good.</summary>
        public long? UntilMs { get; }
        public string Reason { get; }
        public string Actor { get; }
        public long CreatedMs { get; }

        /// <summary>Whether the denial holds at a time: for good, or until UntilMs, not at it.</summary>
        public bool AppliesAt(long nowMs) => UntilMs is null || nowMs < UntilMs.Value;
    }
}
