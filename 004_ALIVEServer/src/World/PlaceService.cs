/*
 * Holds the world the WORLD page edits: protected places, locks, speaking pieces and spots. Reload
 * reads them from the store into lists, and StateFor turns them into what each player's game
 * enforces. Changes arrive by three paths: Save for a whole page post, the Admin Tool commands,
 * and world events such as ObjectGone. Each path writes, audits, reloads and calls AfterChange.
 * Tick does the binding, naming, grounding and greeting work on every call, but sends state at
 * most every StateEveryMs. Tell pushes a player's state only when its SHA-256 stamp changed, or
 * when the player moved far in a crowded world. Hand-over locks are paid through TillPayments and
 * open for the payer for good or for PassMs.
 */
using System.Globalization;
using System.Security.Cryptography;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Places;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Authority;
using ALIVE.Server.Runtime;
using ALIVE.Server.Tills;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.World;

/// <summary>
/// The world the WORLD page edits: protected places, locks on world objects,
/// pieces that speak as objects and the spots NPCs and creatures use — kept in
/// the store, bound back to the live world, and told to each player's game.
/// </summary>
public sealed partial class PlaceService
{
    public static readonly Version Since = new(0, 48);

    public static readonly Version HoursSince = new(0, 51);
    /// <summary>
    /// The shortest gap between two "every time" greetings of one place to one player: 20 000 ms,
    /// whatever the place's own minutes say.
    /// </summary>
    public const long EdgeMs = 20_000;

    public static readonly Version ObjectsSince = new(0, 49);

    public static readonly Version HoverSince = new(0, 51);

    public static readonly Version BoardsSince = new(0, 58);

    public static readonly Version LifeSince = new(0, 51);

    /// <summary>
    /// LockObject refuses new locks once this many are saved, counting gone and unfound ones.
    /// </summary>
    public const int MostLocks = 5000;
    /// <summary>
    /// A player must be within 8 m of a hand-over lock, measured in three dimensions, to be asked
    /// to pay.
    /// </summary>
    public const double HandOverReach = 8;
    /// <summary>
    /// How long a paid pass on a repeatable hand-over lock lasts. Welcome also multiplies a
    /// greeting's minutes by it to get milliseconds.
    /// </summary>
    public const long PassMs = 60_000;
    public const long StateEveryMs = 2_000;
    /// <summary>
    /// In a world with more than 600 locks or pieces, a player who moves more than 200 m is told
    /// again even when the state is unchanged, because the nearest set may now differ.
    /// </summary>
    public const double MoveFar = 200;
    public const int ToolRadiusMost = 200;
    /// <summary>
    /// 2^40 and 2^41: the same values LockTill and BoardTill use to keep payment identities of
    /// locks and boards apart from each other.
    /// </summary>
    public const long LockTillBase = 0x10000000000L;
    public const long BoardTillBase = 0x20000000000L;
    public const double SameSpot = 0.35;
    public const string StandInName = "A place cannot have that name: 'boards_own_place' is how a job says \"the place the board stands in\". Choose another.";
    public const int MostSpots = 2000;

    private readonly IAliveStore _store;
    private readonly ConditionEvaluator _conditions;
    private readonly NpcPlacements _placements;
    private readonly AdminRoster _roster;
    private readonly IAliveLog _log;
    private readonly IClock _clock;
    /// <summary>
    /// Platform ids of the players whose session is open. Tick, TellEveryone and AfterChange walk a
    /// copy of this set.
    /// </summary>
    private readonly HashSet<string> _online = new(StringComparer.Ordinal);
    /// <summary>
    /// Per player, the stamp and position of the last ProtectionState pushed.
    /// </summary>
    private readonly Dictionary<string, Told> _told = new(StringComparer.Ordinal);
    /// <summary>
    /// Per player, the ids of the greeting places they stood in at the last check. Only new entries
    /// are greeted.
    /// </summary>
    private readonly Dictionary<string, HashSet<long>> _inside = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed placeId|platformId: when a repeating greeting was last said.
    /// </summary>
    private readonly Dictionary<string, long> _greetedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed lockId|platformId: the time until which a paid pass opens that lock. Tick drops
    /// expired passes, and SessionEnded drops the player's passes.
    /// </summary>
    private readonly Dictionary<string, long> _passes = new(StringComparer.Ordinal);
    private List<PlaceRecord> _places = [];
    private List<LockRecord> _locks = [];
    private long _generation;
    private long _stateAtMs;

    public PlaceService(IAliveStore store, ConditionEvaluator conditions, NpcPlacements placements,
                        AdminRoster roster, IAliveLog log, IClock clock)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _conditions = conditions ?? throw new ArgumentNullException(nameof(conditions));
        _placements = placements ?? throw new ArgumentNullException(nameof(placements));
        _roster = roster ?? throw new ArgumentNullException(nameof(roster));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // Reads the store at once, so the lists are filled before the first Tick or query.
        Reload();
    }

    /// <summary>Bumped on every change, so the WORLD page knows to look again.</summary>
    public long Generation => Interlocked.Read(ref _generation);

    /// <summary>Fires after every change.</summary>
    public event EventHandler? Changed;

    /// <summary>Hands one state to one player's session (the plugin sets it).</summary>
    public Action<string, IWireMessage>? Push { get; set; }

    /// <summary>Whether a player's game understands the places' state at all.</summary>
    public Func<string, bool>? Understands { get; set; }

    /// <summary>Whether a player's game can show a lock's hours.</summary>
    public Func<string, bool>? UnderstandsHours { get; set; }

    /// <summary>The game's clock in hours, or none.</summary>
    public Func<double?>? GameHour { get; set; }

    /// <summary>A shop's hours in the game's clock, or none at all.</summary>
    public Func<string, (double From, double To)?>? ShopHours { get; set; }

    /// <summary>Asks a player for what a hand-over lock costs.</summary>
    public TillPayments? Payments { get; set; }

    /// <summary>
    /// The world's objects as the plugin sees them. Unset, every lock and
    /// object is enforced as saved.
    /// </summary>
    public IWorldObjects? Objects { get; set; }

    /// <summary>What a player's game can show of a world object: hover text.</summary>
    public Func<string, bool>? UnderstandsHover { get; set; }

    /// <summary>A player's name by their platform id, or none.</summary>
    public Func<string, string?>? NameOf { get; set; }

    /// <summary>Puts a greeting into the words a player reads.</summary>
    public Func<string, string, string>? Words { get; set; }

    public IReadOnlyList<PlaceRecord> Places => _places;

    public IReadOnlyList<LockRecord> Locks => _locks;

    /// <summary>A lock's identity in a payment: below -2^40, where no till is.</summary>
    public static long LockTill(long lockId) => -(0x10000000000L + lockId);

    /// <summary>Which lock a payment's identity is, or 0 when it is none of these.</summary>
    public static long LockOfTill(long tillKey) =>
        tillKey <= -0x10000000000L && tillKey > -0x20000000000L ? -tillKey - 0x10000000000L : 0;

    /// <summary>A placed piece's identity in a payment, apart from every lock.</summary>
    public static long BoardTill(long placedId) => -(0x20000000000L + placedId);

    /// <summary>Which piece a payment's identity is, or 0 when it is none of these.</summary>
    public static long BoardOfTill(long tillKey) =>
        tillKey <= -0x20000000000L ? -tillKey - 0x20000000000L : 0;

    /// <summary>The places, locks, objects and spots as the store holds them.</summary>
    public void Reload()
    {
        // Each list is built locally and assigned only at the end, so no reader sees a half-filled
        // list. Unreadable rows are logged and left out.
        List<PlaceRecord> places = [];
        foreach (WorldRow row in _store.WorldPlaces())
        {
            JObject? json = Parse(row.Body) as JObject;
            PlaceRecord? place = json is null
                ? null
                : PlaceJson.ReadPlace(json, row.Id, row.Key, row.UpdatedBy, row.UpdatedMs, out _);
            if (place is null)
            {
                _log.Warning($"ALIVE places: place #{row.Id} ({row.Key}) could not be read and is left out.");
                continue;
            }
            places.Add(place);
        }

        List<LockRecord> locks = [];
        foreach (WorldRow row in _store.WorldLocks())
        {
            LockRecord? record = Parse(row.Body) is JObject json
                ? PlaceJson.ReadLock(json, PlaceJson.FixedPart(json, row.Id, row.Key), row.UpdatedMs, out _)
                : null;
            if (record is null)
            {
                _log.Warning($"ALIVE places: lock #{row.Id} could not be read and is left out.");
                continue;
            }
            locks.Add(record);
        }
        // Locks and places are swapped first, then objects, then spots.
        _places = places;
        _locks = locks;
        _pieceObjects = ReadObjects();
        ReloadSpots();
    }

    /// <summary>A place by its key, or none.</summary>
    public PlaceRecord? Place(string key) =>
        _places.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// Whether a point is inside a place. Null when the key names none of this
    /// server's places.
    /// </summary>
    public bool? Inside(string key, double x, double y, double z)
    {
        // Null, not false, when no place has the key.
        PlaceRecord? place = Place(key);
        return place?.Area.Contains(x, y, z);
    }

    /// <summary>
    /// Whether a player is inside a place. Null when the key names none of this
    /// server's places, or the server cannot see the player.
    /// </summary>
    public bool? PlayerInside(string platformId, string key)
    {
        PlaceRecord? place = Place(key);
        if (place is null || _placements.World is not { } world ||
            !world.TryGetPlayer(platformId, out double px, out double py, out double pz, out _)) return null;
        return place.Area.Contains(px, py, pz);
    }

    /// <summary>
    /// Where one would stand in a place: its middle, on the ground. Null for
    /// none of this server's places.
    /// </summary>
    public (double X, double Y, double Z)? Middle(string key)
    {
        // The centre of the area. The height is the ground there, or 0 when the world cannot give
        // one.
        PlaceRecord? place = Place(key);
        if (place is null) return null;
        double x = place.Area.CentreX, z = place.Area.CentreZ, y;
        y = _placements.World is { } world && world.TryGroundHeight(x, z, out double stood)
            ? stood : 0;
        // Held inside a raised place's own band.
        if (place.Area.From is not null)
            y = Math.Max(place.Area.Bottom, Math.Min(place.Area.Top, y));
        // Example: for a raised place whose band runs 30–40 m, a ground height of 12 becomes 30.
        return (x, y, z);
    }

    /// <summary>The places, locks, objects and spots as the WORLD page edits them.</summary>
    public JObject Json() => new()
    {
        ["places"] = new JArray(_places.Select(ShowPlace).ToArray()),
        ["locks"] = new JArray(_locks.Select(ShowLock).ToArray()),
        ["objects"] = new JArray(_pieceObjects
            .Select(o => ObjectJson.Show(o, Missing(ObjectKey(o.Id), o.Gone))).ToArray()),
        ["spots"] = new JArray(_spots.Select(s => SpotJson.Show(s, SpotMissing(s))).ToArray()),
    };

    /// <summary>
    /// Adds "missing" only for locks that were looked for in the live world and not found.
    /// </summary>
    private JObject ShowLock(LockRecord l)
    {
        JObject shown = PlaceJson.Show(l);
        if (Missing(LockKey(l.Id), l.Gone)) shown["missing"] = true;
        return shown;
    }

    /// <summary>
    /// What the WORLD page posted, read whole before anything is written: the
    /// places, locks, objects and spots changed, made and removed.
    /// </summary>
    public JObject? Save(JObject body, string by, string? correlation, out string? problem)
    {
        // Every row is read and checked first. Any problem returns null before a single write.
        problem = "";
        if (body is null) throw new ArgumentNullException(nameof(body));
        long now = NowMs();
        HashSet<string> removed = new(StringComparer.Ordinal);
        // Removal marks are strings such as "p3", "l8", "o12" or "s5". Other tokens are ignored.
        foreach (JToken token in body["removed"] as JArray ?? new JArray())
        {
            if (token.Type == JTokenType.String) removed.Add((string)token!);
        }

        List<(PlaceRecord New, PlaceRecord? Was)> places = [];
        // Keys of the places that stay. A place removed in the same post frees its key for a new
        // one.
        HashSet<string> names = new(_places
            .Where(p => !removed.Contains("p" + p.Id.ToString(CultureInfo.InvariantCulture)))
            .Select(p => p.Key), StringComparer.Ordinal);
        foreach (JObject row in (body["places"] as JArray ?? new JArray()).OfType<JObject>())
        {
            long id = row["id"]?.Type == JTokenType.Integer ? (long)row["id"]! : 0;
            PlaceRecord? was = null;
            string key;
            if (id > 0)
            {
                was = _places.FirstOrDefault(p => p.Id == id);
                if (was is null)
                {
                    problem = "A place you changed was removed meanwhile. Reload the page.";
                    return null;
                }
                // An existing place keeps its key even if the page renamed it, and keeps its
                // reputation flag when the post leaves it out.
                key = was.Key;
                // A place the server already knows keeps its standing.
                if (was.KeepsReputation && row["reputation"] is null) row["reputation"] = true;
            }
            else
            {
                // A new place's key comes from its name. The key that stands for "the place the
                // board stands in" is refused.
                key = PlaceJson.KeyFor(row["name"]?.Type == JTokenType.String ? (string)row["name"]! : "");
                if (IsStandIn(key))
                {
                    problem = StandInName;
                    return null;
                }
                // A new key is checked against kept places and against earlier new rows of the
                // same post.
                if (!names.Add(key))
                {
                    problem = "Another place already has the name " + (string)row["name"]! + " (" + key["alive:landmark/".Length..] + "); choose another.";
                    return null;
                }
                // Any id of zero or below is treated as a new place.
                id = 0;
            }
            if (PlaceJson.ReadPlace(row, id, key, by, now, out problem) is not { } place) return null;
            places.Add((place, was));
        }
        // The cap counts kept places plus new ones. Example: 498 places, 1 removed and 4 new gives
        // 501 > 500, so the post is refused.
        int toHold = _places.Count(p => !removed.Contains("p" + p.Id.ToString(CultureInfo.InvariantCulture))) +
                     places.Count(w => w.Was is null);
        if (toHold > MostPlaces)
        {
            problem = $"A world has at most {MostPlaces} places.";
            return null;
        }

        // The page can change locks but not create them. A lock id the server does not hold fails
        // the whole post.
        List<(LockRecord New, LockRecord Was)> locks = [];
        foreach (JObject row in (body["locks"] as JArray ?? new JArray()).OfType<JObject>())
        {
            long id = row["id"]?.Type == JTokenType.Integer ? (long)row["id"]! : 0;
            if (_locks.FirstOrDefault(l => l.Id == id) is not { } was)
            {
                problem = "A lock is put on in game, with the ALIVE Admin Tool; this one is not in the world (was it taken off meanwhile?). Reload the page.";
                return null;
            }
            if (PlaceJson.ReadLock(row, was, now, out problem) is not { } record) return null;
            locks.Add((record, was));
        }

        // Objects and spots are read and checked before any write too. A problem in either returns
        // with nothing written.
        List<(ObjectRecord New, ObjectRecord Was)>? objectWrites = ReadObjectChanges(body, removed, now, out problem);
        if (objectWrites is null) return null;
        List<(SpotRecord New, SpotRecord? Was)>? spotWrites = ReadSpotChanges(body, removed, now, by, out problem);
        if (spotWrites is null) return null;

        string? chosen = null;
        int written = 0;
        int forgotten = 0;
        foreach (string mark in removed)
        {
            // A mark needs a letter and a positive id. NumberStyles.None rejects "p-1" and "p 1".
            if (mark.Length < 2 || !long.TryParse(mark.AsSpan(1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out long rid) || rid <= 0) continue;
            if (mark[0] == 'p')
            {
                // A place counts as removed only if it is known and the store removes it. Its
                // reputation is forgotten only where the post asks for that.
                if (_places.FirstOrDefault(p => p.Id == rid) is { } place && _store.RemoveWorldPlace(rid))
                {
                    Audit(by, "place.removed", "place", place.Key, Text(place.Body), "", correlation);
                    forgotten += ForgetReputation(place, Forgets(body, mark), by, correlation);
                    written++;
                }
            }
            else if (mark[0] == 'l')
            {
                if (_locks.FirstOrDefault(l => l.Id == rid) is { } loc && _store.RemoveWorldLock(rid))
                {
                    Audit(by, "lock.removed", "lock", loc.Uid, Text(loc.Body), "", correlation);
                    written++;
                }
            }
            else if (mark[0] == 'o')
            {
                // A removed object also notifies BoardRemoved listeners through Removed.
                if (_pieceObjects.FirstOrDefault(o => o.Id == rid) is { } obj && _store.RemoveWorldObject(rid))
                {
                    Audit(by, "object.removed", "object", obj.Uid, Text(obj.Body), "", correlation);
                    Removed(rid);
                    written++;
                }
            }
        }
        foreach ((PlaceRecord place, PlaceRecord? was) in places)
        {
            long id = _store.SaveWorldPlace(place.Id, place.Key, Text(place.Body), by, now);
            if (id == 0) continue; // removed between the read and the save
            if (was is null) chosen = "p" + id.ToString(CultureInfo.InvariantCulture);
            Audit(by, was is null ? "place.created" : "place.changed", "place", place.Key,
                  was is null ? "" : Text(was.Body), Text(place.Body), correlation);
            written++;
        }
        // Lock and object saves that return 0 were not written and are not counted or audited.
        foreach ((LockRecord record, LockRecord was) in locks)
        {
            if (_store.SaveWorldLock(record.Id, record.Uid, Text(record.Body), by, now) == 0) continue;
            Audit(by, "lock.changed", "lock", record.Uid, Text(was.Body), Text(record.Body), correlation);
            written++;
        }
        foreach ((ObjectRecord record, ObjectRecord was) in objectWrites)
        {
            if (_store.SaveWorldObject(record.Id, record.Uid, Text(record.Body), by, now) == 0) continue;
            Audit(by, "object.changed", "object", record.Uid, Text(was.Body), Text(record.Body), correlation);
            written++;
        }
        // Spots are written last. A new spot's mark replaces a new place's mark as the one chosen.
        written += WriteSpots(spotWrites, removed, by, correlation, ref chosen);
        // Json is built after Reload, so the reply shows the state as saved.
        Reload();
        AfterChange();
        _log.Info($"ALIVE places: {by} saved {written} change(s) to places, locks, objects and spots.");
        JObject json = Json();
        json["chosen"] = chosen;
        if (forgotten > 0) json["reputation_forgotten"] = forgotten;
        // Counts the players online, not the ones whose game was actually pushed a new state.
        // Example: 1 change and 2 online gives "Saved 1 change. It holds in the world now; the 2
        // players online were told."
        int told = _online.Count;
        json["said"] = "Saved " + written + " change" + (written == 1 ? "" : "s") +
            ". It holds in the world now" +
            (told > 0 ? "; the " + (told == 1 ? "player" : told + " players") + " online " + (told == 1 ? "was" : "were") + " told." : ".");
        return json;
    }

    /// <summary>
    /// Protects the place the asking admin stands in (the ALIVE Admin Tool):
    /// a circle of the given radius (1-200 m) with no building, removing,
    /// damage or terrain changes.
    /// </summary>
    public PlaceRecord? ProtectHere(string admin, string name, int radius, string? correlation, out string? refusal)
    {
        refusal = "";
        if (_placements.World is not { } world || !world.TryGetPlayer(admin, out double x, out double raised, out double z, out _))
        {
            refusal = "the server cannot see where you are standing yet";
            return null;
        }
        // Refused at or above 4 000 m.
        if (raised >= 4000)
        {
            refusal = "you are above " + 4000d.ToString("N0", CultureInfo.InvariantCulture) + " m (in a dungeon?); places stop there";
            return null;
        }
        if (radius < 1 || radius > ToolRadiusMost)
        {
            refusal = "the Admin Tool makes a place from 1 to " + ToolRadiusMost.ToString(CultureInfo.InvariantCulture) + " m across its radius; draw larger ones in the browser editor";
            return null;
        }
        string key = PlaceJson.KeyFor(name);
        if (IsStandIn(key))
        {
            refusal = "a place cannot have that name: it is how a job says \"the place the board stands in\"";
            return null;
        }
        // A key that already exists is refused here instead of being numbered.
        if (_places.Any(p => string.Equals(p.Key, key, StringComparison.Ordinal)))
        {
            refusal = "there is already a place called " + key["alive:landmark/".Length..];
            return null;
        }
        // The cap counts every saved place.
        if (_places.Count >= MostPlaces)
        {
            refusal = "this world already has " + MostPlaces + " places";
            return null;
        }
        // A circle centred on the admin, rounded to 0.1 m, with all four rules on and no one
        // exempt.
        JObject body = new()
        {
            ["name"] = (name ?? "").Trim(),
            ["shape"] = "circle",
            ["x"] = Math.Round(x, 1),
            ["z"] = Math.Round(z, 1),
            ["r"] = radius,
            ["protect"] = true,
            ["rules"] = new JObject { ["build"] = true, ["remove"] = true, ["damage"] = true, ["terrain"] = true },
            ["exempt"] = new JArray(),
        };
        // ReadPlace checks the body and gives the record whose body is saved.
        if (PlaceJson.ReadPlace(body, 0, key, admin, NowMs(), out refusal) is not { } place) return null;
        long id = _store.SaveWorldPlace(0, key, Text(place.Body), admin, NowMs());
        Audit(admin, "place.created", "place", key, "", Text(place.Body), correlation);
        Reload();
        AfterChange();
        _log.Info($"ALIVE places: {admin} made {place.Name} ({key}) with the Admin Tool, {radius} m around {(int)x}, {(int)z}.");
        return _places.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>
    /// Locks the world object the asking admin is looking at, with the Admin
    /// Tool; refused where the server cannot find it, it cannot be locked, or
    /// the admin is too far from it.
    /// </summary>
    public LockRecord? LockObject(string admin, string uid, string? label, string? correlation, out string? refusal)
    {
        refusal = null;
        if (Find(uid, admin, forLock: true, out refusal) is not { } found) return null;
        // Only an enforced lock counts as already there. Older unfound locks on this uid are set
        // aside below.
        if (_locks.Any(l => string.Equals(l.Uid, uid, StringComparison.Ordinal) && Enforced(LockKey(l.Id))))
        {
            refusal = "it is locked already; say what opens it in the browser editor's World page";
            return null;
        }
        if (_locks.Count >= MostLocks)
        {
            refusal = "this world already has " + MostLocks + " locks";
            return null;
        }
        // Which side is outside: the side the admin stands on.
        (double X, double Z)? side = SideOf(admin, found.X, found.Z);
        var record = new LockRecord
        {
            Uid = uid,
            Prefab = found.Prefab,
            Kind = found.Kind,
            X = found.X,
            Y = found.Y,
            Z = found.Z,
            By = NameOf?.Invoke(admin) ?? admin,
            OutX = side?.X,
            OutZ = side?.Z,
        };
        JObject shape = new();
        if (!string.IsNullOrWhiteSpace(label)) shape["label"] = label.Trim();
        if (PlaceJson.ReadLock(shape, record, NowMs(), out refusal) is not { } fixed_) return null;
        // Runs before the save, so the new lock does not share its uid with stale records.
        SetAside(objects: false, uid);
        long id = _store.SaveWorldLock(0, uid, Text(fixed_.Body), admin, NowMs());
        Audit(admin, "lock.created", "lock", uid, "", Text(fixed_.Body), correlation);
        Reload();
        // The new lock is enforced at once, as in MakeObject.
        _bound.Add(LockKey(id)); // the admin stands where it is: found again
        AfterChange();
        _log.Info($"ALIVE places: {admin} locked {found.Prefab} {uid} at {(int)found.X}, {(int)found.Z}.");
        return _locks.FirstOrDefault(l => l.Id == id);
    }

    /// <summary>Marks which side of a locked thing is outside: the side the asking admin stands on.</summary>
    public LockRecord? SetOutside(string admin, string uid, string? correlation, out string? refusal)
    {
        refusal = "";
        LockRecord? found = _locks.FirstOrDefault(l => string.Equals(l.Uid, uid, StringComparison.Ordinal) && Enforced(LockKey(l.Id)));
        if (found is null)
        {
            refusal = "it has no lock";
            return null;
        }
        if (SideOf(admin, found.X, found.Z) is not { } side)
        {
            refusal = "stand a step or two away from it, on the side that is outside";
            return null;
        }
        // A deep copy, so the record held in _locks is not changed before the save.
        JObject body = (JObject)found.Body.DeepClone();
        // Saved as a unit direction rounded to three decimals.
        body["outside"] = new JArray(Math.Round(side.X, 3), Math.Round(side.Z, 3));
        if (PlaceJson.ReadLock(body, PlaceJson.FixedPart(body, found.Id, found.Uid), NowMs(), out refusal) is not { } changed) return null;
        _store.SaveWorldLock(found.Id, found.Uid, Text(changed.Body), admin, NowMs());
        Audit(admin, "lock.outside", "lock", uid, Text(found.Body), Text(changed.Body), correlation);
        Reload();
        AfterChange();
        _log.Info("ALIVE places: " + admin + " set which side of " + found.Name + " (" + uid + ") is outside.");
        return _locks.FirstOrDefault(l => l.Id == found.Id);
    }

    /// <summary>
    /// The direction from a thing to where the admin stands, on the ground.
    /// Null while the admin cannot be seen or stands almost on it.
    /// </summary>
    private (double X, double Z)? SideOf(string admin, double x, double z)
    {
        // A unit vector pointing from the thing towards the admin, on the ground plane. Example:
        // the admin 3 m east and 4 m north gives (0.6, 0.8).
        if (_placements.World is not { } world ||
            !world.TryGetPlayer(admin, out double px, out _, out double pz, out _)) return null;
        double dx = px - x, dz = pz - z;
        double length = Math.Sqrt(dx * dx + dz * dz);
        // Below 0.3 m the direction is too uncertain to mean anything, so none is given.
        return length >= 0.3 ? (dx / length, dz / length) : null;
    }

    /// <summary>
    /// Takes the lock off the object the asking admin is looking at, with the
    /// Admin Tool's own removal command. Refused where ALIVE holds no lock on it.
    /// </summary>
    public LockRecord? Unlock(string admin, string uid, string? correlation, out string? refusal)
    {
        refusal = "";
        // Only an enforced lock can be taken off. A lock that is missing or fails to be removed
        // gets the same refusal.
        if (_locks.FirstOrDefault(l => string.Equals(l.Uid, uid, StringComparison.Ordinal) && Enforced(LockKey(l.Id))) is not { } found)
        {
            refusal = "it has no lock";
            return null;
        }
        if (!_store.RemoveWorldLock(found.Id))
        {
            refusal = "it has no lock";
            return null;
        }
        Audit(admin, "lock.removed", "lock", uid, Text(found.Body), "", correlation);
        Reload();
        AfterChange();
        _log.Info($"ALIVE places: {admin} took the lock off {found.Name} ({uid}).");
        return found;
    }

    /// <summary>
    /// The world object under <paramref name="uid"/>, for locking it or making
    /// it an object: refused where the server cannot see it, it is not of the
    /// right kind, or the admin stands too far off.
    /// </summary>
    private LockableObject? Find(string uid, string admin, bool forLock, out string? refusal)
    {
        refusal = "";
        // Uids longer than 48 characters are refused, the same limit binding uses for names.
        if (string.IsNullOrEmpty(uid) || uid.Length > 48 || Objects is not { Ready: true } objects)
        {
            refusal = "the server cannot see that yet";
            return null;
        }
        if (objects.Find(uid) is not { } found)
        {
            refusal = "the server holds no such object";
            return null;
        }
        // A lock needs a lockable kind. Making an object needs a piece the view marks usable.
        if (forLock && found.Kind.Length == 0)
        {
            refusal = "a lock goes on a door, a chest, an item stand or a portal";
            return null;
        }
        if (!forLock && !found.Usable)
        {
            refusal = "only something built, or a thing of the world that stands still, can be made an object";
            return null;
        }
        if (_placements.World is not { } world || !world.TryGetPlayer(admin, out double ax, out double ay, out double az, out _))
        {
            refusal = "the server cannot see where you are standing yet";
            return null;
        }
        // The distance is measured in three dimensions. Example: a piece 30 m away and 20 m up is
        // about 36 m off, which exceeds 33 m.
        double dx = found.X - ax, dy = found.Y - ay, dz = found.Z - az;
        const double reach = 33;
        if (dx * dx + dy * dy + dz * dz > reach * reach)
        {
            refusal = "it is too far from you";
            return null;
        }
        return found;
    }

    /// <summary>A player's session began: nothing has been told to it yet.</summary>
    public void SessionStarted(string platformId)
    {
        // Clearing what was told makes the next Tell push the full state.
        if (string.IsNullOrEmpty(platformId)) return;
        _online.Add(platformId);
        _told.Remove(platformId);
        _toldObjects.Remove(platformId);
        _inside.Remove(platformId);
        _stateAtMs = 0; // tell at the next tick
    }

    /// <summary>Forgets a session, and the passes it held.</summary>
    public void SessionEnded(string platformId)
    {
        if (string.IsNullOrEmpty(platformId)) return;
        _online.Remove(platformId);
        _told.Remove(platformId);
        _toldObjects.Remove(platformId);
        _inside.Remove(platformId);
        // Pass keys end in "|" + platformId, so all of this player's passes go. A repeatable
        // hand-over must be paid again in a new session.
        foreach (string spent in _passes.Keys.Where(k => k.EndsWith("|" + platformId, StringComparison.Ordinal)).ToList())
            _passes.Remove(spent);
    }

    /// <summary>Who is online.</summary>
    public IReadOnlyCollection<string> Online => _online;

    /// <summary>The places and locks one player's game is to enforce.</summary>
    public ProtectionState StateFor(string platformId)
    {
        // Admins receive every active place and not-gone lock, nothing held against them, and
        // labels.
        bool admin = _roster.IsSuperAdmin(platformId);
        List<PlaceItem> places = [];
        foreach (PlaceRecord place in _places)
        {
            ushort rules = place.RulesNow;
            // A place with no rules in force now is skipped, unless the player is an admin and the
            // place is switched on.
            if (rules == 0 && !(admin && place.On)) continue;
            // Nothing is held against an admin or an exempt player.
            bool asks = !admin && !place.Exempts(platformId);
            // Holds is 0 for admins and exempt players, while Rules still shows what the place
            // enforces.
            places.Add(Item(place, asks ? rules : (ushort)0, rules));
            if (places.Count >= MostPlaces) break;
        }
        // In a world with many locks, the nearest are sent.
        IWorldView? view = _placements.World;
        double px = 0, pz = 0;
        bool standing = view is not null &&
            view.TryGetPlayer(platformId, out px, out _, out pz, out _);
        // Enforced locks only. Players get holding locks, and admins also get locks that are not
        // holding but not gone.
        IEnumerable<LockRecord> nearby = _locks.Where(l => (l.Holds || (admin && !l.Gone)) && Enforced(LockKey(l.Id)));
        // Sorted nearest first only when there are more than 600 locks and the player can be seen.
        // Only 600 are sent either way.
        if (_locks.Count > 600 && standing)
            nearby = nearby.OrderBy(l => (l.X - px) * (l.X - px) + (l.Z - pz) * (l.Z - pz));
        long now = NowMs();
        List<LockItem> locks = nearby.Take(600)
            .Select(l => LockFor(l, platformId, admin, now)).ToList();
        // A missing UnderstandsHours callback counts as no support for hours.
        bool withHours = UnderstandsHours?.Invoke(platformId) == true;
        // Spots go only to admins whose game can show hours.
        bool withSpots = admin && withHours;
        return new ProtectionState
        {
            Admin = admin,
            Places = places,
            Locks = locks,
            WithHours = withHours,
            WithSpots = withSpots,
            Spots = withSpots ? SpotItems(standing, px, pz) : [],
        };
    }

    /// <summary>The places and locks a server game enforces for everyone.</summary>
    public ProtectionState ForServerGame()
    {
        List<PlaceItem> places = [];
        foreach (PlaceRecord place in _places)
        {
            // Keeps only the bits of the rules under the 0x3F04 mask. A place left with none is
            // not sent.
            ushort rules = (ushort)(place.RulesNow & 0x3F04);
            if (rules == 0) continue;
            places.Add(Item(place, 0, rules));
            if (places.Count >= MostPlaces) break;
        }
        long now = NowMs();
        // Holding, not-gone, enforced locks, evaluated for an empty player id. There is no cap of
        // 600 here.
        List<LockItem> locks = _locks.Where(l => l.Holds && !l.Gone && Enforced(LockKey(l.Id)))
            .Select(l => LockFor(l, "", false, now)).ToList();
        return new ProtectionState { Places = places, Locks = locks };
    }

    /// <summary>
    /// The service's poll, called on the game's main thread: binds what was
    /// saved to the live world, names boards, greets arrivals and tells each
    /// player what changed, at most every <see cref="StateEveryMs" />.
    /// </summary>
    public void Tick()
    {
        long now = NowMs();
        // Binding, naming, grounding and greeting run on every call; each has its own schedule or
        // cheap check.
        Bind(now);
        NameBoards(now);
        BindSpots(now);
        GroundSpots(now);
        Greet(now);
        // Everything from here runs at most once per StateEveryMs.
        if (now - _stateAtMs < StateEveryMs) return;
        _stateAtMs = now;
        // Drops expired passes before the states are built, so an expired pass no longer opens
        // anything.
        foreach (string spent in _passes.Where(p => p.Value <= now).Select(p => p.Key).ToList())
            _passes.Remove(spent);
        foreach (string platformId in _online.ToList()) Tell(platformId, force: false);
    }

    /// <summary>Tells every player online the current state, where it changed.</summary>
    public void TellEveryone()
    {
        foreach (string platformId in _online.ToList()) Tell(platformId, force: false);
    }

    /// <summary>
    /// Asks a player for what a hand-over lock costs; once paid, the lock
    /// opens for them — for good, or for a while.
    /// </summary>
    public PaymentRequest? HandOver(string platformId, long lockId, uint seq, string? correlation, out string? refusal)
    {
        refusal = "";
        // The lock must exist and be holding.
        if (_locks.FirstOrDefault(l => l.Id == lockId) is not { Holds: true } found)
        {
            refusal = "It is not locked.";
            return null;
        }
        if (found.KeyMode != "hand_over" || found.KeyItem.Length == 0)
        {
            refusal = "Nothing is handed over here.";
            return null;
        }
        // An admin is refused because locks already open for them.
        if (_roster.IsSuperAdmin(platformId))
        {
            refusal = "It opens for you: you are an admin.";
            return null;
        }
        if (!Met(found, platformId))
        {
            refusal = found.ShutMessage;
            return null;
        }
        // A lock that opens for good and was already paid is not charged twice.
        if (found.Once && _store.LockOpened(found.Id, platformId))
        {
            refusal = "It opens for you already.";
            return null;
        }
        if (_placements.World is not { } world ||
            !world.TryGetPlayer(platformId, out double x, out double y, out double z, out _))
        {
            refusal = "The server cannot see where you are just now.";
            return null;
        }
        double dx = found.X - x, dy = found.Y - y, dz = found.Z - z;
        // The distance is measured in three dimensions against HandOverReach.
        if (dx * dx + dy * dy + dz * dz > HandOverReach * HandOverReach)
        {
            refusal = "You are too far from it.";
            return null;
        }
        if (Payments is not { } payments)
        {
            refusal = "Nothing can be handed over here yet.";
            return null;
        }
        // The quote asks for exactly KeyCount of KeyItem.
        var quote = new Dictionary<string, int>(StringComparer.Ordinal) { [found.KeyItem] = found.KeyCount };
        // LockTill keeps the lock's payment identity apart from every till and board. The callback
        // runs once the payment is settled.
        return payments.Ask(platformId, LockTill(lockId), quote, "To open " + found.Name, seq, arrived =>
        {
            if (!arrived) return false;
            // The lock is looked up again at payment time. If it stopped holding in the meantime,
            // the payment is not taken as opening it.
            if (_locks.FirstOrDefault(l => l.Id == lockId) is not { Holds: true } open) return false;
            // A lock that opens for good is marked in the store. Otherwise a pass opens it until
            // now + PassMs, which is 60 s.
            if (open.Once) _store.MarkLockOpened(open.Id, platformId, NowMs());
            else _passes[open.Id.ToString(CultureInfo.InvariantCulture) + "|" + platformId] = NowMs() + PassMs;
            _store.AppendActivity(new ActivityEntry
            {
                AtUnixMs = NowMs(),
                PlatformId = platformId,
                Category = ActivityCategory.Quest,
                Event = "lock.handed_over",
                SubjectId = open.Uid,
                Detail = open.KeyCount + " " + open.KeyItem + " for " + open.Name
                    + (open.Once ? " (opens for good)" : " (opens this time)"),
                Correlation = correlation ?? "",
            });
            // Forced, so the opened lock reaches the payer at once instead of waiting for the next
            // tick.
            Tell(platformId, force: true);
            Say(platformId, open.Once ? "It opens for you now." : "It opens.", "center");
            return true;
        }, out refusal);
    }

    /// <summary>One check of every open place against where everyone stands: a greeting for whoever is new in a place.</summary>
    private void Greet(long now)
    {
        if (_placements.World is not { } world) return;
        foreach (string platformId in _online.ToList())
        {
            if (!world.TryGetPlayer(platformId, out double x, out double y, out double z, out _)) continue;
            // With no earlier check for this player, every greeting place they stand in counts as
            // newly entered.
            var was = _inside.TryGetValue(platformId, out HashSet<long>? had) ? had : null;
            HashSet<long> now_ = [];
            foreach (PlaceRecord place in _places)
            {
                // Only places that are switched on, have a greeting and contain the player are
                // considered.
                if (!place.On || place.Greeting is null || !place.Area.Contains(x, y, z)) continue;
                now_.Add(place.Id);
                // Greeted on arriving only.
                if (was is not null && was.Contains(place.Id)) continue;
                // A failed greeting is logged, and the other places and players still get theirs.
                try { Welcome(platformId, place, now); } catch (Exception e) { _log.Warning($"ALIVE places: greeting {platformId} at {place.Name} failed: {e.Message}"); }
            }
            // Replaced on every check. Leaving a place and coming back counts as arriving again.
            _inside[platformId] = now_;
        }
    }

    /// <summary>Says one place's greeting to one player, where its condition and its timing allow.</summary>
    private void Welcome(string who, PlaceRecord p, long now)
    {
        PlaceGreeting then = p.Greeting!;
        // The place's condition is evaluated for this player in the context "place:" + id.
        if (!_conditions.Evaluate(then.Condition, who, "place:" + p.Id.ToString(CultureInfo.InvariantCulture), null).Met) return;
        string key = p.Id.ToString(CultureInfo.InvariantCulture) + "|" + who;
        if (then.Every)
        {
            // A repeating greeting waits at least max(EdgeMs, EveryMinutes × 60 000 ms). Example:
            // 0 minutes gives 20 s, and 5 minutes gives 300 000 ms.
            if (_greetedAt.TryGetValue(key, out long when) &&
                now - when < Math.Max(EdgeMs, then.EveryMinutes * PassMs)) return;
        }
        else if (_store.PlaceSeen(p.Id, who) > 0) return;
        // The greeting is marked as said before any push, so it counts as given even when no Push
        // is set.
        _greetedAt[key] = now;
        if (!then.Every) _store.MarkPlaceSeen(p.Id, who, now);

        string name = NameOf?.Invoke(who) ?? "";
        // {reputation} becomes the player's standing only in places that keep reputation, and an
        // empty string elsewhere.
        string reputation = p.KeepsReputation
            ? _store.Relationship(who, p.Key).ToString(CultureInfo.InvariantCulture)
            : "";
        string said = then.Text.Replace("{player}", name).Replace("{place}", p.Name).Replace("{reputation}", reputation);
        string bottom = then.Line.Replace("{player}", name).Replace("{place}", p.Name).Replace("{reputation}", reputation);
        if (Words is { } words) { said = words(who, said); bottom = words(who, bottom); }
        if (Push is not { } push) return;
        // Games that understand places get a notice with text, line and style. Other games get one
        // line joined by " — ", with the style limited to top_left or center.
        if (Understands?.Invoke(who) ?? true)
        {
            push(who, new Notice
            {
                Severity = 0,
                MessageKey = "alive.place",
                Params = [said, bottom, then.Style],
            });
        }
        else
        {
            push(who, new Notice
            {
                Severity = 0,
                MessageKey = "alive.say",
                Params = [bottom.Length == 0 ? said : said + " — " + bottom, then.Style == "top_left" ? "top_left" : "center"],
            });
        }
    }

    /// <summary>The uids of the world objects a lock or an object holds.</summary>
    public IReadOnlyCollection<string> LockedObjects =>
        _locks.Where(l => !l.Gone && Enforced(LockKey(l.Id))).Select(l => l.Uid)
            .Concat(_pieceObjects.Where(o => !o.Gone && Enforced(ObjectKey(o.Id))).Select(o => o.Uid)).ToList();

    /// <summary>
    /// A world object went from the world: the lock on it and the object made
    /// of it are marked gone.
    /// </summary>
    public void ObjectGone(string uid)
    {
        // Only the first matching lock and the first matching object that are enforced and not
        // already gone are marked. Both are saved as "server".
        bool changed = false;
        if (_locks.FirstOrDefault(l => !l.Gone && string.Equals(l.Uid, uid, StringComparison.Ordinal) && Enforced(LockKey(l.Id))) is { } locked)
        {
            JObject body = new(locked.Body) { ["gone"] = true };
            _store.SaveWorldLock(locked.Id, locked.Uid, Text(body), "server", NowMs());
            _log.Info("ALIVE places: the object under lock " + locked.Name + " (" + locked.Uid + ") went from the world; the lock is marked gone.");
            changed = true;
        }
        if (_pieceObjects.FirstOrDefault(o => !o.Gone && string.Equals(o.Uid, uid, StringComparison.Ordinal) && Enforced(ObjectKey(o.Id))) is { } made)
        {
            JObject body = new(made.Body) { ["gone"] = true };
            _store.SaveWorldObject(made.Id, made.Uid, Text(body), "server", NowMs());
            _log.Info("ALIVE places: the piece that spoke as " + made.NpcId + " (" + made.Name + ", " + made.Uid + ") went from the world; it is marked gone.");
            changed = true;
        }
        // Without a change there is no reload and no telling.
        if (!changed) return;
        Reload();
        AfterChange();
    }

    /// <summary>
    /// Bumps Generation first, then fires Changed, then tells every online player, each unforced.
    /// </summary>
    private void AfterChange()
    {
        Interlocked.Increment(ref _generation);
        Changed?.Invoke(this, EventArgs.Empty);
        foreach (string platformId in _online.ToList()) Tell(platformId, force: false);
    }

    /// <summary>
    /// Tells one player the state, unless it is what they were last told and
    /// they have not moved far in a world with many locks.
    /// </summary>
    private void Tell(string platformId, bool force)
    {
        // Nothing is sent when no Push is set or the player's game does not understand places. A
        // missing Understands callback counts as understanding.
        if (Push is not { } push || !(Understands?.Invoke(platformId) ?? true)) return;
        ProtectionState state = StateFor(platformId);
        double x = 0, z = 0;
        bool standing = _placements.World is { } world && world.TryGetPlayer(platformId, out x, out _, out z, out _);
        string stamp = Stamp(state);
        bool same = false;
        // The state counts as unchanged when the stamp matches and either the player cannot be
        // seen, there are at most 600 locks, or they are within MoveFar of where they were last
        // told.
        if (!force && _told.TryGetValue(platformId, out Told? told) && told.Stamp == stamp)
        {
            same = !standing || _locks.Count <= 600 ||
                   !((told.X - x) * (told.X - x) + (told.Z - z) * (told.Z - z) > MoveFar * MoveFar);
        }
        if (!same)
        {
            _told[platformId] = new Told(stamp, x, z);
            push(platformId, state);
        }
        // Objects are checked on every Tell, with their own stamp, whether or not the places state
        // was pushed.
        TellObjects(push, platformId, force, standing, x, z);
    }

    /// <summary>
    /// Stamps the serialized bytes of a message. Equal bytes give equal stamps, so unchanged states
    /// can be spotted without keeping them.
    /// </summary>
    private static string Stamp(IWireMessage state)
    {
        var writer = new WireWriter(256);
        state.Write(writer);
        byte[] bytes = writer.ToArray();
        using SHA256 sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(bytes));
    }

    private bool Met(LockRecord l, string platformId)
    {
        // A lock with no condition is met only if it needs an item or has hours.
        if (l.Condition is null) return l.NeedsItem || l.Hours is not null;
        return _conditions.Evaluate(l.Condition, platformId, "lock:" + l.Id.ToString(CultureInfo.InvariantCulture), null).Met;
    }

    /// <summary>A lock's opening hours, its own or its shop's, or none.</summary>
    public (double From, double To)? HoursOf(LockRecord l)
    {
        // A lock's own hours are used when no shop is named. Otherwise the shop's hours come from
        // ShopHours, and are null when there is no callback or no hours.
        if (l?.Hours is null) return null;
        if (l.Hours.Shop.Length <= 0) return (l.Hours.From, l.Hours.To);
        return ShopHours?.Invoke(l.Hours.Shop);
    }

    /// <summary>Whether a lock is within its opening hours now (always, without hours).</summary>
    public bool InHours(LockRecord l)
    {
        if (HoursOf(l) is not { } hours) return true;
        // Noon is assumed when the game's clock is not known.
        double hour = GameHour?.Invoke() ?? 12;
        return LockHours.Within(hours.From, hours.To, hour);
    }

    private string ClosedWords(LockRecord l)
    {
        if (l.ClosedMessage.Length > 0) return l.ClosedMessage;
        if (HoursOf(l) is not { } hours) return l.ShutMessage;
        // Example: From 7.75 gives 465 minutes and "07:45". From 23.999 rounds to 1440 minutes,
        // which wraps to "00:00".
        int minutes = (int)Math.Floor(hours.From * 60 + 0.5) % 1440;
        return "It is shut. It opens at " + (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":" +
               (minutes % 60).ToString("00", CultureInfo.InvariantCulture) + ".";
    }

    private LockItem LockFor(LockRecord l, string platformId, bool admin, long now)
    {
        // Closed means holding but outside its hours. A closed lock is never ready for a player.
        bool closed = l.Holds && !InHours(l);
        bool ready = admin || (!closed && Met(l, platformId));
        bool open = admin || !l.Holds;
        // A ready hand-over lock opens only after payment: for good when marked in the store,
        // otherwise while a pass lasts. Any other key mode opens as soon as it is ready.
        if (!open && ready)
        {
            if (l.KeyMode != "hand_over") open = true;
            else if (l.Once) open = _store.LockOpened(l.Id, platformId);
            else open = _passes.TryGetValue(l.Id.ToString(CultureInfo.InvariantCulture) + "|" + platformId, out long until) && until > now;
        }
        return new LockItem
        {
            Id = (uint)Math.Min(uint.MaxValue, l.Id),
            Uid = l.Uid,
            Kind = LockRecord.WireKind(l.Kind),
            XCm = Cm(l.X),
            YCm = Cm(l.Y),
            ZCm = Cm(l.Z),
            Open = open,
            Ready = ready,
            Locked = l.Holds,
            KeyItem = l.NeedsItem ? l.KeyItem : "",
            KeyCount = (ushort)Math.Max(1, Math.Min(65535, l.KeyCount)),
            KeyMode = l.KeyMode == "carry" ? (byte)1 : l.KeyMode == "hand_over" ? (byte)2 : (byte)0,
            Message = WireText.Clip(closed ? ClosedWords(l) : l.ShutMessage, 256),
            Label = WireText.Clip(admin ? l.Name : "", 64),
            Closed = closed,
            LetOut = l.Hours is not null && l.LetOut,
            ShutsItself = l.Hours is not null && l.ShutsItself,
            HasOutside = l.OutX.HasValue && l.OutZ.HasValue,
            OutX = l.OutX.GetValueOrDefault(),
            OutZ = l.OutZ.GetValueOrDefault(),
        };
    }

    /// <summary>
    /// A circle packs its centre and radius into A, B and C with D at 0. A rectangle packs its two
    /// corners into A–D.
    /// </summary>
    private static PlaceItem Item(PlaceRecord p, ushort holds, ushort rules)
    {
        PlaceArea area = p.Area;
        return new PlaceItem
        {
            Id = (uint)Math.Min(uint.MaxValue, p.Id),
            Key = WireText.Clip(p.Key, 128),
            Name = WireText.Clip(p.Name, 64),
            Shape = area.Circle ? (byte)0 : (byte)1,
            ACm = Cm(area.Circle ? area.X : area.X1),
            BCm = Cm(area.Circle ? area.Z : area.Z1),
            CCm = Cm(area.Circle ? area.R : area.X2),
            DCm = area.Circle ? 0 : Cm(area.Z2),
            Band = area.From.HasValue,
            FromCm = Cm(area.Bottom),
            ToCm = Cm(area.Top),
            Holds = holds,
            Rules = rules,
            Message = WireText.Clip(p.HeldMessage, 256),
        };
    }

    private void Say(string platformId, string text, string style)
    {
        Push?.Invoke(platformId, new Notice
        {
            Severity = 0,
            MessageKey = "alive.say",
            Params = [text, style],
        });
    }

    /// <summary>
    /// An audit failure is logged and not rethrown, so the change it records stands anyway.
    /// </summary>
    private void Audit(string actor, string action, string kind, string subject, string before, string after, string? correlation)
    {
        try
        {
            // The subject is clipped to 128 characters, and before and after to 4 096.
            _store.AppendAudit(new AuditEntry
            {
                AtUtc = _clock.UtcNow,
                Actor = actor,
                Tier = _roster.IsSuperAdmin(actor) ? AuditTier.SuperAdmin : AuditTier.Admin,
                Action = action,
                Permission = "npc.write",
                Granted = true,
                SubjectKind = kind,
                SubjectId = subject.Length <= 128 ? subject : subject.Substring(0, 128),
                Before = Clip(before),
                After = Clip(after),
                CorrelationId = correlation ?? "",
            });
        }
        catch (Exception e)
        {
            _log.Failure("ALIVE places: could not write the audit row for " + action + ".", e);
        }
    }

    private static string Clip(string s) => s.Length > 4096 ? s.Substring(0, 4096) : s;

    /// <summary>
    /// Rounds to whole centimetres, half up. Example: 1.234 m gives 123, and -0.005 m gives 0.
    /// </summary>
    private static long Cm(double metres) => (long)Math.Floor(metres * 100 + 0.5);

    private static string Text(JObject o) => o.ToString(Formatting.None);

    /// <summary>
    /// Only JsonException is turned into null. Any other error reaches the caller.
    /// </summary>
    private static JToken? Parse(string json)
    {
        try
        {
            return JToken.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Treats the clock's value as UTC whatever its DateTimeKind.
    /// </summary>
    private long NowMs() =>
        new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>The keys of the places keeping reputation that hold a point, by name.</summary>
    public IReadOnlyList<string> ReputationPlacesAt(double x, double y, double z) =>
        _places.Where(p => p.KeepsReputation && p.Area.Contains(x, y, z))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key)
            .ToList();

    /// <summary>The place keeping reputation a player stands in, or none.</summary>
    public PlaceRecord? ReputationPlaceOf(string platformId)
    {
        // Of several reputation places at the player's spot, the first by name wins.
        if (_placements.World is not { } world ||
            !world.TryGetPlayer(platformId, out double x, out double y, out double z, out _)) return null;
        IReadOnlyList<string> keys = ReputationPlacesAt(x, y, z);
        return keys.Count != 0 ? Place(keys[0]) : null;
    }

    /// <summary>Whether a place keeps reputation; null for none of this server's places.</summary>
    public bool? KeepsReputation(string key) => Place(key)?.KeepsReputation;

    private JObject ShowPlace(PlaceRecord p)
    {
        JObject shown = PlaceJson.Show(p);
        // Adds how many players hold standing with the place.
        if (p.KeepsReputation) shown["reputation_players"] = _store.CountRelationshipsWith(p.Key);
        return shown;
    }

    private static bool IsStandIn(string key) => JobInfo.IsBoardPlace(key);

    /// <summary>
    /// A boolean applies to every removed place. An array names particular marks such as "p12".
    /// </summary>
    private static bool Forgets(JObject body, string removedKey)
    {
        JToken? forget = body["forget_reputation"];
        if (forget is null) return false;
        if (forget.Type == JTokenType.Boolean) return (bool)forget;
        return forget is JArray keys && keys.Any(t =>
            t.Type == JTokenType.String && string.Equals((string?)t, removedKey, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns how many players' standing was forgotten. An audit row is written only when there
    /// were any.
    /// </summary>
    private int ForgetReputation(PlaceRecord gone, bool forget, string by, string? correlation)
    {
        if (!forget) return 0;
        int players = _store.ForgetRelationshipsWith(gone.Key);
        if (players > 0)
            Audit(by, "place.reputation_forgotten", "place", gone.Key,
                  "{\"players\":" + players.ToString(CultureInfo.InvariantCulture) + "}", "", correlation);
        return players;
    }

    /// <summary>
    /// One player's last push: its stamp and the position it was told at.
    /// </summary>
    private sealed class Told
    {
        internal Told(string stamp, double x, double z)
        {
            Stamp = stamp;
            X = x;
            Z = z;
        }

        internal string Stamp { get; }

        internal double X { get; }

        internal double Z { get; }
    }
}
