namespace ALIVE.Server.Quests;

/// <summary>
/// What a hand-in over the wire resolved to.
/// </summary>
public sealed class HandedIn
{
    /// <summary>The quest it awoke, or zero when none had begun.</summary>
    public long InstanceId { get; init; }

    /// <summary>What the joining objective had counted.</summary>
    public int Arrived { get; init; }

    /// <summary>Whether the quest is now complete.</summary>
    public bool Last { get; init; }

    /// <summary>
    /// These default to empty rather than null, so a result built without them still reads as empty
    /// strings.
    /// </summary>
    public string PlatformId { get; init; } = string.Empty;

    public string NpcId { get; init; } = string.Empty;

    public string ObjectiveId { get; init; } = string.Empty;

    public string Item { get; init; } = string.Empty;

    public string Correlation { get; init; } = string.Empty;
}

/// <summary>
/// One delivery objective that still wants its tally met: what it takes, how much
/// closes it, and the quest that asked for it for the screen's sake.
/// </summary>
public sealed class DeliveryOffer
{
    /// <summary>
    /// Internal, so offers are built only within this assembly; Gathering is not taken here and
    /// stays false unless set in an object initializer.
    /// </summary>
    internal DeliveryOffer(
        long instanceId,
        string objectiveId,
        string item,
        int count,
        string questTitle)
    {
        InstanceId = instanceId;
        ObjectiveId = objectiveId;
        Item = item;
        Count = count;
        QuestTitle = questTitle;
    }

    public long InstanceId { get; }

    public string ObjectiveId { get; }

    public string Item { get; }

    /// <summary>The whole tally.</summary>
    public int Count { get; }

    public string QuestTitle { get; }

    /// <summary>
    /// Whether the player's own pack contributes to the tally.
    /// </summary>
    public bool Gathering { get; init; }
}
