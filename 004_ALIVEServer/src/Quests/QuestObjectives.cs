namespace ALIVE.Server.Quests;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.Tills;
using ALIVE.Server.World;

/// <summary>
/// <para>
/// The quest objectives that happen where the player is, rather than at the keyboard. Three
/// kinds, plus the existing talk in <see cref="QuestLines"/>:
/// </para>
/// <para>
/// <b>deliver</b> — the NPC asks for goods; the player hands them over and the till takes
/// what arrives; a shortfall keeps the request open for the next visit.
/// </para>
/// <para>
/// <b>visit_area</b> — arriving somewhere is the objective. Where the area is a landmark, the
/// world must know the place and say the player is in it. Where it is a biome, the player must
/// be in that biome. Otherwise the area is a centre and a radius. There is a short dwell, so a
/// player driving past does not complete it, and the check is re-made every tick (leaving the
/// place resets the dwell).
/// </para>
/// <para>
/// <b>use_any</b> — greeting any NPC in the objective's targets for the first time.
/// </para>
/// </summary>
public sealed class QuestObjectives
{
    public const string TalkTo = "talk_to";
    public const string VisitArea = "visit_area";
    public const string Deliver = "deliver";
    public const string UseAny = "use_any";

    /// <summary>An objective whose items are gathered and then handed over like a
    /// <see cref="Deliver"/>. What can be handed over per kind is capped by what is still
    /// wanted and by what has been gathered.</summary>
    public const string Harvest = "harvest_node";

    private readonly QuestEngine _quests;
    private readonly IAliveStore _store;
    private readonly ContentService _content;
    private readonly QuestCatalog _catalog;
    private readonly NpcPlacements _placements;
    private readonly TillPayments _payments;
    private readonly IAliveLog _log;
    private readonly IClock _clock;

    /// <summary>How to get a line to a player. Wired after construction; until it is,
    /// handovers are refused.</summary>
    public Func<string, IWireMessage, int>? Push { get; set; }

    /// <summary>Tells whoever spoke for a quest that the player has handed something over.
    /// <c>Last</c> is true when the objective is done after this handover (or can no longer
    /// be found). Wired by the quest script handling; one owner, or none.</summary>
    public Action<HandedIn>? Handed { get; set; }

    public QuestObjectives(QuestEngine quests, IAliveStore store, ContentService content, NpcPlacements placements, TillPayments payments, IAliveLog log, IClock clock)
    {
        _quests = quests ?? throw new ArgumentNullException(nameof(quests));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _catalog = new QuestCatalog(_content);
        _placements = placements ?? throw new ArgumentNullException(nameof(placements));
        _payments = payments ?? throw new ArgumentNullException(nameof(payments));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>The player spoke to an NPC. Completes open talk_to objectives against it (the
    /// same rule as before, plus the node rule below), and completes open use_any objectives
    /// once per NPC.</summary>
    public int Talked(string platformId, string npcId, string nodeId, bool first, string correlationId)
    {
        var count = 0;
        foreach (var (instance, quest, objective, _) in Open(platformId, TalkTo))
        {
            var target = RefArg(objective, "target");
            if (JobInfo.IsBoardNpc(target))
            {
                // The job's NPC is resolved from the instance's job.
                target = instance.Job?.BoardNpc ?? string.Empty;
            }
            if (!string.Equals(target, npcId, StringComparison.Ordinal))
            {
                continue;
            }
            var node = Arg(objective, "node");
            // If the objective names a node, reaching that node is the trigger; otherwise only
            // the first greeting completes it, not a repeat one.
            if (node.Length > 0 ? !string.Equals(node, nodeId, StringComparison.Ordinal) : !first)
            {
                continue;
            }
            if (_quests.Progress(instance.InstanceId, objective.ObjectiveId, 1, quest.TurnInNpc.HasValue, correlationId).Ok)
            {
                count++;
            }
        }

        // use_any counts only first greetings; a repeat greeting has already been handled by the
        // talk_to pass above.
        if (!first)
        {
            return count;
        }

        foreach (var (instance, quest, objective, _) in Open(platformId, UseAny))
        {
            // Targets must be a sequence of AliveId; a plain list of strings never matches, so the
            // objective is skipped.
            if (!objective.Args.TryGetValue("targets", out var raw) || raw is not System.Collections.Generic.IEnumerable<AliveId> targets
                || !targets.Any(t => string.Equals(t.ToString(), npcId, StringComparison.Ordinal)))
            {
                continue;
            }
            // Once per player per NPC: the mark below is set before Progress, so a repeat
            // greeting of the same NPC never counts again.
            var mark = UseMark(instance.InstanceId, objective.ObjectiveId, npcId);
            if (_store.Counter(platformId, mark) > 0)
            {
                continue;
            }
            // The mark stands even if Progress below fails, so that NPC can never count for this
            // objective again.
            _store.ApplyPlayerState(new PlayerStateChange
            {
                GroupId = mark,
                PlatformId = platformId,
                Counters = new Dictionary<string, long>(StringComparer.Ordinal) { [mark] = 1 },
                AtMs = NowMs(),
            });
            if (_quests.Progress(instance.InstanceId, objective.ObjectiveId, 1, quest.TurnInNpc.HasValue, correlationId).Ok)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>One counter group per (instance, objective, npc), so a player who greeted
    /// several NPCs gains one unit each, and a repeat greeting of the same one never does.
    /// The NPC is identified by a hash, not by the raw id, to keep the group name short.</summary>
    internal static string UseMark(long instanceId, string objectiveId, string npcId)
    {
        // The hash folds each UTF-16 code unit of the id, not its encoded bytes. Multiplication
        // wraps within uint, since the code is unchecked by default.
        uint hash = 2166136261;
        // A null NPC id hashes as the empty string, so every null id maps to the same mark.
        var bytes = npcId ?? string.Empty;
        for (var i = 0; i < bytes.Length; i++)
        {
            var c = bytes[i];
            hash ^= c;
            hash *= 16777619;
        }
        return "use/" + instanceId.ToString(CultureInfo.InvariantCulture) + "/"
            + objectiveId + "/" + hash.ToString("x8", CultureInfo.InvariantCulture);
    }

    /// <summary>The time since the last tick is added to every dwell per tick; a gap between
    /// ticks is capped at five seconds so a stalled host cannot complete a dwell by catching
    /// up.</summary>
    private long _lastTickMs;
    private readonly Dictionary<string, long> _dwell = new(StringComparer.Ordinal);

    /// <summary>The pack for which <see cref="_anyVisits"/> was last worked out; it is worked
    /// out again only when the loaded pack changes.</summary>
    private object? _visitsFor;
    private bool _anyVisits;

    /// <summary>Advances every open visit_area objective whose area the player is currently
    /// in and whose dwell has elapsed. Called once a second by the plugin.</summary>
    public int Tick()
    {
        var now = NowMs();
        // Milliseconds since the previous tick, between 0 and 5000. The first tick after start
        // adds nothing. A 12000 ms stall adds 5000, and a clock that steps backwards adds 0.
        var elapsed = _lastTickMs == 0 ? 0 : Math.Max(0, Math.Min(5000, now - _lastTickMs));
        _lastTickMs = now;

        if (!AnyVisits())
        {
            return 0;
        }

        var view = _placements.World;
        if (view == null)
        {
            return 0;
        }

        var advanced = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var instance in _store.SearchQuestInstances(new QuestInstanceQuery { States = new[] { QuestState.InProgress }, Limit = 1000 }))
        {
            var quest = JobViews.ForJob(Definition(instance.QuestId), instance);
            if (quest is null)
            {
                continue;
            }
            foreach (var objective in quest.Objectives)
            {
                if (!string.Equals(objective.Type, VisitArea, StringComparison.Ordinal) || !Unfinished(instance, objective))
                {
                    continue;
                }
                if (!_quests.Counts(instance, objective.ObjectiveId))
                {
                    // Declared on an unlisted step: nothing counts it, and the watch below must
                    // not either.
                    continue;
                }
                var area = objective.Area;
                var landmarkArea = area?.Landmark != null;
                // A biome counts only when the area has no usable centre (fewer than three
                // coordinates). A biome with a centre is judged by the radius instead. A landmark
                // outranks both.
                var biomeArea = area?.Biome != null && area.Center is null or { Count: < 3 };
                if (!landmarkArea && !biomeArea)
                {
                    // Neither a landmark, a biome nor a three-part centre means there is nothing
                    // to test. The key is not marked as seen, so any dwell it had is dropped at
                    // the end of the tick.
                    if (area?.Center is null or { Count: < 3 })
                    {
                        continue;
                    }
                }
                if (landmarkArea)
                {
                    // A null answer means this world cannot say where the place is.
                    var held = _placements.InPlace?.Invoke(area!.Landmark!.Value.ToString(), 0, 0, 0);
                    if (held is null)
                    {
                        // The pack names a place this world does not have, so the visit can
                        // never complete. Saying so once says it where an author can find it.
                        WarnOnce($"{quest.Envelope.Id}/{objective.ObjectiveId}", $"ALIVE quests: {quest.Envelope.Id} objective '{objective.ObjectiveId}' sends the player to {area!.Landmark!.Value}, which this world does not have. Draw a place of that name on the browser editor's World map.");
                        continue;
                    }
                }

                var key = instance.InstanceId.ToString(CultureInfo.InvariantCulture) + "/" + objective.ObjectiveId;
                // The key is marked as seen before the position test, so a player who is offline
                // or outside loses the dwell through the else branch rather than through the
                // sweep.
                seen.Add(key);
                if (view.TryGetPlayer(instance.PlatformId, out var x, out var y, out var z, out _)
                    && (landmarkArea ? InPlace(area!, _placements, x, y, z) == true : biomeArea ? string.Equals(view.BiomeAt(x, z), area!.Biome, StringComparison.Ordinal) : Inside(area!, x, y, z)))
                {
                    // The dwell grows by the capped gap each tick. With ticks 1000 ms apart and
                    // the default 3 seconds, need is 3000, reached on the third tick spent inside.
                    var until = (_dwell.TryGetValue(key, out var prev) ? prev : 0) + elapsed;
                    _dwell[key] = until;
                    // Only a long value is read; any other type falls back to 3. A negative value
                    // clamps to 0, so the objective advances on the first tick the player is
                    // inside.
                    var need = Math.Max(0, IntArg(objective, "dwell_seconds", 3)) * 1000;
                    if (until >= need)
                    {
                        // The dwell restarts after each unit, so an objective that needs several
                        // units takes one full dwell per unit.
                        _dwell.Remove(key);
                            // No player request drives this, so each unit gets a fresh correlation
                            // id.
                            if (_quests.Progress(instance.InstanceId, objective.ObjectiveId, 1, quest.TurnInNpc.HasValue, Guid.NewGuid().ToString("D")).Ok)
                        {
                            advanced++;
                        }
                    }
                }
                else
                {
                    _dwell.Remove(key); // leaving resets the dwell
                }
            }
        }

        // Drops dwells for objectives not reached this tick: finished, quest left, or past the
        // 1000-instance limit.
        foreach (var stale in _dwell.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            _dwell.Remove(stale);
        }
        return advanced;
    }

    /// <summary>The open deliver objectives whose giver is this NPC, with what the player
    /// still has to bring and where the items go. A deliver objective with no declared
    /// target item is not offered.</summary>
    public IReadOnlyList<DeliveryOffer> Deliveries(string platformId, string npcId)
    {
        return DeliveriesTo(platformId, (_, raw, resolved) => string.Equals(resolved, npcId, StringComparison.Ordinal));
    }

    /// <summary>Deliveries whose handover is a board — no NPC, but the job's board at this
    /// placement — rather than a person.</summary>
    public IReadOnlyList<DeliveryOffer> DeliveriesAtBoard(string platformId, long placedId)
    {
        return DeliveriesTo(platformId, (instance, raw, resolved) =>
            resolved.Length == 0 && JobInfo.IsBoardNpc(raw)
            && instance.Job is { } job && job.PlacedId == placedId && job.HandIn.Length == 0);
    }

    private List<DeliveryOffer> DeliveriesTo(string platformId, Func<QuestInstanceRecord, string, string, bool> wanted)
    {
        var offers = new System.Collections.Generic.List<DeliveryOffer>();
        foreach (var deliverable in Open(platformId, Deliver))
        {
            var (instance, quest, objective, progress) = deliverable;
            var raw = RefArg(objective, "target");
            // For a board target the hand-in comes from the job; no job gives an empty hand-in.
            var handIn = JobInfo.IsBoardNpc(raw) ? instance.Job?.HandIn ?? string.Empty : raw;
            if (!wanted(instance, raw, handIn))
            {
                continue;
            }
            var item = Arg(objective, "target_item");
            // A record whose current count has reached or passed the required count gives nothing
            // to offer.
            var remaining = progress.Required - progress.Current;
            if (item.Length > 0 && remaining > 0)
            {
                // The count is capped at int.MaxValue for the till request; a larger remainder is
                // offered in parts over several visits.
                offers.Add(new DeliveryOffer(instance.InstanceId, objective.ObjectiveId, item, (int)Math.Min(int.MaxValue, remaining), quest.Envelope.DisplayName));
            }
        }
        // The second kind: gathered rather than contributed. One offer per kind still wanted,
        // capped by what is still owed and by what has been gathered.
        foreach (var deliverable in Open(platformId, Harvest))
        {
            var (instance, quest, objective, _) = deliverable;
            var giver = QuestWork.HandInTo(objective);
            // A harvest objective with no hand-in target is never offered, at a person or at a
            // board.
            if (giver.Length == 0 || !wanted(instance, giver, QuestWork.HandInTo(objective, instance)))
            {
                continue;
            }
            foreach (var need in QuestWork.WantedItems(objective))
            {
                var taken = _store.Counter(instance.PlatformId, QuestWork.GatherCounter(instance.InstanceId, objective.ObjectiveId, need.Key));
                var gathered = _store.Counter(instance.PlatformId, QuestWork.GatheredCounter(instance.InstanceId, objective.ObjectiveId, need.Key));
                // What can be handed now is the smaller of what is still owed and what is
                // gathered. For example, wanting 10 with 4 already handed and 8 gathered gives 6;
                // with only 3 gathered it gives 3.
                var remaining = Math.Min(need.Value - taken, gathered);
                if (remaining > 0)
                {
                    offers.Add(new DeliveryOffer(instance.InstanceId, objective.ObjectiveId, need.Key, (int)Math.Min(int.MaxValue, remaining), quest.Envelope.DisplayName)
                    {
                        Gathering = true,
                    });
                }
            }
        }
        return offers;
    }

    /// <summary>The player chose a handover at a job board. The till and the progress are
    /// the same as with a person; <see cref="QuestEngine.Progress"/> decides where the job
    /// goes next.</summary>
    public string HandAtBoard(string platformId, long placedId, long instanceId, string correlationId, Action? after)
    {
        var offer = DeliveriesAtBoard(platformId, placedId).FirstOrDefault(d => d.InstanceId == instanceId);
        if (offer is null)
        {
            return "There is nothing more to hand in here.";
        }
        if (Push is not { } push)
        {
            return "That cannot be handed in just now.";
        }

        var instance = _store.QuestInstance(instanceId);
        var definition = instance is null ? null : JobViews.ForJob(Definition(instance.QuestId), instance);
        var objective = definition?.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, offer.ObjectiveId, StringComparison.Ordinal));
        // At a board, gathered goods are always kept. For a deliver objective, only an explicit
        // false in consume_on_turn_in makes keepGoods false; a missing value or a value of another
        // type keeps them.
        var keepGoods = offer.Gathering
            || objective is null
            || !objective.Args.TryGetValue("consume_on_turn_in", out var consume) || consume is not bool keep
            || keep;
        var handedCounter = QuestWork.GatherCounter(offer.InstanceId, offer.ObjectiveId, offer.Item);
        var gatheredCounter = QuestWork.GatheredCounter(offer.InstanceId, offer.ObjectiveId, offer.Item);
        var request = _payments.AskUpTo(
            platformId,
            PlaceService.BoardTill(placedId),
            offer.Item,
            offer.Count,
            "Hand in for " + offer.QuestTitle,
            0u,
            arrived =>
            {
                // A handover where nothing arrived changes no counter, progress or activity entry.
                if (arrived <= 0)
                {
                    return false;
                }
                if (offer.Gathering)
                {
                    // The counters move before Progress is asked and whatever its result, so a
                    // failed progress still moves goods from gathered to handed.
                    _store.AddCounters(platformId, new Dictionary<string, long>(StringComparer.Ordinal) { [handedCounter] = arrived, [gatheredCounter] = -arrived }, NowMs());
                }
                // The board passes true here regardless of the quest's TurnInNpc, unlike the NPC
                // handovers.
                var result = _quests.Progress(offer.InstanceId, offer.ObjectiveId, arrived, true, correlationId);
                if (!result.Ok)
                {
                    _log.Warning($"ALIVE jobs: {platformId} handed in {arrived} {offer.Item} at a board for {offer.ObjectiveId}, but the job did not move: {result.Detail}.");
                }
                Record(platformId, "quest.delivered", offer.Item, $"{arrived} of {offer.Count} for {offer.ObjectiveId} at a job board", correlationId);
                after?.Invoke();
                // The callback answers true only when the job moved and the goods are to be kept.
                return result.Ok && keepGoods;
            },
            out var reason);
        if (request is null)
        {
            return reason!;
        }
        // The number returned by push is not used; once the request is sent, the result comes only
        // through the callback.
        push(platformId, request);
        return string.Empty;
    }

    /// <summary>The player chose a handover at this NPC. Asks the till for up to what is
    /// still owed; what arrives is counted as progress, and a shortfall stays open for the
    /// next visit. Returns an empty string when the request was sent, or the reason it could
    /// not be.</summary>
    public string Hand(string platformId, string npcId, long instanceId, string objectiveId, string item, string correlationId)
    {
        // The item match ignores case. An empty item takes the first offer for the objective,
        // which matters when a harvest objective offers several kinds.
        var offer = Deliveries(platformId, npcId).FirstOrDefault(d => d.InstanceId == instanceId && string.Equals(d.ObjectiveId, objectiveId, StringComparison.Ordinal) && (string.IsNullOrEmpty(item) || string.Equals(d.Item, item, StringComparison.OrdinalIgnoreCase)));
        if (offer is null)
        {
            // The objective is done or no longer this NPC's to take.
            return "There is nothing more to hand over.";
        }
        // Prefer the placement in reach rather than the first one with this NPC id, so when
        // the same NPC stands at more than one site the delivery lands with the one at hand.
        var spot = _placements.PlacementInReach(platformId, npcId);
        if (spot is null)
        {
            return "You walked away.";
        }
        if (Push is not { } push)
        {
            // Nothing is taken from the inventory and nothing progresses until the request
            // can be sent.
            return "That cannot be handed over just now.";
        }

        var instance = _store.QuestInstance(instanceId);
        var quest = instance is null ? null : JobViews.ForJob(Definition(instance.QuestId), instance);
        var objective = quest?.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
        // Gathered kinds take a separate path that never consults consume_on_turn_in.
        if (offer.Gathering)
        {
            return HandGathered(platformId, npcId, spot.PlacementId, offer, quest, push, correlationId);
        }
        // The default for this is to keep the goods: an objective that does not say
        // otherwise keeps them.
        var keepGoods = objective is null
            || !objective.Args.TryGetValue("consume_on_turn_in", out var consume) || consume is not bool keep
            || keep;
        var request = _payments.AskUpTo(
            platformId,
            spot.PlacementId,
            offer.Item,
            offer.Count,
            "Hand over for " + offer.QuestTitle,
            0u,
            arrived =>
            {
                if (arrived <= 0)
                {
                    return false;
                }
                // If the definition can no longer be found, the turn-in flag is false.
                var result = _quests.Progress(offer.InstanceId, offer.ObjectiveId, arrived, quest?.TurnInNpc.HasValue == true, correlationId);
                if (!result.Ok)
                {
                    _log.Warning($"ALIVE quests: {platformId} delivered {arrived} {offer.Item} for {objectiveId}, but the quest did not move: {result.Detail}.");
                }
                // The hand-over is recorded even when the quest did not move; the listener hears
                // only of a successful one.
                Record(platformId, "quest.delivered", offer.Item, $"{arrived} of {offer.Count} for {objectiveId}", correlationId);
                if (result.Ok)
                {
                    AfterHanding(platformId, npcId, instanceId, objectiveId, arrived, offer.Item, correlationId);
                }
                return result.Ok && keepGoods;
            },
            out var reason);
        if (request is null)
        {
            return reason!;
        }
        push(platformId, request);
        return string.Empty;
    }

    /// <summary>Handing a gathered kind over. What arrives is added to the handed counter,
    /// taken off the gathered counter, and counted as progress.</summary>
    private string HandGathered(string platformId, string npcId, long placementId, DeliveryOffer offer, QuestDefinition? quest, Func<string, IWireMessage, int> push, string correlationId)
    {
        // A shortfall keeps the rest for the next visit, the same rule as a contributed kind.
        var handedCounter = QuestWork.GatherCounter(offer.InstanceId, offer.ObjectiveId, offer.Item);
        var gatheredCounter = QuestWork.GatheredCounter(offer.InstanceId, offer.ObjectiveId, offer.Item);
        var request = _payments.AskUpTo(
            platformId,
            placementId,
            offer.Item,
            offer.Count,
            "Hand over for " + offer.QuestTitle,
            0u,
            arrived =>
            {
                if (arrived <= 0)
                {
                    return false;
                }
                // Both counters move in one call.
                _store.AddCounters(platformId, new Dictionary<string, long>(StringComparer.Ordinal) { [handedCounter] = arrived, [gatheredCounter] = -arrived }, NowMs());
                var result = _quests.Progress(offer.InstanceId, offer.ObjectiveId, arrived, quest?.TurnInNpc.HasValue == true, correlationId);
                if (!result.Ok)
                {
                    _log.Warning($"ALIVE quests: {platformId} handed over {arrived} {offer.Item} for {offer.ObjectiveId}, but the quest did not move: {result.Detail}.");
                }
                Record(platformId, "quest.gather_handed", offer.Item, $"{arrived} of {offer.Count} for {offer.ObjectiveId}", correlationId);
                if (result.Ok)
                {
                    AfterHanding(platformId, npcId, offer.InstanceId, offer.ObjectiveId, arrived, offer.Item, correlationId);
                }
                // Gathered goods are always kept when progress succeeds.
                return result.Ok;
            },
            out var reason);
        if (request is null)
        {
            return reason!;
        }
        push(platformId, request);
        return string.Empty;
    }

    /// <summary>Tells whoever spoke what the handing-over completed, if anyone is listening.
    /// A failure of the listener is logged, not passed on.</summary>
    private void AfterHanding(string platformId, string npcId, long instanceId, string objectiveId, int arrived, string item, string correlationId)
    {
        if (Handed is not { } handed)
        {
            return;
        }
        var instance = _store.QuestInstance(instanceId);
        if (instance is null)
        {
            return;
        }
        var record = instance.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
        try
        {
            handed(new HandedIn
            {
                PlatformId = platformId,
                NpcId = npcId,
                InstanceId = instanceId,
                ObjectiveId = objectiveId,
                Arrived = arrived,
                Item = item,
                Last = record is null || record.IsDone,
                Correlation = correlationId,
            });
        }
        catch (Exception ex)
        {
            _log.Failure($"ALIVE quests: what {npcId} says about {platformId}'s hand-in for {instance.QuestId} failed.", ex);
        }
    }

    private IEnumerable<(QuestInstanceRecord Instance, QuestDefinition Quest, Objective Objective, ObjectiveProgress Progress)> Open(string platformId, string type)
    {
        // Each player's search returns at most 100 in-progress instances, so objectives on
        // instances beyond that are not offered or counted.
        var instances = _store.SearchQuestInstances(new QuestInstanceQuery { PlatformId = platformId, States = new[] { QuestState.InProgress }, Limit = 100 });
        foreach (var instance in instances)
        {
            var quest = JobViews.ForJob(Definition(instance.QuestId), instance);
            if (quest is null)
            {
                continue;
            }
            foreach (var objective in quest.Objectives)
            {
                if (!string.Equals(objective.Type, type, StringComparison.Ordinal))
                {
                    continue;
                }
                var progress = instance.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objective.ObjectiveId, StringComparison.Ordinal));
                // An objective with no progress record, or one on a step not counted, is never
                // yielded.
                if (progress is not null && !progress.IsDone && _quests.Counts(instance, objective.ObjectiveId))
                {
                    yield return (instance, quest, objective, progress);
                }
            }
        }
    }

    private static bool Unfinished(QuestInstanceRecord instance, Objective objective)
    {
        var progress = instance.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objective.ObjectiveId, StringComparison.Ordinal));
        return progress is not null && !progress.IsDone;
    }

    /// <summary>Whether a position is at the area's landmark, as the world judges it. Null
    /// when the area names no landmark or the world cannot say, which is not the same as
    /// being outside it.</summary>
    internal static bool? InPlace(ObjectiveArea area, NpcPlacements placements, double x, double y, double z)
    {
        if (area?.Landmark is { } landmark)
        {
            return placements.InPlace?.Invoke(landmark.ToString(), x, y, z);
        }
        return null;
    }

    internal static bool Inside(ObjectiveArea area, double x, double y, double z)
    {
        var centre = area.Center!;
        var dx = x - centre[0];
        var dz = z - centre[2];
        // The area is a circle in x and z with a vertical band of at least 10 on each side. For a
        // centre at y 60, radius 4 accepts y from 50 to 70, and radius 25 accepts y from 35 to 85.
        return dx * dx + dz * dz <= area.Radius * area.Radius && Math.Abs(y - centre[1]) <= Math.Max(area.Radius, 10);
    }

    /// <summary>Whether the loaded pack has any visit_area objective at all; the answer is
    /// cached per pack, which is the only moment it can change.</summary>
    private bool AnyVisits()
    {
        var current = _content.Current;
        // The comparison is by reference, so a newly loaded pack object triggers a recount and the
        // same object does not.
        if (!ReferenceEquals(current, _visitsFor))
        {
            _visitsFor = current;
            _anyVisits = current is not null && current.Published.Values.Select(l => l.Definition)
                .OfType<QuestDefinition>()
                .Any(q => q.Objectives.Any(o => o.Type == VisitArea));
        }
        return _anyVisits;
    }

    private static string Arg(Objective objective, string name) => objective.Args.TryGetValue(name, out var value) && value is string s ? s : string.Empty;

    /// <summary>
    /// A reference may be stored as an AliveId or as a string; any other value reads as empty.
    /// </summary>
    private static string RefArg(Objective objective, string name)
        => objective.Args.TryGetValue(name, out var value) ? value switch { AliveId id => id.ToString(), string s => s, _ => string.Empty } : string.Empty;

    private static long IntArg(Objective objective, string name, long fallback) => objective.Args.TryGetValue(name, out var value) && value is long n ? n : fallback;

    private QuestDefinition? Definition(string questId) => _catalog.Find(questId);

    private readonly HashSet<string> _warned = new(StringComparer.Ordinal);

    /// <summary>A standing diagnosis that would otherwise repeat on every tick — once per
    /// second for the lifetime of a quest whose target cannot be reached.</summary>
    private void WarnOnce(string key, string message)
    {
        // A key warns once for the life of this object; _warned is never cleared, so a fixed pack
        // stays silent only after a restart.
        if (_warned.Add(key))
        {
            _log.Warning(message);
        }
    }

    private void Record(string platformId, string eventName, string subject, string detail, string correlationId)
    {
        // A failure to record activity is logged and does not undo the handover.
        try
        {
            _store.AppendActivity(new ActivityEntry
            {
                AtUnixMs = NowMs(),
                PlatformId = platformId,
                Category = ActivityCategory.Quest,
                Event = eventName,
                SubjectId = subject,
                Detail = detail,
                Correlation = correlationId ?? string.Empty,
            });
        }
        catch (Exception ex)
        {
            _log.Failure("ALIVE quests: an event could not be recorded in the activity log.", ex);
        }
    }

    /// <summary>
    /// SpecifyKind makes the clock's value count as UTC whatever its Kind says, so no local offset
    /// is applied.
    /// </summary>
    private long NowMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
}
