/*
 * Builds a handed-in job's payout by merging a board's extras into the quest's authored rewards.
 * Adjust sends relationship changes through Resolve, merges every list with Sum, raises only the
 * currency, and copies all other reward fields unchanged into a new QuestRewards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Npcs;

namespace ALIVE.Core.Content.Quests;

/// <summary>
/// Player default for accepted, handed-in jobs. Board extras are added to the quest's own rewards; JobPay never
/// overwrites an authored reward.
/// </summary>
public static class JobPay
{
    public static QuestRewards Adjust(QuestRewards rewards, AliveId? boardNpc, NpcBoard board, int risePercent,
        IReadOnlyList<AliveId> boardPlaces = null)
    {
        if (rewards == null) throw new ArgumentNullException(nameof(rewards));
        // Placeholders are resolved before summing, so a board-npc entry merges with an authored
        // entry for that same npc.
        var relationship = Sum(Resolve(rewards.Relationship, boardNpc, boardPlaces).Concat(
            Resolve(board?.AlsoRelationship ?? Array.Empty<KeyValuePair<AliveId, long>>(),
                boardNpc, boardPlaces)));
        var counters = Sum(rewards.Counters.Concat(board?.AlsoCounters ?? Array.Empty<KeyValuePair<AliveId, long>>()));
        // The raise runs after summing, so board extra currency is raised too.
        var currency = Sum(rewards.Currency.Concat(board?.AlsoCurrency ?? Array.Empty<KeyValuePair<AliveId, long>>()))
            .Select(p => new KeyValuePair<AliveId, long>(p.Key, Raise(p.Value, risePercent))).ToList();
        return new QuestRewards(
            currency, rewards.Items, rewards.ChoiceItems, rewards.Xp, rewards.FlagsSet,
            counters, relationship, rewards.UnlockQuests, rewards.UnlockShopEntries, rewards.OverflowPolicy,
            rewards.Tables) { FlagsCleared = rewards.FlagsCleared, PovXp = rewards.PovXp };
    }

    public static IReadOnlyList<KeyValuePair<AliveId, long>> Resolve(IReadOnlyList<KeyValuePair<AliveId, long>> changes,
        AliveId? boardNpc, IReadOnlyList<AliveId> boardPlaces = null)
    {
        if (changes == null) throw new ArgumentNullException(nameof(changes));
        var output = new List<KeyValuePair<AliveId, long>>();
        foreach (var change in changes)
        {
            if (JobInfo.IsBoardNpc(change.Key))
            {
                // With no board npc, the placeholder change is dropped.
                if (boardNpc is { } concrete) output.Add(new KeyValuePair<AliveId, long>(concrete, change.Value));
            }
            else if (JobInfo.IsBoardPlace(change.Key))
            {
                // One board-place change becomes one entry per place; with no places it is
                // dropped.
                if (boardPlaces != null)
                    foreach (var place in boardPlaces) output.Add(new KeyValuePair<AliveId, long>(place, change.Value));
            }
            else
            {
                output.Add(change);
            }
        }
        return output;
    }

    /// <summary>
    /// Rounds half up: 150 at 10 percent gives 150 + (1500+50)/100 = 165, and 5 at 10 percent gives
    /// 6. Negative amounts and non-positive percents pass unchanged, and overflow throws.
    /// </summary>
    public static long Raise(long amount, int percent)
        => percent <= 0 || amount <= 0
            ? amount
            : checked(amount + (amount * percent + 50) / 100);

    /// <summary>
    /// Merges duplicate keys in first-seen order, so [(a,2),(b,1),(a,3)] gives [(a,5),(b,1)].
    /// Overflowing sums throw.
    /// </summary>
    private static List<KeyValuePair<AliveId, long>> Sum(IEnumerable<KeyValuePair<AliveId, long>> pairs)
    {
        var order = new List<AliveId>();
        var sums = new Dictionary<AliveId, long>();
        foreach (var pair in pairs)
        {
            if (!sums.ContainsKey(pair.Key))
            {
                order.Add(pair.Key);
                sums[pair.Key] = 0;
            }
            sums[pair.Key] = checked(sums[pair.Key] + pair.Value);
        }
        return order.Select(k => new KeyValuePair<AliveId, long>(k, sums[k])).ToList();
    }
}
