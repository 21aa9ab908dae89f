using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Life;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;

namespace ALIVE.Server.World;

/// <summary>
/// NPC-NPC talks: starts a talk when its speakers are together and a player can hear them, or when a story
/// asks for it, puts the lines into the speakers' mouths one after the other, and holds the speakers facing
/// each other while the talk plays (LIFE-29).
/// </summary>
public sealed class NpcTalks
{
    /// <summary>How near the speakers must be for a talk that plays when they meet.</summary>
    public const double MeetWithin = 6;
    /// <summary>
    /// How near the speakers must be for a talk a player comes near to, or one a story keeps waiting
    /// for a player (LIFE-29).
    /// </summary>
    public const double TogetherWithin = 12;
    /// <summary>
    /// How near the speakers must be for a talk a story starts at once; also the most seconds one line
    /// is given (LIFE-29).
    /// </summary>
    public const double AtOnceWithin = 30;
    /// <summary>
    /// The pause before the first line, and the extra hold after the last one; also the time between
    /// two looks for talks to start.
    /// </summary>
    public const long FirstLineAfterMs = 1000;
    /// <summary>
    /// The length of one hold that turns an NPC toward the player it is in conversation with
    /// (LIFE-29 Q.8).
    /// </summary>
    public const long ConversationHoldMs = 5000;
    /// <summary>
    /// The per-player counters that remember which talks are kept waiting for their speakers to come
    /// together - the talk's id follows the prefix, and 0 clears it (LIFE-29 Q.10).
    /// </summary>
    public const string WaitingPrefix = "talk_waiting:";

    /// <summary>
    /// A hold's face that is a player: the platform id follows the prefix, and the face is where that
    /// player is now (LIFE-29 Q.4).
    /// </summary>
    public const string PlayerFace = "player:";

    /// <summary>How far from a held NPC players are told about the hold (LIFE-29 Q.4).</summary>
    public const double HoldTold = 100;
    /// <summary>
    /// The least time between two tellings of the same hold (LIFE-29, Q.4).
    /// </summary>
    public const long HoldAgainMs = 2000;

    private readonly ContentService _content;
    private readonly NpcPlacements _placements;
    private readonly IAliveStore _store;
    private readonly NpcLife _life;
    private readonly IAliveLog _log;
    private readonly IClock _clock;

    private long _tickAtMs;
    private long _lookAtMs;
    private readonly List<Playing> _playing = new();
    private readonly Dictionary<string, long> _playedMs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _heardMs = new(StringComparer.Ordinal);

    /// <summary>
    /// Who is kept waiting for each talk's speakers to come together: platform, then the talks waiting
    /// for them (LIFE-29 Q.10). Mirrors the per-player counters, which are what keep the wait after a
    /// restart.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _waiting = new(StringComparer.Ordinal);

    /// <summary>
    /// Talks already played since this server started, so the first play of each is logged once
    /// (LIFE-29 Q.18).
    /// </summary>
    private readonly HashSet<string> _said = new(StringComparer.Ordinal);

    /// <summary>What each speaker's client was last told about a hold, so a change is the only news sent.</summary>
    private readonly Dictionary<long, (string Stamp, long AtMs, string Uid, double X, double Y, double Z)> _told = new();

    private List<NpcTalkDefinition> _talks = new();
    private long _talksAt = -1;

    public NpcTalks(ContentService content, NpcPlacements placements, IAliveStore store, NpcLife life, IAliveLog log, IClock clock)
    {
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _placements = placements ?? throw new ArgumentNullException(nameof(placements));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _life = life ?? throw new ArgumentNullException(nameof(life));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>Pushes one message to one platform's player (LIFE-29).</summary>
    public Action<string, IWireMessage>? Push { get; set; }

    /// <summary>Turns a line into what is said to a platform's player (LIFE-29 Q.4).</summary>
    public Func<string, string, string>? Words { get; set; }

    /// <summary>Whether a player's client will be told which clone is which (LIFE-29 Q.4).</summary>
    public Func<string, bool>? UnderstandsHolds { get; set; }

    /// <summary>
    /// The NPC-to-player conversations going on now: the platform, then the NPC it talks to. Such an NPC
    /// is held facing that player (LIFE-29 Q.4).
    /// </summary>
    public Func<IEnumerable<(string PlatformId, string NpcId)>>? Conversations { get; set; }

    /// <summary>The current server time, in the unix milliseconds the clone positions use; only ever for ordering, never sent.</summary>
    public long NowMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>
    /// The NPC-NPC talks the published content holds, in id order (LIFE-29 Q.9, Q.14). Cached until the
    /// content changes.
    /// </summary>
    public IReadOnlyList<NpcTalkDefinition> Talks()
    {
        long generation = _content.Generation;
        // _talksAt starts at -1, so the first call always builds the list. After that, the list is
        // rebuilt only when the content generation changes.
        if (generation == _talksAt) return _talks;
        PackLoadResult? pack = _content.Current;
        _talks = pack is null ? new List<NpcTalkDefinition>()
            : pack.Published.Values.Select(l => l.Definition).OfType<NpcTalkDefinition>()
                  .OrderBy(t => t.Id.ToString(), StringComparer.Ordinal).ToList();
        _talksAt = generation;
        return _talks;
    }

    /// <summary>Whether a speaking NPC is already in a talk; two talks never act the same clone at once (LIFE-29 Q.8).</summary>
    public bool Busy(long placementId) => _playing.Exists(p => p.Cast.Exists(c => c.PlacementId == placementId));

    /// <summary>The talks being played right now, oldest first, by id (LIFE-29 Q.12).</summary>
    public IReadOnlyList<string> PlayingNow => _playing.Select(p => p.Talk.Id.ToString()).ToList();

    /// <summary>
    /// Starts a talk a story asked for, for a platform, or keeps it waiting (LIFE-29 Q.21). A talk this
    /// server does not have is logged and skipped - never an error to the player.
    /// </summary>
    public void Start(string talkId, string? platformId)
    {
        if (string.IsNullOrEmpty(talkId)) return;
        NpcTalkDefinition? talk = Talks().FirstOrDefault(t => string.Equals(t.Id.ToString(), talkId, StringComparison.Ordinal));
        if (talk is null)
        {
            _log.Warning($"ALIVE talks: the story started '{talkId}', which this server does not have.");
            return;
        }
        if (!talk.StartedAtOnce)
        {
            // Kept, not started: the counter keeps the wait after a restart (LIFE-29 Q.10); the talk
            // starts the next time its speakers are together near this player.
            if (string.IsNullOrEmpty(platformId)) return;
            // The counter is written only when the talk is newly kept, so asking again does not
            // write again.
            if (Waiting(platformId).Add(talk.Id.ToString()))
                _store.SetCounter(platformId, WaitingPrefix + talk.Id, 1);
            if (DebugLog.Server.On(DebugArea.Life)) DebugLog.Server.Write(DebugArea.Life, $"the story started {Talked(talk)} for {platformId}: kept until they next come within {talk.Heard.ToString(CultureInfo.InvariantCulture)} m of its speakers together");
            return;
        }
        if (DebugLog.Server.On(DebugArea.Life)) DebugLog.Server.Write(DebugArea.Life, $"the story started {Talked(talk)} for {platformId ?? "?"}: at once, where its speakers are");
        // The same talk is already playing, so a second start is ignored.
        if (_playing.Exists(p => p.Talk.Id == talk.Id)) return; // the world asked twice; one talk has one cast at a time
        List<NpcPlacementRecord>? cast = Cast(talk);
        if (cast is null)
        {
            _log.Info($"ALIVE talks: '{talk.Envelope.DisplayName}' was not played: not all of its speakers are placed in this world.");
            return;
        }
        if (Spread(cast) > AtOnceWithin)
        {
            _log.Info($"ALIVE talks: '{talk.Envelope.DisplayName}' was not played: its speakers are not within {AtOnceWithin.ToString(CultureInfo.InvariantCulture)} m of each other.");
            return;
        }
        // The talk is silently not played when one of its speakers is already in another talk, so
        // no clone is cast twice.
        if (cast.Exists(c => Busy(c.PlacementId))) return; // one of them is mid-talk
        Play(talk, cast, NowMs());
    }

    /// <summary>Drives the kept waits and the talks being played; called once per turn of the NPC loop.</summary>
    public void Tick()
    {
        long now = NowMs();
        // This runs at most every 250 ms. _tickAtMs starts at 0, so the first turn always runs.
        if (now < _tickAtMs) return;
        _tickAtMs = now + 250;
        Action<string, IWireMessage>? push = Push;
        // Without a way to push, no line is said, no talk is looked for, and no hold is told.
        // Playing talks stay where they are.
        if (push is null) return; // nobody could be told a line; a talk waits for one
        List<(string PlatformId, double X, double Y, double Z)> listeners = _life.Listeners();

        foreach (Playing playing in _playing)
        {
            // This is a while loop, not an if, because after a slow turn several lines can be due
            // at once. They are all said, in order, before the talk can be removed.
            while (playing.Next < playing.Schedule.Count && playing.Schedule[playing.Next].AtMs <= now)
                SayLine(playing, playing.Schedule[playing.Next++].Line, listeners, push, now);
        }
        // A talk leaves the list as soon as its last line has run. From then on, its speakers'
        // holds drop out of Holds() and are released on this same tick.
        _playing.RemoveAll(p => now >= p.EndMs);

        if (now >= _lookAtMs)
        {
            // Talks to start are looked for once a second, not on every 250 ms tick.
            _lookAtMs = now + FirstLineAfterMs;
            Look(listeners, now);
        }

        TellHolds(listeners, push, now);
    }

    /// <summary>Starts the talks whose speakers are together with a player to hear them.</summary>
    private void Look(List<(string PlatformId, double X, double Y, double Z)> listeners, long now)
    {
        bool debug = DebugLog.Server.On(DebugArea.Life);
        if (listeners.Count == 0)
        {
            if (debug) DebugLog.Server.Changed(DebugArea.Life, "talks", "talks: none can play: no player whose game shows NPCs' lines (ALIVE 0.51 or later) is in the world");
            return;
        }
        if (debug) DebugLog.Server.Changed(DebugArea.Life, "talks", $"talks: {Talks().Count.ToString(CultureInfo.InvariantCulture)} published; listening for players near their speakers");
        foreach (NpcTalkDefinition talk in Talks())
        {
            if (_playing.Exists(p => p.Talk.Id == talk.Id)) continue;
            string key = "talk:" + talk.Id;
            // A talk a story kept waiting for a player near it plays whatever else it says; one that
            // neither plays when they meet nor when a player comes near waits for a story (LIFE-29 Q.21).
            bool kept = listeners.Exists(l => Waiting(l.PlatformId).Contains(talk.Id.ToString()));
            if (!kept && !talk.WhenTheyMeet && !talk.WhenAPlayerComesNear)
            {
                if (debug) DebugLog.Server.Changed(DebugArea.Life, key, $"{Talked(talk)} waits: only the story starts it, and nobody near is waiting for it");
                continue;
            }
            List<NpcPlacementRecord>? cast = Cast(talk);
            if (cast is null)
            {
                if (debug) DebugLog.Server.Changed(DebugArea.Life, key, $"{Talked(talk)} cannot play: {Unplaced(talk)} not placed in this world, or has no object yet");
                continue;
            }
            if (cast.Exists(c => Busy(c.PlacementId)))
            {
                if (debug) DebugLog.Server.Changed(DebugArea.Life, key, $"{Talked(talk)} waits: one of its speakers is in another talk");
                continue;
            }
            double spread = Spread(cast);
            List<string> near = listeners.Where(l => Hears(cast, l, talk.Heard)).Select(l => l.PlatformId).ToList();
            if (near.Count == 0)
            {
                if (debug) DebugLog.Server.Changed(DebugArea.Life, key, $"{Talked(talk)} waits: no player within {talk.Heard.ToString(CultureInfo.InvariantCulture)} m of its speakers{Nearest(cast, listeners)}");
                continue;
            }
            // AgainAfter is in seconds, so 90 becomes 90,000 ms.
            long again = talk.AgainAfter * FirstLineAfterMs;
            // A talk plays in three cases. The first is when a nearby player is kept waiting for
            // it and its speakers are within 12 m. The second is when it plays on meeting, its
            // speakers are within 6 m, and it has not played for AgainAfter seconds. The third is
            // when it plays as a player comes near, its speakers are within 12 m, and some nearby
            // player has not heard it for AgainAfter seconds.
            bool play = (spread <= TogetherWithin && near.Exists(w => Waiting(w).Contains(talk.Id.ToString())))
                      || (talk.WhenTheyMeet && spread <= MeetWithin && now - Played(talk) >= again)
                      || (talk.WhenAPlayerComesNear && spread <= TogetherWithin && near.Exists(w => now - Heard(talk, w) >= again));
            if (debug) DebugLog.Server.Changed(DebugArea.Life, key, (play ? $"{Talked(talk)} plays for {string.Join(", ", near)}" : $"{Talked(talk)} waits: {Why(talk, spread, near, kept, now, again)}") + $" (speakers {spread.ToString("0.0", CultureInfo.InvariantCulture)} m apart)");
            if (play) Play(talk, cast, now);
        }
    }

    /// <summary>Which talk, in words, for the log: by name and id.</summary>
    private static string Talked(NpcTalkDefinition talk) => $"talk \"{talk.Envelope.DisplayName}\" ({talk.Id})";

    /// <summary>Which speakers are not placed, and why - the two different fixes, in one phrase (LIFE-29 Q.19).</summary>
    private string Unplaced(NpcTalkDefinition talk)
    {
        IReadOnlyList<NpcPlacementRecord> all = _store.Placements(false);
        List<string> missing = talk.Speakers.Where(s => !all.Any(p => p.Enabled && p.ZdoId.Length > 0 && string.Equals(p.NpcId, s.ToString(), StringComparison.Ordinal)))
            .Select(s => NameOf(s) + (all.Any(p => string.Equals(p.NpcId, s.ToString(), StringComparison.Ordinal)) ? " (placed, but no object yet or off)" : string.Empty)).ToList();
        // This is the fallback wording when every speaker has an enabled placement with an object.
        return missing.Count == 0 ? "a speaker is" : string.Join(", ", missing) + (missing.Count == 1 ? " is" : " are");
    }

    /// <summary>
    /// The player nearest to any speaker, for the log. The distance is rounded up to 5 m, so 12.3 m
    /// is logged as "about 15 m".
    /// </summary>
    private string Nearest(List<NpcPlacementRecord> cast, List<(string PlatformId, double X, double Y, double Z)> listeners)
    {
        if (listeners.Count == 0) return string.Empty;
        double best = double.MaxValue; string who = string.Empty;
        foreach ((string id, double x, double y, double z) in listeners)
            foreach (NpcPlacementRecord c in cast)
            {
                double d = Sq(_life.Position(c), (x, y, z));
                if (d < best) { best = d; who = id; }
            }
        return who.Length == 0 ? string.Empty : $" (nearest: {who}, about {((int)Math.Ceiling(Math.Sqrt(best) / 5) * 5).ToString(CultureInfo.InvariantCulture)} m)";
    }

    /// <summary>A unix time as a local clock time, for a debug line.</summary>
    private static string Clock(long unixMs) => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>What holds a waiting talk back, for the log (LIFE-29 Q.20).</summary>
    private string Why(NpcTalkDefinition talk, double spread, List<string> near, bool kept, long now, long again)
    {
        List<string> parts = new();
        string far = spread.ToString("0.0", CultureInfo.InvariantCulture) + " m";
        if (kept) parts.Add($"kept by the story for a player, but its speakers are {far} apart (they must be within {TogetherWithin.ToString(CultureInfo.InvariantCulture)} m)");
        if (talk.WhenTheyMeet)
        {
            long last = Played(talk);
            // Distance is checked first, then whether it ever played, then when it may play again.
            parts.Add(spread > MeetWithin ? $"when they meet: they are {far} apart (it needs {MeetWithin.ToString(CultureInfo.InvariantCulture)} m)"
                : last <= 0 ? "when they meet: it has not played yet"
                : $"when they meet: it played at {Clock(last)}; it plays again from {Clock(last + talk.AgainAfter * FirstLineAfterMs)}");
        }
        if (talk.WhenAPlayerComesNear)
            parts.Add(spread > TogetherWithin ? $"when a player comes near: they are {far} apart (it needs {TogetherWithin.ToString(CultureInfo.InvariantCulture)} m)"
                : $"when a player comes near: {string.Join(", ", near)} heard it in the last {talk.AgainAfter.ToString(CultureInfo.InvariantCulture)} s");
        return parts.Count == 0 ? "nothing plays it now" : string.Join("; ", parts);
    }

    /// <summary>
    /// What each NPC is held to face right now: the speakers of the talks being played, then NPCs in
    /// conversation with a player, facing that player (LIFE-29 Q.4, Q.8).
    /// </summary>
    public IReadOnlyDictionary<long, TalkHold> Holds()
    {
        Dictionary<long, TalkHold> holds = new();
        foreach (Playing talk in _playing)
            foreach (KeyValuePair<long, TalkHold> hold in talk.Holds) holds[hold.Key] = hold.Value;
        Func<IEnumerable<(string PlatformId, string NpcId)>>? conversations = Conversations;
        if (conversations is null) return holds;
        long now = NowMs();
        long slot = now / ConversationHoldMs;
        foreach ((string platformId, string npcId) in conversations())
        {
            NpcDefinition? npc = _placements.Npc(npcId);
            if (npc is null || npc.NpcKind != NpcKind.Person) continue;
            NpcPlacementRecord? placement = NearestPlacement(npcId, platformId);
            // Talk holds are put in first and are never replaced here, so a speaker in a talk
            // keeps facing its partner even while a player talks to it.
            if (placement is null || holds.ContainsKey(placement.PlacementId)) continue;
            // The hold runs to the end of the next five-second slot, so it is always 5 to 10 s
            // ahead. For example, at now = 12,300 ms the slot is 2 and the hold runs until 20,000
            // ms. Its face time of 0 is in the past, so Tenths gives 0 and the face starts at
            // once. The stamp changes with each slot, which makes TellHolds send it again.
            holds[placement.PlacementId] = new TalkHold((slot + 2) * ConversationHoldMs, new[] { (0L, PlayerFace + platformId) },
                "c:" + platformId + ":" + slot.ToString(CultureInfo.InvariantCulture));
        }
        return holds;
    }

    /// <summary>What keeps a talk from playing in this world, in words for its author.</summary>
    public IEnumerable<string> Warnings(NpcTalkDefinition talk)
    {
        if (talk is null) yield break;
        List<NpcPlacementRecord> placed = new();
        foreach (AliveId speaker in talk.Speakers)
        {
            // Only enabled placements count here, and the first one found for each speaker is
            // taken, whether or not it has an object yet.
            NpcPlacementRecord? placement = _store.Placements(false).FirstOrDefault(p => p.Enabled && string.Equals(p.NpcId, speaker.ToString(), StringComparison.Ordinal));
            if (placement is null)
            {
                yield return $"Warning /speakers: “{NameOf(speaker)}” is not placed in this world, so the talk cannot play yet.";
                // Only the first unplaced speaker is named, and the rest of the checks are
                // skipped, because the talk cannot play at all.
                yield break;
            }
            placed.Add(placement);
        }
        if (talk.WhenTheyMeet && !Together(placed, MeetWithin))
            yield return $"Warning /plays/when_they_meet: their days never bring all of them within {MeetWithin.ToString(CultureInfo.InvariantCulture)} m of each other, so it never plays when they meet. Give them a spot and a time in common (Their day).";
        if (talk.WhenAPlayerComesNear && !Together(placed, TogetherWithin))
            yield return $"Warning /plays/when_a_player_comes_near: their days never bring them within {TogetherWithin.ToString(CultureInfo.InvariantCulture)} m of each other, so a player coming near never hears it.";
    }

    /// <summary>Tells the clients near each held NPC what it is facing (LIFE-29 Q.4).</summary>
    private void TellHolds(List<(string PlatformId, double X, double Y, double Z)> listeners, Action<string, IWireMessage> push, long now)
    {
        Func<string, bool>? understands = UnderstandsHolds;
        if (understands is null) return;
        IReadOnlyDictionary<long, TalkHold> holds = Holds();
        // A hold that is no longer given is released by sending a message with only the Uid. It
        // goes to players near where the NPC was when the hold was last sent, because the
        // placement may be gone by now.
        foreach (long gone in _told.Keys.Where(k => !holds.ContainsKey(k)).ToList())
        {
            (string _, long _, string uid, double x, double y, double z) = _told[gone];
            _told.Remove(gone);
            Tell(new NpcHold { Uid = uid }, (x, y, z), listeners, understands, push);
        }
        foreach (KeyValuePair<long, TalkHold> given in holds)
        {
            // The same stamp is sent again once HoldAgainMs has passed, so a face that is a player
            // follows that player as they move at least every two seconds.
            if (_told.TryGetValue(given.Key, out (string Stamp, long AtMs, string Uid, double X, double Y, double Z) sent)
                && sent.Stamp == given.Value.Stamp && now - sent.AtMs < HoldAgainMs) continue;
            NpcPlacementRecord? placement = _store.Placement(given.Key);
            if (placement is null || placement.ZdoId.Length == 0) continue;
            (double x, double y, double z) = _life.Position(placement);
            List<(ushort At, string Face)> points = new();
            foreach ((long on, string to) in given.Value.Faces)
            {
                string? face = Face(to);
                if (face is null) continue;
                // A face whose time has passed gets 0, the same as one that starts now.
                ushort tenths = Tenths(on - now);
                // Two points that both start now: the later one replaces the earlier.
                if (tenths == 0 && points.Count > 0 && points[points.Count - 1].At == 0) points[points.Count - 1] = ((ushort)0, face);
                else points.Add((tenths, face));
            }
            // At least one tenth, so a hold that is due to end is still sent with a length.
            NpcHold message = new() { Uid = placement.ZdoId, ForTenths = Math.Max((ushort)1, Tenths(given.Value.UntilMs - now)), Faces = points };
            Tell(message, (x, y, z), listeners, understands, push);
            _told[given.Key] = (given.Value.Stamp, now, placement.ZdoId, x, y, z);
        }
    }

    /// <summary>Says a change in holding to the players near the NPC whose game knows the NPCs' clone IDs (LIFE-29 Q.4, Q.18).</summary>
    private static void Tell(NpcHold message, (double X, double Y, double Z) at, List<(string PlatformId, double X, double Y, double Z)> listeners,
        Func<string, bool> understands, Action<string, IWireMessage> push)
    {
        foreach ((string to, double x, double y, double z) in listeners)
            if (Sq(at, (x, y, z)) <= 100 * 100 && understands(to)) push(to, message);
    }

    /// <summary>
    /// What to face: a player's face becomes the point where that player is now, or null when they are
    /// not in the world; any other face is passed on as it is (LIFE-29 Q.4).
    /// </summary>
    private string? Face(string face)
    {
        if (!face.StartsWith(PlayerFace, StringComparison.Ordinal)) return face;
        // With no world, or with the player not in it, the face is dropped from the hold.
        if (_placements.World is not { } world) return null;
        string platform = face.Substring(PlayerFace.Length);
        if (!world.TryGetPlayer(platform, out double x, out _, out double z, out double yaw)) return null;
        return LifeHold.Point(x, z);
    }

    /// <summary>Tenths of a second, saturating at the wire's sixty-five seconds (LIFE-29 Q.25).</summary>
    private static ushort Tenths(long ms) => (ushort)Math.Max(0, Math.Min(ushort.MaxValue, ms / 100));

    /// <summary>
    /// Starts a talk now. It lays out when each line is said, builds what each speaker faces, and
    /// records the time as the talk's last play.
    /// </summary>
    private void Play(NpcTalkDefinition talk, List<NpcPlacementRecord> cast, long now)
    {
        List<(long AtMs, int Line)> schedule = new();
        // Lines start one after another, and the first one waits a second. For lines of 2 s, 0.5 s
        // and 45 s, they start at now+1000, now+3000 and now+4000, and the talk ends at now+34000,
        // because 0.5 is raised to 1 and 45 is cut to 30.
        long at = now + FirstLineAfterMs;
        for (int i = 0; i < talk.Lines.Count; i++)
        {
            schedule.Add((at, i));
            // Each line runs its own seconds, at least one and at most thirty, before the next one starts.
            at += (long)(Math.Max(1, Math.Min(AtOnceWithin, talk.Lines[i].Seconds)) * 1000);
        }
        long end = at;
        // What each speaker faces, line by line, held until a moment after the last line (LIFE-29 Q.4, Q.8).
        string stamp = "t:" + talk.Id + ":" + now.ToString(CultureInfo.InvariantCulture);
        Dictionary<long, TalkHold> holds = new();
        for (int i = 0; i < talk.Speakers.Count; i++)
        {
            // cast[i] is the placement of talk.Speakers[i], because Cast() builds the list in
            // speaker order.
            NpcPlacementRecord me = cast[i];
            List<(long At, string Face)> faces = new();
            for (int l = 0; l < talk.Lines.Count; l++)
            {
                // On their own line a speaker faces the one they speak to; on another's line, the one speaking.
                int speaker = Index(talk, talk.Lines[l].Who);
                if (speaker < 0) continue;
                int target = speaker == i ? Other(talk, l, i) : speaker;
                if (target < 0 || target == i) continue;
                string clone = cast[target].ZdoId;
                if (faces.Count == 0 || !string.Equals(faces[faces.Count - 1].Face, clone, StringComparison.Ordinal))
                    faces.Add((l == 0 ? now : schedule[l].AtMs, clone));
            }
            // The hold outlasts the last line by one FirstLineAfterMs, so this holds until
            // now+35000 in the example above.
            holds[me.PlacementId] = new TalkHold(end + FirstLineAfterMs, faces, stamp);
        }
        _playing.Add(new Playing(talk, cast, schedule, end, holds));
        // Kept only in memory, like _heardMs. After a restart every talk may play again at once,
        // while the waits from their counters are kept.
        _playedMs[talk.Id.ToString()] = now;
        if (DebugLog.Server.On(DebugArea.Life)) DebugLog.Server.Write(DebugArea.Life, $"{Talked(talk)} starts: {string.Join(", ", cast.Select(c => $"#{c.PlacementId.ToString(CultureInfo.InvariantCulture)} {c.NpcId} (object {c.ZdoId})"))}; {talk.Lines.Count.ToString(CultureInfo.InvariantCulture)} line(s) over {((end - now) / FirstLineAfterMs).ToString(CultureInfo.InvariantCulture)} s");
        if (_said.Add(talk.Id.ToString()))
            _log.Info($"ALIVE talks: '{talk.Envelope.DisplayName}' plays (the first time since the server started).");
    }

    /// <summary>Says one line to the players who can hear it, and marks that they heard the talk.</summary>
    private void SayLine(Playing playing, int index, List<(string PlatformId, double X, double Y, double Z)> listeners,
        Action<string, IWireMessage> push, long now)
    {
        NpcTalkDefinition talk = playing.Talk;
        NpcTalkLine line = talk.Lines[index];
        int speaker = Index(talk, line.Who);
        if (speaker < 0) return;
        NpcPlacementRecord who = playing.Cast[speaker];
        (double sx, double sy, double sz) = _life.Position(who);

        // The words are put for one platform, the nearest within hearing: the platforms can differ in
        // their language (LIFE-29 Q.13).
        string? to = null; double best = double.MaxValue;
        foreach ((string platformId, double x, double y, double z) in listeners)
        {
            double d = Sq((sx, sy, sz), (x, y, z));
            // Only players within hearing of this line's speaker count here. Of those, the nearest
            // one decides the wording.
            if (d > talk.Heard * talk.Heard || d >= best) continue;
            best = d; to = platformId;
        }
        // Everyone within hearing of a speaker has now heard the talk.
        foreach ((string platformId, double x, double y, double z) in listeners)
            if (Hears(playing.Cast, (platformId, x, y, z), talk.Heard))
            {
                _heardMs[HeardKey(talk, platformId)] = now;
                // The wait the story kept is over (LIFE-29 Q.9).
                if (Waiting(platformId).Remove(talk.Id.ToString()))
                    _store.SetCounter(platformId, WaitingPrefix + talk.Id, 0);
            }
        if (to is null)
        {
            if (DebugLog.Server.On(DebugArea.Life)) DebugLog.Server.Write(DebugArea.Life, $"{Talked(talk)} line {(index + 1).ToString(CultureInfo.InvariantCulture)} by {NameOf(line.Who)}: nobody within {talk.Heard.ToString(CultureInfo.InvariantCulture)} m of them; not sent");
            return;
        }

        string spoken = Words?.Invoke(to, line.Say) ?? line.Say;
        // A line that words up to blank is not sent, but the players near the cast are still
        // marked as having heard the talk.
        if (spoken.Trim().Length == 0) return;
        if (DebugLog.Server.On(DebugArea.Life)) DebugLog.Server.Write(DebugArea.Life, $"{Talked(talk)} line {(index + 1).ToString(CultureInfo.InvariantCulture)}/{talk.Lines.Count.ToString(CultureInfo.InvariantCulture)} by {NameOf(line.Who)} (#{who.PlacementId.ToString(CultureInfo.InvariantCulture)}): \"{spoken}\"" + (line.Gesture.Length > 0 ? $" ({line.Gesture})" : string.Empty));
        // Held a little longer than the line runs, between three and thirty seconds (LIFE-29 Q.8).
        byte holdSeconds = (byte)Math.Max(3, Math.Min(30, (int)Math.Ceiling(line.Seconds) + 2));
        _life.Send(who.ZdoId, spoken, line.Gesture, talk.Heard, holdSeconds, (sx, sy, sz), listeners, push);
    }

    /// <summary>
    /// The placements that play a talk's speakers, one each in the talk's own order, or null when one of
    /// them is not placed with an object (LIFE-29 Q.2). Where a speaker is placed more than once, the
    /// placement nearest the first speaker is taken.
    /// </summary>
    private List<NpcPlacementRecord>? Cast(NpcTalkDefinition talk)
    {
        List<NpcPlacementRecord> placed = _store.Placements(false).Where(p => p.Enabled && p.ZdoId.Length > 0).ToList();
        List<NpcPlacementRecord> cast = new();
        (double X, double Y, double Z)? first = null;
        foreach (AliveId speaker in talk.Speakers)
        {
            string id = speaker.ToString();
            List<NpcPlacementRecord> of = placed.Where(p => string.Equals(p.NpcId, id, StringComparison.Ordinal)).ToList();
            if (of.Count == 0) return null;
            // The first speaker's first placement fixes the place; the others are taken nearest to it.
            NpcPlacementRecord pick = first is null ? of[0] : of.OrderBy(p => Sq(_life.Position(p), first.Value)).First();
            (double X, double Y, double Z) at = first ?? _life.Position(pick);
            first ??= at;
            cast.Add(pick);
        }
        return cast;
    }

    /// <summary>The greatest distance between two of the speakers where they are now (LIFE-29 Q.2).</summary>
    private double Spread(List<NpcPlacementRecord> cast)
    {
        // With one speaker, or none, the spread is 0.
        List<(double X, double Y, double Z)> at = cast.Select(_life.Position).ToList();
        double apart = 0;
        for (int i = 0; i < at.Count; i++)
            for (int j = i + 1; j < at.Count; j++)
                apart = Math.Max(apart, Math.Sqrt(Sq(at[i], at[j])));
        return apart;
    }

    /// <summary>Whether a player, where they are now, can hear any of the talk's speakers (LIFE-29 Q.2).</summary>
    private bool Hears(List<NpcPlacementRecord> cast, (string PlatformId, double X, double Y, double Z) listener, double heard)
        => cast.Exists(c => Sq(_life.Position(c), (listener.X, listener.Y, listener.Z)) <= heard * heard);

    /// <summary>The nearest of an NPC's placements to a player, right now, or null when the player is not in the world yet (LIFE-29 Q.21).</summary>
    private NpcPlacementRecord? NearestPlacement(string npcId, string platformId)
    {
        // Only placements that are enabled and have an object are considered, ordered by squared
        // distance to the player.
        if (_placements.World is not { } world || !world.TryGetPlayer(platformId, out double x, out double y, out double z, out _)) return null;
        return _store.Placements(false).Where(p => p.Enabled && p.ZdoId.Length > 0 && string.Equals(p.NpcId, npcId, StringComparison.Ordinal))
            .OrderBy(p => Sq(_life.Position(p), (x, y, z))).FirstOrDefault();
    }

    /// <remarks>
    /// Whether the placements' days ever bring all of them within the distance of each other, checked at
    /// each quarter hour of the day (LIFE-14).
    /// </remarks>
    private bool Together(List<NpcPlacementRecord> placed, double within)
    {
        for (int step = 0; step < 96; step++)
        {
            // The hours are checked at 96 quarter hours, each 0.01 h past the mark. For example,
            // step 5 is 1.26 h, which falls just inside the plan that starts at 1.25 h.
            double hours = step / 4d + 0.01;
            List<(double X, double Y, double Z)> at = new();
            foreach (NpcPlacementRecord placement in placed)
            {
                (double X, double Y, double Z)? where = WhereAt(placement, hours);
                // If any speaker is travelling or away at this hour, the hour is skipped, because
                // the loop ends early and leaves the count short.
                if (where is null) break;
                at.Add(where.Value);
            }
            if (at.Count != placed.Count) continue;
            bool allClose = true;
            for (int i = 0; i < at.Count && allClose; i++)
                for (int j = i + 1; j < at.Count; j++)
                    if (Sq(at[i], at[j]) > within * within) { allClose = false; break; }
            if (allClose) return true;
        }
        return false;
    }

    /// <summary>
    /// Where a placement is at a given hour of its day, or null when the NPC is travelling, away,
    /// or not known.
    /// </summary>
    private (double X, double Y, double Z)? WhereAt(NpcPlacementRecord placement, double hour)
    {
        NpcDefinition? npc = _placements.Npc(placement.NpcId);
        if (npc is null) return null;
        // An NPC that does not move stands at its placement all day.
        if (!npc.Behavior.Moves) return (placement.X, placement.Y, placement.Z);
        NpcDayPlan plan = npc.Behavior.PlanAtHour(hour);
        // Travelling or away: not a place to speak from (LIFE-14 Q.2).
        if (plan.Do == DayActivity.TravelTo || plan.Do == DayActivity.Away) return null;
        // With no spot in the plan, or a spot that is not found, the placement stands in for where
        // the NPC is.
        if (plan.At is null) return (placement.X, placement.Y, placement.Z);
        SpotRecord? spot = _life.Spot(plan.At.Value.ToString());
        return spot is null ? (placement.X, placement.Y, placement.Z) : (spot.X, spot.Y, spot.Z);
    }

    /// <summary>The name an NPC is logged by: its own, else the ID (LIFE-29 Q.19).</summary>
    private string NameOf(AliveId npc) => _placements.Npc(npc.ToString())?.Envelope.DisplayName ?? npc.Name ?? npc.ToString();

    /// <summary>The talks kept waiting for a player (LIFE-29 Q.10), loaded from their counters the first time.</summary>
    private HashSet<string> Waiting(string platformId)
    {
        if (_waiting.TryGetValue(platformId, out HashSet<string>? talks)) return talks;
        talks = new HashSet<string>(StringComparer.Ordinal);
        // At most 200 waiting counters are read for a player. A counter of 0 means a wait that is
        // over.
        foreach (KeyValuePair<string, long> counter in _store.CountersOf(platformId, WaitingPrefix, 200))
            if (counter.Value > 0) talks.Add(counter.Key.Substring(WaitingPrefix.Length));
        _waiting[platformId] = talks;
        return talks;
    }

    /// <summary>When the talk last played, or a time so long ago a talk may play at once (LIFE-29 Q.7).</summary>
    private long Played(NpcTalkDefinition talk) => _playedMs.TryGetValue(talk.Id.ToString(), out long at) ? at : long.MinValue / 4;

    /// <summary>When a player last heard the talk, or a time so long ago that the next time counts (LIFE-29 Q.7).</summary>
    private long Heard(NpcTalkDefinition talk, string platformId) => _heardMs.TryGetValue(HeardKey(talk, platformId), out long at) ? at : long.MinValue / 4;

    /// <summary>
    /// The newline separates the id from the platform, so two different pairs do not join into the
    /// same key unless an id itself holds a newline.
    /// </summary>
    private static string HeardKey(NpcTalkDefinition talk, string platformId) => talk.Id + "\n" + platformId;

    /// <summary>Which speaker of a talk a line is said by, or -1 when no such speaker is in the talk (LIFE-29 Q.3).</summary>
    private static int Index(NpcTalkDefinition talk, AliveId who)
    {
        for (int i = 0; i < talk.Speakers.Count; i++) if (talk.Speakers[i] == who) return i;
        return -1;
    }

    /// <summary>
    /// Who is spoken to on a line: the nearest preceding line's other speaker, else the following one's,
    /// else the talk's first or second speaker - never themselves.
    /// </summary>
    private static int Other(NpcTalkDefinition talk, int line, int me)
    {
        for (int i = line - 1; i >= 0; i--)
        {
            int other = Index(talk, talk.Lines[i].Who);
            if (other >= 0 && other != me) return other;
        }
        for (int i = line + 1; i < talk.Lines.Count; i++)
        {
            int other = Index(talk, talk.Lines[i].Who);
            if (other >= 0 && other != me) return other;
        }
        // With no other speaker on any line, the first speaker is faced, or the second when this
        // is the first.
        return me == 0 ? 1 : 0;
    }

    /// <summary>
    /// This is the squared distance. Callers compare it against squared radii and take the root
    /// only where a distance is shown or kept.
    /// </summary>
    private static double Sq((double X, double Y, double Z) a, (double X, double Y, double Z) b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
        return dx * dx + dy * dy + dz * dz;
    }

    private sealed class Playing
    {
        internal Playing(NpcTalkDefinition talk, List<NpcPlacementRecord> cast, List<(long AtMs, int Line)> schedule, long endMs,
            Dictionary<long, TalkHold> holds)
        {
            Talk = talk;
            Cast = cast;
            Schedule = schedule;
            EndMs = endMs;
            Holds = holds;
        }

        internal NpcTalkDefinition Talk { get; }
        /// <summary>The speakers, one per talk speaker, same order (LIFE-29 Q.3).</summary>
        internal List<NpcPlacementRecord> Cast { get; }
        /// <summary>Each line's time and index, in order (LIFE-29 Q.8).</summary>
        internal List<(long AtMs, int Line)> Schedule { get; }
        /// <summary>When the last line has run; the talk is then over (LIFE-29 Q.8).</summary>
        internal long EndMs { get; }
        /// <summary>What each speaker's client is shown while the talk is played (LIFE-29 Q.4).</summary>
        internal Dictionary<long, TalkHold> Holds { get; }
        /// <summary>
        /// The index of the next schedule entry to say. It only moves forward.
        /// </summary>
        internal int Next { get; set; }
    }
}
