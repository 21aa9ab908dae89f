/*
 * Handles admin requests that change a player's quests: forcing completion, resuming from hold,
 * resetting or wiping, cancelling, opening or closing a quest to a player, taking back quest
 * rewards, and deciding held take-backs. Register binds each handler to a message number on the
 * session gateway, and the gateway's lambda parses the request before calling it. Each handler
 * checks its input, refuses by throwing what ctx.Refuse returns, hands the change to QuestEngine,
 * QuestLifecycle, the store or LedgerService, writes one audit row, and returns an
 * AdminMutationResult. Most handlers finish through Done, which serializes the instance before and
 * after; Wipe, Deny, held Revoke and Approve build their own results. A take-back above the
 * dual-control threshold is stored as a pending operation, and Approve later applies it through
 * the same ApplyRevoke that Revoke uses directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Authority;
using ALIVE.Server.Economy;
using ALIVE.Server.Quests;
using ALIVE.Server.Sessions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Admin
{
    /// <summary>
    /// The admin commands that act on a player's quests.
    /// </summary>
    public sealed class AdminQuestCommands
    {
        /// <summary>Rate limit, per minute, for the quest write commands.</summary>
        public const int WritePerMinute = 20;

        /// <summary>Rate limit, per minute, for revokes and their approvals.</summary>
        public const int RevokePerMinute = 10;

        /// <summary>
        /// Collaborators fixed by the constructor. The store serves reads and also takes the audit
        /// rows, pending operations, denials and wipes.
        /// </summary>
        private readonly IAliveStore _store;
        private readonly QuestEngine _quests;
        private readonly LedgerService _ledger;
        private readonly AdminRoster _roster;
        private readonly SecurityOptions _options;
        private readonly IAliveLog _log;
        private readonly IClock _clock;

        /// <summary>The server's quest machinery. <c>null</c> until the server wires it up; completing and resuming a quest refuse
        /// without it.</summary>
        public QuestLifecycle Lifecycle { get; set; }

        /// <summary>
        /// Every dependency is required, and a null for any of them throws ArgumentNullException at
        /// once, so the handlers never check them. Lifecycle is not passed here and stays null
        /// until something sets it.
        /// </summary>
        public AdminQuestCommands(IAliveStore store, QuestEngine quests, LedgerService ledger, AdminRoster roster,
            SecurityOptions options, IAliveLog log, IClock clock)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _quests = quests ?? throw new ArgumentNullException(nameof(quests));
            _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
            _roster = roster ?? throw new ArgumentNullException(nameof(roster));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>
        /// Mounts the quest commands on the gateway.
        /// </summary>
        public void Register(SessionGateway gateway)
        {
            if (gateway == null) throw new ArgumentNullException(nameof(gateway));

            // Reset, cancel, deny, complete and resume share the first string "quest.write" and
            // WritePerMinute. Revoke and approve share "quest.revoke" and RevokePerMinute. These
            // are the same permission strings the handlers put on their audit rows.
            gateway.Register(291, "quest.write", WritePerMinute, "quest.reset", true,
                ctx => Reset(ctx.Parse(AdminQuestResetRequest.Read), ctx));
            gateway.Register(292, "quest.write", WritePerMinute, "quest.cancel", true,
                ctx => Cancel(ctx.Parse(AdminQuestCancelRequest.Read), ctx));
            gateway.Register(294, "quest.write", WritePerMinute, "quest.deny", true,
                ctx => Deny(ctx.Parse(AdminQuestDenyRequest.Read), ctx));
            gateway.Register(293, "quest.revoke", RevokePerMinute, "quest.revoke", true,
                ctx => Revoke(ctx.Parse(AdminQuestRevokeRequest.Read), ctx));
            // Approval is registered under the revoke string and limit, matching Approve, which
            // only acts on "quest.revoke" operations and audits under that permission.
            gateway.Register(300, "quest.revoke", RevokePerMinute, "admin.approve", true,
                ctx => Approve(ctx.Parse(AdminDualApproveRequest.Read), ctx));
            gateway.Register(308, "quest.write", WritePerMinute, "quest.complete", true,
                ctx => Complete(ctx.Parse(AdminQuestCompleteRequest.Read), ctx));
            gateway.Register(309, "quest.write", WritePerMinute, "quest.resume", true,
                ctx => Resume(ctx.Parse(AdminQuestResumeRequest.Read), ctx));
        }

        /// <summary>
        /// Mark a quest, or one of its steps, complete — without doing the work. Completing the whole quest pays what a finishing does.
        /// The before and after of the instance is audited.
        /// </summary>
        private AdminMutationResult Complete(AdminQuestCompleteRequest request, RequestContext ctx)
        {
            // A null reason becomes empty and the rest is trimmed. It is read first so that every
            // branch audits the same text.
            var reason = Reason(request.Reason);
            // Without the lifecycle machinery the request is refused as StoreFailed rather than
            // half-done.
            var lifecycle = Lifecycle
                ?? throw ctx.Refuse(ErrorCode.StoreFailed, "this server cannot complete quests");

            var instance = Instance(request.InstanceId, ctx);
            // A blank or whitespace-only step id means the whole quest. Otherwise the trimmed id
            // must equal one of the instance's objective ids exactly, with ordinal, case-sensitive
            // comparison; for example " gather " becomes "gather" and must match "gather", not
            // "Gather".
            var step = (request.ObjectiveId ?? string.Empty).Trim();
            if (step.Length > 0 && instance.Objectives.All(o =>
                !string.Equals(o.ObjectiveId, step, StringComparison.Ordinal)))
            {
                throw ctx.Refuse(ErrorCode.UnknownTarget, $"the quest has no step '{step}'");
            }

            // The local instance is still the snapshot from before the change. It feeds the
            // audit's before and the list of skipped objectives below.
            var result = lifecycle.AdminComplete(instance.InstanceId, step, ctx.PlatformId, reason, ctx.CorrelationId);
            if (!result.Ok) throw ctx.Refuse(ErrorCode.StoreFailed, result.Detail);

            var after = result.Instance;
            var warnings = new List<string>();
            if (step.Length == 0)
            {
                warnings.Add("The rewards were paid. Nothing the quest asked for was taken from the player.");
                // Built from the before snapshot: the required objectives that were not done. With
                // A done, B not done, and C optional and not done, the warning reads "Marked done
                // for them: B."
                var skipped = instance.Objectives.Where(o => !o.Optional && !o.IsDone).Select(o => o.ObjectiveId).ToList();
                if (skipped.Count > 0) warnings.Add($"Marked done for them: {string.Join(", ", skipped)}.");
            }
            else if (after.State is QuestState.ReadyToTurnIn or QuestState.Completed or QuestState.TurnedIn)
            {
                warnings.Add(after.State == QuestState.ReadyToTurnIn
                    ? "That was the last step: the quest is ready to hand in."
                    : "That was the last step: the quest is complete and paid.");
            }

            // The audit action tells a whole-quest completion apart from a single step.
            return Done(ctx, step.Length == 0 ? "quest.force_complete" : "quest.objective_complete",
                instance, after, reason, warnings);
        }

        /// <summary>
        /// Take a quest out of its hold and set it going again. Refused for a quest that is not on hold.
        /// </summary>
        private AdminMutationResult Resume(AdminQuestResumeRequest request, RequestContext ctx)
        {
            var reason = Reason(request.Reason);
            var lifecycle = Lifecycle
                ?? throw ctx.Refuse(ErrorCode.StoreFailed, "this server cannot resume quests");

            var instance = Instance(request.InstanceId, ctx);
            // Only a Suspended quest can be resumed. Any other state is refused, and the message
            // names that state.
            if (instance.State != QuestState.Suspended)
            {
                throw ctx.Refuse(ErrorCode.StoreFailed,
                    $"it is {QuestStates.Name(instance.State)}, not on hold");
            }

            // The resume call takes no actor or reason; those reach only the audit row written by
            // Done.
            var result = lifecycle.AdminResume(instance.InstanceId, ctx.CorrelationId);
            if (!result.Ok) throw ctx.Refuse(ErrorCode.StoreFailed, result.Detail);

            return Done(ctx, "quest.resume", instance, result.Instance, reason);
        }

        /// <summary>
        /// Reset progress, or everything about an attempt, or (SuperAdmin only, and a different act) wipe the quest from the player's history
        /// outright.
        /// </summary>
        private AdminMutationResult Reset(AdminQuestResetRequest request, RequestContext ctx)
        {
            var reason = Reason(request.Reason);
            // Mode 3 is tested before anything else, so a wipe skips the mode check and does its
            // own validation, beginning with the SuperAdmin check.
            if (request.Mode == 3) return Wipe(request, reason, ctx);
            if (request.Mode != 1 && request.Mode != 2)
            {
                throw ctx.Refuse(ErrorCode.BadRequest, $"mode {request.Mode} is not 1, 2 or 3");
            }

            var instance = Instance(request.InstanceId, ctx);
            // Mode 1 resets progress and mode 2 resets everything about the attempt. The mode
            // reaches the engine only as this flag.
            var full = request.Mode == 2;
            var result = _quests.AdminReset(instance.InstanceId, full, ctx.PlatformId, reason, ctx.CorrelationId);
            if (!result.Ok) throw ctx.Refuse(ErrorCode.StoreFailed, result.Detail);

            // Flags are cleared only when Lifecycle is set; otherwise the list is empty and no
            // warning is added. The pre-reset instance is the one passed in.
            var cleared = Lifecycle?.ClearFlags(instance, full, ctx.CorrelationId) ?? Array.Empty<string>();
            // The warning shows flag names without the "alive:flag/" prefix, so
            // "alive:flag/met_guide" appears as "met_guide". The full names still go into the
            // audit through flagsCleared.
            var warnings = cleared.Count == 0
                ? Array.Empty<string>()
                : new[] { $"Cleared the flags the quest uses: {string.Join(", ", cleared.Select(f => f.StartsWith("alive:flag/", StringComparison.Ordinal) ? f.Substring("alive:flag/".Length) : f))}." };

            // Passing cleared lets Done fold the flag list into the audited after.
            return Done(ctx, full ? "quest.reset.full" : "quest.reset.progress", instance, result.Instance, reason,
                warnings, cleared);
        }

        /// <summary>
        /// <b>Hard wipe</b>: the quest gone from the player's history entirely, every attempt they ever started, with the flags the quest
        /// uses cleared. SuperAdmin only. Open attempts are cancelled first, and every attempt is written into the audit as JSON before
        /// it is removed.
        /// </summary>
        private AdminMutationResult Wipe(AdminQuestResetRequest request, string reason, RequestContext ctx)
        {
            // The SuperAdmin check comes before the instance is even loaded, so others learn
            // nothing about the instance.
            if (!_roster.IsSuperAdmin(ctx.PlatformId))
            {
                throw ctx.Refuse(ErrorCode.NotAuthorized, "only a SuperAdmin may wipe a quest from a player's history");
            }

            var instance = Instance(request.InstanceId, ctx);
            // This looks up every attempt of the same player at the same quest, not just the
            // requested instance, and asks for up to 1000 of them.
            var attempts = _store.SearchQuestInstances(new QuestInstanceQuery
            {
                PlatformId = instance.PlatformId,
                QuestId = instance.QuestId,
                Limit = 1000
            });
            // The before snapshot is taken before any attempt is cancelled, so the audit keeps
            // their original states. Each attempt's JSON is parsed back into an object so that the
            // attempts nest as JSON rather than as strings.
            var before = new JObject
            {
                ["player"] = instance.PlatformId,
                ["quest"] = instance.QuestId,
                ["attempts"] = new JArray(attempts.Select(a => (object)JObject.Parse(InstanceJson(a))).ToArray())
            }.ToString(Formatting.None);

            // Only open attempts are cancelled, each with the wipe's reason given a prefix. A
            // failed cancel is logged and the wipe goes on.
            foreach (var a in attempts.Where(a => a.IsOpen))
            {
                var closed = _quests.AdminCancel(a.InstanceId, ctx.PlatformId, "wiped from the player's history: " + reason,
                    ctx.CorrelationId);
                if (!closed.Ok)
                {
                    // The wipe below removes the row outright, so a refusal here is recorded rather than aborting it.
                    _log.Warning($"ALIVE quests: wiping {a.QuestId} for {a.PlatformId}: could not close " +
                        $"#{a.InstanceId} first: {closed.Detail}.");
                }
            }

            // Flags are cleared as in a full reset, and only when Lifecycle is set.
            var cleared = Lifecycle?.ClearFlags(instance, true, ctx.CorrelationId) ?? Array.Empty<string>();
            // The same computation as UnixMs: milliseconds since the Unix epoch, with the clock
            // value taken as UTC.
            var now = new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
            // The store removes the rows. Its result reports the removed instances, the count of
            // timeline events, and how many owed grants it closed.
            var wiped = _store.WipeQuest(instance.PlatformId, instance.QuestId,
                $"wiped from the player's history by {ctx.PlatformId}", now);

            // Count handles the plural, for example "1 attempt, 3 timeline lines".
            var warnings = new List<string>
            {
                $"Wiped {instance.QuestId} from {instance.PlatformId}'s history: {Count(wiped.Instances.Count, "attempt")}, " +
                    $"{Count(wiped.Events, "timeline line")}. They can take it as if for the first time."
            };
            if (cleared.Count > 0)
            {
                warnings.Add("Cleared the flags the quest uses: " + string.Join(", ", cleared.Select(f =>
                    f.StartsWith("alive:flag/", StringComparison.Ordinal)
                        ? f.Substring("alive:flag/".Length) : f)) + ".");
            }
            // A reward warning is added only when the wipe closed grants that were still owed.
            if (wiped.GrantsClosed > 0)
            {
                warnings.Add($"{Count(wiped.GrantsClosed, "reward")} it owed and had not handed over will not be handed over.");
            }
            warnings.Add("What they were already given stays theirs; the audit and activity logs keep the record.");

            // The after snapshot is built from the store's wipe result rather than from a re-read
            // of the instances.
            var after = new JObject
            {
                ["wiped"] = new JArray(wiped.Instances.Cast<object>().ToArray()),
                ["events"] = wiped.Events,
                ["grantsClosed"] = wiped.GrantsClosed,
                ["flagsCleared"] = new JArray(cleared.Cast<object>().ToArray())
            }.ToString(Formatting.None);

            // The audit subject is the requested instance id, although every attempt of the quest
            // was removed. Audit clips before and after to 4096 characters.
            var audit = Audit(ctx, "quest.wipe", "quest.write", "quest_instance", instance.InstanceId.ToString(CultureInfo.InvariantCulture), before, after, reason);
            _log.Info($"ALIVE quests: {ctx.PlatformId} wiped {instance.QuestId} from " +
                $"{instance.PlatformId}'s history ({Count(wiped.Instances.Count, "attempt")}).");

            // The checked conversion throws OverflowException if the audit id is negative. Each
            // warning goes through WireText.Clip with a limit of 256 before it is sent.
            return new AdminMutationResult
            {
                InReplyToSeq = ctx.Seq,
                Ok = true,
                OpId = ctx.CorrelationId,
                AuditId = checked((ulong)audit.AuditId),
                BeforeJson = Clip(before),
                AfterJson = after,
                Warnings = warnings.Select(l => WireText.Clip(l, 256)).ToArray()
            };
        }

        /// <summary>
        /// Formats with the invariant culture and adds an "s" unless n is 1: 0 gives "0 attempts",
        /// 1 gives "1 attempt", 2 gives "2 rewards".
        /// </summary>
        private static string Count(int n, string word) =>
            n.ToString(CultureInfo.InvariantCulture) + " " + word + (n == 1 ? "" : "s");

        /// <summary>Drop: ends the attempt without paying. A requested refund is answered with a warning: there are no quest costs to
        /// give back.</summary>
        private AdminMutationResult Cancel(AdminQuestCancelRequest request, RequestContext ctx)
        {
            var reason = Reason(request.Reason);
            var instance = Instance(request.InstanceId, ctx);
            // The Refund flag has no effect on the cancel itself; it only adds the warning below.
            var result = _quests.AdminCancel(instance.InstanceId, ctx.PlatformId, reason, ctx.CorrelationId);
            if (!result.Ok) throw ctx.Refuse(ErrorCode.StoreFailed, result.Detail);

            var warnings = new List<string>();
            if (request.Refund) warnings.Add("Nothing was refunded: this build has no quest costs to give back yet.");
            return Done(ctx, "quest.cancel", instance, result.Instance, reason, warnings);
        }

        /// <summary>Writes, or clears, the denial that closes a quest to a player. Refused for a player this server has never
        /// seen.</summary>
        private AdminMutationResult Deny(AdminQuestDenyRequest request, RequestContext ctx)
        {
            var reason = Reason(request.Reason);
            // The input is checked before the store is touched: first a plausible platform id,
            // then a quest id of 1 to 128 characters.
            if (!PlatformIds.IsPlausible(request.PlatformId))
            {
                throw ctx.Refuse(ErrorCode.BadRequest, "the platform id is not plausible");
            }
            if (request.QuestId.Length == 0 || request.QuestId.Length > 128)
            {
                throw ctx.Refuse(ErrorCode.BadRequest, "a quest id is 1 to 128 characters");
            }
            // The player must already be known to the store, whether the request denies or allows.
            if (_store.FindPlayer(request.PlatformId) == null)
            {
                throw ctx.Refuse(ErrorCode.UnknownTarget, "this server has never seen that player");
            }

            // Read before the change so that the audit and the reply can show the old denial, or
            // "{}" if there was none.
            var before = _store.QuestDenial(request.PlatformId, request.QuestId);
            var now = UnixMs();
            if (request.Deny)
            {
                // An UntilUnixMs of 0 means a denial with no end (null). Larger values are capped
                // at long.MaxValue, so ulong.MaxValue becomes long.MaxValue. An end at or before
                // now is refused.
                long? until = request.UntilUnixMs == 0
                    ? null : (long)Math.Min(request.UntilUnixMs, (ulong)long.MaxValue);
                if (until.HasValue && until.Value <= now)
                {
                    throw ctx.Refuse(ErrorCode.BadRequest, "the denial would already have lifted");
                }
                // The reason and the acting admin are stored with the denial, and now is its time
                // of writing.
                _store.SetQuestDenial(request.PlatformId, request.QuestId, until, reason, ctx.PlatformId, now);
            }
            else
            {
                // Clearing a denial that does not exist is refused, so no audit row is written for
                // it.
                if (!_store.ClearQuestDenial(request.PlatformId, request.QuestId))
                {
                    throw ctx.Refuse(ErrorCode.UnknownTarget, "that quest is not closed to that player");
                }
            }

            // Read back from the store so that the audit records what was actually stored.
            var after = _store.QuestDenial(request.PlatformId, request.QuestId);
            // The action is "quest.deny" or "quest.allow". The subject id joins the player and the
            // quest with a space.
            var audit = Audit(ctx, request.Deny ? "quest.deny" : "quest.allow", "quest.write", "quest_denial",
                request.PlatformId + " " + request.QuestId, DenialJson(before), DenialJson(after), reason);

            return new AdminMutationResult
            {
                InReplyToSeq = ctx.Seq,
                Ok = true,
                OpId = ctx.CorrelationId,
                AuditId = checked((ulong)audit.AuditId),
                BeforeJson = DenialJson(before),
                AfterJson = DenialJson(after)
            };
        }

        /// <summary>
        /// Takes back what a completed quest paid. Quests pay <b>currency only</b>, so the revert reverses the currency as a reversing
        /// ledger group, so removal is another row and never an edited one. Above the configured threshold it becomes a pending operation
        /// needing a second SuperAdmin. The wire flag for items is answered with a warning rather than a silence.
        /// </summary>
        private AdminMutationResult Revoke(AdminQuestRevokeRequest request, RequestContext ctx)
        {
            var reason = Reason(request.Reason);
            var instance = Instance(request.InstanceId, ctx);
            // An empty reward group is refused as a quest that never paid.
            if (_store.LedgerGroup(PaidGroup(instance)).Count == 0)
            {
                throw ctx.Refuse(ErrorCode.UnknownTarget, "this quest never paid anything");
            }

            // Only positive rows count as paid. With rows of +500, +250 and -100, two rows remain
            // and the total is 750.
            var paid = _store.LedgerGroup(PaidGroup(instance)).Where(r => r.Posting.DeltaMinor > 0).ToList();
            var total = paid.Sum(r => r.Posting.DeltaMinor);
            // This also refuses when the request did not ask for currency back.
            if (!request.RevokeCurrency || paid.Count == 0 || total == 0)
            {
                throw ctx.Refuse(ErrorCode.UnknownTarget, "there is no currency to take back");
            }

            // Held only when dual control is on and the total is strictly above the threshold:
            // with a threshold of 1000, a total of 1000 goes straight through and a total of 1001
            // is held.
            if (_options.DualControl && total > _options.DualControlThresholdMinor)
            {
                // A fresh GUID in "D" format names the held operation. The payload keeps the
                // instance, both flags and the total at request time; Approve reads instanceId and
                // revokeItems from it but works out the total again.
                var opId = Guid.NewGuid().ToString("D");
                var payload = new JObject
                {
                    ["instanceId"] = instance.InstanceId,
                    ["revokeCurrency"] = request.RevokeCurrency,
                    ["revokeItems"] = request.RevokeItems,
                    ["totalMinor"] = total
                }.ToString(Formatting.None);

                // The operation expires ApprovalTtlMs after it is created and records the
                // requester so that the store can judge self-approval later.
                _store.CreatePendingOp(new NewPendingOp
                {
                    OpId = opId,
                    Action = "quest.revoke",
                    Requester = ctx.PlatformId,
                    SubjectKind = "quest_instance",
                    SubjectId = instance.InstanceId.ToString(CultureInfo.InvariantCulture),
                    PayloadJson = payload,
                    Reason = reason,
                    CreatedMs = UnixMs(),
                    ExpiresMs = UnixMs() + _options.ApprovalTtlMs
                });
                // The held request is audited with an empty after, since nothing has changed yet.
                var held = Audit(ctx, "quest.revoke.held", "quest.revoke", "quest_instance",
                    instance.InstanceId.ToString(CultureInfo.InvariantCulture), InstanceJson(instance), string.Empty, reason);

                _log.Warning($"ALIVE admins: {ctx.PlatformId} asked to take back {total} minor units " +
                    $"from quest instance {instance.InstanceId}. It needs a second SuperAdmin: operation {opId}.");

                // Ok is false with PendingApproval set. OpId carries the pending operation's id,
                // which the approving SuperAdmin sends back as PendingOpId.
                return new AdminMutationResult
                {
                    InReplyToSeq = ctx.Seq,
                    Ok = false,
                    OpId = opId,
                    PendingApproval = true,
                    AuditId = (ulong)held.AuditId,
                    BeforeJson = InstanceJson(instance),
                    Warnings = new[]
                    {
                        $"This is above the dual-control threshold. Another SuperAdmin has to approve operation {opId}."
                    }
                };
            }

            var warnings = new List<string>();
            // Under the threshold the take-back is applied now, in the requester's own name.
            var after = ApplyRevoke(instance, paid, total, ctx.PlatformId, reason, ctx, warnings,
                request.RevokeItems);
            return Done(ctx, "quest.revoke", instance, after, reason, warnings);
        }

        /// <summary>Resolves a held revoke. On approval the reward group is read again and what it still holds is taken back in the
        /// requester's name.</summary>
        private AdminMutationResult Approve(AdminDualApproveRequest request, RequestContext ctx)
        {
            var reason = Reason(request.Reason);
            // Only a SuperAdmin may approve or reject.
            if (!_roster.IsSuperAdmin(ctx.PlatformId))
            {
                throw ctx.Refuse(ErrorCode.NotAuthorized, "only a SuperAdmin decides a held operation");
            }

            // Overdue operations are expired first, so an operation past its ExpiresMs is answered
            // as stale instead of being decided.
            _store.ExpirePendingOps(UnixMs());
            // The store decides the operation and reports an outcome. Each non-success outcome is
            // mapped to a refusal below, and the store's Denied outcome is answered as
            // self-approval.
            var decided = _store.DecidePendingOp(request.PendingOpId, ctx.PlatformId, request.Approve, reason, UnixMs());
            switch (decided.Outcome)
            {
                case DecideOutcome.Missing:
                    throw ctx.Refuse(ErrorCode.UnknownTarget, $"no held operation {request.PendingOpId}");
                case DecideOutcome.Denied:
                    throw ctx.Refuse(ErrorCode.SelfApproval, "the admin who asked for an operation cannot approve it");
                case DecideOutcome.Expired:
                    throw ctx.Refuse(ErrorCode.StaleState, "that operation is no longer approvable");
                // For an operation already decided, one that expired is reported as stale and any
                // other as already decided.
                case DecideOutcome.AlreadyDecided:
                    throw decided.Op.State == PendingOpState.Expired
                        ? ctx.Refuse(ErrorCode.StaleState, "that operation is no longer approvable")
                        : ctx.Refuse(ErrorCode.StoreFailed, "that operation was already decided");
            }
            var op = decided.Op;

            var warnings = new List<string>();
            var after = string.Empty;
            // Only an approved "quest.revoke" does any work. A rejection, or any other action, is
            // just audited with an empty after.
            if (request.Approve && string.Equals(op.Action, "quest.revoke", StringComparison.Ordinal))
            {
                var payload = JObject.Parse(op.PayloadJson);
                // A missing instanceId in the payload falls back to 0.
                var instanceId = (long?)payload["instanceId"] ?? 0L;
                var instance = _store.QuestInstance(instanceId);
                if (instance == null)
                {
                    throw ctx.Refuse(ErrorCode.InstanceNotFound, "the quest instance is gone");
                }
                // The total is worked out again from the ledger at approval time, so it can differ
                // from the totalMinor saved when the request was held.
                var paid = _store.LedgerGroup(PaidGroup(instance)).Where(r => r.Posting.DeltaMinor > 0).ToList();
                var total = paid.Sum(r => r.Posting.DeltaMinor);
                if (total == 0) throw ctx.Refuse(ErrorCode.NothingToRevoke, "there is nothing left to take back");
                // The reversal is posted with the requester as actor and the requester's reason,
                // while the audit row below names the approver. A revokeItems flag missing from
                // the payload counts as false.
                after = InstanceJson(ApplyRevoke(instance, paid, total, op.Requester, op.Reason, ctx,
                    warnings, (bool?)payload["revokeItems"] ?? false));
                // Marked applied once ApplyRevoke returns; a ledger refusal is answered as a
                // refusal and leaves the operation unmarked.
                _store.MarkPendingOpApplied(op.OpId, UnixMs());
            }

            // The audit's before is the operation's payload, and its subject is the operation id.
            var audit = Audit(ctx, request.Approve ? "admin.approved" : "admin.rejected", "quest.revoke", "pending_op",
                op.OpId, op.PayloadJson, after, reason);
            // Ok follows the decision, so a rejection returns Ok false together with its audit id.
            return new AdminMutationResult
            {
                InReplyToSeq = ctx.Seq,
                Ok = request.Approve,
                OpId = op.OpId,
                AuditId = checked((ulong)audit.AuditId),
                BeforeJson = op.PayloadJson,
                AfterJson = after,
                Warnings = warnings
            };
        }

        /// <summary>Posts the reversal and records it on the instance. Compensating, by design: the original row is the record that this
        /// player earned something, and erasing it is exactly what the ledger will not do.</summary>
        private QuestInstanceRecord ApplyRevoke(QuestInstanceRecord before, IReadOnlyList<LedgerRecord> paid, long total,
            string actor, string reason, RequestContext ctx, List<string> warnings, bool revokeItems)
        {
            var postings = paid
                .GroupBy(r => r.Posting.PlatformId + "\u001F" + r.Posting.CurrencyId, StringComparer.Ordinal)
                .Select(g => new LedgerPosting
                {
                    GroupId = "revoke-" + before.InstanceId.ToString(CultureInfo.InvariantCulture),
                    PlatformId = g.First().Posting.PlatformId,
                    CurrencyId = g.First().Posting.CurrencyId,
                    DeltaMinor = checked(0 - g.Sum(r => r.Posting.DeltaMinor)),
                    Reason = LedgerReason.Adjustment,
                    SourceKind = LedgerSourceKind.Quest,
                    SourceId = before.QuestId,
                    Actor = actor,
                    Note = "quest reward revoked: " + reason
                })
                .ToList();

            // A refusal from the ledger is thrown as StoreFailed. A Duplicate outcome counts as
            // accepted but is warned about, because the group id is fixed for each instance and a
            // second take-back reuses it.
            var posted = _ledger.Post(postings, ctx.CorrelationId);
            if (!posted.Accepted)
            {
                throw ctx.Refuse(ErrorCode.StoreFailed, $"The currency could not be taken back: {posted.Detail}.");
            }
            else if (posted.Outcome == PostOutcome.Duplicate)
            {
                warnings.Add("This quest's rewards were already taken back.");
            }
            // The items flag only adds a warning here and moves nothing.
            if (revokeItems)
            {
                // There is no item movement in this build to reverse: saying so is the honest answer to a yes-flag.
                warnings.Add("Items were not taken back: this build has no item rewards yet.");
            }

            // The take-back is noted on the instance. The updated instance is returned, or the
            // unchanged one if the engine returned none.
            var closed = _quests.AdminNoteRevoke(before.InstanceId, actor,
                $"revoked {total.ToString(CultureInfo.InvariantCulture)} minor units: {reason}", ctx.CorrelationId);
            return closed.Instance ?? before;
        }

        /// <summary>Audits one quest mutation and builds its result. <paramref name="flagsCleared"/>, when there are any, is folded into the
        /// audited <i>after</i>.</summary>
        private AdminMutationResult Done(RequestContext ctx, string action, QuestInstanceRecord before,
            QuestInstanceRecord? after, string reason, IReadOnlyList<string>? warnings = null,
            IReadOnlyList<string>? flagsCleared = null)
        {
            // Done audits every action it handles, revokes included, under the "quest.write"
            // permission string.
            var beforeJson = InstanceJson(before);
            var afterJson = InstanceJson(after);
            // Cleared flags are added to the after JSON as a "flagsCleared" array, so the audit
            // row and the reply both show them.
            if (flagsCleared is { Count: > 0 })
            {
                var merged = JObject.Parse(afterJson);
                merged["flagsCleared"] = new JArray(flagsCleared.Cast<object>().ToArray());
                afterJson = merged.ToString(Formatting.None);
            }
            var audit = Audit(ctx, action, "quest.write", "quest_instance", before.InstanceId.ToString(CultureInfo.InvariantCulture), beforeJson, afterJson, reason);
            // The reply carries the full before and after, while the audit row keeps them clipped
            // to 4096 characters.
            return new AdminMutationResult
            {
                InReplyToSeq = ctx.Seq,
                Ok = true,
                OpId = ctx.CorrelationId,
                AuditId = checked((ulong)audit.AuditId),
                BeforeJson = beforeJson,
                AfterJson = afterJson,
                Warnings = warnings ?? Array.Empty<string>()
            };
        }

        /// <summary>Writes one audit row for a change that went through.</summary>
        private AuditRecord Audit(RequestContext ctx, string action, string permission, string subjectKind,
            string subjectId, string? before, string after, string reason)
        {
            // The tier is looked up from the roster when the row is written. Granted is set true
            // on every row written here, held revokes included. Before and after are clipped to
            // 4096 characters.
            return _store.AppendAudit(new AuditEntry
            {
                AtUtc = _clock.UtcNow,
                Actor = ctx.PlatformId,
                Tier = _roster.IsSuperAdmin(ctx.PlatformId) ? AuditTier.AdminSuper : AuditTier.Admin,
                Action = action,
                Permission = permission,
                Granted = true,
                SubjectKind = subjectKind,
                SubjectId = subjectId,
                Before = Clip(before),
                After = Clip(after),
                Reason = reason,
                CorrelationId = ctx.CorrelationId
            });
        }

        private QuestInstanceRecord Instance(ulong instanceId, RequestContext ctx)
        {
            // Zero, and anything above long.MaxValue, is refused as a bad request. That keeps the
            // cast to the store's long id unchanged.
            if (instanceId == 0 || instanceId > long.MaxValue)
            {
                throw ctx.Refuse(ErrorCode.BadRequest, "that is not an instance id");
            }
            // An unknown id is refused as InstanceNotFound and names the id asked for.
            return _store.QuestInstance((long)instanceId)
                ?? throw ctx.Refuse(ErrorCode.InstanceNotFound, $"no quest instance {instanceId}");
        }

        /// <summary>
        /// The ledger group a quest's rewards were paid in: its own, or the one the reward payer uses for an instance
        /// that has none.
        /// </summary>
        private static string PaidGroup(QuestInstanceRecord instance) => instance.RewardGroupId.Length > 0
            ? instance.RewardGroupId : "reward-" + instance.InstanceId.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Null becomes empty, and the result is trimmed.
        /// </summary>
        private static string Reason(string reason) => (reason ?? string.Empty).Trim();
        /// <summary>
        /// Keeps at most the first 4096 characters.
        /// </summary>
        private static string Clip(string? text) => text.Length <= 4096 ? text : text.Substring(0, 4096);

        /// <summary>
        /// Compact JSON of the instance: id, owner, quest, state name, attempt, reward group, and
        /// each objective's current and required counts. Whether an objective is done or optional
        /// is not written.
        /// </summary>
        private static string InstanceJson(QuestInstanceRecord instance) => new JObject
        {
            ["instanceId"] = instance.InstanceId,
            ["platformId"] = instance.PlatformId,
            ["questId"] = instance.QuestId,
            ["state"] = QuestStates.Name(instance.State),
            ["attempt"] = instance.Attempt,
            ["rewardGroupId"] = instance.RewardGroupId,
            ["objectives"] = new JArray(instance.Objectives.Select(o => new JObject
            {
                ["id"] = o.ObjectiveId,
                ["current"] = o.Current,
                ["required"] = o.Required
            }).ToArray())
        }.ToString(Formatting.None);

        /// <summary>
        /// A missing denial is written as "{}", so the before and after of the audit are always
        /// JSON.
        /// </summary>
        private static string DenialJson(QuestDenialRecord? denial) => denial == null ? "{}" : new JObject
        {
            ["platformId"] = denial.PlatformId,
            ["questId"] = denial.QuestId,
            ["untilMs"] = denial.UntilMs,
            ["reason"] = denial.Reason,
            ["actor"] = denial.Actor
        }.ToString(Formatting.None);

        /// <summary>
        /// SpecifyKind makes the clock value count as UTC whatever its Kind, so the DateTimeOffset
        /// applies no local offset before the conversion to milliseconds.
        /// </summary>
        private long UnixMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
    }
}
