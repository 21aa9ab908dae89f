/*
 * Decides whether a quest or shop entry is still closed to a player. Each check first calls
 * Refresh, which rebuilds the sets of quest ids and shop entry keys named as unlocks in any
 * published quest's rewards, but only when the running pack set is a different object. Something
 * is locked only when it is in such a set and the store holds no unlock for that player under the
 * matching kind.
 */
using System;
using System.Collections.Generic;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;

namespace ALIVE.Server.Rewards;

/// <summary>
/// What a player has unlocked for good: quests opened and shop entries bought.
/// </summary>
public sealed class RewardLocks
{
    /// <summary>
    /// These numbers tell the store which kind of unlock is meant, so a quest and an entry with the
    /// same text do not answer for each other.
    /// </summary>
    private const byte QuestUnlock = 1;
    private const byte EntryUnlock = 2;

    private readonly ContentService _content;
    private readonly IAliveStore _store;
    private PackLoadResult? _seen;
    private HashSet<string> _quests = new(StringComparer.Ordinal);
    private HashSet<string> _entries = new(StringComparer.Ordinal);

    public RewardLocks(ContentService content, IAliveStore store)
    {
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// For shop "s" and entry "e" the key is "s#e", the form Refresh stores.
    /// </summary>
    public static string EntryRef(string shopId, string entryId) => shopId + "#" + entryId;

    public bool QuestLocked(string platformId, string questId)
    {
        Refresh();
        return _quests.Contains(questId) && !_store.HasUnlock(platformId, QuestUnlock, questId);
    }

    public bool EntryLocked(string platformId, string shopId, string entryId)
    {
        Refresh();
        string key = EntryRef(shopId, entryId);
        return _entries.Contains(key) && !_store.HasUnlock(platformId, EntryUnlock, key);
    }

    private void Refresh()
    {
        var packs = _content.Current;
        // Compared by reference, so a reloaded pack set rebuilds the sets even if its contents are
        // equal; with no packs, nothing is locked.
        if (ReferenceEquals(packs, _seen)) return;
        var quests = new HashSet<string>(StringComparer.Ordinal);
        var entries = new HashSet<string>(StringComparer.Ordinal);
        if (packs != null)
        {
            foreach (var loaded in packs.Published.Values)
            {
                if (loaded.Definition is not QuestDefinition quest) continue;
                foreach (var rewards in QuestPaths.AllRewards(quest))
                {
                    foreach (var id in rewards.UnlockQuests) quests.Add(id.ToString());
                    foreach (var entry in rewards.UnlockShopEntries) entries.Add(EntryRef(entry.Key.ToString(), entry.Value));
                }
            }
        }
        _quests = quests;
        _entries = entries;
        _seen = packs;
    }
}
