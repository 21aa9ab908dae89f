namespace ALIVE.Server.Quests;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content;
using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Economy;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.Economy;
using ALIVE.Server.Rewards;
using ALIVE.Server.Runtime;

/// <remarks>
/// <para>
/// Owns spec §7.11 and §23: whether a quest may start, the clock under it, and what becomes of it when
/// time runs out, nobody says so, or a failure condition comes true.
/// </para>
/// <para>
/// An online clock only runs while its player is on: it is stopped at logout, restarted with what is
/// left at login, and any left running when the server stopped are stopped again by <see cref="Recover"/>.
/// </para>
/// <para>
/// Failure conditions are read at the moment of the check, never from a value cached when the quest began.
/// </para>
/// </remarks>
public sealed partial class QuestLifecycle : IQuestEffects, IDisposable
{
    /// <summary>The completion replay window, in ms: 24 hours (SPEC §16.7).</summary>
    public const long ReplayWindowMs = 86_400_000;

    /// <summary>How often the periodic pass looks at the clocks, in ms: five seconds.</summary>
    public const long CheckEveryMs = 5_000;

    /// <summary>How often a running online clock's remaining budget is written back, in ms: once a minute.</summary>
    public const long CheckpointEveryMs = 60_000;

    /// <summary>The local hour of a daily reset: 05:00 (SPEC §23.2).</summary>
    public const int ResetHour = 5;

    /// <summary>The shortest gap a daily or weekly reset may leave, however close the reset is: 8 hours.</summary>
    public const long MinGapMs = 28_800_000;

    /// <summary>How long a manual step may wait for an admin before its on_timeout applies: a week.</summary>
    public const long DefaultAdminTimeoutSeconds = 7 * 24 * 3600;

    private readonly QuestEngine _quests;
    private readonly IAliveStore _store;
    private readonly QuestFlow _flow;
    private readonly QuestGates _gates;
    private readonly ConditionEvaluator _conditions;
    private readonly LedgerService _ledger;
    private readonly ContentService _content;
    private readonly IAliveLog _log;
    private readonly IClock _clock;

    private long _lastCheckMs;
    private long _lastCheckpointMs;

    private object? _watchFor;
    private readonly Dictionary<string, long> _online = new(StringComparer.Ordinal);
    private List<string> _watch = new();

    public QuestLifecycle(QuestEngine quests, IAliveStore store, QuestFlow flow, QuestGates gates,
        ConditionEvaluator conditions, LedgerService ledger, ContentService content, IAliveLog log,
        IClock clock)
    {
        _quests = quests ?? throw new ArgumentNullException(nameof(quests));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _flow = flow ?? throw new ArgumentNullException(nameof(flow));
        _gates = gates ?? throw new ArgumentNullException(nameof(gates));
        _conditions = conditions ?? throw new ArgumentNullException(nameof(conditions));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));

        // Reputation stamps its changes from the same clock as this class.
        Reputation = new Reputation(_store, _log, NowMs);

        // The engine asks here for the cooldown a repeat must wait out, and tells here which objectives
        // a move finished.
        _quests.CooldownFor = CooldownUntil;
        _quests.Moved += OnMoved;
    }

    /// <summary>The time zone the daily and weekly resets are read in.</summary>
    public TimeZoneInfo Zone { get; set; } = TimeZoneInfo.Local;

    /// <summary>Wired where the server boots, once the effect runner exists. No-op until then.</summary>
    public EffectRunner? Effects { get; set; }

    public Reputation Reputation { get; set; }

    /// <summary>
    /// The boards a job with a choice pays from, if anything offered one: a failed job's penalty is
    /// resolved against the board its hand-in was chosen on.
    /// </summary>
    public Func<QuestInstanceRecord, IReadOnlyList<AliveId>>? BoardPlaces { get; set; }

    /// <summary>
    /// The game's elapsed world time, in seconds, or <c>null</c> if it is unknown. A world-domain deadline
    /// is held against this and not against any wall clock.
    /// </summary>
    public Func<double?>? WorldSeconds { get; set; }

    public void Dispose()
    {
        // Undoes the two hooks the constructor set on the engine.
        _quests.Moved -= OnMoved;
        _quests.CooldownFor = null;
    }

    // -------------------------------------------------------------------------------------------------
    // Offering
    // -------------------------------------------------------------------------------------------------

    /// <summary>
    /// Hands a quest over: as an offer, or with <paramref name="active"/> as a started quest. A quest
    /// that is not loaded, a board's made-up job, one the player does not qualify for and one already
    /// open are refused.
    /// </summary>
    public QuestResult Take(string platformId, string questId, bool active, string correlation)
    {
        QuestDefinition? quest = _flow.Definition(questId);
        if (quest is null)
            return new QuestResult(QuestOutcome.NotFound, null, $"{questId} is not loaded");

        // A made-up job is only ever taken from its board.
        if (quest.Roll is not null && string.Equals(quest.Roll.Kind, "made_up", StringComparison.Ordinal))
            return new QuestResult(QuestOutcome.Denied, null, "that job is taken from its board");

        // Gates first: a quest the player does not qualify for is reported as such, not as "already open".
        if (!_gates.CanStart(quest, platformId, out string refusal, out bool atCapacity))
            return new QuestResult(QuestOutcome.Denied, null, refusal);

        QuestInstanceRecord? open = _store.OpenQuestInstance(platformId, questId);
        if (open is not null)
        {
            // An open offer is the one instance that may be promoted to an active quest.
            if (open.State == QuestState.Offered && active)
                return _quests.Accept(open.InstanceId, null, correlation, ClockFor(quest, platformId));

            // An offer asked for again as an offer, or any other open instance, is reported as
            // already open.
            return new QuestResult(QuestOutcome.AlreadyOpen, open,
                $"{platformId} already has {questId}");
        }

        QuestOffer offer = OfferFor(quest, platformId, active);
        return active
            ? _quests.Start(offer, correlation)
            : _quests.Offer(offer, correlation);
    }

    /// <summary>
    /// The <see cref="QuestOffer"/> a definition becomes when started: one progress row per objective,
    /// with <c>hidden_until_active</c> applied (SPEC §7.11).
    /// </summary>
    public QuestOffer OfferFor(QuestDefinition quest, string platformId, bool active)
    {
        if (quest is null) throw new ArgumentNullException(nameof(quest));

        var rows = quest.Objectives.Select((o, i) => new ObjectiveProgress
        {
            ObjectiveId = o.ObjectiveId,
            Required = Required(o),
            Optional = o.Optional,
            OrderIndex = i
        }).ToList();

        // This first pass reveals nothing. It exists only so LiveSteps can say which steps are
        // live at the start.
        var probe = new QuestInstanceRecord { QuestId = quest.Envelope.Id.ToString(), PlatformId = platformId, Objectives = rows };
        var live = QuestFlow.LiveSteps(quest, probe);

        // A hidden_until_active step is revealed only if it is live at the start and Unmet returns
        // null for it. Every other step is revealed.
        var objectives = quest.Objectives.Select((o, i) => new ObjectiveProgress
        {
            ObjectiveId = o.ObjectiveId,
            Required = Required(o),
            Optional = o.Optional,
            OrderIndex = i,
            Revealed = !o.HiddenUntilActive || (live.Contains(o.ObjectiveId) && _flow.Unmet(o, platformId) is null)
        }).ToList();

        // Any migration_policy other than exactly "follow_live" gives a snapshot, and only an
        // active start carries a clock.
        return new QuestOffer
        {
            PlatformId = platformId,
            QuestId = quest.Envelope.Id.ToString(),
            DefinitionVersion = quest.Envelope.ContentVersion,
            Policy = quest.Settings.TryGetValue("migration_policy", out object? p) && string.Equals(p as string, "follow_live", StringComparison.Ordinal)
                ? MigrationPolicy.FollowLive : MigrationPolicy.Snapshot,
            Objectives = objectives,
            HasTurnInNpc = quest.TurnInNpc is not null,
            Clock = active ? ClockFor(quest, platformId) : null
        };
    }

    /// <summary>What an objective must accumulate (SPEC §16.18).</summary>
    public static long Required(Objective objective) => ObjectiveSupport.Required(objective);

    /// <summary>
    /// The clock a started quest runs on, made from its definition, or <c>null</c> if it has no deadline
    /// (<c>time_window.deadline_seconds_after_accept</c> absent or zero, SPEC §7.11).
    /// </summary>
    public QuestClock? ClockFor(QuestDefinition quest, string platformId)
    {
        if (quest is null) throw new ArgumentNullException(nameof(quest));

        IReadOnlyDictionary<string, object> settings = quest.Settings;
        // The deadline must be a positive long. If it is absent, zero, negative or of another
        // type, there is no clock.
        if (!settings.TryGetValue("time_window.deadline_seconds_after_accept", out object? raw) || raw is not long seconds || seconds <= 0)
            return null;

        // The defaults are the online domain, pausing on deadline, and 900 s of grace. An empty
        // string counts as absent.
        string domain = settings.TryGetValue("time_window.deadline_domain", out object? d) && d is string ds && ds.Length > 0 ? ds : "online";
        string on = settings.TryGetValue("time_window.on_deadline", out object? o) && o is string os && os.Length > 0 ? os : "pause";
        long grace = settings.TryGetValue("time_window.offline_grace_seconds", out object? g) && g is long gs ? gs : 900;

        // 3_600 s with the default grace gives a 3_600_000 ms budget and 900_000 ms of grace,
        // anchored to now.
        return Anchor(new QuestClock
        {
            Domain = domain, OnDeadline = on, GraceMs = grace * 1000, BudgetMs = seconds * 1000,
        }, seconds * 1000, IsOnline(platformId), hold: string.Empty);
    }

    /// <summary>
    /// Hands a quest over by id. A refusal other than an already open quest is logged, never thrown, so
    /// a caller never tells a player the game broke over a quest they merely cannot take.
    /// </summary>
    public void Give(string platformId, string questId, bool active, string correlation)
    {
        QuestResult result = Take(platformId, questId, active, correlation);
        if (!result.Ok && result.Outcome != QuestOutcome.AlreadyOpen)
            _log.Info($"ALIVE quests: {platformId} was not given {questId} ({result.Outcome}): {result.Detail}.");
    }

    // -------------------------------------------------------------------------------------------------
    // complete quest / fail quest / add quest progress (spec §24.3)
    // -------------------------------------------------------------------------------------------------

    /// <summary>
    /// Hands a finished quest in: <c>complete quest</c>. Acts on the player's open instance of
    /// <paramref name="questId"/>; if they have none, or it is not awaiting its turn-in, nothing happens.
    /// </summary>
    public void Complete(string platformId, string questId, string correlation)
    {
        QuestInstanceRecord? instance = _store.OpenQuestInstance(platformId, questId);
        if (instance is null || instance.State != QuestState.ReadyForTurnIn) return;
        // The key is built from the instance id alone, so every call for one instance passes the
        // same key.
        _quests.TurnIn(instance.InstanceId, "fx-" + instance.InstanceId.ToString(CultureInfo.InvariantCulture), correlation);
    }

    /// <summary>
    /// Fails a quest: <c>fail quest</c>. Only an instance that is active, ready for turn-in or on hold
    /// is failed; anything else is left as it is.
    /// </summary>
    public void Fail(string platformId, string questId, string correlation)
    {
        QuestInstanceRecord? instance = _store.OpenQuestInstance(platformId, questId);
        if (instance is null || (instance.State != QuestState.Active
                && instance.State != QuestState.ReadyForTurnIn
                && instance.State != QuestState.OnHold)) return;
        // A quest that is not loaded fails with no retry delay and no penalty.
        FailInstance(instance, _flow.Definition(questId), "failed by a conversation", correlation);
    }

    /// <summary>
    /// Counts against one objective: <c>add quest progress</c>. A quest that is not active, or an
    /// objective of another type, is left untouched (<see cref="QuestEngine.Counts"/>). At least one
    /// is counted.
    /// </summary>
    public void Advance(string platformId, string questId, string objectiveId, long delta, string correlation)
    {
        QuestInstanceRecord? instance = _store.OpenQuestInstance(platformId, questId);
        if (instance is null || !_quests.Counts(instance, objectiveId)) return;
        // A zero or negative delta still counts one.
        long amount = Math.Max(1, delta);
        // An unknown definition is treated as having no turn-in NPC.
        _quests.Progress(instance.InstanceId, objectiveId, amount,
            _flow.Definition(questId)?.TurnInNpc is not null, correlation);
    }

    /// <summary>
    /// Clears a quest's flags from a player's state: <c>reset quest flags</c>. With
    /// <paramref name="fromTheStart"/> the whole list a quest may raise is taken, otherwise only the
    /// flags of its current progress (SPEC §16.17). Of those, the ones currently set are cleared in one
    /// change, and returned.
    /// </summary>
    public IReadOnlyList<string> ClearFlags(QuestInstanceRecord instance, bool fromTheStart, string correlation)
    {
        if (instance is null) throw new ArgumentNullException(nameof(instance));

        // The job's own view of the definition, so resetting a work order clears only what it raises.
        QuestDefinition? quest = JobViews.ForJob(_flow.Definition(instance.QuestId), instance);
        if (quest is null) return Array.Empty<string>();

        var cleared = QuestFlags.Of(quest, fromTheStart).Select(f => f.ToString())
            .Where(f => _store.HasFlag(instance.PlatformId, f))
            .ToList();
        // Nothing is written when none of the flags is set.
        if (cleared.Count == 0) return cleared;

        // With an empty correlation, a fresh GUID names the change.
        _store.ApplyPlayerState(new PlayerStateChange
        {
            GroupId = "reset/" + (correlation.Length > 0 ? correlation : Guid.NewGuid().ToString("D")),
            PlatformId = instance.PlatformId,
            ClearFlags = cleared,
            AtMs = NowMs()
        });

        _log.Info($"ALIVE quests: {instance.QuestId} was reset for {instance.PlatformId}; cleared {string.Join(", ", cleared)}.");
        return cleared;
    }

    // -------------------------------------------------------------------------------------------------
    // Failure (§7.11.4)
    // -------------------------------------------------------------------------------------------------

    /// <summary>Fails an instance, with the quest's retry delay, and applies its penalty if it was failed.</summary>
    public QuestResult FailInstance(QuestInstanceRecord instance, QuestDefinition? quest, string why, string correlation)
    {
        if (instance is null) throw new ArgumentNullException(nameof(instance));

        long now = NowMs();
        long retry = quest?.Failure?.RetryAfterSeconds ?? 0;
        // A retry of 600 s gives a cooldown until now + 600_000 ms. Zero or absent sets none.
        QuestResult result = _quests.Fail(instance.InstanceId, why, correlation, retry > 0 ? now + retry * 1000 : null);
        // Only a failure the engine accepted costs anything.
        if (result.Ok && quest?.Failure is not null)
            Penalize(instance, quest, quest.Failure.Penalty, correlation);
        return result;
    }

    private void Penalize(QuestInstanceRecord instance, QuestDefinition quest, QuestRewards penalty, string correlation)
    {
        // The group is built from the instance id alone, so the reputation change and every
        // currency posting of one failure share it.
        string group = "penalty-" + instance.InstanceId.ToString(CultureInfo.InvariantCulture);

        if (penalty.FlagsSet.Count > 0 || penalty.FlagsCleared.Count > 0 || penalty.Relationship.Count > 0)
        {
            // A job's costs accrue to the relationship of the hand-in that was chosen.
            AliveId? handInProgress = instance.Job is not null && AliveId.TryParse(instance.Job.HandIn, out AliveId progressHandIn, out _)
                ? progressHandIn : null;
            // Outside a job, the penalty's relationship list applies as written.
            IReadOnlyList<KeyValuePair<AliveId, long>> relationship = instance.Job is null ? penalty.Relationship
                : JobPay.Resolve(penalty.Relationship, handInProgress, BoardPlaces?.Invoke(instance));
            Reputation.Apply(new PlayerStateChange
            {
                GroupId = group,
                PlatformId = instance.PlatformId,
                Flags = penalty.FlagsSet.Select(f => f.ToString()).ToList(),
                ClearFlags = penalty.FlagsCleared.Select(f => f.ToString()).ToList(),
                AtMs = NowMs()
            }, relationship.Select(r => new KeyValuePair<string, long>(r.Key.ToString(), r.Value)),
                $"The cost of failing '{quest.Envelope.DisplayName}'");
        }

        var postings = new List<LedgerPosting>();
        foreach ((AliveId currency, long units) in penalty.Currency)
        {
            PackLoadResult? pack = _content.Current;
            CurrencyDefinition? def = pack is not null && pack.Published.TryGetValue(currency, out LoadedDefinition found)
                ? found.Definition as CurrencyDefinition : null;
            // A currency that is not loaded or is settled externally is logged and skipped; the
            // other currencies still apply.
            if (def is null || def.Settlement == Settlement.Externally)
            {
                _log.Warning($"ALIVE quests: {quest.Envelope.Id} takes {currency} as a penalty, which is not a ledger currency; that part is skipped.");
                continue;
            }
            // An amount that does not convert is skipped without a log.
            if (!CurrencyUnits.TryToMoney(units, def.Decimals, out Money magnitude)) continue;

            // min(amount, balance): a debit may not create debt.
            long balance = _ledger.Balance(instance.PlatformId, currency.ToString());
            long taken = Math.Min(magnitude.Minor, balance);
            // With a zero or negative balance nothing is taken.
            if (taken <= 0) continue;

            postings.Add(new LedgerPosting
            {
                GroupId = group,
                PlatformId = instance.PlatformId,
                CurrencyId = currency.ToString(),
                DeltaMinor = -taken,
                Reason = LedgerReason.QuestFailure,
                SourceKind = LedgerSourceKind.Quest,
                SourceId = instance.QuestId,
                Note = "failed: " + quest.Envelope.DisplayName
            });
        }
        // All currency postings of one failure go in a single Post call.
        if (postings.Count == 0) return;

        PostResult result = _ledger.Post(postings, correlation);
        if (!result.Accepted)
            _log.Warning($"ALIVE quests: the penalty for {instance.QuestId} (#{instance.InstanceId}) was refused: {result.Detail}.");
    }

    // -------------------------------------------------------------------------------------------------
    // Clocks
    // -------------------------------------------------------------------------------------------------

    public void SessionStarted(string platformId)
    {
        long now = NowMs();
        _online[platformId] = now;

        foreach (QuestInstanceRecord instance in Running(platformId))
        {
            QuestClock clock = instance.Clock!;
            QuestClock? changed = null;
            switch (clock.Domain)
            {
                // A stopped online clock starts again with what it had left.
                case "online" when !clock.Running:
                    // What was left is preferred; a clock that kept nothing starts over with its
                    // full budget.
                    changed = Anchor(clock, clock.LeftMs ?? clock.BudgetMs, online: true, hold: clock.Hold);
                    break;

                // A real-time clock that fell due while away gets its grace period from now.
                case "real" when clock.DeadlineMs is not null && clock.DeadlineMs <= now:
                    // With the default 900 s grace, a real deadline that passed while away becomes
                    // now + 900_000 ms.
                    changed = clock.With(now + clock.GraceMs, null, null, clock.Hold);
                    break;

                // A world clock that fell due gets its grace period from the current world time.
                case "world" when WorldSeconds?.Invoke() is double seconds
                                  && clock.WorldDeadlineS is long due && due <= seconds:
                    changed = clock.With(null, null, (long)Math.Floor(seconds) + clock.GraceMs / 1000, clock.Hold);
                    break;
            }
            // Only a clock that changed is written.
            if (changed is not null) _store.SetQuestClock(instance.InstanceId, changed);
        }
    }

    public void SessionEnded(string platformId)
    {
        _online.Remove(platformId);
        long now = NowMs();

        // Only running online clocks are stopped; real and world clocks keep going while the
        // player is away.
        foreach (QuestInstanceRecord instance in Running(platformId).Where(i => i.Clock!.Domain == "online" && i.Clock!.DeadlineMs is not null))
        {
            // A deadline 120_000 ms away becomes 120_000 ms left with no deadline; one already
            // past keeps zero.
            _store.SetQuestClock(instance.InstanceId,
                instance.Clock!.With(null, Math.Max(0, instance.Clock!.DeadlineMs!.Value - now), null, instance.Clock!.Hold));
        }
    }

    public int Recover()
    {
        // No session survives a restart, so every player counts as offline until their next
        // SessionStarted.
        _online.Clear();
        long now = NowMs();
        int stopped = 0;

        // At most 1_000 instances are looked at per call.
        foreach (QuestInstanceRecord instance in _store.SearchQuestInstances(new QuestInstanceQuery
                 { States = new[] { QuestState.Active, QuestState.ReadyForTurnIn }, Limit = 1_000 }))
        {
            QuestClock clock = instance.Clock!;
            // Only online clocks with a deadline were running; every other clock is left as
            // stored.
            if (clock.Domain != "online" || clock.DeadlineMs is not { } deadline) continue;

            // The stored remainder is preferred because the running online path and each
            // checkpoint keep it current. Deadline minus now would also charge the time the server
            // was down. A clock that had 300_000 ms left at its last checkpoint keeps 300_000 ms
            // however long the restart took.
            long left = clock.LeftMs ?? Math.Max(0, deadline - now);
            _store.SetQuestClock(instance.InstanceId, clock.With(null, left, null, clock.Hold));
            stopped++;
        }
        if (stopped > 0) _log.Info($"ALIVE quests: stopped {stopped} online quest clock(s) left running when the server last stopped.");
        return stopped;
    }

    // -------------------------------------------------------------------------------------------------
    // Periodic pass (§7.11 tick)
    // -------------------------------------------------------------------------------------------------

    /// <summary>
    /// Meeting an NPC resumes every quest held because its time ran out whose giver or hand-in is that
    /// NPC, with its full budget again ("given more time").
    /// </summary>
    public int MetNpc(string platformId, string npcId, string correlation)
    {
        int resumed = 0;
        // At most 100 held instances are looked at per call.
        IReadOnlyList<QuestInstanceRecord> held = _store.SearchQuestInstances(new QuestInstanceQuery
        {
            PlatformId = platformId, States = new[] { QuestState.OnHold }, Limit = 100
        });

        foreach (QuestInstanceRecord instance in held.Where(i => i.Clock!.Hold == "deadline"))
        {
            // A job is judged by its own view of the definition.
            QuestDefinition? quest = JobViews.ForJob(_flow.Definition(instance.QuestId), instance);
            if (quest is null) continue;
            AliveId? handIn = QuestFlow.HandInNpc(quest, instance);
            bool matches = (quest.GiverNpc is { } giver && string.Equals(giver.ToString(), npcId, StringComparison.Ordinal))
                || (handIn is { } hand && string.Equals(hand.ToString(), npcId, StringComparison.Ordinal));
            if (!matches) continue;

            // Given more time: the full budget again, wherever the player is now.
            QuestClock clock = Anchor(instance.Clock!, instance.Clock!.BudgetMs, online: IsOnline(platformId), hold: string.Empty);
            // The budget is anchored to where the player is now, so an offline player's online
            // clock stays stopped until login.
            if (_quests.Resume(instance.InstanceId, correlation, clock, "given more time").Ok)
                resumed++;
        }
        return resumed;
    }

    /// <summary>
    /// Acts on at most one thing per call and returns 1 when that action went through. The order
    /// matters. A held quest is only ever resumed for its season. An active quest out of season is
    /// held before its failure conditions or deadline are read. A failure condition is acted on
    /// before running out of time.
    /// </summary>
    private int Check(QuestInstanceRecord instance, QuestDefinition quest, long now, bool checkpoint)
    {
        string correlation = Guid.NewGuid().ToString("D");
        bool online = IsOnline(instance.PlatformId);
        QuestClock clock = instance.Clock!;

        // Whether the quest's season is open now; null when it has none.
        bool? seasonOpen = _gates.SeasonOpen(quest, now);

        // A quest held for its season resumes, with the time it had left, once the season is open again.
        if (instance.State == QuestState.OnHold)
        {
            if (clock.Hold == "window" && seasonOpen == true)
            {
                QuestClock resumed = Anchor(clock, clock.LeftMs ?? clock.BudgetMs, online, hold: string.Empty);
                return _quests.Resume(instance.InstanceId, correlation, resumed, "its season came round again").Ok ? 1 : 0;
            }
            return 0;
        }

        // An active quest whose season has ended is held until it comes round again.
        if (seasonOpen == false && instance.State == QuestState.Active)
            return Hold(instance, clock, "window", "its season ended", correlation);

        // failure.on: conditions are per-character, so an offline player's are not read here.
        if (online && quest.Failure is { On.Count: > 0 } failure
            && failure.On.Any(c => _conditions.Evaluate(c, instance.PlatformId, string.Empty, null).Met))
            return FailInstance(instance, quest, "a failure condition held", correlation).Ok ? 1 : 0;

        // Time ran out (§7.11.4): the clock's on_deadline decides what follows.
        if (clock.HasDeadline && Expired(clock, now, online))
        {
            switch (clock.OnDeadline)
            {
                case "fail":
                    return FailInstance(instance, quest, "the time ran out", correlation).Ok ? 1 : 0;
                case "abandon":
                    // Not failed: there is no attempt to spend, so a repeat starts at once.
                    _store.SetQuestClock(instance.InstanceId, clock.With(null, 0, null, string.Empty));
                    return _quests.Abandon(instance.InstanceId, correlation, string.Empty).Ok ? 1 : 0;
                default:
                    if (instance.State == QuestState.ReadyForTurnIn)
                    {
                        // Too late, but done: the clock stops at zero and the turn-in stays open.
                        _store.SetQuestClock(instance.InstanceId, clock.With(null, 0, null, string.Empty));
                        return 0;
                    }
                    // Pause (the default): the budget stops draining and the quest waits.
                    return _quests.Pause(instance.InstanceId, "the time ran out", correlation,
                        clock.With(null, 0, null, "deadline")).Ok ? 1 : 0;
            }
        }

        // A stopped world clock is anchored again once the world time is known, from what it had left.
        if (clock.Domain == "world" && !clock.Running
            && WorldSeconds?.Invoke() is double seconds)
            _store.SetQuestClock(instance.InstanceId, clock.With(null, null,
                (long)Math.Floor(seconds) + (clock.LeftMs ?? clock.BudgetMs) / 1000, clock.Hold));

        // The checkpoint: a running online clock's remaining budget is written back.
        if (checkpoint && clock.Domain == "online" && clock.DeadlineMs is not null)
            _store.SetQuestClock(instance.InstanceId, clock.With(clock.DeadlineMs, Math.Max(0, clock.DeadlineMs!.Value - now), null, clock.Hold));

        // Manual steps are only looked at on an Active quest that none of the early returns above
        // caught.
        return instance.State == QuestState.Active
            ? CheckManualSteps(instance, quest, now, correlation)
            : 0;
    }

    /// <summary>
    /// A manual step resolved by a flag advances once the flag is set; one left to an admin too long
    /// falls to the step's own on_timeout (SPEC §17.3). The age is measured from when the step became live.
    /// </summary>
    private int CheckManualSteps(QuestInstanceRecord instance, QuestDefinition quest, long now, string correlation)
    {
        // Returns after the first manual step it acts on, so at most one step is dealt with per
        // pass. Steps that are not live are neither resolved nor timed.
        HashSet<string> live = QuestFlow.LiveSteps(quest, instance);

        foreach (Objective manual in quest.Objectives.Where(o => string.Equals(o.Type, "custom_manual", StringComparison.Ordinal) && live.Contains(o.ObjectiveId)))
        {
            ObjectiveProgress? progress = instance.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, manual.ObjectiveId, StringComparison.Ordinal));
            if (progress is null || progress.IsDone) continue;

            // A resolution that is absent or not a string counts as admin.
            string mode = manual.Args.TryGetValue("resolution", out object? r) ? r as string ?? "admin" : "admin";
            if (string.Equals(mode, "flag", StringComparison.Ordinal))
            {
                // A flag argument that is not an AliveId leaves the step waiting.
                if (!manual.Args.TryGetValue("flag", out object? fid) || fid is not AliveId flag) continue;
                if (!_store.HasFlag(instance.PlatformId, flag.ToString())) continue;

                // Adds exactly what is missing, so the step finishes in one move: Current 2 of
                // Required 5 adds 3.
                return _quests.Progress(instance.InstanceId, manual.ObjectiveId, progress.Required - progress.Current,
                    quest.TurnInNpc is not null, correlation).Ok ? 1 : 0;
            }

            long timeout = manual.Args.TryGetValue("admin_timeout_seconds", out object? t) && t is long ts ? ts : DefaultAdminTimeoutSeconds;
            // With admin_timeout_seconds 86_400, the step falls to its on_timeout once it has been
            // live 86_400_000 ms.
            long age = now - QuestFlow.LiveSince(quest, instance, manual.ObjectiveId);
            if (age < timeout * 1000L) continue;

            // An absent, non-string or unknown on_timeout holds the quest as "manual".
            string on = manual.Args.TryGetValue("on_timeout", out object? o) ? (o as string ?? "pause") : "pause";
            switch (on)
            {
                case "fail":
                    return FailInstance(instance, quest, $"nobody checked \"{manual.ObjectiveId}\" in time", correlation).Ok ? 1 : 0;
                case "auto_complete":
                    return _quests.Progress(instance.InstanceId, manual.ObjectiveId, progress.Required - progress.Current,
                        quest.TurnInNpc is not null, correlation).Ok ? 1 : 0;
                default:
                    return Hold(instance, instance.Clock!, "manual",
                        $"waiting for an admin to check \"{manual.ObjectiveId}\"", correlation);
            }
        }
        return 0;
    }

    private int Hold(QuestInstanceRecord instance, QuestClock clock, string hold, string why, string correlation)
        => _quests.Pause(instance.InstanceId, why, correlation, Freeze(clock, NowMs(), hold)).Ok ? 1 : 0;

    // -------------------------------------------------------------------------------------------------
    // Admin actions (§17.5)
    // -------------------------------------------------------------------------------------------------

    /// <summary>
    /// <c>admin.quest.complete-objective</c> (SPEC §17.3), and releasing a manual hold once the step is
    /// checked.
    /// </summary>
    public QuestResult AdminComplete(long instanceId, string objectiveId, string actor, string reason, string correlation)
    {
        QuestInstanceRecord? instance = _store.QuestInstance(instanceId);
        if (instance is null) return new QuestResult(QuestOutcome.NotFound, null, "no quest instance " + instanceId.ToString(CultureInfo.InvariantCulture));

        // The job's own view of the definition decides whether a turn-in is still open.
        QuestDefinition? judge = JobViews.ForJob(_flow.Definition(instance.QuestId), instance);
        // A null objective id or reason is passed on as empty.
        QuestResult result = _quests.AdminComplete(instanceId, objectiveId ?? string.Empty,
            judge?.TurnInNpc is not null, actor, reason ?? string.Empty, correlation);

        // A quest held for a manual step resumes, with the time it had left, once an admin has checked it.
        QuestInstanceRecord? updated = result.Instance;
        if (result.Ok && updated is not null && updated.State == QuestState.OnHold && updated.Clock!.Hold == "manual")
        {
            QuestClock resumed = Anchor(updated.Clock!, updated.Clock!.LeftMs ?? updated.Clock!.BudgetMs,
                online: IsOnline(updated.PlatformId), hold: string.Empty);
            QuestResult resume = _quests.Resume(instanceId, correlation, resumed,
                "an admin checked the step");
            // If the resume is refused, the completion still stands and its own result is
            // returned.
            if (resume.Ok) return resume;
        }
        return result;
    }

    /// <summary>
    /// <c>admin.quest.resume</c>: continues a held quest with the time it had left, or with its full
    /// budget when it was held because its time ran out.
    /// </summary>
    public QuestResult AdminResume(long instanceId, string correlation)
    {
        QuestInstanceRecord? instance = _store.QuestInstance(instanceId);
        if (instance is null) return new QuestResult(QuestOutcome.NotFound, null, "no quest instance " + instanceId.ToString(CultureInfo.InvariantCulture));

        QuestClock clock = instance.Clock!;
        // A deadline hold was stopped with zero left, so it resumes with the full budget. Any
        // other hold resumes with what it kept, or with the full budget if it kept nothing.
        long left = clock.Hold != "deadline"
            && clock.LeftMs is { } cost ? cost : clock.BudgetMs;
        return _quests.Resume(instanceId, correlation, Anchor(clock, left, IsOnline(instance.PlatformId), string.Empty), "an admin let it carry on");
    }

    /// <summary>
    /// A player's one-line status for one instance (SPEC §24.5), read against the job's own view of the
    /// quest where the instance is a job.
    /// </summary>
    public string StatusOf(QuestInstanceRecord instance)
    {
        if (instance is null) throw new ArgumentNullException(nameof(instance));

        QuestDefinition? quest = JobViews.ForJob(_flow.Definition(instance.QuestId), instance);
        long now = NowMs();

        switch (instance.State)
        {
            case QuestState.OnHold:
                {
                    if (instance.Clock!.Hold == "deadline")
                    {
                        // Points at the quest's giver, or at its hand-in when it has none.
                        string suffix = NpcName(quest?.GiverNpc ?? quest?.TurnInNpc);
                        return "On hold: your time ran out." + (suffix.Length > 0 ? $" Speak to {suffix} to carry on." : "");
                    }
                    if (instance.Clock!.Hold == "window") return "On hold until its season comes round again.";
                    if (instance.Clock!.Hold == "manual") return "On hold: waiting for an admin to check your work.";
                    return "On hold.";
                }

            case QuestState.Failed:
                {
                    string message = quest?.Failure?.Message ?? string.Empty;
                    if (instance.CooldownUntilMs is { } cool && cool > now)
                        message = (message.Length > 0 ? message + " " : "") + $"You can try again in {Span(cool - now)}.";
                    return message;
                }

            case QuestState.Abandoned:
                {
                    // Only a quest abandoned because its time ran out is spoken of this way.
                    QuestClock clock = instance.Clock!;
                    // This matches the clock Check leaves on a deadline abandon: a deadline,
                    // on_deadline "abandon" and zero left.
                    if (clock.OnDeadline != "abandon" || !clock.HasDeadline || clock.LeftMs != 0) return string.Empty;
                    string name = NpcName(quest?.GiverNpc);
                    return $"Your time ran out, and the quest went back to {(name.Length > 0 ? name : "its giver")}.";
                }

            case QuestState.Available:
                return instance.CooldownUntilMs is { } wait && wait > now
                    ? $"Can be taken again in {Span(wait - now)}." : "Can be taken again.";

            case QuestState.Active:
                if (quest is null) return string.Empty;
                {
                    // Only the live manual steps that an admin resolves.
                    HashSet<string> live = QuestFlow.LiveSteps(quest, instance);
                    bool waitingOnAdmin = quest.Objectives.Any(o =>
                        string.Equals(o.Type, "custom_manual", StringComparison.Ordinal)
                        && live.Contains(o.ObjectiveId)
                        && (!o.Args.TryGetValue("resolution", out object? mode) || string.Equals(mode as string, "admin", StringComparison.Ordinal)));
                    return waitingOnAdmin ? "Waiting for an admin to check your work." : string.Empty;
                }

            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// The live manual objectives of an active instance, or one held for a manual step, that an admin
    /// resolves, keyed by objective id: each with its <c>admin_hint</c> if it has one, otherwise its
    /// description.
    /// </summary>
    public IReadOnlyDictionary<string, string> WaitingOnAdmin(QuestInstanceRecord instance)
    {
        if (instance is null) throw new ArgumentNullException(nameof(instance));

        var waiting = new Dictionary<string, string>(StringComparer.Ordinal);
        bool paused = instance.State == QuestState.OnHold && instance.Clock!.Hold == "manual";
        if (instance.State != QuestState.Active && !paused) return waiting;

        QuestDefinition? quest = JobViews.ForJob(_flow.Definition(instance.QuestId), instance);
        if (quest is null) return waiting;

        // Only the steps that are live for this instance.
        HashSet<string> live = QuestFlow.LiveSteps(quest, instance);

        foreach (Objective manual in quest.Objectives.Where(o =>
            string.Equals(o.Type, "custom_manual", StringComparison.Ordinal)
            && live.Contains(o.ObjectiveId)))
        {
            bool resolvedByAdmin = !manual.Args.TryGetValue("resolution", out object? r)
                || string.Equals(r as string, "admin", StringComparison.Ordinal);
            if (!resolvedByAdmin) continue;
            string description = manual.Args.TryGetValue("admin_hint", out object? h) && h is string hint && hint.Length > 0
                ? hint : manual.Description;
            waiting[manual.ObjectiveId] = description;
        }
        return waiting;
    }

    /// <summary>
    /// The absolute moment a clock will run out, in ms: the spec's <c>deadline_unix_ms</c>. Null while a
    /// world clock whose time cannot be made into wall-clock time is being held.
    /// </summary>
    public long? DeadlineOf(QuestClock clock)
    {
        if (clock is null) throw new ArgumentNullException(nameof(clock));

        if (clock.DeadlineMs is not null) return clock.DeadlineMs;
        if (clock.WorldDeadlineS is { } world && WorldSeconds?.Invoke() is { } now)
            return NowMs() + (long)Math.Max(0, (world - now) * 1000);
        return null;
    }

    /// <summary>Whether the player has a session open right now.</summary>
    public bool IsOnline(string platformId) => platformId is not null && _online.ContainsKey(platformId);

    /// <summary>Repeat handling (§17.4): the instant a repeat may be offered again, or null to offer at once.</summary>
    public long? CooldownUntil(QuestInstanceRecord instance)
    {
        // A null instance or an unloaded definition may also be offered again at once.
        if (instance is null) return null;

        // A job's repeatable.* settings are read from its own view of the definition.
        QuestDefinition? quest = JobViews.ForJob(_flow.Definition(instance.QuestId), instance);
        if (quest is null) return null;

        string mode = QuestAvailability.RepeatMode(quest);
        long cooldown = quest.Settings.TryGetValue("repeatable.cooldown_seconds", out object? cd)
            && cd is long secs ? secs * 1000 : CheckpointEveryMs;
        long now = NowMs();

        // A daily or weekly repeat waits for the next reset, and never less than eight hours.
        switch (mode)
        {
            case "cooldown":
            case "unlimited":
                // Both modes wait repeatable.cooldown_seconds from now.
                return now + cooldown;
            case "daily":
                // A daily repeat finished at 23:00, with the 05:00 reset six hours away, waits
                // until 07:00, eight hours on.
                return Math.Max(NextReset(now, weekly: false), now + MinGapMs);
            case "weekly":
                return Math.Max(NextReset(now, weekly: true), now + MinGapMs);
            default:
                // Any other repeat mode may be offered again at once.
                return null;
        }
    }

    /// <summary>The next 05:00 local reset, as unix ms (§17.4). <paramref name="weekly"/> means a Monday.</summary>
    public long NextReset(long nowMs, bool weekly)
    {
        DateTime utc = DateTimeOffset.FromUnixTimeMilliseconds(nowMs).UtcDateTime;
        DateTime local = TimeZoneInfo.ConvertTimeFromUtc(utc, Zone);
        DateTime candidate = local.Date.AddHours(ResetHour);
        // At exactly 05:00 the reset counts as passed, so the next one is a day later.
        if (candidate <= local) candidate = candidate.AddDays(1);
        // From Sunday 04:00, the daily reset is Sunday 05:00 and the weekly one is Monday 05:00.
        // From Monday 06:00, the weekly one is the following Monday.
        if (weekly) while (candidate.DayOfWeek != DayOfWeek.Monday) candidate = candidate.AddDays(1);

        // The candidate is a wall time in Zone. Marking it Unspecified makes ConvertTimeToUtc read
        // it in Zone, whatever Kind the earlier conversion gave it.
        DateTime resetUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(candidate, DateTimeKind.Unspecified), Zone);
        return new DateTimeOffset(DateTime.SpecifyKind(resetUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
    }

    // -------------------------------------------------------------------------------------------------
    // Reward events (spec §24.3 on_complete)
    // -------------------------------------------------------------------------------------------------

    private void OnMoved(object? sender, QuestMovedEventArgs e)
    {
        // Without an effect runner no claim is taken either.
        if (e.Finished.Count == 0 || Effects is null) return;

        // The job's own view of the definition holds the objectives' on_complete.
        var quest = JobViews.ForJob(_flow.Definition(e.Instance.QuestId), e.Instance);
        if (quest is null) return;

        long now = NowMs();
        foreach (string objectiveId in e.Finished)
        {
            Objective? objective = quest.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
            if (objective is null || objective.OnComplete.Count == 0) continue;

            // Once per 24h per player per objective (SPEC §16.7).
            if (!_store.ClaimObjectiveEffects(e.Instance.PlatformId, e.Instance.QuestId, objectiveId, now, ReplayWindowMs))
            {
                _log.Info($"ALIVE quests: {e.Instance.PlatformId} finished {e.Instance.QuestId}/{objectiveId} again within a day; its payout was held back.");
                continue;
            }

            // The claim is taken before the effects run. A payout that throws is logged, and the
            // other finished objectives still run.
            try
            {
                // The key includes now, so a later finish of the same objective outside the window
                // runs under a key of its own.
                Effects.Run(objective.OnComplete, new EffectContext
                {
                    PlatformId = e.Instance.PlatformId,
                    Key = "oc|" + e.Instance.InstanceId.ToString(CultureInfo.InvariantCulture) + '|' + objectiveId + '|' + now.ToString(CultureInfo.InvariantCulture),
                    QuestId = e.Instance.QuestId,
                    Label = quest.Envelope.DisplayName
                });
            }
            catch (Exception ex) { _log.Failure($"ALIVE quests: the payout for {e.Instance.QuestId}/{objectiveId} failed.", ex); }
        }
    }

    // -------------------------------------------------------------------------------------------------
    // Mechanics
    // -------------------------------------------------------------------------------------------------

    /// <summary>A fresh budget, or what is left of one, anchored to now in its domain.</summary>
    private QuestClock Anchor(QuestClock clock, long leftMs, bool online, string hold)
    {
        long now = NowMs();
        // A negative budget is treated as none left.
        leftMs = Math.Max(0, leftMs);

        switch (clock.Domain)
        {
            case "real":
                return clock.With(now + leftMs, null, null, hold);

            case "online":
                // Offline, an online clock keeps its budget as what is left with no deadline, so
                // it cannot drain before the next login.
                return online
                    ? clock.With(now + leftMs, leftMs, null, hold)
                    : clock.With(null, leftMs, null, hold);

            case "world":
                // World deadlines are whole seconds: 1_500 ms left at world second 100.7 gives
                // second 101.
                return WorldSeconds?.Invoke() is double seconds
                    ? clock.With(null, null, (long)Math.Floor(seconds) + leftMs / 1000, hold)
                    : clock.With(null, leftMs, null, hold);

            // An unknown domain gets no deadline at all.
            default:
                return clock.With(null, null, null, hold);
        }
    }

    /// <summary>Whether a running clock has run out, in this instance's domain.</summary>
    private bool Expired(QuestClock clock, long now, bool online)
    {
        switch (clock.Domain)
        {
            case "online":
                // The paths shown give an online clock a deadline only while its player is on, and
                // take it away at logout and in Recover, so no online test is needed here.
                return clock.DeadlineMs is not null && clock.DeadlineMs.Value <= now;
            // Real and world clocks only expire while the player is on. One that fell due while
            // away is given its grace at the next login instead.
            case "real" when online && clock.DeadlineMs is not null:
                return clock.DeadlineMs.Value <= now;
            case "world" when online && clock.WorldDeadlineS is long due && WorldSeconds?.Invoke() is double seconds:
                return seconds >= due;
            default:
                return false;
        }
    }

    /// <summary>
    /// What is left of a clock, stopped at now in its domain, with <paramref name="hold"/> as its hold
    /// reason. A clock without a deadline keeps nothing left.
    /// </summary>
    private QuestClock Freeze(QuestClock clock, long now, string hold)
    {
        long? left = clock.LeftMs;
        if (clock.DeadlineMs is not null) left = Math.Max(0, clock.DeadlineMs.Value - now);
        // Where a world deadline and world time are both known, the world figure wins. A deadline
        // at 2_000 s read at 1_970.5 s leaves 29_500 ms.
        if (clock.WorldDeadlineS is not null && WorldSeconds?.Invoke() is double seconds)
            left = (long)Math.Max(0, (clock.WorldDeadlineS.Value - seconds) * 1000);

        // A clock without a deadline keeps no remainder.
        return clock.With(null, clock.HasDeadline ? left : null, null, hold);
    }

    private IEnumerable<QuestInstanceRecord> Running(string platformId)
    {
        IReadOnlyList<QuestInstanceRecord> active = _store.SearchQuestInstances(new QuestInstanceQuery
        {
            PlatformId = platformId, States = new[] { QuestState.Active, QuestState.ReadyForTurnIn }, Limit = 100
        });
        // Only clocks with a deadline are returned, up to 100 per player.
        return active.Where(i => i.Clock!.HasDeadline);
    }

    private List<string> Watched()
    {
        PackLoadResult? pack = _content.Current;
        if (ReferenceEquals(pack, _watchFor)) return _watch;

        _watchFor = pack;
        _watch = pack is null ? new List<string>()
            : pack.Published.Values.Select(l => l.Definition).OfType<QuestDefinition>()
                  .Where(q => q.Settings.ContainsKey("time_window.deadline_seconds_after_accept")
                              || q.Settings.ContainsKey("time_window.domain")
                              || q.Failure?.On.Count > 0
                              || q.Objectives.Any(o => string.Equals(o.Type, "custom_manual", StringComparison.Ordinal)))
                  .Select(q => q.Envelope.Id.ToString()).ToList();
        return _watch;
    }

    private string NpcName(AliveId? npc)
    {
        PackLoadResult? pack = _content.Current;
        // An unknown NPC or no loaded pack gives an empty name, which callers treat as no name.
        return npc is not null && pack is not null && pack.Published.TryGetValue(npc.Value, out LoadedDefinition l)
            ? l.Definition.Envelope.DisplayName : string.Empty;
    }

    /// <summary>A stretch of real time as plain words, rounded up to minutes: "5m", "2h 30m", "3 days".</summary>
    public static string Span(long ms)
    {
        // The count here is whole minutes, rounded up. 90_000 ms gives 2, shown as "2m"; 9_000_000
        // ms gives 150, shown as "2h 30m". Zero, negative and sub-minute spans show as "1m".
        long seconds = Math.Max(1, (ms + 59_999) / CheckpointEveryMs);
        if (seconds < 60) return seconds.ToString(CultureInfo.InvariantCulture) + "m";
        long hours = seconds / 60;
        if (hours < 48) return hours.ToString(CultureInfo.InvariantCulture) + "h" + (seconds % 60 > 0 ? " " + (seconds % 60).ToString(CultureInfo.InvariantCulture) + "m" : "");
        // From 48 hours on, days are whole and rounded down: 92 hours reads "3 days".
        return (hours / 24).ToString(CultureInfo.InvariantCulture) + " days";
    }

    /// <summary>
    /// UtcNow is marked Utc so DateTimeOffset does not apply the machine's offset to a value of
    /// unspecified Kind.
    /// </summary>
    private long NowMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
}
