using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Mods;

namespace ALIVE.Core.Content.Quests;

/// <summary>
/// The rewards of a quest, or of one ending within a quest. The same shape is
/// used on <see cref="QuestDefinition.Rewards"/> and on <see cref="QuestEnding.Rewards"/>.
/// <see cref="QuestPaths.RewardsFor"/> is the one place where the two are added together.
/// </summary>
public sealed class QuestRewards
{
    /// <summary>
    /// Amounts are signed. RewardsFor sums entries that share an id, and a total past the long
    /// range throws instead of wrapping.
    /// </summary>
    public IReadOnlyList<KeyValuePair<AliveId, long>> Currency { get; }
    public IReadOnlyList<RewardItem> Items { get; }

    /// <summary>
    /// The one-of list the player picks from. It is empty when the reward is
    /// not a choice.
    /// </summary>
    public IReadOnlyList<RewardItem> ChoiceItems { get; }
    /// <summary>
    /// Keyed by a plain string rather than an id. When an ending is added, these are summed per key
    /// like Currency.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, long>> Xp { get; }
    public IReadOnlyList<AliveId> FlagsSet { get; }
    public IReadOnlyList<KeyValuePair<AliveId, long>> Counters { get; }
    public IReadOnlyList<KeyValuePair<AliveId, long>> Relationship { get; }
    public IReadOnlyList<AliveId> UnlockQuests { get; }
    public IReadOnlyList<KeyValuePair<AliveId, string>> UnlockShopEntries { get; }
    /// <summary>
    /// Only the quest's own policy survives a merge in RewardsFor. An ending's value is dropped.
    /// </summary>
    public string OverflowPolicy { get; }
    /// <summary>
    /// Tables, like Items and PovXp, are concatenated on merge, so the same table in both blocks
    /// appears twice.
    /// </summary>
    public IReadOnlyList<RewardTable> Tables { get; }

    /// <summary>
    /// Internal: a <c>QuestRewards</c> is assembled by the loader and by
    /// <see cref="QuestPaths"/>. The collections are kept as they are passed in.
    /// </summary>
    internal QuestRewards(
        IReadOnlyList<KeyValuePair<AliveId, long>> currency,
        IReadOnlyList<RewardItem> items,
        IReadOnlyList<RewardItem> choiceItems,
        IReadOnlyList<KeyValuePair<string, long>> xp,
        IReadOnlyList<AliveId> flagsSet,
        IReadOnlyList<KeyValuePair<AliveId, long>> counters,
        IReadOnlyList<KeyValuePair<AliveId, long>> relationship,
        IReadOnlyList<AliveId> unlockQuests,
        IReadOnlyList<KeyValuePair<AliveId, string>> unlockShopEntries,
        string overflowPolicy,
        IReadOnlyList<RewardTable> tables)
    {
        // Nothing is null-checked here. RewardsFor concatenates every list, so a null one makes it
        // throw there.
        Currency = currency;
        Items = items;
        ChoiceItems = choiceItems;
        Xp = xp;
        FlagsSet = flagsSet;
        Counters = counters;
        Relationship = relationship;
        UnlockQuests = unlockQuests;
        UnlockShopEntries = unlockShopEntries;
        OverflowPolicy = overflowPolicy;
        Tables = tables;
    }

    /// <summary>
    /// Defaults to empty so a block built without it still merges in RewardsFor.
    /// </summary>
    public IReadOnlyList<AliveId> FlagsCleared { get; init; } = Array.Empty<AliveId>();

    public IReadOnlyList<PovXp> PovXp { get; init; } = Array.Empty<PovXp>();
}

/// <summary>
/// What failing a quest costs.
/// </summary>
public sealed class QuestFailure
{
    /// <summary>
    /// QuestFlags.Of reads the flags in these conditions only when it is asked for the quest from
    /// the start.
    /// </summary>
    public IReadOnlyList<Condition> On { get; }
    public QuestRewards Penalty { get; }
    public string Message { get; }

    /// <summary>
    /// How long the player waits before the quest may be retaken, in seconds.
    /// </summary>
    public long RetryAfterSeconds { get; }

    /// <summary>
    /// Internal, like <see cref="QuestRewards"/>: a failure is assembled by
    /// the loader.
    /// </summary>
    internal QuestFailure(
        IReadOnlyList<Condition> on,
        QuestRewards penalty,
        string message,
        long retryAfterSeconds)
    {
        On = on;
        Penalty = penalty;
        Message = message;
        // Stored as given with no range check, so zero or a negative value passes through.
        RetryAfterSeconds = retryAfterSeconds;
    }
}

/// <summary>
/// A quest definition: one per rank of a quest, keyed by its own unique id.
/// The objective list comes from content; the reward math stays in the
/// consuming mod.
/// </summary>
public sealed class QuestDefinition : ContentDefinition
{
    /// <summary>The gate the quest starts from.</summary>
    public Condition Prerequisites { get; }

    /// <summary>
    /// Paid alone when no ending applies. Every ending's rewards are added on top of it.
    /// </summary>
    public QuestRewards Rewards { get; }

    /// <summary>
    /// The quest's completion paths. The list is empty for a quest with a
    /// single turn-in.
    /// </summary>
    public IReadOnlyList<QuestEnding> Endings { get; }

    /// <summary>
    /// Whether the quest has endings or any objective that waits on another one.
    /// </summary>
    public bool ByMap => Endings.Count > 0 || Objectives.Any(o => o.After.Count > 0);
    /// <summary>
    /// Null when the quest cannot fail. QuestFlags.Of skips it then.
    /// </summary>
    public QuestFailure? Failure { get; }

    /// <summary>
    /// The quest's own data that the host reads on top of the objectives.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Settings { get; }

    public IReadOnlyList<Objective> Objectives { get; }

    /// <summary>
    /// Named objective groups.
    /// </summary>
    public IReadOnlyList<ObjectiveGroup> Groups { get; }

    /// <summary>
    /// The NPC who gives the quest, or null when there is none.
    /// </summary>
    public AliveId? GiverNpc { get; }

    /// <summary>
    /// The NPC the player hands the quest in to, or null when there is none.
    /// </summary>
    public AliveId? TurnInNpc { get; }

    /// <summary>
    /// The next level of the same line, or null at the last level.
    /// </summary>
    public AliveId? ChainNext { get; }

    /// <summary>
    /// These three are init-only and absent from the constructor, so any copy such as
    /// WithObjectives has to set them by hand or they come back null.
    /// </summary>
    public TurnInTalk? TurnInTalk { get; init; }

    public JobInfo? Job { get; init; }

    public JobRoll? Roll { get; init; }

    /// <param name="chainNext">
    /// Level N+1 of the same line, or null at the last level.
    /// </param>
    internal QuestDefinition(
        ContentEnvelope envelope,
        IReadOnlyDictionary<string, object?> settings,
        IReadOnlyList<Objective> objectives,
        IReadOnlyList<ObjectiveGroup> groups,
        QuestRewards rewards,
        Condition prerequisites,
        AliveId? giverNpc,
        AliveId? turnInNpc,
        AliveId? chainNext,
        QuestFailure? failure = null,
        IReadOnlyList<QuestEnding>? endings = null)
        : base(envelope)
    {
        // A null list becomes empty so ByMap and QuestPaths can read Count without a null check.
        Endings = endings ?? Array.Empty<QuestEnding>();
        Settings = settings;
        Objectives = objectives;
        Groups = groups;
        Rewards = rewards;
        Prerequisites = prerequisites;
        GiverNpc = giverNpc;
        TurnInNpc = turnInNpc;
        ChainNext = chainNext;
        Failure = failure;
    }

    /// <summary>
    /// A copy with the given objectives. Every other block is carried over
    /// unchanged.
    /// </summary>
    internal QuestDefinition WithObjectives(IReadOnlyList<Objective> objectives) =>
        new(Envelope, Settings, objectives, Groups, Rewards, Prerequisites,
            GiverNpc, TurnInNpc, ChainNext, Failure, Endings)
        {
            TurnInTalk = TurnInTalk,
            Job = Job,
            Roll = Roll,
        };
}
