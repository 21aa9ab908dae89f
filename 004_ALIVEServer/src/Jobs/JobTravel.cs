using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Storage;
using ALIVE.Server.Quests;
using ALIVE.Server.World;

namespace ALIVE.Server.Jobs;

/// <summary>
/// How far each job-delivery carrier has walked with the parcel, in metres, saved to the store
/// each time a whole hundred metres is crossed or the posted distance is reached.
/// </summary>
public sealed class JobTravel : IDisposable
{
    /// <summary>Keeps a server that has seen nothing else of the player bounded.</summary>
    private const int MostRemembered = 4096;

    private readonly IAliveStore _store;
    private readonly QuestEngine _quests;
    private readonly NpcPlacements _placements;
    private readonly PlayerStepsReader _looks;
    private readonly PlayerSteps _steps;
    private readonly IAliveLog _log;
    private readonly Func<long> _clock;
    /// <summary>
    /// Every carry in _open is also in exactly one of _holders' per-player lists. Add and Freeze
    /// always change both together.
    /// </summary>
    private readonly Dictionary<long, Carry> _open = new();
    private readonly Dictionary<string, List<Carry>> _holders = new(StringComparer.Ordinal);
    /// <summary>
    /// Metres of frozen carries only, so Carried and Done skip a store read.
    /// </summary>
    private readonly Dictionary<long, double> _frozen = new();
    private bool _stopped;

    /// <summary>On by default.</summary>
    public bool PayOnlyDistanceCovered { get; set; } = true;

    public JobTravel(IAliveStore store, QuestEngine quests, NpcPlacements placements,
                     PlayerSteps steps, IAliveLog log, Func<long>? clock = null)
    {
        _store   = store      ?? throw new ArgumentNullException(nameof(store));
        _quests  = quests     ?? throw new ArgumentNullException(nameof(quests));
        _placements = placements ?? throw new ArgumentNullException(nameof(placements));
        _steps   = steps      ?? throw new ArgumentNullException(nameof(steps));
        _log     = log        ?? throw new ArgumentNullException(nameof(log));
        _clock   = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _looks   = _steps.NewReader();

        // Load fills _open before OnMoved is hooked up to look things up in it.
        Load();
        _quests.Moved += OnMoved;
    }

    /// <summary>
    /// Called with a delivery's instance id each time its carrier crosses a whole hundred metres
    /// or reaches the posted distance.
    /// </summary>
    public Action<long>? PassedHundred { get; set; }

    /// <summary>How many deliveries are being carried.</summary>
    public int Open
        => _open.Count;

    /// <summary>A delivery this player holds; a no-op for anything that is not one.</summary>
    public void Started(long instanceId)
    {
        // A second Started for the same delivery would otherwise put a second carry in the
        // player's list and count each step twice.
        if (_open.ContainsKey(instanceId))
            return;

        var instance = _store.QuestInstance(instanceId);
        if (instance?.Job is null || !IsDelivery(instance))
            return;

        _store.StartJobTravel(instanceId);

        var row = _store.JobTravel(instanceId);
        // A frozen row is never reopened. An open one resumes from its counted metres.
        if (row is null || row.DoneMs is not null)
            return;

        Add(instance, row.CountedMetres);
    }

    /// <summary>The metres a delivery's bearer has counted, or zero for any other quest.</summary>
    public double Carried(long instanceId)
    {
        if (_open.TryGetValue(instanceId, out var carry))
            return carry.Metres;

        if (_frozen.TryGetValue(instanceId, out var done))
            return done;

        // Not in memory: the store keeps the answer.
        var row = _store.JobTravel(instanceId);
        if (row is null)
            return 0;

        // Only finished rows are cached, since an open row not in memory can still change in the
        // store.
        if (row.DoneMs is not null)
            Remember(instanceId, row.CountedMetres);

        return row.CountedMetres;
    }

    /// <summary>Whether the carry on this delivery has been frozen.</summary>
    public bool Done(long instanceId)
    {
        if (_open.ContainsKey(instanceId))
            return false;
        if (_frozen.ContainsKey(instanceId))
            return true;

        var row = _store.JobTravel(instanceId);
        return row is not null && row.DoneMs is not null;
    }

    /// <summary>
    /// Counts the travel each open delivery's bearer made alongside it since the last look.
    /// </summary>
    public int Tick()
    {
        if (_holders.Count == 0)
            return 0;

        var world = _placements.World;
        if (world is null)
            return 0;

        var now = _clock();
        var credited = 0;

        // `ToArray`, because a hundred-metre mark can reach OnMoved and Freeze, which removes a
        // player from _holders mid-loop. That is also why the lookup below is repeated.
        foreach (var platformId in _holders.Keys.ToArray()) {
            // A player not in the world keeps their carries untouched. Only the step reader is
            // told.
            if (!world.TryGetPlayer(platformId, out var x, out var y, out var z, out _)) {
                _steps.Lost(platformId);
                continue;
            }

            // Looked once per player per tick, before any carry is checked, so every carry that
            // player holds shares the same stretch of travel.
            var look = _looks.Look(platformId, x, z, now);

            if (!_holders.TryGetValue(platformId, out var carried))
                continue;

            // `ToArray`, because a hundred-metre mark tells the player it was crossed, and that
            // can end a walk a few lines below it in the journal's own turning.
            foreach (var carry in carried.ToArray()) {
                if (carry.Unseen) {
                    // Met wherever the player is first found.
                    carry.Unseen = false;
                    continue;
                }

                // A teleport is never credited as walked distance.
                if (look.Teleported || look.Metres <= 0)
                    continue;

                if (carry.Metres >= carry.Posted)
                    continue;

                // Worked example: posted 500, at 180 m, a look of 30 m. Floor goes from 1 to 2 at
                // 210 m, so it saves. With posted 200 it is capped at 200 and saves for reaching
                // the posted distance.
                var before = Math.Floor(carry.Metres / 100d);

                carry.Metres = Math.Min(carry.Posted, carry.Metres + look.Metres);
                // Counts carries credited this tick, not metres.
                credited++;

                if (Math.Floor(carry.Metres / 100d) > before || carry.Metres >= carry.Posted) {
                    _store.SaveJobTravel(carry.InstanceId, carry.Metres);
                    carry.Saved = carry.Metres;

                    // The save has already happened; a throwing listener is logged and the rest of
                    // the tick goes on.
                    try {
                        PassedHundred?.Invoke(carry.InstanceId);
                    }
                    catch (Exception ex) {
                        _log.Failure("ALIVE jobs: a delivery's carried distance could not be sent to " +
                            $"its player's journal (#{carry.InstanceId.ToString(CultureInfo.InvariantCulture)}).", ex);
                    }
                }
            }
        }

        return credited;
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_stopped)
            return;

        _stopped = true;
        _quests.Moved -= OnMoved;

        // Saves what each walk carried since its last save, so a restart keeps it.
        foreach (var carry in _open.Values) {
            // Saved only ever lags by less than 100 m, since any whole-hundred crossing saves.
            // Unchanged carries skip the write.
            if (carry.Metres <= carry.Saved)
                continue;

            try {
                _store.SaveJobTravel(carry.InstanceId, carry.Metres);
                carry.Saved = carry.Metres;
            }
            catch (Exception ex) {
                _log.Failure("ALIVE jobs: a delivery's carried distance could not be kept at the stop " +
                    $"(#{carry.InstanceId.ToString(CultureInfo.InvariantCulture)}); it loses under 100 m.", ex);
            }
        }
    }

    /// <summary>Takes up every delivery a previous run left carrying.</summary>
    private void Load()
    {
        var now = _clock();

        foreach (var row in _store.OpenJobTravel()) {
            var instance = _store.QuestInstance(row.InstanceId);
            // A row whose instance is missing is left as it is, neither frozen nor carried.
            if (instance is null)
                continue;

            if (instance.Job is null || !instance.IsOpen || Delivered(instance) || !IsDelivery(instance)) {
                // It was delivered or closed between two runs; freezing the row closes it.
                _store.FreezeJobTravel(row.InstanceId, row.CountedMetres, now);
                continue;
            }

            Add(instance, row.CountedMetres);
        }

        if (_open.Count > 0)
            _log.Info($"ALIVE jobs: {_open.Count.ToString(CultureInfo.InvariantCulture)} " +
                $"deliver{(_open.Count == 1 ? "y is" : "ies are")} being carried; " +
                $"their distance is counted from where each player is first seen.");
    }

    private void OnMoved(object? sender, QuestMovedEventArgs e)
    {
        if (e.Instance.Job is null || !_open.TryGetValue(e.Instance.InstanceId, out var carry))
            return;

        if (e.Finished.Contains("job") || Delivered(e.Instance) || !e.Instance.IsOpen)
            Freeze(carry);
    }

    private void Freeze(Carry carry)
    {
        // Frozen in the store first, then dropped from memory and cached.
        _store.FreezeJobTravel(carry.InstanceId, carry.Metres, _clock());

        _open.Remove(carry.InstanceId);

        if (_holders.TryGetValue(carry.PlatformId, out var carried)) {
            carried.Remove(carry);
            if (carried.Count == 0)
                _holders.Remove(carry.PlatformId);
        }

        Remember(carry.InstanceId, carry.Metres);
    }

    private void Add(QuestInstanceRecord instance, double metres)
    {
        var rolled = JobRolled.Parse(instance.Job!.Rolled);
        // A missing or negative rolled distance posts 0, and such a carry is never credited.
        var posted = Math.Max(0, rolled?.Distance ?? 0);
        // Stored metres that are NaN start at 0, and the rest are clamped to 0..posted. For
        // example, 650 with posted 500 resumes at 500.
        var carried = double.IsNaN(metres) ? 0 : Math.Max(0, Math.Min(posted, metres));

        var carry = new Carry(instance.InstanceId, instance.PlatformId, posted) {
            Metres = carried,
            Saved  = carried
        };

        _open[instance.InstanceId] = carry;

        if (!_holders.TryGetValue(instance.PlatformId, out var carriedList))
            _holders[instance.PlatformId] = carriedList = new List<Carry>();

        carriedList.Add(carry);
    }

    /// <summary>Remembers a finished answer so a long run is not one store read per look.</summary>
    private void Remember(long instanceId, double metres)
    {
        // Past 4096 the whole cache is dropped, and later lookups go back to the store.
        if (_frozen.Count >= MostRemembered)
            _frozen.Clear();

        _frozen[instanceId] = metres;
    }

    private static bool IsDelivery(QuestInstanceRecord instance)
        => JobRolled.Parse(instance.Job?.Rolled)?.IsDeliver ?? false;

    /// <summary>Whether the job objective is already done.</summary>
    private static bool Delivered(QuestInstanceRecord instance)
        => instance.Objectives.Any(o => string.Equals(o.ObjectiveId, "job", StringComparison.Ordinal) && o.IsDone);

    /// <summary>
    /// Saved is the metres last written to the store. Metres never falls below it.
    /// </summary>
    private sealed class Carry(long instanceId, string platformId, double posted)
    {
        /// <summary>A carry is not met until the player is first found.</summary>
        internal bool Unseen { get; set; } = true;

        internal long InstanceId { get; } = instanceId;

        internal string PlatformId { get; } = platformId;

        internal double Posted { get; } = posted;

        internal double Metres { get; set; }

        internal double Saved { get; set; }
    }
}
