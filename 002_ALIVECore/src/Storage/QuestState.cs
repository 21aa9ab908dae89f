namespace ALIVE.Core.Storage
{
    /// <summary>
    /// Where a quest instance stands. Travels as a byte in QuestView.State (0 is "not offered",
    /// which is never stored) and is stored by the names in <see cref="QuestStates"/>.
    /// The other names are the ones the server and client give the same states.
    /// </summary>
    public enum QuestState
    {
        NotOffered = 0,
        Offered,
        Active,
        ReadyToTurnIn,
        Completed,
        Failed,
        Abandoned,
        Paused,
        Cooldown,
        Stale,

        Accepted = Active,
        InProgress = Active,
        Repeating = Active,
        ReadyForTurnIn = ReadyToTurnIn,
        TurnInAvailable = ReadyToTurnIn,
        ReadyToClaim = ReadyToTurnIn,
        Ready = ReadyToTurnIn,
        Waiting = ReadyToTurnIn,
        Complete = Completed,
        TurnedIn = Completed,
        Closed = Completed,
        Finished = Completed,
        Aborted = Failed,
        ReturnedUnfinished = Abandoned,
        Declined = Abandoned,
        DeclinedOnce = Abandoned,
        Dead = Abandoned,
        OnHold = Paused,
        Suspended = Paused,
        /// <summary>Done and paid, and waiting until it may be taken again.</summary>
        Claimed = Cooldown,
        CooldownActive = Cooldown,
        Available = Cooldown,
    }

    /// <summary>
    /// What happened to a quest instance, stored by the names in <see cref="QuestStates"/>.
    /// The last few are names a screen reads that no store writes.
    /// </summary>
    public enum QuestEventKind
    {
        Offered,
        Accepted,
        Progress,
        ObjectiveDone,
        Ready,
        Completed,
        Failed,
        Abandoned,
        Paused,
        Resumed,
        Stale,
        Migrated,
        AdminAdjusted,

        Reaccepted,
        ObjectiveDelivered,
        HandedIn,
        Returned,
        Reset,
        Reopened,

        Offer = Offered,
        Accept = Accepted,
        Progressed = Progress,
        ObjectiveProgressed = Progress,
        ObjectiveCompleted = ObjectiveDone,
        ReadyForTurnIn = Ready,
        QuestCompleted = Completed,
        GaveUp = Abandoned,
        MarkedStale = Stale,
        AdminReset = AdminAdjusted,
        Restarted = AdminAdjusted,
    }

    /// <summary>How an instance follows its quest's definition when the definition changes.</summary>
    public enum MigrationPolicy
    {
        /// <summary>Keeps the definition as it was accepted.</summary>
        Snapshot,
        FollowLive,

        FreezeAcceptedSnapshot = Snapshot,
        FollowLiveDefinition = FollowLive,
    }
}
