namespace ALIVE.Server.Quests;

/// <summary>How a quest verb came out: only <see cref="Ok"/> is success.</summary>
public enum QuestOutcome
{
    Ok,
    NotFound,
    WrongState,
    Denied,
    AlreadyOpen,
    ObjectivesIncomplete,
    UnknownPlayer,
}
