using System;
using System.Collections.Generic;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Storage;

namespace ALIVE.Server.Quests;

/// <summary>
/// Whether a player can take a quest at all right now.
///
/// This is about the shape of things - denials, open instances, caps and cooldowns - and it is the
/// same whichever place is handing the quest out. Whether the world lets a quest be offered at all,
/// what it is worth in reputation, and whether the people of a place know it are decisions that
/// belong to that place, and are made for it somewhere else - never here.
/// </summary>
public static class QuestAvailability
{
    /// <summary>The repeat mode the quest sets, or "once" when it sets none.</summary>
    public static string RepeatMode(QuestDefinition? quest)
    {
        IReadOnlyDictionary<string, object>? settings = quest?.Settings;
        // The mode must be a non-empty string. Anything else falls back to "once".
        return settings != null && settings.TryGetValue("repeatable.mode", out var mode) && mode is string { Length: > 0 } text
            ? text
            : "once";
    }

    /// <summary>
    /// Work out whether a player may take it, and why not if they may not.
    /// </summary>
    public static bool CanStart(IAliveStore store, QuestDefinition quest, string platformId, long nowMs, out string reason)
    {
        if (store == null) throw new ArgumentNullException(nameof(store));
        if (quest == null) throw new ArgumentNullException(nameof(quest));

        string id = quest.Envelope.Id.ToString();
        var denial = store.QuestDenial(platformId, id);
        // A denial counts only while it applies at nowMs.
        if (denial != null && denial.AppliesAt(nowMs))
        {
            reason = "closed to you";
            return false;
        }

        // Only one record is fetched, so the decision rests on whichever instance the store
        // returns first.
        var found = store.SearchQuestInstances(new QuestInstanceQuery
        {
            PlatformId = platformId,
            QuestId = id,
            Limit = 1
        });
        QuestInstanceRecord? existing = found.Count == 0 ? null : found[0];
        reason = string.Empty;
        // With nothing on record, or only a declined offer, the quest may start, and caps and
        // cooldowns are not looked at.
        if (existing == null || existing.State == QuestState.DeclinedOnce) return true;
        if (QuestStates.IsOpen(existing.State))
        {
            reason = "already taken";
            return false;
        }

        // A cap placed on the quest is a cap, and nothing here works around it.
        IReadOnlyDictionary<string, object> settings = quest.Settings;
        // A cap counts only when it is stored as a long. Missing, zero or negative means no cap.
        long most = settings.TryGetValue("repeatable.max_completions", out var cap) && cap is long capped ? capped : 0;
        if (most > 0 && Completions(store, platformId, id) >= most)
        {
            reason = "done as often as it can be";
            return false;
        }

        switch (existing.State)
        {
            // Only "unlimited" and "posting" allow a completed quest again. Any other mode, "once"
            // included, stops it.
            case QuestState.Completed when string.Equals(RepeatMode(quest), "unlimited", StringComparison.Ordinal):
            case QuestState.Completed when string.Equals(RepeatMode(quest), "posting", StringComparison.Ordinal):
                return true;
            case QuestState.Completed:
                reason = "already done";
                return false;
            case QuestState.Aborted:
            case QuestState.ReturnedUnfinished:
            case QuestState.Cooldown:
            {
                // A null or past cooldown lets the quest be taken again.
                if (existing.CooldownUntilMs != null && existing.CooldownUntilMs > nowMs)
                {
                    reason = "not again yet";
                    return false;
                }
                return true;
            }
            default:
                return true;
        }
    }

    /// <summary>How often a player has finished a quest, counting the times it was handed back unfinished.</summary>
    public static int Completions(IAliveStore store, string platformId, string questId)
    {
        if (store == null) throw new ArgumentNullException(nameof(store));
        // At most 1000 records are fetched, so the count never goes above 1000.
        return store.SearchQuestInstances(new QuestInstanceQuery
        {
            PlatformId = platformId,
            QuestId = questId,
            States = new[] { QuestState.Completed, QuestState.ReturnedUnfinished },
            Limit = 1000
        }).Count;
    }
}
