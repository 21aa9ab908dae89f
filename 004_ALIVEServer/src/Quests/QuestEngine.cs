using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Storage;

namespace ALIVE.Server.Quests;

/// <summary>
/// Moves quest instances through their lifecycle. Knows nothing about voice, lighting or say-paths:
/// the code that gives rewards and tells the player what happened asks it questions and acts on the
/// answers, so a quest can be checked on its own and the caller, the admin, a hook and a live player
/// all go through one set of rules instead of four.
///
/// Every transition goes through the store and is recorded in the activity log.
/// </summary>
public sealed class QuestEngine
{
    /// <summary>Which states may be entered from which. The path a quest takes, drawn in code.</summary>
    private static readonly Dictionary<QuestState, QuestState[]> Allowed = new()
    {
        [QuestState.Offered] = new[] { QuestState.InProgress, QuestState.Abandoned, QuestState.Stale },
        [QuestState.InProgress] = new[] { QuestState.ReadyForTurnIn, QuestState.Completed, QuestState.Failed, QuestState.Abandoned, QuestState.Paused, QuestState.Stale },
        [QuestState.ReadyForTurnIn] = new[] { QuestState.Completed, QuestState.Failed, QuestState.Abandoned, QuestState.Stale },
        [QuestState.Paused] = new[] { QuestState.InProgress, QuestState.Failed, QuestState.Abandoned, QuestState.Stale },
        [QuestState.Stale] = new[] { QuestState.Abandoned },
        [QuestState.Completed] = new[] { QuestState.CooldownActive },
    };

    private readonly IAliveStore _store;
    private readonly IAliveLog _log;
    private readonly IClock _clock;

    /// <summary>Creates the engine over a store, a log and a clock.</summary>
    public QuestEngine(IAliveStore store, IAliveLog log, IClock clock)
    {
        // All three are used on every transition, so they are required up front.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>Tells the engine which steps may be revealed and counted, and when a quest is finished.</summary>
    public IQuestFlow Flow { get; set; }

    /// <summary>For a quest that has just completed, when it may be taken again, or null when it has no cooldown.</summary>
    public Func<QuestInstanceRecord, long?> CooldownFor { get; set; }

    /// <summary>
    /// Whether progress on this objective would count now: the quest is in progress, the objective
    /// exists and is not done, and the flow does not hold it back.
    /// </summary>
    public bool Counts(QuestInstanceRecord instance, string objectiveId)
    {
        if (instance == null || instance.State != QuestState.InProgress) return false;
        // Objective ids match ordinally, so case matters.
        var objective = instance.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
        if (objective == null || objective.IsDone) return false;
        // With no flow, a live objective always counts. Refuses gives a reason or null.
        return Flow?.Refuses(instance, objectiveId) == null;
    }

    /// <summary>Raised after a quest has moved, for the code that has to tell the player.</summary>
    public event EventHandler<QuestMovedEventArgs> Moved;

    /// <summary>Whether a quest may go from one state to another.</summary>
    public static bool CanMove(QuestState from, QuestState to)
    {
        // A state with no entry in the table can go nowhere. Admin paths get past this through the
        // override in Move.
        return Allowed.TryGetValue(from, out var into) && Array.IndexOf(into, to) >= 0;
    }

    /// <summary>Offers a quest to a player. Everything a quest needs to be created is already on the offer, so nothing else is passed.</summary>
    public QuestResult Offer(QuestOffer offer, string correlationId = "") => Create(offer, QuestState.Offered, correlationId);

    /// <summary>
    /// Creates a quest already accepted, so it goes straight to being in progress. The path a quest
    /// jump takes: a player waved through is accepted at once, because making them go back to the
    /// NPC to be accepted again would undo why they were waved through.
    /// </summary>
    public QuestResult Start(QuestOffer offer, string correlationId = "") => Create(offer, QuestState.InProgress, correlationId);

    /// <summary>
    /// Accepts an offered instance: it is in progress, and its deadline and clock are timed from now.
    /// </summary>
    public QuestResult Accept(long instanceId, long? deadlineAfterAcceptMs = null, string correlationId = "", QuestClock clock = null)
    {
        var instance = _store.QuestInstance(instanceId);
        if (instance == null) return Missing(instanceId);
        if (instance.State != QuestState.Offered) return Wrong(instance, QuestState.InProgress);

        var now = UnixMs();
        var transition = new QuestTransition
        {
            InstanceId = instanceId,
            State = QuestState.InProgress,
            Kind = QuestEventKind.Accepted,
            AtUnixMs = now,
            AcceptedMs = now,
            // A quest with a clock keeps its time there, so it gets no deadline of its own.
            DeadlineMs = clock != null || deadlineAfterAcceptMs == null ? (long?)null : checked(now + deadlineAfterAcceptMs.Value),
            Clock = clock,
            Reveal = Reveals(instance, instance),
            Correlation = correlationId,
        };
        return Move(instance, transition);
    }

    /// <summary>
    /// Counts progress towards an objective. Completing it can finish the quest, which then waits to
    /// be handed in when there is an NPC for that and is done when there is not.
    /// </summary>
    /// <param name="hasTurnInNpc">Whether this quest is handed back in person; used when the flow does not say.</param>
    public QuestResult Progress(long instanceId, string objectiveId, long delta, bool hasTurnInNpc = false, string correlationId = "")
    {
        // Zero and negative deltas are caller errors and throw; they do not come back as results.
        if (delta < 1) throw new ArgumentOutOfRangeException(nameof(delta), delta, "Progress moves forwards; an admin correction is a different path.");

        var instance = _store.QuestInstance(instanceId);
        if (instance == null) return Missing(instanceId);
        if (instance.State != QuestState.InProgress) return Wrong(instance, QuestState.InProgress);

        var objective = instance.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
        if (objective == null) return new QuestResult(QuestOutcome.NotFound, instance, "no objective '" + objectiveId + "'");

        // Firing a trap before its step is offered finishes a quest without the step ever having been
        // explained. Refused here so every caller, not just the in-server host, has to ask first.
        string blocked = Flow?.Refuses(instance, objectiveId);
        // A refused step writes nothing and comes back as WrongState with the flow's reason.
        if (blocked != null)
        {
            if (DebugLog.Server.On(DebugArea.Quests))
                DebugLog.Server.Changed(DebugArea.Quests, "step:" + instance.InstanceId.ToString(CultureInfo.InvariantCulture) + ":" + objectiveId,
                                        "quest " + instance.QuestId + " for " + instance.PlatformId + ": step " + objectiveId + " does not count yet: " + blocked);
            return new QuestResult(QuestOutcome.WrongState, instance, objectiveId + " does not count yet: " + blocked);
        }

        long now = UnixMs();
        // Against what the objective needs, not what is stored, so an objective already over-done
        // reads as what it meant when it was put together.
        long total = Math.Min(checked(objective.Current + delta), objective.Required);
        // Because of the cap, total reaches Required only by equalling it. IsDone is read from the
        // stored objective, so further progress on an already-done objective still writes, as
        // Progressed, never ObjectiveDone.
        bool justFinished = total >= objective.Required && !objective.IsDone;
        var after = Project(instance, new Dictionary<string, long>(StringComparer.Ordinal) { [objectiveId] = total }, now);
        // "All done" here is the flow's say-so when there is one, because whether a hidden step counts
        // is a detail of how the quest is asked about, not of what a step is.
        bool finished = Flow?.Finished(after) ?? after.Objectives.All(o => o.Optional || o.IsDone);
        // The flow's answer wins. The parameter is used only when there is no flow or the flow
        // gives no answer.
        hasTurnInNpc = Flow?.HandsIn(after) ?? hasTurnInNpc;
        var to = !finished ? QuestState.InProgress : hasTurnInNpc ? QuestState.ReadyForTurnIn : QuestState.Completed;
        // ObjectiveDone and Progressed describe a quest that stays in progress. Once it is
        // finished, the kind names where it went.
        var kind = !finished ? justFinished ? QuestEventKind.ObjectiveDone : QuestEventKind.Progressed
                 : hasTurnInNpc ? QuestEventKind.ReadyForTurnIn : QuestEventKind.Completed;

        var transition = new QuestTransition
        {
            InstanceId = instanceId,
            State = to,
            Kind = kind,
            Detail = objectiveId + " " + total.ToString(CultureInfo.InvariantCulture) + "/" + objective.Required.ToString(CultureInfo.InvariantCulture),
            AtUnixMs = now,
            CompletedMs = to == QuestState.Completed ? now : (long?)null,
            Progress = new Dictionary<string, long>(StringComparer.Ordinal) { [objectiveId] = total },
            Reveal = Reveals(instance, after, objectiveId),
            Correlation = correlationId,
        };
        return Move(instance, transition);
    }

    /// <summary>
    /// Puts a progress objective back to what it was before anything was counted. Only from in
    /// progress, because a quest already finished has no "before" to go back to -- which is also why
    /// a player cannot use this to undo a hunt: a quest that has asked to be handed in is beyond
    /// reach of it. For putting back on purpose: the live host uses it to start a repeatable objective
    /// at the beginning again.
    /// </summary>
    public QuestResult Reset(long instanceId, string objectiveId, string why, string correlationId = "")
    {
        var instance = _store.QuestInstance(instanceId);
        if (instance == null) return Missing(instanceId);
        if (instance.State != QuestState.InProgress) return Wrong(instance, QuestState.InProgress);

        var objective = instance.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
        if (objective == null) return new QuestResult(QuestOutcome.NotFound, instance, "no objective '" + objectiveId + "'");
        // A no-op reports Ok but writes no event and raises nothing.
        if (objective.Current == 0) return new QuestResult(QuestOutcome.Ok, instance, "already at the start");

        var transition = new QuestTransition
        {
            InstanceId = instanceId,
            State = QuestState.InProgress,
            Kind = QuestEventKind.Progressed,
            Detail = objectiveId + " 0/" + objective.Required.ToString(CultureInfo.InvariantCulture) + " (" + (why ?? string.Empty) + ")",
            AtUnixMs = UnixMs(),
            Progress = new Dictionary<string, long>(StringComparer.Ordinal) { [objectiveId] = 0 },
            Correlation = correlationId ?? string.Empty,
        };
        return Move(instance, transition);
    }

    /// <summary>
    /// Marks a quest complete by decision rather than by the player reaching its end: by an admin,
    /// for one that went wrong and has to be settled by hand.
    ///
    /// With nothing named it finishes the whole quest. With an objective named it completes that one,
    /// so a quest that went wrong in the middle can be finished from the step it stopped at rather
    /// than only from the start.
    /// </summary>
    /// <remarks>A quest already finished has nothing of this left to settle.</remarks>
    /// <param name="actor">Who is acting, as the server knows them, so the log says who and why.</param>
    /// <param name="reason">Typed by the admin, shown in the log.</param>
    public QuestResult AdminComplete(long instanceId, string objectiveId, bool hasTurnInNpc, string actor, string reason, string correlationId = "")
    {
        var instance = _store.QuestInstance(instanceId);
        if (instance == null) return Missing(instanceId);
        long now = UnixMs();

        // Offered, closed and cooldown quests all land on the refusal below.
        if (string.IsNullOrEmpty(objectiveId))
        {
            // Finishing the whole quest, by whoever it ended with: one still being handed in is
            // settled anyway, because waiting on a player to be the one to do it is what an admin
            // wanting it done by hand is trying to avoid.
            if (instance.State != QuestState.InProgress && instance.State != QuestState.ReadyForTurnIn && instance.State != QuestState.Paused && instance.State != QuestState.Stale)
                return new QuestResult(QuestOutcome.WrongState, instance, "it is " + QuestStates.Name(instance.State) + "; only a quest in progress can be completed");

            // "Every objective" is the required ones: an optional step may never happen at all, and
            // "finish it" has to be finishable.
            Dictionary<string, long> settled = instance.Objectives.Where(o => !o.Optional && !o.IsDone)
                .ToDictionary(o => o.ObjectiveId, o => o.Required, StringComparer.Ordinal);
            return Move(instance, new QuestTransition
            {
                InstanceId = instanceId,
                State = QuestState.Completed,
                Kind = QuestEventKind.AdminReset,
                Detail = "completed by an admin" + (reason.Length > 0 ? ": " + reason : string.Empty),
                Actor = actor,
                AtUnixMs = now,
                CompletedMs = now,
                Progress = settled.Count > 0 ? settled : null,
                Clock = instance.Clock.With(deadlineMs: null, leftMs: null, worldDeadlineS: null, hold: ""),
                Correlation = correlationId,
            }, true);
        }

        var objective = instance.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
        if (objective == null) return new QuestResult(QuestOutcome.NotFound, instance, "no objective '" + objectiveId + "'");
        if (objective.IsDone) return new QuestResult(QuestOutcome.WrongState, instance, objectiveId + " is already done");
        // A step on a paused quest is still asked of the player: marking it done is exactly the tool
        // to use on one, and the only way to get it done without every step being.
        if (instance.State != QuestState.InProgress && instance.State != QuestState.Paused)
            return new QuestResult(QuestOutcome.WrongState, instance, "it is " + QuestStates.Name(instance.State) + "; a step is marked done on a quest in progress");

        // The same discipline as Progress measures "finished" by the projection rather than the old
        // state, so a quest whose last objective this fills reads "Ready to hand in" or "Complete"
        // on the same rule a player's own counting does.
        var set = new Dictionary<string, long>(StringComparer.Ordinal) { [objectiveId] = objective.Required };
        var after = Project(instance, set, now);
        bool finished = Flow?.Finished(after) ?? after.Objectives.All(o => o.Optional || o.IsDone);
        hasTurnInNpc = Flow?.HandsIn(after) ?? hasTurnInNpc;
        // Not finished keeps the current state, so a paused quest stays paused after one step is
        // marked.
        QuestState to = !finished ? instance.State : hasTurnInNpc ? QuestState.ReadyForTurnIn : QuestState.Completed;
        var transition = new QuestTransition
        {
            InstanceId = instanceId,
            State = to,
            Kind = QuestEventKind.AdminReset,
            Detail = objectiveId + " marked done by an admin" + (reason.Length > 0 ? ": " + reason : string.Empty),
            Actor = actor,
            AtUnixMs = now,
            CompletedMs = to == QuestState.Completed ? now : (long?)null,
            Progress = set,
            Reveal = Reveals(instance, after, objectiveId),
            Correlation = correlationId,
        };
        // The override lets a paused quest go straight to ReadyForTurnIn or Completed, which the
        // graph may not allow.
        return Move(instance, transition, adminOverride: true);
    }

    /// <summary>
    /// Whether the reward must not be given yet and why. A call, not stored state, because what it
    /// asks about exists only on the authority that manages it and changes on its own, which this
    /// record has no way of knowing.
    /// </summary>
    public Func<QuestInstanceRecord, string> HandInHeld { get; set; }

    /// <summary>
    /// Hands in a quest that is ready: checks that every required objective is finished and that
    /// nothing holds the hand-in back, then completes the instance with its reward group. A
    /// repeatable quest's retake cooldown starts as it completes.
    /// </summary>
    public QuestResult TurnIn(long instanceId, string rewardGroupId, string correlationId = "")
    {
        var instance = _store.QuestInstance(instanceId);
        if (instance == null) return Missing(instanceId);
        if (instance.State != QuestState.ReadyForTurnIn) return Wrong(instance, QuestState.Completed);
        // Finished is asked again of the stored instance rather than trusted from the
        // ReadyForTurnIn state.
        bool finished = Flow?.Finished(instance) ?? instance.Objectives.All(o => o.Optional || o.IsDone);
        if (!finished) return new QuestResult(QuestOutcome.ObjectivesIncomplete, instance, "not every required objective is finished");

        // A null hook or an empty string means nothing holds the hand-in.
        string held = HandInHeld?.Invoke(instance);
        if (!string.IsNullOrEmpty(held)) return new QuestResult(QuestOutcome.Denied, instance, held);

        var now = UnixMs();
        var transition = new QuestTransition
        {
            InstanceId = instanceId,
            State = QuestState.Completed,
            Kind = QuestEventKind.Completed,
            AtUnixMs = now,
            CompletedMs = now,
            RewardGroupId = rewardGroupId,
            Correlation = correlationId,
        };
        return Move(instance, transition);
    }

    /// <summary>Starts a timed retake cooldown on a completed repeatable quest.</summary>
    public QuestResult StartCooldown(long instanceId, long untilUnixMs, string correlationId = "")
    {
        var instance = _store.QuestInstance(instanceId);
        if (instance == null) return Missing(instanceId);
        // When CooldownFor gave a value at completion, the instance is already in cooldown by the
        // time anyone calls this, so this returns WrongState. It only applies to completions
        // CooldownFor left without one.
        if (instance.State != QuestState.Completed) return Wrong(instance, QuestState.CooldownActive);

        var transition = new QuestTransition
        {
            InstanceId = instanceId,
            State = QuestState.CooldownActive,
            Kind = QuestEventKind.Completed,
            Detail = "cooldown until " + untilUnixMs.ToString(CultureInfo.InvariantCulture),
            AtUnixMs = UnixMs(),
            CooldownUntilMs = untilUnixMs,
            Correlation = correlationId,
        };
        return Move(instance, transition);
    }

    /// <summary>Fails an instance, and, for a repeatable quest, optionally puts its retry off too.</summary>
    public QuestResult Fail(long instanceId, string why, string correlationId = "", long? retryAtMs = null)
    {
        var instance = _store.QuestInstance(instanceId);
        if (instance == null) return Missing(instanceId);
        // The frozen clock is zeroed with the rest: a quest held at pause that then goes wrong is
        // not still holding a hold to no quest in particular, and anything that hands it a clock
        // for a new reason must start it from now rather than from where it went wrong.
        if (!CanMove(instance.State, QuestState.Failed)) return Wrong(instance, QuestState.Failed);
        var transition = new QuestTransition
        {
            InstanceId = instanceId,
            State = QuestState.Failed,
            Kind = QuestEventKind.Failed,
            Detail = why,
            AtUnixMs = UnixMs(),
            CooldownUntilMs = retryAtMs,
            Clock = instance.Clock.With(deadlineMs: null, leftMs: null, worldDeadlineS: null, hold: ""),
            Correlation = correlationId,
        };
        return Move(instance, transition);
    }

    /// <summary>Abandons an in-progress instance.</summary>
    public QuestResult Abandon(long instanceId, string correlationId = "", string why = "") => Simple(instanceId, QuestState.Abandoned,
        QuestEventKind.Abandoned, why ?? string.Empty, correlationId);

    /// <summary>Pauses an in-progress instance.</summary>
    public QuestResult Pause(long instanceId, string why, string correlationId = "", QuestClock clock = null) => Simple(instanceId, QuestState.Paused,
        QuestEventKind.Paused, why, correlationId, clock);

    /// <summary>
    /// Resumes a paused instance back to in progress, with its returned pause clock if it had one. The
    /// caller can say what was held in the detail, so the log reads right after the next load.
    /// </summary>
    public QuestResult Resume(long instanceId, string correlationId = "", QuestClock clock = null, string detail = "")
    {
        var instance = _store.QuestInstance(instanceId);
        if (instance == null) return Missing(instanceId);
        // Checked here so only Paused can resume. Simple then reloads and checks the graph as
        // well.
        if (instance.State != QuestState.Paused) return Wrong(instance, QuestState.InProgress);
        return Simple(instanceId, QuestState.InProgress, QuestEventKind.Resumed, detail ?? string.Empty, correlationId, clock);
    }

    /// <summary>Flags an instance stale if its world has invalidated it.</summary>
    public QuestResult MarkStale(long instanceId, string reason, string correlationId = "")
    {
        var instance = _store.QuestInstance(instanceId);
        if (instance == null) return Missing(instanceId);
        // Only states the graph lets go stale.
        if (!CanMove(instance.State, QuestState.Stale)) return Wrong(instance, QuestState.Stale);

        var transition = new QuestTransition
        {
            InstanceId = instanceId,
            State = QuestState.Stale,
            Kind = QuestEventKind.MarkedStale,
            Detail = reason,
            StaleReason = reason,
            AtUnixMs = UnixMs(),
            Correlation = correlationId,
        };
        return Move(instance, transition);
    }

    /// <summary>
    /// Puts an instance back where it started, for an admin. `full` lets a closed instance be taken
    /// again from the start, so a player can retake a quest they failed or finished.
    /// </summary>
    public QuestResult AdminReset(long instanceId, bool full, string actor, string reason, string correlationId = "")
    {
        var instance = _store.QuestInstance(instanceId);
        if (instance == null) return Missing(instanceId);
        if (!instance.IsOpen)
        {
            // A closed quest is only set aside, and only with a full reset: the old record is marked
            // abandoned so a fresh instance can be offered in its place.
            if (!full) return new QuestResult(QuestOutcome.WrongState, instance, "it is " + QuestStates.Name(instance.State) + "; a full reset lets the player take it again");
            // Closed to Abandoned need not be in the graph, so this relies on the override.
            return Move(instance, new QuestTransition
            {
                InstanceId = instanceId, State = QuestState.Abandoned, Kind = QuestEventKind.AdminReset,
                Detail = "reset so it can be taken again: " + reason, Actor = actor, Correlation = correlationId, AtUnixMs = UnixMs(),
            }, true);
        }

        // Nothing counted, and out of any hold: restarting from the first step with the quest still
        // paused would put it back where it was held.
        var progress = new Dictionary<string, long>(StringComparer.Ordinal);
        // Every step goes to zero, optional ones included.
        foreach (var objective in instance.Objectives) progress[objective.ObjectiveId] = 0L;
        var transition = new QuestTransition
        {
            InstanceId = instanceId,
            State = full ? QuestState.Offered : QuestState.InProgress,
            Kind = QuestEventKind.AdminReset,
            Detail = (full ? "full reset" : "progress reset") + ": " + reason,
            Actor = actor,
            Correlation = correlationId,
            AtUnixMs = UnixMs(),
            ClearTimestamps = full,
            Progress = progress,
        };
        return Move(instance, transition, adminOverride: true);
    }

    /// <summary>
    /// Cancels an open instance, whatever state it is in. For a quest the player was never meant to
    /// have, or one being taken off the board: unlike a reset there is nothing to go back to.
    /// </summary>
    public QuestResult AdminCancel(long instanceId, string actor, string reason, string correlationId = "")
    {
        var instance = _store.QuestInstance(instanceId);
        if (instance == null) return Missing(instanceId);
        // A closed instance cannot be cancelled. It has to go through a full AdminReset instead.
        if (!instance.IsOpen) return Wrong(instance, QuestState.Abandoned);
        return Move(instance, new QuestTransition
        {
            InstanceId = instanceId,
            State = QuestState.Abandoned,
            Kind = QuestEventKind.AdminReset,
            Detail = "cancelled: " + reason,
            Actor = actor,
            Correlation = correlationId,
            AtUnixMs = UnixMs(),
        }, true);
    }

    /// <summary>
    /// Records an admin note about a quest -- revoking a granted reward, or a correction -- as an event
    /// on the instance, leaving its state as it is. The note does nothing to the rewards themselves:
    /// undoing what was already given is for the admin, and may be impossible.
    /// </summary>
    public QuestResult AdminNoteRevoke(long instanceId, string actor, string detail, string correlationId = "")
    {
        var instance = _store.QuestInstance(instanceId);
        if (instance == null) return Missing(instanceId);
        // Allowed in any state, closed ones included, because the state does not change. detail
        // must not be null.
        return Move(instance, new QuestTransition
        {
            InstanceId = instanceId,
            State = instance.State,
            Kind = QuestEventKind.AdminReset,
            Detail = detail,
            Actor = actor,
            Correlation = correlationId,
            AtUnixMs = UnixMs(),
        }, true);
    }

    /// <summary>Read access to instances matching a query.</summary>
    public IReadOnlyList<QuestInstanceRecord> Search(QuestInstanceQuery query) => _store.SearchQuestInstances(query);

    /// <summary>The timeline of one instance's events.</summary>
    public IReadOnlyList<QuestEventRecord> Timeline(long instanceId, int max = 200) => _store.QuestEvents(instanceId, max);

    private QuestResult Create(QuestOffer offer, QuestState state, string correlationId)
    {
        if (offer == null) throw new ArgumentNullException(nameof(offer));
        long now = UnixMs();

        // A denial is the admin's decision and holds until it runs out.
        if (_store.QuestDenial(offer.PlatformId, offer.QuestId) is { } denial && denial.AppliesAt(now))
            return new QuestResult(QuestOutcome.Denied, null, offer.QuestId + " is closed to " + offer.PlatformId + (denial.UntilMs == null ? " indefinitely" : " until " + denial.UntilMs.Value.ToString(CultureInfo.InvariantCulture)));

        QuestInstanceRecord created;
        try
        {
            created = _store.CreateQuestInstance(new NewQuestInstance
            {
                PlatformId = offer.PlatformId,
                QuestId = offer.QuestId,
                State = state,
                DefinitionVersion = offer.DefinitionVersion,
                Policy = offer.Policy,
                Snapshot = offer.Snapshot,
                OfferedMs = now,
                AcceptedMs = state == QuestState.InProgress ? now : (long?)null,
                DeadlineMs = state == QuestState.InProgress && offer.DeadlineAfterAcceptMs is { } wait ? checked(now + wait) : (long?)null,
                Clock = state == QuestState.InProgress ? offer.Clock : null,
                Objectives = offer.Objectives,
                Job = offer.Job,
            });
        }
        catch (InvalidOperationException refusal)
        {
            // Only InvalidOperationException from the store is read as an unknown player. Any
            // other exception propagates.
            return new QuestResult(QuestOutcome.UnknownPlayer, null, refusal.Message);
        }

        // A null from the store means an open instance already exists. The result carries that
        // instance, not a new one.
        if (created == null)
            return new QuestResult(QuestOutcome.AlreadyOpen, _store.OpenQuestInstance(offer.PlatformId, offer.QuestId),
                offer.PlatformId + " already has an open instance of " + offer.QuestId);

        var kind = state == QuestState.InProgress ? QuestEventKind.Accepted : QuestEventKind.Offered;
        if (DebugLog.Server.On(DebugArea.Quests))
            DebugLog.Server.Write(DebugArea.Quests, "quest " + offer.QuestId + " for " + offer.PlatformId + ": " + kind + " (instance #" + created.InstanceId.ToString(CultureInfo.InvariantCulture) + ", " + created.Objectives.Count.ToString(CultureInfo.InvariantCulture) + " step(s))");
        // Creation skips Move: no graph check, no cooldown, and its own announcement with no prior
        // state.
        Record(created, kind, string.Empty, correlationId, now);
        AnnounceNew(created, kind);
        return new QuestResult(QuestOutcome.Ok, created, string.Empty);
    }

    private QuestResult Simple(long instanceId, QuestState state, QuestEventKind kind, string detail, string correlationId,
                              QuestClock clock = null)
    {
        var instance = _store.QuestInstance(instanceId);
        if (instance == null) return Missing(instanceId);
        if (!CanMove(instance.State, state)) return Wrong(instance, state);

        var transition = new QuestTransition
        {
            InstanceId = instanceId,
            State = state,
            Kind = kind,
            Detail = detail,
            AtUnixMs = UnixMs(),
            Clock = clock,
            Correlation = correlationId,
        };
        return Move(instance, transition);
    }

    /// <summary>
    /// Writes a transition, then says so. Refuses one the state graph does not allow, except what an
    /// admin asks for, which may do what no player's change could.
    ///
    /// A repeatable quest that has just completed starts its retake cooldown here, at the instant it
    /// completes, and nowhere else.
    /// </summary>
    private QuestResult Move(QuestInstanceRecord before, QuestTransition transition, bool adminOverride = false)
    {
        // Same-state moves skip the graph, so notes, resets and partial progress that leave the
        // state alone are never refused. An admin move skips it entirely. Every transition
        // reaching here must have a non-null Detail and Actor, because both are read with .Length
        // below.
        if (!adminOverride && before.State != transition.State && !CanMove(before.State, transition.State))
        {
            if (DebugLog.Server.On(DebugArea.Quests))
                DebugLog.Server.Write(DebugArea.Quests, "quest " + before.QuestId + " for " + before.PlatformId + ": " + transition.Kind
                      + " refused: it cannot go from " + before.State + " to " + transition.State + (transition.Detail.Length > 0 ? " (" + transition.Detail + ")" : string.Empty));
            return Wrong(before, transition.State);
        }

        var instance = _store.ApplyQuestTransition(transition);
        if (DebugLog.Server.On(DebugArea.Quests))
            DebugLog.Server.Write(DebugArea.Quests, "quest " + before.QuestId + " for " + before.PlatformId + ": " + transition.Kind
                  + (before.State != instance.State ? ", " + before.State + " → " + instance.State : string.Empty)
                  + (transition.Detail.Length > 0 ? " (" + transition.Detail + ")" : string.Empty)
                  + (adminOverride ? " by an admin" : string.Empty)
                  + (transition.Actor.Length > 0 ? " [" + transition.Actor + "]" : string.Empty));
        Record(instance, transition.Kind, transition.Detail, transition.Correlation, transition.AtUnixMs);

        // Once it is completed, not before: starting the clock before there was anything to come
        // back for would have it expire while the player was still at it.
        if (instance.State == QuestState.Completed && before.State != QuestState.Completed)
        {
            long? wait = CooldownFor?.Invoke(instance);
            if (wait is long again)
            {
                // A second write, with its own activity entry, at the same timestamp and
                // correlation as the completion. The value from CooldownFor is stored as the
                // absolute cooldown end, not a duration.
                instance = _store.ApplyQuestTransition(new QuestTransition
                {
                    InstanceId = instance.InstanceId,
                    State = QuestState.CooldownActive,
                    Kind = QuestEventKind.Completed,
                    Detail = "cooldown until " + again.ToString(CultureInfo.InvariantCulture),
                    AtUnixMs = transition.AtUnixMs,
                    CooldownUntilMs = again,
                    Correlation = transition.Correlation,
                });
                Record(instance, QuestEventKind.Completed, "cooldown until " + again.ToString(CultureInfo.InvariantCulture), transition.Correlation, transition.AtUnixMs);
            }
        }

        // Told the pre-move state, so a listener can tell what changed even when the store
        // returned a different state.
        Announce(before, instance, transition);
        return new QuestResult(QuestOutcome.Ok, instance, string.Empty);
    }

    /// <summary>
    /// The instance as it would be with the given progress counted, without writing anything: each
    /// named objective gets its new count, held between zero and what it needs. Objectives not named
    /// are the same reference.
    /// </summary>
    private static QuestInstanceRecord Project(QuestInstanceRecord instance, Dictionary<string, long> progress, long now) => new()
    {
        InstanceId = instance.InstanceId,
        PlatformId = instance.PlatformId,
        QuestId = instance.QuestId,
        State = instance.State,
        Attempt = instance.Attempt,
        DefinitionVersion = instance.DefinitionVersion,
        Policy = instance.Policy,
        Snapshot = instance.Snapshot,
        OfferedMs = instance.OfferedMs,
        AcceptedMs = instance.AcceptedMs ?? now,
        DeadlineMs = instance.DeadlineMs,
        CompletedMs = instance.CompletedMs,
        LastProgressMs = instance.LastProgressMs,
        CooldownUntilMs = instance.CooldownUntilMs,
        Tracked = instance.Tracked,
        RewardGroupId = instance.RewardGroupId,
        StaleReason = instance.StaleReason,
        Clock = instance.Clock,
        Objectives = instance.Objectives.Select(o =>
        {
            if (!progress.TryGetValue(o.ObjectiveId, out var value)) return o;
            // Clamped both ways: 7 against a Required of 5 projects as 5, and -2 as 0. A step
            // already complete keeps its first completion time.
            value = Math.Max(0, Math.Min(value, o.Required));
            return new ObjectiveProgress
            {
                ObjectiveId = o.ObjectiveId,
                Current = value,
                Required = o.Required,
                CompletedMs = value >= o.Required ? (o.CompletedMs ?? now) : (long?)null,
                Optional = o.Optional,
                OrderIndex = o.OrderIndex,
                Revealed = o.Revealed,
            };
        }).ToList(),
        Job = instance.Job,
    };

    /// <summary>
    /// Which hidden steps a move revealed: the one that moved, and any other the flow now shows and
    /// lets count. Null when there are none, or when there is no flow to ask.
    /// </summary>
    private List<string> Reveals(QuestInstanceRecord before, QuestInstanceRecord projected, string moved = null)
    {
        var flow = Flow;
        var live = flow?.Live(projected);
        // Null from Live means there is nothing to say, not "none revealed".
        if (flow == null || live == null) return null;

        var revealed = new List<string>();
        foreach (var objective in before.Objectives)
        {
            if (objective.Revealed) continue;
            // The step that moved is revealed even if the flow would still refuse it. Any other
            // hidden step needs to be both live and not refused. The hidden test reads the state
            // before the move.
            if (!string.Equals(objective.ObjectiveId, moved, StringComparison.Ordinal)
                && !(live.Contains(objective.ObjectiveId) && flow.Refuses(projected, objective.ObjectiveId) == null)) continue;
            revealed.Add(objective.ObjectiveId);
        }
        return revealed.Count > 0 ? revealed : null;
    }

    /// <summary>Tells whoever acts on a move, after it has been written: never before, so something that listens cannot see one that did not happen.</summary>
    private void Announce(QuestInstanceRecord before, QuestInstanceRecord instance, QuestTransition transition)
    {
        var handler = Moved;
        if (handler == null) return;
        // Only the first progress key is named. When an admin settles several at once, the rest
        // appear only in the finished list.
        string objective = transition.Progress is null ? string.Empty : transition.Progress.Keys.FirstOrDefault() ?? string.Empty;
        // Done now and not done before, including steps absent from the earlier record.
        var finished = instance.Objectives.Where(o => o.IsDone && !before.Objectives.Any(b => string.Equals(b.ObjectiveId, o.ObjectiveId, StringComparison.Ordinal) && b.IsDone)).Select(o => o.ObjectiveId).ToList();
        // A listener's exception is logged and swallowed: the move is already stored and must
        // still report Ok.
        try { handler(this, new QuestMovedEventArgs(instance, transition.Kind, objective, before.State, finished)); }
        catch (Exception failure) { _log.Failure("ALIVE quests: a quest moved but the player could not be told.", failure); }
    }

    /// <summary>Tells who acts on a quest that has just come to exist: there is no state before it, so this is an offer or a jump.</summary>
    private void AnnounceNew(QuestInstanceRecord created, QuestEventKind kind)
    {
        var handler = Moved;
        if (handler == null) return;
        // No prior state and no finished list, because nothing existed before.
        try { handler(this, new QuestMovedEventArgs(created, kind, string.Empty, null, null)); }
        catch (Exception failure) { _log.Failure("ALIVE quests: a quest moved but the player could not be told.", failure); }
    }

    /// <summary>Writes the transition into the activity log. A failure to record is logged, not thrown, so the move itself stands.</summary>
    private void Record(QuestInstanceRecord instance, QuestEventKind kind, string detail, string correlationId, long nowMs)
    {
        try
        {
            _store.AppendActivity(new ActivityEntry
            {
                AtUnixMs = nowMs,
                PlatformId = instance.PlatformId,
                Category = ActivityCategory.Quest,
                Event = "quest." + QuestStates.EventName(kind),
                SubjectId = instance.QuestId,
                SubjectSub = instance.InstanceId.ToString(CultureInfo.InvariantCulture),
                Detail = detail.Length == 0 ? QuestStates.Name(instance.State) : QuestStates.Name(instance.State) + "; " + detail,
                Correlation = correlationId ?? string.Empty,
            });
        }
        catch (Exception failure)
        {
            // Swallowed so a failed log write does not undo a move that is already stored.
            _log.Failure("ALIVE quests: a quest event could not be recorded in the activity log.", failure);
        }
    }

    /// <summary>
    /// A missing instance comes back without a record.
    /// </summary>
    private static QuestResult Missing(long instanceId) => new(QuestOutcome.NotFound, null, "no quest instance " + instanceId.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The message names the state the caller wanted, not where the instance is allowed to go.
    /// </summary>
    private static QuestResult Wrong(QuestInstanceRecord instance, QuestState wanted)
        => new(QuestOutcome.WrongState, instance, QuestStates.Name(instance.State) + " cannot become " + QuestStates.Name(wanted));

    private long UnixMs()
    {
        // The clock's value is taken as UTC whatever its Kind says: a Local or Unspecified time is
        // relabelled, not converted.
        return new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
    }
}
