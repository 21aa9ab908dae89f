/*
 * Keeps the world pieces that speak as object NPCs, and the spots NPCs and creatures use (seats,
 * beds, places of work, routes, creature spots and plain standing spots), in the store and in
 * in-memory lists. Reload and ReloadSpots rebuild those lists whole after every write. Each admin
 * command checks its input, writes the store, audits, reloads and ends with AfterChange so players
 * are told. The WORLD page path reads and checks every object and spot row before Save writes
 * anything. Saved uids may no longer match the live world, so Bind and BindSpots look for each
 * saved thing by uid and then by prefab and position. While a world-object view exists, only the
 * things found this way are enforced.
 */
using System.Data.Common;
using System.Globalization;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.World;

/// <summary>
/// World pieces made objects that speak as NPCs, the spots NPCs and creatures
/// use, and binding both back to the live world after it reloads.
/// </summary>
public sealed partial class PlaceService
{
    /// <summary>
    /// GroundSpots runs at most once per this interval. At 5 000 ms, a spot whose ground height is
    /// still unknown is retried about every five seconds until the world can give a height for it.
    /// </summary>
    private const long GroundEveryMs = 5_000;

    /// <summary>How long after each look at the world it is looked at again.</summary>
    private static readonly long[] LookAgainMs = [30_000, 120_000, 600_000];

    /// <summary>
    /// Reload assigns a freshly read list here rather than changing this one in place. Code that
    /// read the old list keeps a complete snapshot.
    /// </summary>
    private List<ObjectRecord> _pieceObjects = [];
    /// <summary>
    /// Keys of the locks ("l" + id) and objects ("o" + id) found in the live world. Entries are
    /// only ever added, so once a thing is found it stays enforced for the life of this service.
    /// </summary>
    private readonly HashSet<string> _bound = new(StringComparer.Ordinal);
    /// <summary>
    /// Per player, the stamp and position of the last ObjectsState pushed. TellObjects uses it to
    /// skip unchanged repeats. SessionStarted and SessionEnded clear a player's entry.
    /// </summary>
    private readonly Dictionary<string, Told> _toldObjects = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of the spots on built pieces that were found in the live world. It plays the same part
    /// for spots that _bound plays for locks and objects.
    /// </summary>
    private readonly HashSet<long> _spotsFound = [];
    private List<SpotRecord> _spots = [];
    /// <summary>
    /// Text of every spot's id, key and body at the last read. ReloadSpots bumps _spotGeneration
    /// only when a new read differs from it.
    /// </summary>
    private string _spotSignature = "";
    /// <summary>
    /// Earliest time Bind may run again. _looks counts the runs, picks the next delay from
    /// LookAgainMs, and once above zero lets Missing report things that were not found.
    /// </summary>
    private long _bindAtMs;
    private int _looks;
    private long _spotsAtMs;
    private int _spotLooks;
    /// <summary>
    /// Increased with Interlocked and read with Interlocked.Read, so another thread can poll it.
    /// </summary>
    private long _spotGeneration;
    private long _groundAtMs;

    /// <summary>Whether a player's game understands the objects' state at all.</summary>
    public Func<string, bool>? UnderstandsObjects { get; set; }

    /// <summary>Whether a player's game can show job boards.</summary>
    public Func<string, bool>? UnderstandsBoards { get; set; }

    /// <summary>
    /// Every saved object, including those marked gone and those not yet found in the live world.
    /// SpeakingObjects and ObjectsFor filter these out.
    /// </summary>
    public IReadOnlyList<ObjectRecord> PieceObjects => _pieceObjects;

    /// <summary>The pieces that speak now.</summary>
    public IReadOnlyList<ObjectRecord> SpeakingObjects() =>
        _pieceObjects.Where(o => o.Holds && Enforced(ObjectKey(o.Id))).ToList();

    /// <summary>The names and keys the boards other than <paramref name="except"/> hold.</summary>
    private BoardNames OtherBoards(ICollection<long> except)
    {
        // BoardNames compares names case-insensitively and keys ordinally. Keys are gathered from
        // every object that has one, but names only from boards. Example: with except {5}, object
        // 5's own label and key are left out, so re-settling object 5 can keep them.
        BoardNames taken = new();
        foreach (ObjectRecord other in _pieceObjects)
        {
            if (except.Contains(other.Id)) continue;
            if (other.Key.Length > 0) taken.Keys.Add(other.Key);
            if (other.Label.Length > 0 && IsBoard(other)) taken.Names.Add(other.Label);
        }
        return taken;
    }

    /// <summary>
    /// What a posted object keeps of its saved body where the post leaves it
    /// unsaid: its land (with whether it was set) and its pay.
    /// </summary>
    private static JObject WithKept(JObject sent, ObjectRecord before)
    {
        // Works on a new JObject, so keys added here do not appear in the row as it was posted.
        JObject shown = new(sent);
        // Land and land_set travel together. When the post leaves out land, any posted land_set is
        // dropped and both are taken from the saved body. Example: saved {land: "Swamp", land_set:
        // true} and a post without land: both are kept, and BoardSettings does not replace the
        // hand-set land with the one found at the board's position.
        if (shown["land"] is null)
        {
            shown.Remove("land_set");
            if (before.Body["land"] is { } land) shown["land"] = land.DeepClone();
            if (before.Body["land_set"] is { } landSet) shown["land_set"] = landSet.DeepClone();
        }
        // Pay is copied only when the post does not carry it, so a post that does carry pay
        // overrides the saved value.
        if (shown["pay"] is null && before.Body["pay"] is { } pay) shown["pay"] = pay.DeepClone();
        return shown;
    }

    /// <summary>
    /// Makes the world piece the asking admin is looking at speak as an
    /// object NPC, or changes which one it speaks as.
    /// </summary>
    public ObjectRecord? MakeObject(string admin, string uid, string objectName, string? correlation, out string? refusal)
    {
        // A null or blank name gives the bare prefix. IsObject then refuses it unless an NPC with
        // that exact id is published.
        string npcId = "alive:npc/" + (objectName ?? "").Trim();
        if (!IsObject(npcId, "", out refusal)) return null;
        // Find refuses pieces the server cannot see, pieces that cannot be made objects, and
        // pieces more than 33 m from the admin.
        if (Find(uid, admin, forLock: false, out refusal) is not { } found) return null;
        // Only an object on this uid that was found in the live world counts as existing. Stale
        // records on the same uid are treated as absent and are set aside before the save.
        ObjectRecord? existing = _pieceObjects.FirstOrDefault(o =>
            string.Equals(o.Uid, uid, StringComparison.Ordinal) && Enforced(ObjectKey(o.Id)));
        // The cap applies only to new objects, and it counts every saved object, including gone
        // and unfound ones.
        if (existing is null && _pieceObjects.Count >= MostObjects)
        {
            refusal = "this world already has " + MostObjects.ToString(CultureInfo.InvariantCulture) + " pieces made objects";
            return null;
        }
        long now = NowMs();
        // A new object takes its uid, prefab and position from the live piece. An existing one
        // keeps its own fixed part, and with it its key.
        ObjectRecord fixedPart = existing ?? new ObjectRecord
        {
            Uid = uid,
            Prefab = found.Prefab,
            X = found.X,
            Y = found.Y,
            Z = found.Z,
            By = NameOf?.Invoke(admin) ?? admin,
        };
        JObject body = existing is null ? new JObject() : new JObject(existing.Body);
        body["object"] = npcId;
        body.Remove("enabled");
        // The board's default hand-in is written only when the object is first made, so re-making
        // it as another NPC leaves an earlier hand-in choice alone.
        if (existing is null && _placements.Npc(npcId)?.Board?.HandInDefault is { } handIn)
            body["hand_in"] = handIn.ToString();
        // The piece's own id is excluded from the taken names and keys; for a new piece this is 0.
        // With rename false, a label that is already taken is refused instead of being numbered.
        ObjectRecord? kept = BoardSettings(body, fixedPart, npcId, OtherBoards(new[] { existing?.Id ?? 0 }), rename: false, out refusal);
        if (kept is null) return null;
        ObjectRecord? made = ObjectJson.ReadObject(body, kept, now, out refusal);
        if (made is null) return null;
        // Clears the uid of older, never-found records on this uid before the new one is saved, so
        // the new record does not share its uid with them.
        if (existing is null) SetAside(objects: true, uid);
        // An id of 0 asks the store for a new row. A result of 0 means nothing was saved, for
        // instance because the row was removed in between.
        long id = _store.SaveWorldObject(existing?.Id ?? 0, uid, Text(made.Body), admin, now);
        if (id == 0)
        {
            refusal = "it was removed meanwhile; try again";
            return null;
        }
        Audit(admin, existing is null ? "object.created" : "object.changed", "object", uid,
              existing is null ? "" : Text(existing.Body), Text(made.Body), correlation);
        Reload();
        // Enforced needs this key whenever Objects is set. Without it, a new object would hold
        // nothing until Bind found it.
        _bound.Add(ObjectKey(id)); // the admin stands where it is: found again
        AfterChange();
        _log.Info("ALIVE places: " + admin + " made " + found.Prefab + " " + uid + " at " +
                  ((int)found.X).ToString(CultureInfo.InvariantCulture) + ", " + ((int)found.Z).ToString(CultureInfo.InvariantCulture) +
                  " speak as " + npcId + ".");
        // Returns the record as read back from the store after Reload. This is null if the saved
        // body could not be read back.
        return _pieceObjects.FirstOrDefault(o => o.Id == id);
    }

    /// <summary>Makes a piece plain again: it no longer speaks.</summary>
    public ObjectRecord? Unmake(string admin, string uid, string? correlation, out string? refusal)
    {
        refusal = "";
        ObjectRecord? made = _pieceObjects.FirstOrDefault(o =>
            string.Equals(o.Uid, uid, StringComparison.Ordinal) && Enforced(ObjectKey(o.Id)));
        // A failed store removal gets the same refusal as a piece that was never made an object.
        if (made is null || !_store.RemoveWorldObject(made.Id))
        {
            refusal = "it is a plain piece";
            return null;
        }
        Audit(admin, "object.removed", "object", uid, Text(made.Body), "", correlation);
        // BoardRemoved listeners hear of the removal before the lists are reloaded.
        Removed(made.Id);
        Reload();
        AfterChange();
        _log.Info("ALIVE places: " + admin + " made " + made.Name + " (" + uid + ") a plain piece again; it spoke as " + made.NpcId + ".");
        return made;
    }

    /// <summary>An NPC's display name, or its id where there is none.</summary>
    public string ObjectName(string npcId) => _placements.Npc(npcId)?.Envelope.DisplayName ?? npcId;

    /// <summary>The speaking pieces one player's game is to show, the nearest first in a crowded world.</summary>
    public ObjectsState ObjectsFor(string platformId)
    {
        // Admins also receive each object's own label; other players get an empty label.
        bool admin = _roster.IsSuperAdmin(platformId);
        IEnumerable<ObjectRecord> holding = _pieceObjects.Where(o => o.Holds && Enforced(ObjectKey(o.Id)));
        // Pieces are sorted nearest first only when there are more than 600 pieces and the player
        // can be seen. Otherwise they stay in store order, and the cap of 600 below takes the
        // first ones.
        if (_pieceObjects.Count > 600 && _placements.World is { } world &&
            world.TryGetPlayer(platformId, out double px, out _, out double pz, out _))
            holding = holding.OrderBy(o => (o.X - px) * (o.X - px) + (o.Z - pz) * (o.Z - pz));
        List<ObjectItem> items = [];
        foreach (ObjectRecord o in holding)
        {
            NpcDefinition? npc = _placements.Npc(o.NpcId);
            // Skips pieces whose NPC is not published or is not of the object kind, for example
            // after the content changed.
            if (npc is null || npc.NpcKind != NpcKind.Object) continue;
            items.Add(new ObjectItem
            {
                Id = (uint)Math.Min(uint.MaxValue, o.Id),
                Uid = o.Uid,
                NpcId = WireText.Clip(o.NpcId, 128),
                Name = WireText.Clip(npc.Envelope.DisplayName, 64),
                Prompt = WireText.Clip(npc.Interaction.Prompt, 64),
                XCm = Cm(o.X),
                YCm = Cm(o.Y),
                ZCm = Cm(o.Z),
                Label = WireText.Clip(admin ? o.Name : "", 64),
                Hover = WireText.Clip(npc.Interaction.HoverText, 300),
                Usable = npc.Interaction.Usable,
                Board = npc.Board is not null,
            });
            // Stops at 600 items, counted after the unpublished or non-object NPCs are skipped.
            if (items.Count >= 600) break;
        }
        // WithBoards needs hover support as well as board support. A player without hover support
        // gets neither.
        bool withHover = UnderstandsHover?.Invoke(platformId) ?? false;
        return new ObjectsState
        {
            Objects = items,
            WithHover = withHover,
            WithBoards = withHover && (UnderstandsBoards?.Invoke(platformId) ?? false),
        };
    }

    /// <summary>Where the pieces speaking as one NPC stand.</summary>
    public IEnumerable<(double X, double Y, double Z)> SpotsOf(string npcId) =>
        _pieceObjects
            .Where(o => o.Holds && Enforced(ObjectKey(o.Id)) && string.Equals(o.NpcId, npcId, StringComparison.Ordinal))
            .Select(o => (o.X, o.Y, o.Z))
            .ToList();

    private void TellObjects(Action<string, IWireMessage> push, string platformId, bool force, bool standing, double x, double z)
    {
        // A missing UnderstandsObjects callback counts as understanding.
        if (!(UnderstandsObjects?.Invoke(platformId) ?? true)) return;
        ObjectsState state = ObjectsFor(platformId);
        string stamp = Stamp(state);
        // An unchanged stamp is skipped unless the push is forced, or the world has more than 600
        // pieces and a visible player moved further than MoveFar. Example: told at (0, 0) and now
        // at (150, 150): 45 000 > 40 000, so the nearest-first list is pushed again.
        if (!force && _toldObjects.TryGetValue(platformId, out Told? told) && told.Stamp == stamp)
        {
            bool moved = standing && _pieceObjects.Count > 600 &&
                         (told.X - x) * (told.X - x) + (told.Z - z) * (told.Z - z) > MoveFar * MoveFar;
            if (!moved) return;
        }
        // The stamp and position are recorded before the push, so the next comparison is made
        // against this push.
        _toldObjects[platformId] = new Told(stamp, x, z);
        push(platformId, state);
    }

    /// <summary>The objects the WORLD page changed, read whole before anything is written.</summary>
    private List<(ObjectRecord New, ObjectRecord Was)>? ReadObjectChanges(JObject body, HashSet<string> removed, long now, out string? problem)
    {
        // Returns null at the first bad row, and Save then writes nothing at all.
        problem = "";
        List<(ObjectRecord New, ObjectRecord Was)> writes = [];
        List<JObject> rows = (body["objects"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        // Posted ids and removed ids are excluded from the taken names, so a board does not clash
        // with its own old name. A row without an integer id adds 0.
        HashSet<long> except = new(rows.Select(row => row["id"]?.Type == JTokenType.Integer ? (long)row["id"]! : 0));
        // Removal marks for objects have the form "o" + id, for example "o12".
        foreach (ObjectRecord gone in _pieceObjects.Where(o => removed.Contains("o" + o.Id.ToString(CultureInfo.InvariantCulture))))
            except.Add(gone.Id);
        // One BoardNames is shared by all rows. BoardSettings adds each settled label and key to
        // it, so two boards in the same post cannot take the same name.
        BoardNames taken = OtherBoards(except);
        foreach (JObject row in rows)
        {
            long id = row["id"]?.Type == JTokenType.Integer ? (long)row["id"]! : 0;
            // The page can only change objects that already exist; pieces are made objects in
            // game.
            if (_pieceObjects.FirstOrDefault(o => o.Id == id) is not { } was)
            {
                problem = "A piece is made an object in game, with the ALIVE Admin Tool; this one is not in the world (was it removed meanwhile?). Reload the page.";
                return null;
            }
            JObject sent = WithKept(row, was);
            // The NPC is taken from the posted "object" field, so a board that is switched to
            // another NPC is settled against the new NPC.
            if (BoardSettings(sent, was, Setting(sent, "object"), taken, rename: false, out problem) is not { } kept) return null;
            if (ObjectJson.ReadObject(sent, kept, now, out problem) is not { } record) return null;
            // Checked after ReadObject, so the problem text can start with the record's name.
            if (!IsObject(record.NpcId, record.Name, out problem)) return null;
            writes.Add((record, was));
        }
        return writes;
    }

    /// <summary>
    /// The who argument, when given, prefixes the problem, as in "Gate sign: …".
    /// </summary>
    private bool IsObject(string npcId, string who, out string? problem)
    {
        problem = "";
        string prefix = who.Length > 0 ? who + ": " : "";
        NpcDefinition? npc = _placements.Npc(npcId);
        if (npc is null)
        {
            problem = prefix + "there is no object " + npcId + " in the published content; publish it first";
            return false;
        }
        if (npc.NpcKind != NpcKind.Object)
        {
            problem = prefix + npc.Envelope.DisplayName + " is a person, not an object; a piece speaks as an object (make one on the browser editor's NPCs page)";
            return false;
        }
        return true;
    }

    /// <summary>Reads the placed objects as the store holds them.</summary>
    private List<ObjectRecord> ReadObjects()
    {
        // A row that cannot be parsed or read is logged and skipped, so one bad row does not empty
        // the list. It is logged again on every reload.
        List<ObjectRecord> objects = [];
        foreach (WorldRow row in _store.WorldObjects())
        {
            ObjectRecord? record = Parse(row.Body) is JObject json
                ? ObjectJson.ReadObject(json, ObjectJson.FixedPart(json, row.Id, row.Key), row.UpdatedMs, out _)
                : null;
            if (record is null)
            {
                _log.Warning($"ALIVE places: object #{row.Id} could not be read and is left out.");
                continue;
            }
            objects.Add(record);
        }
        return objects;
    }

    /// <summary>
    /// The letter prefixes keep lock 7 ("l7") and object 7 ("o7") apart in _bound. The object form
    /// also matches the WORLD page's removal marks.
    /// </summary>
    private static string LockKey(long id) => "l" + id.ToString(CultureInfo.InvariantCulture);
    private static string ObjectKey(long id) => "o" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether a lock or an object holds: always where the server sees no
    /// world objects, and otherwise once it was found in the live world.
    /// </summary>
    private bool Enforced(string key) => Objects is null || _bound.Contains(key);

    /// <summary>
    /// Whether a lock or an object was looked for in the live world and not
    /// found. False where the server sees no world objects or has not looked.
    /// </summary>
    private bool Missing(string key, bool gone) =>
        !gone && Objects is not null && _looks > 0 && !_bound.Contains(key);

    /// <summary>
    /// Sets aside the saved locks or objects on a uid that were never found
    /// again, so a new one on the same uid does not meet them.
    /// </summary>
    private void SetAside(bool objects, string uid)
    {
        // Only records on this uid that were never found are set aside. The store is given an
        // empty uid for each of them, and the lists are then reloaded.
        List<long> ids = objects
            ? _pieceObjects.Where(o => string.Equals(o.Uid, uid, StringComparison.Ordinal) && !_bound.Contains(ObjectKey(o.Id)))
                .Select(o => o.Id).ToList()
            : _locks.Where(l => string.Equals(l.Uid, uid, StringComparison.Ordinal) && !_bound.Contains(LockKey(l.Id)))
                .Select(l => l.Id).ToList();
        // With nothing to set aside there is no store write and no reload.
        if (ids.Count == 0) return;
        _store.RenameWorldThings(objects, ids.Select(id => new KeyValuePair<long, string>(id, "")).ToList());
        Reload();
    }

    /// <summary>
    /// Finds the saved locks and objects in the live world again: the game
    /// names its objects afresh each time the world loads, so each is looked
    /// for by its uid and then by where it stands, a few times.
    /// </summary>
    private void Bind(long now)
    {
        // Runs only once the world-object view is ready and the scheduled time has come.
        if (Objects is not { Ready: true } objects || now < _bindAtMs) return;
        // Gathers every lock and object that is neither gone nor found yet, so both can go through
        // one FindAt call.
        List<(bool IsObject, long Id, string Uid, LockableObject Spot)> waiting = [];
        foreach (LockRecord l in _locks.Where(l => !l.Gone && !_bound.Contains(LockKey(l.Id))))
            waiting.Add((false, l.Id, l.Uid, new LockableObject { Prefab = l.Prefab, X = l.X, Y = l.Y, Z = l.Z }));
        foreach (ObjectRecord o in _pieceObjects.Where(o => !o.Gone && !_bound.Contains(ObjectKey(o.Id))))
            waiting.Add((true, o.Id, o.Uid, new LockableObject { Prefab = o.Prefab, X = o.X, Y = o.Y, Z = o.Z }));
        // The delay grows with each look. First run at t: next run at t+30 000. Second: +120 000.
        // Third: +600 000. From the fourth run on, long.MaxValue stops further looks.
        _looks++;
        _bindAtMs = _looks <= LookAgainMs.Length ? now + LookAgainMs[_looks - 1] : long.MaxValue;
        // With nothing waiting, looking stops for good.
        if (waiting.Count == 0)
        {
            _bindAtMs = long.MaxValue;
            return;
        }

        List<(bool IsObject, long Id, string Uid, LockableObject Spot)> unfound = [];
        foreach (var w in waiting)
        {
            // First pass: the saved uid still names a piece of the same prefab within SameSpot of
            // where it was saved.
            if (Same(objects.Find(w.Uid), w.Spot)) _bound.Add(w.IsObject ? ObjectKey(w.Id) : LockKey(w.Id));
            else unfound.Add(w);
        }
        if (unfound.Count == 0)
        {
            _bindAtMs = long.MaxValue;
            return;
        }

        // FindAt answers by index, one name per position. A shorter answer leaves the later
        // positions unnamed.
        IReadOnlyList<string> names = objects.FindAt(unfound.Select(w => w.Spot).ToList());
        // Uids already held by found locks, and separately by found objects, so each live name is
        // claimed by at most one lock and one object.
        HashSet<string> lockUids = new(_locks.Where(l => _bound.Contains(LockKey(l.Id))).Select(l => l.Uid), StringComparer.Ordinal);
        HashSet<string> objectUids = new(_pieceObjects.Where(o => _bound.Contains(ObjectKey(o.Id))).Select(o => o.Uid), StringComparer.Ordinal);
        List<KeyValuePair<long, string>> lockNames = [];
        List<KeyValuePair<long, string>> objectNames = [];
        List<string> nowBound = [];
        int found = 0, lost = 0;
        for (int i = 0; i < unfound.Count; i++)
        {
            var w = unfound[i];
            string? name = i < names.Count ? names[i] : null;
            HashSet<string> taken = w.IsObject ? objectUids : lockUids;
            // A name counts only if it is non-empty, at most 48 characters (Find's own limit) and
            // not yet claimed. taken.Add is false for a duplicate, and the later claimant is then
            // lost.
            bool isFound = !string.IsNullOrEmpty(name) && name!.Length <= 48 && taken.Add(name);
            // "~" + id is used only in the comparison below. A lost thing is renamed to an empty
            // uid, unless its saved uid is literally that marker.
            string setAside = "~" + w.Id.ToString(CultureInfo.InvariantCulture);
            if (isFound)
            {
                found++;
                nowBound.Add(w.IsObject ? ObjectKey(w.Id) : LockKey(w.Id));
            }
            else
            {
                lost++;
            }
            string uid = isFound ? name! : setAside;
            // A rename is queued only when the uid actually changes. A found thing gets its new
            // live name, and a lost one gets an empty uid.
            if (!string.Equals(uid, w.Uid, StringComparison.Ordinal))
                (w.IsObject ? objectNames : lockNames).Add(new KeyValuePair<long, string>(w.Id, isFound ? name! : ""));
        }
        // Gone records whose uid a found thing now takes are emptied as well, so two rows do not
        // share one uid.
        SetAsideGone(lockNames, _locks.Where(l => l.Gone).Select(l => (l.Id, l.Uid)));
        SetAsideGone(objectNames, _pieceObjects.Where(o => o.Gone).Select(o => (o.Id, o.Uid)));
        // If the renames cannot be saved, nothing is marked found. The next look already scheduled
        // above tries again.
        try
        {
            if (lockNames.Count > 0) _store.RenameWorldThings(false, lockNames);
            if (objectNames.Count > 0) _store.RenameWorldThings(true, objectNames);
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or DbException)
        {
            _log.Warning("ALIVE places: the locks and objects found again could not be saved under their names now: " + e.Message);
            Reload();
            return;
        }
        // Things are marked found only after their new uids are saved.
        foreach (string key in nowBound) _bound.Add(key);
        // When every thing was found, looking stops. Otherwise the next look stays as scheduled.
        if (lost == 0) _bindAtMs = long.MaxValue;
        _log.Info("ALIVE places: found " + found.ToString(CultureInfo.InvariantCulture) +
                  " lock(s) and object(s) again by where they stand (the game names its objects afresh each time the world loads)" +
                  (lost > 0 ? "; " + lost.ToString(CultureInfo.InvariantCulture) + " could not be found and hold nothing until they are" : "") + ".");
        // Reloads so the lists carry the renamed uids before players are told.
        Reload();
        AfterChange();
    }

    /// <summary>Sets aside the gone ones whose uid a thing found again takes.</summary>
    private static void SetAsideGone(List<KeyValuePair<long, string>> names, IEnumerable<(long Id, string Uid)> gone)
    {
        // Collects the non-empty names being given out, then adds each gone record on one of those
        // uids with an empty name.
        HashSet<string> taken = new(names.Where(n => n.Value.Length > 0).Select(n => n.Value), StringComparer.Ordinal);
        foreach ((long id, string uid) in gone)
        {
            if (taken.Contains(uid)) names.Add(new KeyValuePair<long, string>(id, ""));
        }
    }

    /// <summary>
    /// The prefab must match exactly, and the squared distance must be at most SameSpot². Example:
    /// an offset of 0.2 m on each axis gives 0.12 ≤ 0.1225, so it is the same piece.
    /// </summary>
    private static bool Same(LockableObject? found, LockableObject spot)
    {
        if (found is null || !string.Equals(found.Prefab, spot.Prefab, StringComparison.Ordinal)) return false;
        double dx = found.X - spot.X, dy = found.Y - spot.Y, dz = found.Z - spot.Z;
        return dx * dx + dy * dy + dz * dz <= SameSpot * SameSpot;
    }

    /// <summary>
    /// Every spot of every kind, as last read by ReloadSpots.
    /// </summary>
    public IReadOnlyList<SpotRecord> DaySpots => _spots;

    /// <summary>
    /// Builds a new list on each read.
    /// </summary>
    public IReadOnlyList<SpotRecord> CreatureSpots => _spots.Where(s => s.ForCreatures).ToList();

    /// <summary>Bumped whenever the spots change.</summary>
    public long SpotGeneration => Interlocked.Read(ref _spotGeneration);

    /// <summary>A spot by its key, or none.</summary>
    public SpotRecord? DaySpot(string key) =>
        _spots.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.Ordinal));

    /// <summary>Whether a spot on a piece was looked for in the live world and not found.</summary>
    public bool SpotMissing(SpotRecord? spot) =>
        spot is not null && spot.OnPiece && Objects is not null && _spotLooks > 0 && !_spotsFound.Contains(spot.Id);

    /// <summary>Makes a seat, a bed or a place of work of the piece the asking admin is looking at.</summary>
    public SpotRecord? MakeSpot(string admin, string uid, string? name, string? correlation, out string? refusal)
    {
        if (Find(uid, admin, forLock: false, out refusal) is not { } found) return null;
        // An empty kind means the piece is not a seat, a bed or a place of work.
        string kind = SpotJson.KindOfPiece(found.Spot);
        if (kind.Length == 0)
        {
            refusal = "a spot on something built is a seat, a bed or a place of work; for anything else, stand there and choose A spot where I stand";
            return null;
        }
        // A piece can carry only one spot.
        if (_spots.FirstOrDefault(s => s.OnPiece && string.Equals(s.Uid, uid, StringComparison.Ordinal)) is { } already)
        {
            refusal = "it is the spot “" + already.Name + "” already";
            return null;
        }
        string named = (name ?? "").Trim();
        // Example of the default name: a seat at (12.5, -3.4) becomes "Seat at 13, -3".
        if (named.Length == 0) named = KindWord(kind) + " at " + Whole(found.X) + ", " + Whole(found.Z);
        (double X, double Z)? stand = kind == "work" ? StandOf(admin, found.X, found.Z) : null;
        var fixedPart = new SpotRecord
        {
            Key = SpotJson.KeyFor(named),
            Kind = kind,
            Uid = uid,
            Prefab = found.Prefab,
            X = found.X,
            Y = found.Y,
            Z = found.Z,
            Stand = stand,
            By = NameOf?.Invoke(admin) ?? admin,
        };
        SpotRecord? made = AddSpot(admin, fixedPart, new JObject { ["name"] = named, ["kind"] = kind }, correlation, out refusal);
        // Find has just seen the piece in the live world, so the new spot starts out found.
        if (made is not null) _spotsFound.Add(made.Id);
        return made;
    }

    /// <summary>Whether a piece is a place of work for NPCs.</summary>
    public bool IsWorkSpot(string uid) => _spots.Any(s =>
        s.OnPiece && s.Kind == "work" && string.Equals(s.Uid, uid, StringComparison.Ordinal));

    /// <summary>Sets where NPCs stand to work at a place of work: where the asking admin stands.</summary>
    public SpotRecord? WorkFromHere(string admin, string uid, string? correlation, out string? refusal)
    {
        // Here Find only confirms the piece is visible and within reach; the result itself is not
        // needed.
        if (Find(uid, admin, forLock: false, out refusal) is null) return null;
        SpotRecord? work = _spots.FirstOrDefault(s =>
            s.OnPiece && s.Kind == "work" && string.Equals(s.Uid, uid, StringComparison.Ordinal));
        if (work is null)
        {
            refusal = "it is not a place of work for NPCs yet; make it a spot first";
            return null;
        }
        if (StandOf(admin, work.X, work.Z) is not { } stand)
        {
            refusal = "the server cannot see where you are standing yet";
            return null;
        }
        // The stand is stored as an [x, z] offset from the piece, not as a position.
        JObject body = new(work.Body) { ["stand"] = new JArray(stand.X, stand.Z) };
        long now = NowMs();
        // ReadSpot checks the whole changed body and keeps the spot's id and key.
        SpotRecord? changed = SpotJson.ReadSpot(body, SpotJson.FixedPart(body, work.Id, work.Key), now, out refusal);
        if (changed is null) return null;
        _store.SaveWorldSpot(work.Id, work.Key, Text(changed.Body), admin, now);
        Audit(admin, "spot.changed", "spot", work.Key, Text(work.Body), Text(changed.Body), correlation);
        ReloadSpots();
        AfterChange();
        _log.Info("ALIVE places: " + admin + " chose where NPCs stand to work at " + work.Key + ".");
        return DaySpot(work.Key);
    }

    /// <summary>Where the admin stands, from a point; null while the server cannot see them.</summary>
    private (double X, double Z)? StandOf(string admin, double x, double z)
    {
        if (_placements.World is not { } world ||
            !world.TryGetPlayer(admin, out double px, out _, out double pz, out _)) return null;
        // Example: the admin at (105, 52) and the piece at (100, 50) give (5, 2).
        return (px - x, pz - z);
    }

    /// <summary>Makes a spot where the asking admin stands.</summary>
    public SpotRecord? SpotHere(string admin, string? name, string? correlation, out string? refusal)
    {
        refusal = "";
        if (_placements.World is not { } world ||
            !world.TryGetPlayer(admin, out double x, out double y, out double z, out _))
        {
            refusal = "the server cannot see where you are standing yet";
            return null;
        }
        string named = (name ?? "").Trim();
        if (named.Length == 0) named = "Spot at " + Whole(x) + ", " + Whole(z);
        // The key comes from the name, so AddSpot refuses a name whose key another spot already
        // has.
        var fixedPart = new SpotRecord { Key = SpotJson.KeyFor(named), By = NameOf?.Invoke(admin) ?? admin };
        return AddSpot(admin, fixedPart, new JObject
        {
            ["name"] = named,
            ["kind"] = "stand",
            ["x"] = x,
            ["y"] = y,
            ["z"] = z,
        }, correlation, out refusal);
    }

    /// <summary>Makes a creature spot where the asking admin stands.</summary>
    public SpotRecord? CreatureSpotHere(string admin, string? name, string? correlation, out string? refusal)
    {
        refusal = "";
        if (_placements.World is not { } world ||
            !world.TryGetPlayer(admin, out double x, out double y, out double z, out _))
        {
            refusal = "the server cannot see where you are standing yet";
            return null;
        }
        string named = (name ?? "").Trim();
        if (named.Length == 0) named = "Creature spot at " + Whole(x) + ", " + Whole(z);
        var fixedPart = new SpotRecord { Key = SpotJson.KeyFor(named), By = NameOf?.Invoke(admin) ?? admin };
        return AddSpot(admin, fixedPart, new JObject
        {
            ["name"] = named,
            ["kind"] = "creature",
            ["x"] = x,
            ["y"] = y,
            ["z"] = z,
        }, correlation, out refusal);
    }

    /// <summary>Moves a creature spot to where the asking admin stands.</summary>
    public SpotRecord? MoveSpotHere(string admin, string? key, string? correlation, out string? refusal)
    {
        refusal = "";
        SpotRecord? spot = DaySpot(key ?? "");
        if (spot is null || !spot.ForCreatures)
        {
            refusal = "this world has no creature spot " + key;
            return null;
        }
        if (_placements.World is not { } world ||
            !world.TryGetPlayer(admin, out double x, out double y, out double z, out _))
        {
            refusal = "the server cannot see where you are standing yet";
            return null;
        }
        // Also drops any "ground" entry from the old body, as GroundSpots does once it sets a
        // height.
        JObject body = new(spot.Body) { ["x"] = x, ["y"] = y, ["z"] = z };
        body.Remove("ground");
        long now = NowMs();
        // The old spot serves as the fixed part, so id, key and kind stay the same.
        SpotRecord? moved = SpotJson.ReadSpot(body, spot, now, out refusal);
        if (moved is null) return null;
        _store.SaveWorldSpot(spot.Id, spot.Key, Text(moved.Body), admin, now);
        Audit(admin, "spot.changed", "spot", spot.Key, Text(spot.Body), Text(moved.Body), correlation);
        ReloadSpots();
        AfterChange();
        _log.Info("ALIVE places: " + admin + " moved the creature spot " + spot.Key + " to " + Whole(moved.X) + ", " + Whole(moved.Z) + ".");
        return DaySpot(spot.Key);
    }

    /// <summary>Makes a route of the points the asking admin walked, ending near where they stand.</summary>
    public SpotRecord? WalkedRoute(string admin, string? name, IReadOnlyList<(double X, double Z)>? points, bool round, string? correlation, out string? refusal)
    {
        refusal = "";
        // Fewer than two points, or none at all, cannot make a route.
        if (points is null || points.Count < 2)
        {
            refusal = "a route needs two points or more: walk a little further";
            return null;
        }
        if (_placements.World is not { } world ||
            !world.TryGetPlayer(admin, out double x, out double y, out double z, out _))
        {
            refusal = "the server cannot see where you are standing yet";
            return null;
        }
        (double X, double Z) last = points[points.Count - 1];
        // The last walked point must be within 33 m of where the admin stands, measured on the
        // ground plane only.
        const double reach = 33;
        if ((last.X - x) * (last.X - x) + (last.Z - z) * (last.Z - z) > reach * reach)
        {
            refusal = "the route ends far from where you are; walk it again";
            return null;
        }
        string named = (name ?? "").Trim();
        if (named.Length == 0) named = "Route from " + Whole(points[0].X) + ", " + Whole(points[0].Z);
        var fixedPart = new SpotRecord { Key = SpotJson.KeyFor(named), By = NameOf?.Invoke(admin) ?? admin };
        // Points are saved as [x, z] pairs, with one height taken from where the admin stands.
        JObject body = new()
        {
            ["name"] = named,
            ["kind"] = "route",
            ["points"] = new JArray(points.Select(p => (object)new JArray(p.X, p.Z)).ToArray()),
            ["y"] = y,
            ["round"] = round,
        };
        return AddSpot(admin, fixedPart, body, correlation, out refusal);
    }

    private SpotRecord? AddSpot(string admin, SpotRecord fixedPart, JObject body, string? correlation, out string? refusal)
    {
        // The cap counts every spot of every kind.
        if (_spots.Count >= MostSpots)
        {
            refusal = "this world already has " + MostSpots.ToString(CultureInfo.InvariantCulture) + " spots";
            return null;
        }
        // Two names that give the same key clash. The refusal shows the key without its
        // "alive:spot/" prefix.
        if (DaySpot(fixedPart.Key) is { } other)
        {
            refusal = "another spot is called “" + other.Name + "” (" + fixedPart.Key.Substring("alive:spot/".Length) + "); choose another name";
            return null;
        }
        long now = NowMs();
        SpotRecord? spot = SpotJson.ReadSpot(body, fixedPart, now, out refusal);
        if (spot is null) return null;
        // An id of 0 makes a new row, and its new id is returned.
        long id = _store.SaveWorldSpot(0, spot.Key, Text(spot.Body), admin, now);
        Audit(admin, "spot.created", "spot", spot.Key, "", Text(spot.Body), correlation);
        ReloadSpots();
        AfterChange();
        _log.Info("ALIVE places: " + admin + " made the spot " + spot.Key + " (" + KindWord(spot.Kind).ToLowerInvariant() + ") at " +
                  Whole(spot.X) + ", " + Whole(spot.Z) + ".");
        return _spots.FirstOrDefault(s => s.Id == id);
    }

    /// <summary>The spots the WORLD page changed and made, read whole before anything is written.</summary>
    private List<(SpotRecord New, SpotRecord? Was)>? ReadSpotChanges(JObject body, HashSet<string> removed, long now, string by, out string? problem)
    {
        problem = "";
        // Keys of the spots that stay. Spots removed in the same post free their keys for new
        // rows.
        HashSet<string> names = new(_spots
            .Where(s => !removed.Contains("s" + s.Id.ToString(CultureInfo.InvariantCulture)))
            .Select(s => s.Key), StringComparer.Ordinal);
        List<(SpotRecord New, SpotRecord? Was)> writes = [];
        int added = 0;
        foreach (JObject row in (body["spots"] as JArray ?? new JArray()).OfType<JObject>())
        {
            long id = row["id"]?.Type == JTokenType.Integer ? (long)row["id"]! : 0;
            SpotRecord fixedPart;
            SpotRecord? was = null;
            // An existing spot keeps its fixed part, and with it its key, even if the page renamed
            // it.
            if (id > 0)
            {
                was = _spots.FirstOrDefault(s => s.Id == id);
                if (was is null)
                {
                    problem = "A spot you changed was removed meanwhile. Reload the page.";
                    return null;
                }
                fixedPart = was;
            }
            else
            {
                string name = row["name"]?.Type == JTokenType.String ? ((string)row["name"]!).Trim() : "";
                string key = SpotJson.KeyFor(name);
                // A new name is checked against kept spots and against earlier new rows of the
                // same post.
                if (!names.Add(key))
                {
                    problem = "Another spot already has the name " + name + " (" + key.Substring("alive:spot/".Length) + "); choose another.";
                    return null;
                }
                fixedPart = new SpotRecord { Key = key, By = by };
                added++;
            }
            if (SpotJson.ReadSpot(row, fixedPart, now, out problem) is not { } spot) return null;
            writes.Add((spot, was));
        }
        // The cap is checked after removals and additions. Example: 1 995 spots, 3 removed and 10
        // added gives 2 002 > 2 000, so the post is refused.
        if (_spots.Count(s => !removed.Contains("s" + s.Id.ToString(CultureInfo.InvariantCulture))) + added > MostSpots)
        {
            problem = "A world has at most " + MostSpots.ToString(CultureInfo.InvariantCulture) + " spots.";
            return null;
        }
        return writes;
    }

    /// <summary>
    /// Removals are written first, then the changes and new spots. Returns how many were written.
    /// chosen becomes the mark of the last new spot, so the page can select it.
    /// </summary>
    private int WriteSpots(List<(SpotRecord New, SpotRecord? Was)> writes, HashSet<string> removed, string by, string? correlation, ref string? chosen)
    {
        int written = 0;
        foreach (string mark in removed)
        {
            // Only marks of the form "s" + positive id are handled here. Save handles the other
            // letters, and NumberStyles.None rejects signs and spaces.
            if (mark.Length < 2 || mark[0] != 's' || !long.TryParse(mark.AsSpan(1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out long rid) || rid <= 0) continue;
            if (_spots.FirstOrDefault(s => s.Id == rid) is { } spot && _store.RemoveWorldSpot(rid))
            {
                Audit(by, "spot.removed", "spot", spot.Key, Text(spot.Body), "", correlation);
                written++;
            }
        }
        foreach ((SpotRecord spot, SpotRecord? was) in writes)
        {
            long id = _store.SaveWorldSpot(spot.Id, spot.Key, Text(spot.Body), by, spot.UpdatedMs);
            // A save that returns 0 was not written, for instance because the row was removed in
            // between, and it is not counted.
            if (id == 0) continue;
            if (was is null) chosen = "s" + id.ToString(CultureInfo.InvariantCulture);
            Audit(by, was is null ? "spot.created" : "spot.changed", "spot", spot.Key,
                  was is null ? "" : Text(was.Body), Text(spot.Body), correlation);
            written++;
        }
        return written;
    }

    /// <summary>
    /// Unreadable rows are logged and skipped. _spots is replaced even when nothing changed, but
    /// the generation moves only when the signature differs.
    /// </summary>
    private void ReloadSpots()
    {
        List<SpotRecord> spots = [];
        foreach (WorldRow row in _store.WorldSpots())
        {
            SpotRecord? spot = Parse(row.Body) is JObject json
                ? SpotJson.ReadSpot(json, SpotJson.FixedPart(json, row.Id, row.Key), row.UpdatedMs, out _)
                : null;
            if (spot is null)
            {
                _log.Warning("ALIVE places: spot #" + row.Id.ToString(CultureInfo.InvariantCulture) + " (" + row.Key + ") could not be read and is left out.");
                continue;
            }
            spots.Add(spot);
        }
        string signature = string.Join("\n", spots.Select(s =>
            s.Id.ToString(CultureInfo.InvariantCulture) + "|" + s.Key + "|" + Text(s.Body)));
        _spots = spots;
        if (string.Equals(signature, _spotSignature, StringComparison.Ordinal)) return;
        _spotSignature = signature;
        Interlocked.Increment(ref _spotGeneration);
    }

    /// <summary>Sets the spots whose ground is not yet known onto the ground, every <see cref="GroundEveryMs" />.</summary>
    private void GroundSpots(long now)
    {
        // The next run is scheduled before the world check, so a missing world is also retried
        // only every GroundEveryMs.
        if (now < _groundAtMs) return;
        _groundAtMs = now + GroundEveryMs;
        if (_placements.World is not { } world) return;
        bool changed = false;
        // Works on a copy, because ReloadSpots at the end replaces _spots.
        foreach (SpotRecord spot in _spots.Where(s => s.GroundUnknown).ToList())
        {
            if (!world.TryGroundHeight(spot.X, spot.Z, out double ground)) continue;
            // The height is rounded to 0.1 m.
            JObject body = new(spot.Body) { ["y"] = Math.Round(ground, 1) };
            body.Remove("ground");
            try
            {
                // Saved under the spot's own By and UpdatedMs, so grounding a spot does not look
                // like an admin's change.
                _store.SaveWorldSpot(spot.Id, spot.Key, Text(body), spot.By, spot.UpdatedMs);
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException or DbException)
            {
                _log.Warning("ALIVE places: the ground under the spot " + spot.Key + " was found but could not be saved: " + e.Message);
                continue;
            }
            changed = true;
            _log.Info("ALIVE places: the creature spot " + spot.Key + " stands on the ground at " + Whole(ground) + " m.");
        }
        if (!changed) return;
        ReloadSpots();
        AfterChange();
    }

    /// <summary>Finds the spots on built pieces in the live world again, by uid and then by where they stand.</summary>
    private void BindSpots(long now)
    {
        // Uses the same schedule as Bind, kept in its own fields.
        if (Objects is not { Ready: true } objects || now < _spotsAtMs) return;
        List<SpotRecord> waiting = _spots.Where(s => s.OnPiece && !_spotsFound.Contains(s.Id)).ToList();
        _spotLooks++;
        _spotsAtMs = _spotLooks <= LookAgainMs.Length ? now + LookAgainMs[_spotLooks - 1] : long.MaxValue;
        if (waiting.Count == 0)
        {
            _spotsAtMs = long.MaxValue;
            return;
        }
        List<SpotRecord> unfound = [];
        foreach (SpotRecord spot in waiting)
        {
            if (Same(objects.Find(spot.Uid), new LockableObject { Prefab = spot.Prefab, X = spot.X, Y = spot.Y, Z = spot.Z }))
                _spotsFound.Add(spot.Id);
            else
                unfound.Add(spot);
        }
        int found = 0;
        if (unfound.Count > 0)
        {
            IReadOnlyList<string> names = objects.FindAt(unfound
                .Select(s => new LockableObject { Prefab = s.Prefab, X = s.X, Y = s.Y, Z = s.Z }).ToList());
            HashSet<string> taken = new(_spots.Where(s => s.OnPiece && _spotsFound.Contains(s.Id)).Select(s => s.Uid), StringComparer.Ordinal);
            for (int i = 0; i < unfound.Count; i++)
            {
                string? name = i < names.Count ? names[i] : null;
                // Unlike Bind, a spot that is not found keeps its saved uid. Only found spots are
                // rewritten with the new uid in their body.
                if (string.IsNullOrEmpty(name) || name!.Length > 48 || !taken.Add(name)) continue;
                SpotRecord spot = unfound[i];
                JObject body = new(spot.Body) { ["uid"] = name };
                try
                {
                    _store.SaveWorldSpot(spot.Id, spot.Key, Text(body), spot.By, spot.UpdatedMs);
                }
                catch (Exception e) when (e is InvalidOperationException or ArgumentException or DbException)
                {
                    _log.Warning("ALIVE places: the spot " + spot.Key + " was found again but could not be saved under its piece's name now: " + e.Message);
                    continue;
                }
                _spotsFound.Add(spot.Id);
                found++;
            }
        }
        // Counts the spots still not found after both passes. When none are left, looking stops.
        int lost = waiting.Count(s => !_spotsFound.Contains(s.Id));
        if (lost == 0) _spotsAtMs = long.MaxValue;
        if (found > 0 || lost > 0)
        {
            _log.Info("ALIVE places: found " + found.ToString(CultureInfo.InvariantCulture) + " spot(s) on built pieces again by where they stand" +
                      (lost > 0 ? "; " + lost.ToString(CultureInfo.InvariantCulture) + " could not be found, and NPCs going there stand where it was" : "") + ".");
        }
        // Reloads on every run. The signature check keeps SpotGeneration still unless something
        // actually changed.
        ReloadSpots();
        if (found > 0) AfterChange();
    }

    /// <summary>The spots an admin's game shows, the nearest first in a crowded world.</summary>
    private List<SpotItem> SpotItems(bool standing, double px, double pz)
    {
        // Spots are sorted nearest first only when there are more than 300 and the admin can be
        // seen. Only the first 300 are sent.
        IEnumerable<SpotRecord> spots = _spots;
        if (_spots.Count > 300 && standing)
            spots = spots.OrderBy(s => (s.X - px) * (s.X - px) + (s.Z - pz) * (s.Z - pz));
        return spots.Take(300).Select(ToItem).ToList();
    }

    /// <summary>
    /// Key and name are clipped for the wire. Unknown kinds go out as 0, and the uid is sent only
    /// for spots on a piece.
    /// </summary>
    private static SpotItem ToItem(SpotRecord s) => new()
    {
        Key = WireText.Clip(s.Key, 96),
        Name = WireText.Clip(s.Name, 128),
        Kind = (byte)(s.Kind switch
        {
            "seat" => 1,
            "bed" => 2,
            "work" => 3,
            "route" => 4,
            "creature" => 5,
            _ => 0,
        }),
        XCm = Cm(s.X),
        YCm = Cm(s.Y),
        ZCm = Cm(s.Z),
        Uid = s.OnPiece ? s.Uid : "",
    };

    private static string KindWord(string kind) => kind switch
    {
        "seat" => "Seat",
        "bed" => "Bed",
        "work" => "Place of work",
        "route" => "Route",
        "creature" => "Creature spot",
        _ => "Spot",
    };

    /// <summary>
    /// Rounds half up. Example: 12.5 gives 13 and -2.5 gives -2.
    /// </summary>
    private static string Whole(double v) => ((long)Math.Floor(v + 0.5)).ToString(CultureInfo.InvariantCulture);
}
