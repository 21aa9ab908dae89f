/*
 * Checks a player's request to hand in one quest instance and, only if every check passes, runs
 * the quest engine's turn-in. The stored record must exist and belong to the caller, and it must
 * be in the TurnInAvailable state. Where the definition does not allow a remote turn-in, a taken
 * job with no hand-in NPC is refused, and any hand-in NPC must be in reach according to the NPC
 * placements. A refusal returns an error code and fills the out detail; success returns null.
 */
using System;
using System.Globalization;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Protocol;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.World;

namespace ALIVE.Server.Quests
{
    /// <summary>
    /// Hands a finished quest back in: checks ownership, state and where the
    /// player stands, then runs the engine's turn-in.
    /// </summary>
    public sealed class QuestTurnIns
    {
        private readonly QuestEngine _quests;
        private readonly IAliveStore _store;
        private readonly QuestCatalog _catalog;
        private readonly NpcPlacements _placements;

        public QuestTurnIns(
            QuestEngine quests,
            IAliveStore store,
            ContentService content,
            NpcPlacements placements)
        {
            _quests = quests ?? throw new ArgumentNullException(nameof(quests));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            if (content == null) throw new ArgumentNullException(nameof(content));
            _catalog = new QuestCatalog(content);
            _placements = placements ?? throw new ArgumentNullException(nameof(placements));
        }

        /// <summary>Null when the quest was turned in; else the refusal and detail.</summary>
        public ErrorCode? TurnIn(string platformId, ulong instanceId, string correlationId, out string detail)
        {
            detail = string.Empty;
            // The store takes a signed long, so zero and anything above long.MaxValue count as
            // missing without a lookup; 2^63, for example, would otherwise cast to a negative id.
            QuestInstanceRecord? record = instanceId != 0UL && instanceId <= 9223372036854775807UL
                ? _store.QuestInstance((long)instanceId)
                : null;
            // Another player's instance reads as not found, exactly like a missing one.
            if (record is null || !string.Equals(record.PlatformId, platformId, StringComparison.Ordinal))
            {
                detail = "no such quest";
                return ErrorCode.QuestNotFound;
            }

            // Only TurnInAvailable falls through; Completed, Active and every other state each
            // return their own refusal.
            switch (record.State)
            {
                case QuestState.Completed:
                    detail = "already handed in";
                    return ErrorCode.QuestNotInTurnInAvailable;
                case QuestState.Active:
                    detail = "not finished yet";
                    return ErrorCode.QuestObjectivesIncomplete;
                case not QuestState.TurnInAvailable:
                    detail = "not in a state that can be handed in";
                    return ErrorCode.QuestIllegalState;
            }

            // A taken job with no NPC to hand it to is paid at the board it
            // came from, unless the definition allows a remote turn-in.
            QuestDefinition? definition = JobViews.ForJob(Definition(record.QuestId), record);
            // Null when the quest id is not in the catalog or the flow names no hand-in NPC.
            AliveId? handInTo = definition is null ? null : QuestFlow.HandInNpc(definition, record);
            // An unknown definition makes RemoteTurnIn false, so a job without a definition is
            // refused here too.
            if (record.Job is not null && handInTo is null
                && !QuestViews.RemoteTurnIn(definition))
            {
                detail = "collect the pay at the board you took it from";
                return ErrorCode.WrongState;
            }

            // Without a remote turn-in, the hand-in NPC must be within reach.
            if (!QuestViews.RemoteTurnIn(definition)
                && handInTo is not null
                && !_placements.InReach(platformId, handInTo.Value.ToString()))
            {
                string who = _placements.Npc(handInTo.Value.ToString())?.Envelope.DisplayName ?? "whoever gave it to you";
                detail = $"hand this in to {who} in person";
                return ErrorCode.WrongState;
            }

            // The engine can still refuse. Its key is "turnin-" plus the invariant instance id, so
            // instance 42 gives "turnin-42".
            QuestResult result = _quests.TurnIn(
                record.InstanceId,
                "turnin-" + record.InstanceId.ToString(CultureInfo.InvariantCulture),
                correlationId);
            if (result.Ok) return null;

            detail = result.Detail;
            // Only ObjectivesIncomplete keeps its own code; every other engine failure is reported
            // as an illegal state.
            return result.Outcome == QuestOutcome.ObjectivesIncomplete
                ? ErrorCode.QuestObjectivesIncomplete
                : ErrorCode.QuestIllegalState;
        }

        private QuestDefinition? Definition(string questId) => _catalog.Find(questId);
    }
}
