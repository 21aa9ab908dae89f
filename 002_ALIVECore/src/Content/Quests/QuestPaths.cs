using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Ids;

namespace ALIVE.Core.Content.Quests;

/// <summary>
/// A quest's completion paths (<see cref="QuestDefinition.Endings"/>): which
/// one may finish it, how the reward sets add together, and where the player
/// hands it in.
/// </summary>
public static class QuestPaths
{
    /// <summary>
    /// Whether a sections block opens a path for the player. An empty block is
    /// open. When <paramref name="any"/> is set, at least one listed section
    /// must be done. Otherwise every listed section must be done.
    /// </summary>
    public static bool Opens(
        IReadOnlyList<string> after, bool any, Func<string, bool> done)
    {
        if (after is null)
        {
            throw new ArgumentNullException(nameof(after));
        }

        if (done is null)
        {
            throw new ArgumentNullException(nameof(done));
        }

        // The explicit Count check is what opens an empty block when any is set. Any over an empty
        // list would be false.
        return after.Count == 0
            || (any ? after.Any(done) : after.All(done));
    }

    /// <summary>
    /// The first ending, in file order, whose section gate
    /// (<see cref="Opens"/>) is open. Null when no gate is open.
    /// </summary>
    public static QuestEnding? Reached(QuestDefinition quest, Func<string, bool> done)
    {
        if (quest is null)
        {
            throw new ArgumentNullException(nameof(quest));
        }

        // When several endings are open, the earlier one wins. An ending with no sections always
        // opens, so no ending after it is ever reached.
        return quest.Endings.FirstOrDefault(e => Opens(e.After, e.AfterAny, done));
    }

    /// <summary>
    /// Where the player turns the quest in. For a quest without endings this
    /// is the quest's own turn-in NPC. Otherwise it is the given ending's
    /// turn-in NPC. The result is null when no NPC is set.
    /// </summary>
    public static AliveId? HandInTo(QuestDefinition quest, QuestEnding? ending)
    {
        if (quest is null)
        {
            throw new ArgumentNullException(nameof(quest));
        }

        // Once a quest has endings its own TurnInNpc is never used, not even when the ending is
        // null.
        return quest.Endings.Count == 0 ? quest.TurnInNpc : ending?.TurnInNpc;
    }

    /// <summary>
    /// The rewards a turn-in in this ending pays: the quest's own rewards plus
    /// the ending's, summed per key. An ending adds to the base turn-in and
    /// never has to restate what the base gives. Nothing is interpreted here.
    /// </summary>
    public static QuestRewards RewardsFor(QuestDefinition quest, QuestEnding? ending)
    {
        if (quest is null)
        {
            throw new ArgumentNullException(nameof(quest));
        }

        if (ending is null)
        {
            // This is the quest's own instance, not a copy.
            return quest.Rewards;
        }

        var baseRewards = quest.Rewards;
        var bonus = ending.Rewards;
        // Counts add per key: Currency of A 100 and B 5 plus A 50 gives A 150, B 5. Items and
        // Tables simply concatenate, so repeats of the same item stay separate. Id lists are
        // de-duplicated.
        return new QuestRewards(
            currency: Sum(baseRewards.Currency.Concat(bonus.Currency)),
            items: baseRewards.Items.Concat(bonus.Items).ToList(),
            // One choice list only: the quest's own when it has one, else the
            // ending's, never a combination.
            choiceItems: baseRewards.ChoiceItems.Count > 0
                ? baseRewards.ChoiceItems
                : bonus.ChoiceItems,
            xp: Sum(baseRewards.Xp.Concat(bonus.Xp)),
            flagsSet: baseRewards.FlagsSet.Concat(bonus.FlagsSet).Distinct().ToList(),
            counters: Sum(baseRewards.Counters.Concat(bonus.Counters)),
            relationship: Sum(baseRewards.Relationship.Concat(bonus.Relationship)),
            unlockQuests: baseRewards.UnlockQuests.Concat(bonus.UnlockQuests)
                .Distinct().ToList(),
            unlockShopEntries: baseRewards.UnlockShopEntries
                .Concat(bonus.UnlockShopEntries).Distinct().ToList(),
            overflowPolicy: baseRewards.OverflowPolicy,
            tables: baseRewards.Tables.Concat(bonus.Tables).ToList())
        {
            // A flag can end up in both FlagsSet and FlagsCleared, and nothing here reconciles
            // them. PovXp is concatenated, not summed.
            FlagsCleared = baseRewards.FlagsCleared
                .Concat(bonus.FlagsCleared).Distinct().ToList(),
            PovXp = baseRewards.PovXp.Concat(bonus.PovXp).ToList(),
        };
    }

    /// <summary>
    /// Every rewards block a quest can pay out: its own plus each ending's.
    /// This is for checks that must look at all of them.
    /// </summary>
    public static IEnumerable<QuestRewards> AllRewards(QuestDefinition quest)
    {
        if (quest is null)
        {
            throw new ArgumentNullException(nameof(quest));
        }

        // Because this is an iterator, the null check above runs only when enumeration starts, not
        // at the call.
        yield return quest.Rewards;
        foreach (var ending in quest.Endings)
        {
            yield return ending.Rewards;
        }
    }

    /// <summary>
    /// Sums the pairs per key, keeping the order in which each key first occurs.
    /// </summary>
    private static List<KeyValuePair<TKey, long>> Sum<TKey>(
        IEnumerable<KeyValuePair<TKey, long>> pairs)
        where TKey : notnull
    {
        var order = new List<TKey>();
        var totals = new Dictionary<TKey, long>();
        foreach (var pair in pairs)
        {
            if (totals.TryGetValue(pair.Key, out var current))
            {
                // checked makes an overflowing total throw OverflowException rather than wrap.
                totals[pair.Key] = checked(current + pair.Value);
            }
            else
            {
                // A key's position is fixed by its first occurrence, which puts base rewards
                // before the ending's.
                totals[pair.Key] = pair.Value;
                order.Add(pair.Key);
            }
        }

        return order
            .Select(k => new KeyValuePair<TKey, long>(k, totals[k]))
            .ToList();
    }
}
