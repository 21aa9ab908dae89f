using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Creatures;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.Quests;

namespace ALIVE.Server.World;

/// <summary>
/// Kill credit for the quests' kill and boss steps. The game tells it which watched creatures it
/// sees near players (<see cref="See"/>), who strikes them (<see cref="Hit"/>, and a tame's blow
/// through <see cref="TameHitBy"/>), and when one dies (<see cref="Died"/>); it judges whether the
/// death is believable, who was near and hurt it, and moves their steps. ALIVE's own creatures are
/// judged by <see cref="CreatureService"/> and credited through <see cref="CreditAlive"/>.
/// </summary>
public sealed class KillCredit
{
    /// <summary>The side of one zone, in metres: a population is counted per zone.</summary>
    private const double ZoneMetres = 64;

    /// <summary>The bosses known by the key their death sets, for when the game's own cannot be read.</summary>
    private static readonly IReadOnlyDictionary<string, string> KnownBosses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["defeated_eikthyr"] = "Eikthyr",
        ["defeated_gdking"] = "gd_king",
        ["defeated_bonemass"] = "Bonemass",
        ["defeated_dragon"] = "Dragon",
        ["defeated_goblinking"] = "GoblinKing",
        ["defeated_queen"] = "SeekerQueen",
        ["defeated_fader"] = "Fader",
    };

    private readonly QuestEngine _quests;
    private readonly ContentService _content;
    private readonly QuestCatalog _catalog;
    private readonly IAliveStore _store;
    private readonly IAliveLog _log;
    private readonly IClock _clock;

    /// <summary>A watched creature as it has been seen: first when and how near a player, last where, how often.</summary>
    private sealed class Seen
    {
        internal long FirstMs;
        internal bool Beside;
        internal long LastMs;
        internal int Times;
        internal CreatureSighting Last;
    }

    private readonly Dictionary<string, Seen> _seen = new(StringComparer.Ordinal);
    /// <summary>Creature uid mapped to player id mapped to the last ms they struck it.</summary>
    private readonly Dictionary<string, Dictionary<string, long>> _hits = new(StringComparer.Ordinal);
    /// <summary>Creature uid mapped to the follow name of a tame that struck it, mapped to when.</summary>
    private readonly Dictionary<string, Dictionary<string, long>> _tameHits = new(StringComparer.Ordinal);
    /// <summary>Player and prefab mapped to the times of the kills credited to them in the last minute.</summary>
    private readonly Dictionary<string, Queue<long>> _recent = new(StringComparer.Ordinal);
    private readonly HashSet<string> _testing = new(StringComparer.Ordinal);

    private HashSet<string> _tracked = new(StringComparer.OrdinalIgnoreCase);
    private object? _trackedFor;
    private bool _pov;
    private Dictionary<string, string> _bosses = new(KnownBosses, StringComparer.OrdinalIgnoreCase);

    public KillCredit(QuestEngine quests, ContentService content, IAliveStore store, IAliveLog log, IClock clock, KillOptions? options = null)
    {
        _quests = quests ?? throw new ArgumentNullException(nameof(quests));
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _catalog = new QuestCatalog(_content);
        Options = options ?? new KillOptions();
    }

    /// <summary>The rules kills are judged by.</summary>
    public KillOptions Options { get; }

    /// <summary>Whether a tame's blow counts for its owner's jobs: only where a kill needs a blow at all.</summary>
    public bool TamesCount => Options.RequireHit && Options.TamesCountForJobs;

    /// <summary>Whether the game runs a creature for a player: (creature uid, platform id).</summary>
    public Func<string, string, bool>? RunsIt { get; set; }

    /// <summary>The follow name a tame carries, by its uid; empty when it follows nobody.</summary>
    public Func<string, string>? TameFollows { get; set; }

    /// <summary>The creatures the boards' made-up hunts are after, on top of the quests'.</summary>
    public Func<IReadOnlyCollection<string>>? ExtraTargets { get; set; }

    /// <summary>Whether Path of Valheiman reads creatures on this server.</summary>
    public Func<bool>? PovOn { get; set; }

    /// <summary>Whether a uid is one of ALIVE's own creatures, which are judged elsewhere.</summary>
    public Func<string, bool>? IsAliveCreature { get; set; }

    /// <summary>
    /// The bosses by the world key their death sets, as the game's prefabs say; the known ones
    /// stand for any the game did not say.
    /// </summary>
    public Dictionary<string, string> BossPrefabs
    {
        get => _bosses;
        set
        {
            var bosses = new Dictionary<string, string>(KnownBosses, StringComparer.OrdinalIgnoreCase);
            foreach (var boss in value ?? new Dictionary<string, string>()) bosses[boss.Key] = boss.Value;
            _bosses = bosses;
            Refresh();
        }
    }

    /// <summary>The game's creature prefabs some quest step or hunt is after.</summary>
    public IReadOnlyCollection<string> TrackedPrefabs
    {
        get
        {
            Follow();
            return _tracked;
        }
    }

    /// <summary>Goes up each time <see cref="TrackedPrefabs"/> changes.</summary>
    public int TrackedVersion
    {
        get
        {
            Follow();
            return _trackedVersion;
        }
    }

    private int _trackedVersion;

    /// <summary>Whether some step asks for a creature's Path of Valheiman traits, and the mod is here to tell them.</summary>
    public bool WantsPov
    {
        get
        {
            Follow();
            return _pov && PovOn?.Invoke() == true;
        }
    }

    /// <summary>Whether a quest step or a hunt is after this prefab.</summary>
    public bool Tracks(string prefab) => !string.IsNullOrEmpty(prefab) && TrackedPrefabs.Contains(prefab);

    /// <summary>Whether a player's own kills count at once (test mode).</summary>
    public bool TestKills(string platformId) => platformId != null && _testing.Contains(platformId);

    /// <summary>Turns test mode on or off for a player.</summary>
    public void SetTestKills(string platformId, bool on)
    {
        if (string.IsNullOrEmpty(platformId)) return;
        if (on) _testing.Add(platformId);
        else _testing.Remove(platformId);
    }

    /// <summary>
    /// Reads again which creatures the published quests, the boss steps and the boards' hunts are
    /// after, and moves <see cref="TrackedVersion"/> when that changed.
    /// </summary>
    public void Refresh()
    {
        PackLoadResult? pack = _content.Current;
        _trackedFor = pack;
        List<Objective> steps = pack is null ? new List<Objective>()
            : pack.Published.Values.Select(l => l.Definition).OfType<QuestDefinition>().SelectMany(q => q.Objectives).ToList();

        var tracked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Objective step in steps)
        {
            string prefab = step.Type switch
            {
                "kill" => Text(step, "target"),
                "defeat_boss" => _bosses.TryGetValue(Text(step, "boss"), out string? boss) ? boss : string.Empty,
                _ => string.Empty,
            };
            // Tags and ALIVE's own creatures are not the game's prefabs.
            if (prefab.Length > 0 && !prefab.StartsWith("tag:", StringComparison.Ordinal) && !prefab.StartsWith("alive:", StringComparison.Ordinal))
                tracked.Add(prefab);
        }
        IReadOnlyCollection<string> extra;
        try { extra = ExtraTargets?.Invoke() ?? Array.Empty<string>(); }
        catch (Exception failure)
        {
            _log.Failure("ALIVE kills: could not read the boards' hunts.", failure);
            extra = Array.Empty<string>();
        }
        foreach (string prefab in extra.Where(p => !string.IsNullOrEmpty(p))) tracked.Add(prefab);

        _pov = steps.Any(s => s.Type == "kill" && KillFilter.Of(s) is not null);
        if (tracked.SetEquals(_tracked)) return;
        _tracked = tracked;
        _trackedVersion++;
    }

    /// <summary>A watched creature seen near players, with how near the nearest one was.</summary>
    public void See(CreatureSighting sighting, double? nearest)
    {
        if (string.IsNullOrEmpty(sighting.Uid) || IsAliveCreature?.Invoke(sighting.Uid) == true) return;
        long now = NowMs();
        if (!_seen.TryGetValue(sighting.Uid, out Seen? seen))
        {
            // A creature first seen beside a player may have been spawned there.
            _seen[sighting.Uid] = seen = new Seen { FirstMs = now, Beside = nearest is double metres && metres < Options.SpawnedBesideMetres };
        }
        seen.LastMs = now;
        seen.Times++;
        // Traits read earlier stay known when a later reading has fewer.
        seen.Last = seen.Times == 1 ? sighting
            : new CreatureSighting(sighting.Uid, sighting.Prefab, sighting.X, sighting.Y, sighting.Z, sighting.Health, sighting.Revision, seen.Last.Traits.Then(sighting.Traits));
    }

    /// <summary>Forgets creatures not seen, and blows not struck, for longer than <see cref="KillOptions.HitKeepMs"/>.</summary>
    public void Sweep()
    {
        long now = NowMs();
        foreach (string uid in _seen.Where(s => now - s.Value.LastMs > Options.HitKeepMs).Select(s => s.Key).ToList()) _seen.Remove(uid);
        Prune(_hits, now);
        Prune(_tameHits, now);
        foreach (string key in _recent.Where(r => r.Value.Count == 0 || now - r.Value.Last() > 60_000).Select(r => r.Key).ToList()) _recent.Remove(key);
    }

    /// <summary>
    /// A player struck a creature: seen by the server crossing from their game
    /// (<paramref name="playerOwned"/>), or in their game's own word. A tame's blow for its owner
    /// is told by <paramref name="tame"/>.
    /// </summary>
    public void Hit(string uid, string platformId, bool tame = false, bool playerOwned = false)
    {
        if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(platformId)) return;
        long now = NowMs();
        if (tame)
        {
            // A tame's blow is kept under its owner's character name, as one the server saw is.
            string name = _store.FindPlayer(platformId)?.CharacterName ?? string.Empty;
            if (name.Length > 0) Keep(_tameHits, uid, name, now);
        }
        else
        {
            Keep(_hits, uid, platformId, now);
        }
        if (DebugLog.Server.On(DebugArea.Creatures))
            DebugLog.Server.Write(DebugArea.Creatures, platformId + (tame ? "'s tame" : string.Empty) + " struck " + uid
                + (playerOwned ? " (seen by the server)" : " (said by their game)"));
    }

    /// <summary>
    /// A player's game says its tame struck a creature. It counts when that game runs the tame and
    /// the tame follows the player's own character.
    /// </summary>
    public void TameSaid(string creatureUid, string tameUid, string platformId)
    {
        if (!TamesCount || string.IsNullOrEmpty(platformId) || RunsIt?.Invoke(tameUid, platformId) != true) return;
        string follow = TameFollows?.Invoke(tameUid) ?? string.Empty;
        string name = _store.FindPlayer(platformId)?.CharacterName ?? string.Empty;
        if (follow.Length == 0 || !string.Equals(follow, name, StringComparison.Ordinal)) return;
        TameHitBy(creatureUid, follow);
    }

    /// <summary>A tame following <paramref name="follow"/> struck a creature; false when tames do not count.</summary>
    public bool TameHitBy(string uid, string follow)
    {
        if (!TamesCount || string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(follow)) return false;
        Keep(_tameHits, uid, follow, NowMs());
        return true;
    }

    /// <summary>Who struck a creature lately.</summary>
    public IReadOnlyCollection<string> HittersOf(string uid)
    {
        long now = NowMs();
        return _hits.TryGetValue(uid ?? string.Empty, out Dictionary<string, long>? by)
            ? by.Where(h => now - h.Value <= Options.HitKeepMs).Select(h => h.Key).ToList()
            : Array.Empty<string>();
    }

    /// <summary>Forgets the blows on a creature that has been dealt with.</summary>
    public void ForgetHits(string uid)
    {
        if (uid is null) return;
        _hits.Remove(uid);
        _tameHits.Remove(uid);
        _seen.Remove(uid);
    }

    /// <summary>
    /// The players among <paramref name="near"/> whose tame struck the creature lately: the one
    /// player near whose character the tame follows. A follow name that fits nobody near, or more
    /// than one, counts for nobody.
    /// </summary>
    public IEnumerable<string> TameFollowersNear(string uid, string creature, double x, double y, double z, IReadOnlyList<string> near)
    {
        if (!TamesCount || !_tameHits.TryGetValue(uid ?? string.Empty, out Dictionary<string, long>? by) || near is null) return Array.Empty<string>();
        long now = NowMs();
        var names = near.Distinct(StringComparer.Ordinal)
            .Select(p => (Player: p, Name: _store.FindPlayer(p)?.CharacterName ?? string.Empty)).ToList();
        var owners = new List<string>();
        foreach (string follow in by.Where(t => now - t.Value <= Options.HitKeepMs).Select(t => t.Key))
        {
            var fits = names.Where(n => string.Equals(n.Name, follow, StringComparison.Ordinal)).Select(n => n.Player).ToList();
            if (fits.Count == 1)
            {
                owners.Add(fits[0]);
                continue;
            }
            // Nobody near to tell of it is only a line in the debug log.
            foreach (string player in fits)
                Record(player, "kill.tame_unclear", creature, uid,
                    "a tame following " + follow + " hurt it at " + Where(x, y, z) + "; " + fits.Count + " players near go by that name");
            if (fits.Count == 0 && DebugLog.Server.On(DebugArea.Creatures))
                DebugLog.Server.Write(DebugArea.Creatures, "a tame following " + follow + " hurt " + creature + " " + uid + " at " + Where(x, y, z) + ", but nobody near goes by that name");
        }
        return owners.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A watched creature died. Judges whether the death is believable, credits the players near
    /// who hurt it (or every player near, where a kill needs no blow), and the owners of the tames
    /// that hurt it for their jobs, and forgets it.
    /// </summary>
    public KillVerdict Died(CreatureSighting last, IReadOnlyList<PlayerAt> players, int? caughtBiome, int? spawnBiomes)
    {
        if (string.IsNullOrEmpty(last.Uid) || IsAliveCreature?.Invoke(last.Uid) == true) return KillVerdict.NotWatched;
        long now = NowMs();
        _seen.TryGetValue(last.Uid, out Seen? seen);
        CreatureTraits traits = seen is null ? last.Traits : seen.Last.Traits.Then(last.Traits);
        IReadOnlyCollection<string> struck = HittersOf(last.Uid);

        List<string> near = (players ?? Array.Empty<PlayerAt>())
            .Where(p => Distance(p.X, p.Y, p.Z, last.X, last.Y, last.Z) <= Options.CreditRadius)
            .Select(p => p.PlatformId).Distinct(StringComparer.Ordinal).ToList();
        List<string> owners = TameFollowersNear(last.Uid, last.Prefab, last.X, last.Y, last.Z, near).ToList();
        ForgetHits(last.Uid);
        if (near.Count == 0) return new KillVerdict(false, "nobody near", Array.Empty<string>(), 0, near);

        // The same for everyone near: was it watched long enough, in a land it lives in, among
        // few enough of its kind?
        string doubt = Doubt(last, seen, now, caughtBiome, spawnBiomes);
        var credited = new List<string>();
        var reasons = new List<string>();
        Func<string, bool> fits = p => Same(p, last.Prefab);
        foreach (string player in near)
        {
            bool testing = TestKills(player);
            if (doubt.Length > 0 && !testing)
            {
                // Only a player who was hunting it is told why it did not count.
                if (Steps(player, fits, null, false).Count > 0) Record(player, "kill.refused", last.Prefab, last.Uid, doubt);
                continue;
            }
            if (Options.RequireHit && !testing && !struck.Contains(player))
            {
                if (!owners.Contains(player) && Steps(player, fits, null, false).Count > 0)
                    Record(player, "kill.not_yours", last.Prefab, last.Uid, "they did not hurt it");
                continue;
            }
            credited.Add(player);
        }
        if (doubt.Length > 0) reasons.Add(credited.Count > 0 ? "for the others: " + doubt : doubt);
        // Anyone already credited is left out, so one player is never counted both ways.
        List<string> tameOnly = doubt.Length > 0 ? new List<string>() : owners.Where(p => !credited.Contains(p)).ToList();

        int moved = 0;
        foreach (string player in credited)
            moved += Credit(player, last.Prefab, last.Uid, last.X, last.Y, last.Z, traits, jobsOnly: false, reasons, TestKills(player) ? "kill.test" : "kill.credited", fits);
        // A tame's kill counts for its owner's jobs, once the death itself is believed.
        foreach (string owner in tameOnly)
            moved += Credit(owner, last.Prefab, last.Uid, last.X, last.Y, last.Z, traits, jobsOnly: true, reasons, "kill.credited", fits);

        if (DebugLog.Server.On(DebugArea.Creatures))
            DebugLog.Server.Write(DebugArea.Creatures, last.Prefab + " " + last.Uid + " died near " + string.Join(", ", near)
                + "; credited: " + (credited.Count == 0 ? "nobody" : string.Join(", ", credited)) + " (" + moved + " quest step(s))");
        return new KillVerdict(doubt.Length == 0 || credited.Count > 0, string.Join("; ", reasons), credited, moved, near, tameOnly);
    }

    /// <summary>A sentry killed a watched creature: it counts for nobody, and is forgotten.</summary>
    public void SentryKilled(CreatureSighting last, IReadOnlyList<PlayerAt> players)
    {
        if (string.IsNullOrEmpty(last.Uid)) return;
        ForgetHits(last.Uid);
        if (DebugLog.Server.On(DebugArea.Creatures))
            DebugLog.Server.Write(DebugArea.Creatures, last.Prefab + " " + last.Uid + " was killed by a sentry with "
                + (players?.Count(p => Distance(p.X, p.Y, p.Z, last.X, last.Y, last.Z) <= Options.CreditRadius) ?? 0) + " player(s) near; credited: nobody");
    }

    /// <summary>
    /// One of ALIVE's creatures died, judged by <see cref="CreatureService"/>: credits the players
    /// it names for steps after that creature, a tag it carries, or its base when it counts as its
    /// base, and the tames' owners for their jobs. Returns how many steps moved.
    /// </summary>
    public int CreditAlive(string uid, string creatureId, string isA, bool countsAsBase, IReadOnlyList<string> near,
                           double x, double y, double z, CreatureTraits? traits, IReadOnlyList<string>? tame)
    {
        CreatureDefinition? creature = AliveId.TryParse(creatureId, out AliveId id, out _)
            && _content.Current is { } pack && pack.Published.TryGetValue(id, out LoadedDefinition? loaded)
            ? loaded.Definition as CreatureDefinition : null;
        IReadOnlyList<string> tags = creature?.Envelope.Tags ?? Array.Empty<string>();
        bool Fits(string target) => Same(target, creatureId)
            || (target.StartsWith("tag:", StringComparison.Ordinal) && tags.Contains(target.Substring(4), StringComparer.Ordinal))
            || (countsAsBase && Same(target, isA));

        var reasons = new List<string>();
        int moved = 0;
        foreach (string player in (near ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal))
            moved += Credit(player, creatureId, uid, x, y, z, traits ?? CreatureTraits.Unknown, jobsOnly: false, reasons,
                TestKills(player) ? "kill.test" : "kill.credited", Fits, creature?.DefeatKey);
        foreach (string owner in (tame ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal))
            moved += Credit(owner, creatureId, uid, x, y, z, traits ?? CreatureTraits.Unknown, jobsOnly: true, reasons, "kill.credited", Fits, creature?.DefeatKey);
        return moved;
    }

    /// <summary>Why the death of a creature is not to be believed; empty when it is.</summary>
    private string Doubt(CreatureSighting last, Seen? seen, long now, int? caughtBiome, int? spawnBiomes)
    {
        // One first seen beside a player, or never seen at all, may have been spawned there.
        bool beside = seen is null || seen.Beside;
        double wait = beside ? Options.MinObservedLifetimeSec : Options.MinObservedLifetimeFarSec;
        if (wait > 0)
        {
            double watched = seen is null ? 0 : (now - seen.FirstMs) / 1000.0;
            if (watched < wait || (seen?.Times ?? 0) < Options.MinSnapshots)
                return "watched " + watched.ToString("0", CultureInfo.InvariantCulture) + " s of the " + wait.ToString("0", CultureInfo.InvariantCulture)
                       + " s needed for one first seen " + (beside ? "beside a player" : "farther off");
        }

        // Where the game says which lands it spawns in, it died in one of them.
        if (caughtBiome is int caught && spawnBiomes is int lands && lands != 0 && (caught & lands) == 0)
            return "it died in a land it does not live in";

        int zx = Zone(last.X), zz = Zone(last.Z);
        int alike = _seen.Values.Count(s => string.Equals(s.Last.Prefab, last.Prefab, StringComparison.OrdinalIgnoreCase)
                                            && Zone(s.Last.X) == zx && Zone(s.Last.Z) == zz);
        if (alike > Options.PopulationCeiling)
            return alike + " of its kind were alive in one place, more than the " + Options.PopulationCeiling + " believed";
        return string.Empty;
    }

    /// <summary>
    /// Moves one player's open kill and boss steps that the creature fits, one step per quest,
    /// under the kill rate; a tame's owner only on jobs. Returns how many moved.
    /// </summary>
    private int Credit(string platformId, string prefab, string uid, double x, double y, double z, CreatureTraits traits,
                       bool jobsOnly, List<string> reasons, string said, Func<string, bool> fits, string? defeatKey = null)
    {
        var steps = Steps(platformId, fits, defeatKey, jobsOnly);
        if (steps.Count == 0) return 0;

        long now = NowMs();
        string key = platformId + "\u001F" + prefab;
        if (!TestKills(platformId) && !UnderCeiling(key, now))
        {
            reasons.Add(platformId + " killed more than " + Options.KillsPerMinute + " a minute");
            Record(platformId, "kill.rate_ceiling", prefab, uid, "more than " + Options.KillsPerMinute + " a minute");
            return 0;
        }

        int moved = 0;
        string correlation = Guid.NewGuid().ToString("D");
        var why = new List<string>();
        foreach (var quest in steps.GroupBy(s => s.Instance.InstanceId))
        {
            foreach (var (instance, definition, objective) in quest)
            {
                if (!Counts(objective, traits, x, y, z, out string no))
                {
                    why.Add(definition.Envelope.DisplayName + ": " + no);
                    continue;
                }
                if (_quests.Progress(instance.InstanceId, objective.ObjectiveId, 1, definition.TurnInNpc.HasValue, correlation).Ok) moved++;
                // One death moves one step of a quest.
                break;
            }
        }
        // A test kill is under no ceiling, and fills none.
        if (moved > 0 && !TestKills(platformId)) _recent[key].Enqueue(now);
        if (moved > 0) Record(platformId, said, prefab, uid, moved + " quest step(s)" + (jobsOnly ? ", jobs only (a tame's kill)" : string.Empty));
        else if (why.Count > 0)
        {
            Record(platformId, "kill.refused", prefab, uid, string.Join("; ", why));
            reasons.Add(platformId + ": " + string.Join("; ", why));
        }
        return moved;
    }

    /// <summary>The player's open kill and boss steps the creature fits; a tame's owner only on jobs.</summary>
    private List<(QuestInstanceRecord Instance, QuestDefinition Quest, Objective Objective)> Steps(string platformId, Func<string, bool> fits, string? defeatKey, bool jobsOnly) =>
        Open(platformId)
            .Where(s => !jobsOnly || s.Instance.Job is not null)
            .Where(s => s.Objective.Type == "kill" ? fits(Text(s.Objective, "target"))
                : Same(Text(s.Objective, "boss"), defeatKey ?? string.Empty)
                  || (_bosses.TryGetValue(Text(s.Objective, "boss"), out string? boss) && fits(boss)))
            .ToList();

    /// <summary>The player's in-progress kill and boss steps that count now, at most 100 quests.</summary>
    private IEnumerable<(QuestInstanceRecord Instance, QuestDefinition Quest, Objective Objective)> Open(string platformId)
    {
        if (string.IsNullOrEmpty(platformId)) yield break;
        foreach (QuestInstanceRecord instance in _store.SearchQuestInstances(new QuestInstanceQuery
                 { PlatformId = platformId, States = new[] { QuestState.Active }, Limit = 100 }))
        {
            QuestDefinition? quest = JobViews.ForJob(_catalog.Find(instance.QuestId), instance);
            if (quest is null) continue;
            foreach (Objective objective in quest.Objectives)
            {
                if ((objective.Type == "kill" || objective.Type == "defeat_boss") && _quests.Counts(instance, objective.ObjectiveId))
                    yield return (instance, quest, objective);
            }
        }
    }

    /// <summary>Whether this creature is one the step counts: its level floor, its Path of Valheiman filter and its place.</summary>
    private static bool Counts(Objective objective, CreatureTraits traits, double x, double y, double z, out string why)
    {
        why = string.Empty;
        // A level floor reads in stars: level 2 is one star.
        if (objective.Args.TryGetValue("level_min", out object? floor) && floor is long level && Math.Max(1, traits.Level) < level)
        {
            why = "it had " + KillFilter.Stars(Math.Max(1, traits.Level) - 1) + "; the step wants " + KillFilter.Stars((int)level - 1) + " or more";
            return false;
        }
        if (KillFilter.Of(objective) is { } filter && !filter.Fits(traits, out why)) return false;
        if (objective.Area?.Center is { Count: >= 3 } && !QuestObjectives.Inside(objective.Area, x, y, z))
        {
            why = "it died outside the step's area";
            return false;
        }
        return true;
    }

    /// <summary>Whether the player is under the kill rate for this kind: a sliding minute.</summary>
    private bool UnderCeiling(string key, long now)
    {
        if (!_recent.TryGetValue(key, out Queue<long>? times)) _recent[key] = times = new Queue<long>();
        while (times.Count > 0 && now - times.Peek() > 60_000) times.Dequeue();
        return times.Count < Options.KillsPerMinute;
    }

    private static void Keep(Dictionary<string, Dictionary<string, long>> blows, string uid, string by, long now)
    {
        if (!blows.TryGetValue(uid, out Dictionary<string, long>? of)) blows[uid] = of = new Dictionary<string, long>(StringComparer.Ordinal);
        of[by] = now;
    }

    private void Prune(Dictionary<string, Dictionary<string, long>> blows, long now)
    {
        foreach (string uid in blows.Keys.ToList())
        {
            Dictionary<string, long> of = blows[uid];
            foreach (string by in of.Where(b => now - b.Value > Options.HitKeepMs).Select(b => b.Key).ToList()) of.Remove(by);
            if (of.Count == 0) blows.Remove(uid);
        }
    }

    /// <summary>Reads the tracked prefabs again when the content was reloaded.</summary>
    private void Follow()
    {
        if (!ReferenceEquals(_content.Current, _trackedFor)) Refresh();
    }

    /// <summary>Notes a judgement in the player's activity; a note that cannot be written is logged and let be.</summary>
    private void Record(string platformId, string eventName, string subject, string uid, string detail)
    {
        try
        {
            _store.AppendActivity(new ActivityEntry
            {
                AtUnixMs = NowMs(),
                PlatformId = platformId,
                Category = ActivityCategory.Quest,
                Event = eventName,
                SubjectId = subject,
                SubjectSub = uid,
                Detail = detail,
                Correlation = string.Empty,
            });
        }
        catch (Exception failure)
        {
            _log.Failure("ALIVE kills: a kill could not be recorded in the activity log.", failure);
        }
    }

    private static string Text(Objective objective, string name) =>
        objective.Args.TryGetValue(name, out object? value) && value is string text ? text : string.Empty;

    /// <summary>An empty first name matches nothing; otherwise case-blind, like prefab names.</summary>
    private static bool Same(string a, string b) => a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static double Distance(double ax, double ay, double az, double bx, double by, double bz)
    {
        double dx = ax - bx, dy = ay - by, dz = az - bz;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    private static int Zone(double at) => (int)Math.Floor((at + ZoneMetres / 2) / ZoneMetres);

    private static string Where(double x, double y, double z) =>
        x.ToString("0", CultureInfo.InvariantCulture) + ", " + y.ToString("0", CultureInfo.InvariantCulture) + ", " + z.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>The clock's value is taken as UTC whatever its Kind.</summary>
    private long NowMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
}
