using System.Collections.Generic;
using ALIVE.Core.Storage;

namespace ALIVE.Server.Quests;

/// <summary>Handing a quest out: what one arrives as, and where it goes.</summary>
public sealed class QuestOffer
{
    /// <summary>
    /// Both ids default to empty. Nothing in this type checks that they were set.
    /// </summary>
    public string PlatformId { get; init; } = string.Empty;
    public string QuestId { get; init; } = string.Empty;
    public int DefinitionVersion { get; init; }

    /// <summary>What the quest looked like when it was handed out, so a log can say what the player was shown.</summary>
    public string Snapshot { get; init; } = string.Empty;

    /// <summary>
    /// Objectives default to an empty list, never null, so readers can enumerate them without
    /// checking.
    /// </summary>
    public IReadOnlyList<ObjectiveProgress> Objectives { get; init; } = System.Array.Empty<ObjectiveProgress>();
    public MigrationPolicy Policy { get; init; }
    /// <summary>
    /// Null means the quest has no deadline after it is accepted.
    /// </summary>
    public long? DeadlineAfterAcceptMs { get; init; }
    public QuestClock Clock { get; init; }

    /// <summary>Whether the quest's definition names who it is handed in to. Its place is somewhere else in the record, so this is what says so.</summary>
    public bool HasTurnInNpc { get; init; }

    /// <summary>What is being asked, found by rolling, where the quest has a roulette to roll.</summary>
    public JobTake? Job { get; init; }
}
