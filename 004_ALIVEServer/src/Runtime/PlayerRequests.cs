using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Dialogue;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.Quests;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;

namespace ALIVE.Server.Runtime;

// The client dialogue protocol: the presenter's three ticks and the lingering line.
// Opening a tree, finding the node a player meant, and ruling on a choice are gathered
// in their own cores; this is the layer that turns a request into the right answer, and
// brands the refusal when a client sends something it cannot have been told about.
// Rate limits are stated, not borrowed from the exchanges: a dialogue open is one per
// click, so twenty a minute is a player rather than a loop.
public static partial class PlayerRequests
{
    public const int DialogueOpenPerMinute = 20;
    public const int DialogueChoosePerMinute = 60;

    // Listing and handing in quests are paced per player; a hand-in is the call that
    // pays, so it has the tighter ceiling.
    public const int QuestListPerMinute = 20;
    public const int QuestTurnInPerMinute = 10;

    // The pickup report is the host's drain, not a seat's persistent state, so its
    // ceiling is the drain's own pace with headroom, per handle rather than shared.
    public const int QuestPickupsPerMinute = 120;
    public static readonly System.Version PickupsSince = new System.Version(0, 47, 2);
    public const int SentryKillsPerMinute = 120;

    /// <summary>
    /// Every dependency is checked before the first handler is registered, so a null argument
    /// throws before the gateway holds only part of this set.
    /// </summary>
    public static void Register(
        SessionGateway gateway, DialogueRuntime dialogue,
        QuestEngine quests, QuestViews views, QuestTurnIns turnIns)
    {
        if (turnIns == null)
        {
            throw new ArgumentNullException(nameof(turnIns));
        }

        if (gateway == null)
        {
            throw new ArgumentNullException(nameof(gateway));
        }
        if (dialogue == null)
        {
            throw new ArgumentNullException(nameof(dialogue));
        }
        if (quests == null)
        {
            throw new ArgumentNullException(nameof(quests));
        }
        if (views == null)
        {
            throw new ArgumentNullException(nameof(views));
        }

        // No floor: any client may open a tree.
        gateway.Register(
            MessageTypes.DialogueOpenReq,
            permission: null, DialogueOpenPerMinute, "dialogue.open",
            ctx =>
            {
                var request = ctx.Parse(DialogueOpenRequest.Read);
                // An NPC id must be 1 to 128 characters. Anything else is refused here and never
                // reaches the runtime.
                if (request.NpcId.Length == 0 || request.NpcId.Length > 128)
                {
                    throw ctx.Refuse(ErrorCode.InvalidId, "that is not an NPC id");
                }
                var step = dialogue.Open(ctx.PlatformId, request.NpcId, ctx.CorrelationId);
                return Answer(step, ctx.Seq);
            });

        // No floor, and authenticated because a choice is the player acting.
        gateway.Register(
            MessageTypes.DialogueChooseReq,
            permission: null, DialogueChoosePerMinute, "dialogue.choose", mutation: true,
            ctx =>
            {
                var request = ctx.Parse(DialogueChooseRequest.Read);
                // Only an empty conversation id is refused here. Node and option ids go to the
                // runtime as they stand, and it rules on them.
                if (request.ConversationId.Length == 0)
                {
                    throw ctx.Refuse(ErrorCode.InvalidId, "that is not a conversation");
                }
                var step = dialogue.Choose(
                    ctx.PlatformId, request.ConversationId, request.NodeId, request.OptionId,
                    ctx.CorrelationId, out bool invalid);
                // A choice naming an option the server did not offer is the one answer
                // a player cannot cause, so it is branded rather than left to look like
                // a stale menu.
                if (invalid)
                {
                    // Unlike the ctx.Refuse refusals, this one is built directly so that it
                    // carries a hard signal.
                    throw new RequestRefusedException(
                        ErrorCode.OutOfStateOrder, "chose an option the server did not offer",
                        hardSignal: true);
                }
                return Answer(step, ctx.Seq);
            });

        // No floor. Any scope other than the town's is answered as the hint list.
        gateway.Register(
            MessageTypes.QuestListReq,
            permission: null, QuestListPerMinute, "quest.list",
            ctx =>
            {
                var request = ctx.Parse(QuestListRequest.Read);
                // Any byte other than Town collapses to Hint, including values no scope defines,
                // so ListFor only ever sees those two.
                var scope = request.Scope == (byte)QuestListScope.Town
                    ? (byte)QuestListScope.Town
                    : (byte)QuestListScope.Hint;
                return ListFor(ctx, quests, views, scope);
            });

        // Authenticated, not a read: a turn-in changes the character's quests and what
        // they carry. Ten a minute: a hand-in is the one call that pays, so it is the
        // tightest seat ceiling there is, with headroom for a queue.
        gateway.Register(
            MessageTypes.QuestTurnInReq,
            permission: null, QuestTurnInPerMinute, "quest.turn_in", mutation: true,
            ctx =>
            {
                var request = ctx.Parse(QuestTurnInRequest.Read);
                // Empty on success: nothing is shaped here, because the reward arrives on
                // the grant channel and a second answer would only be parsed twice.
                var error = turnIns.TurnIn(
                    ctx.PlatformId, request.InstanceId, ctx.CorrelationId, out string reason);
                if (error != null)
                {
                    // The reason text comes from the turn-in service and is passed through as the
                    // refusal's message.
                    throw ctx.Refuse(error.Value, reason);
                }
                return null;
            });
    }

    // Only items with a well-formed UID, a prefab and a positive stack are passed on.
    public static void RegisterPickups(SessionGateway gateway, QuestWork work)
    {
        if (gateway == null)
        {
            throw new ArgumentNullException(nameof(gateway));
        }
        if (work == null)
        {
            throw new ArgumentNullException(nameof(work));
        }

        gateway.Register(
            MessageTypes.QuestPickups,
            permission: null, QuestPickupsPerMinute, "quest.pickups",
            ctx =>
            {
                var report = ctx.Parse(QuestPickups.Read);
                // Items that fail the filter are dropped without a word. Told is still called when
                // none survive, with an empty list.
                work.Told(
                    ctx.PlatformId,
                    report.Items
                        .Where(i => IsUid(i.Uid) && i.Prefab.Length > 0 && i.Stack > 0)
                        .Select(i => (i.Uid, i.Prefab, i.Stack))
                        .ToList());
                // No reply by design: the report arrives in-scene, no one reads a
                // confirmation there, and an ack would only be a message to parse twice.
                return null;
            });
    }

    // A UID names a map instance for as long as the creature is in it, so an answer a
    // moment late still lands where the player is; the bound is about keyspace, not time.
    public static void RegisterSentryKills(SessionGateway gateway, SentryKills kills)
    {
        if (gateway == null)
        {
            throw new ArgumentNullException(nameof(gateway));
        }
        if (kills == null)
        {
            throw new ArgumentNullException(nameof(kills));
        }

        gateway.Register(
            MessageTypes.SentryKill,
            permission: null, SentryKillsPerMinute, "sentry.kill",
            ctx =>
            {
                var report = ctx.Parse(SentryKill.Read);
                // A malformed UID is dropped and still gets no reply. The prefab is passed on
                // unchecked.
                if (IsUid(report.Uid))
                {
                    kills.Told(report.Uid, report.Prefab, ctx.PlatformId);
                }
                return null;
            });
    }

    // The bind's ceiling: a creature UID is ASCII and short, and anything else names no
    // instance, so it is not worth a lookup.
    private static bool IsUid(string uid)
    {
        // A UID must be non-empty, at most 48 characters, and printable ASCII from '!' to '~'. For
        // example, "wolf_0012" passes, while "wolf 12" fails on the space.
        return !string.IsNullOrEmpty(uid) &&
               uid.Length <= 48 &&
               uid.All(c => c > ' ' && c < 127);
    }

    // The reply is the runtime's step with the request's sequence written in.
    internal static IWireMessage Answer(DialogueStep step, uint seq)
    {
        // A step must carry either a node or an end. Without a node, End is read unconditionally.
        if (step.Node != null)
        {
            return new DialogueNodeView
            {
                InReplyToSeq = seq,
                ConversationId = step.Node.ConversationId,
                NodeId = step.Node.NodeId,
                Speaker = step.Node.Speaker,
                Text = step.Node.Text,
                Options = step.Node.Options,
                Emote = step.Node.Emote,
                AutoAdvanceMs = step.Node.AutoAdvanceMs,
            };
        }
        var end = step.End;
        return new DialogueEnd
        {
            InReplyToSeq = seq,
            ConversationId = end.ConversationId,
            Reason = end.Reason,
            Text = end.Text,
            Speaker = end.Speaker,
        };
    }
}
