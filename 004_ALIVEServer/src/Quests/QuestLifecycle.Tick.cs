namespace ALIVE.Server.Quests;

using System;
using System.Linq;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Storage;

public sealed partial class QuestLifecycle
{
    /// <summary>
    /// The periodic pass (§7.11 tick), called once a second by the plugin: every
    /// <see cref="CheckEveryMs"/> it looks at the open quests with a clock, a season, a failure
    /// condition or a manual step, and once a <see cref="CheckpointEveryMs"/> writes back the online
    /// clocks. Returns how many quests it moved.
    /// </summary>
    public int Tick()
    {
        long now = NowMs();
        if (now - _lastCheckMs < CheckEveryMs) return 0;
        _lastCheckMs = now;

        bool checkpoint = now - _lastCheckpointMs >= CheckpointEveryMs;
        if (checkpoint) _lastCheckpointMs = now;

        // Nothing published asks for a clock, a season, a failure or a manual step: no search.
        var watched = Watched();
        if (watched.Count == 0) return 0;

        int moved = 0;
        // At most 1_000 instances are looked at per pass.
        foreach (QuestInstanceRecord instance in _store.SearchQuestInstances(new QuestInstanceQuery
                 { States = new[] { QuestState.Active, QuestState.ReadyForTurnIn, QuestState.OnHold }, Limit = 1_000 }))
        {
            if (!watched.Contains(instance.QuestId, StringComparer.Ordinal)) continue;
            // A job is judged by its own view of the definition.
            QuestDefinition? quest = JobViews.ForJob(_flow.Definition(instance.QuestId), instance);
            if (quest is null) continue;

            // One quest that cannot be checked does not hold back the rest.
            try { moved += Check(instance, quest, now, checkpoint); }
            catch (Exception ex) { _log.Failure($"ALIVE quests: {instance.QuestId} (#{instance.InstanceId}) could not be checked.", ex); }
        }
        return moved;
    }
}
