namespace ALIVE.Server.Quests;

/// <summary>
/// The change byte of a <c>QuestUpdated</c>, as the client's quest log reads it.
/// </summary>
public static class QuestUpdateChange
{
    /// <summary>Nothing to show; never sent.</summary>
    public const byte Nothing = 0;
    public const byte Accepted = 1;
    public const byte ObjectiveProgressed = 2;
    public const byte ObjectiveCompleted = 3;
    public const byte QuestCompleted = 4;
    public const byte Failed = 5;
    public const byte Abandoned = 6;
    public const byte Paused = 7;
    public const byte Resumed = 8;

    /// <summary>The client reads a completion after ready-to-turn-in as a hand-in.</summary>
    public const byte HandedIn = QuestCompleted;

    /// <summary>The client reads an abandon that carries status text as returned.</summary>
    public const byte Returned = Abandoned;

    /// <summary>The quest as it now stands, with its progress.</summary>
    public const byte Restarted = ObjectiveProgressed;
}
