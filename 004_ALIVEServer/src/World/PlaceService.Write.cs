using System.Data.Common;
using System.Globalization;
using ALIVE.Core.Content.Npcs;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.World;

public sealed partial class PlaceService
{
    /// <summary>How far from where the admin stands a board piece may be put up.</summary>
    public const double BoardReach = 40;

    /// <summary>A world's places at most.</summary>
    public const int MostPlaces = 500;

    /// <summary>A world's pieces made objects at most.</summary>
    public const int MostObjects = 5_000;

    /// <summary>
    /// Ids of boards whose naming failed, so each failure is logged once.
    /// </summary>
    private readonly HashSet<long> _notNamed = [];

    /// <summary>
    /// Gives the job boards a name, a key and a land where they lack one — no
    /// more often than every <see cref="BoardsEveryMs" />, and only while the
    /// world is ready.
    /// </summary>
    private void NameBoards(long now)
    {
        if (now < _boardsAtMs) return;
        IWorldObjects? objects = Objects;
        // Objects that are set but not ready make this wait. With no world nothing is named, and
        // the old hand-ins are not counted either.
        if (_placements.World is null || (objects is { Ready: false })) return;
        // Set before looking, so a failing look also waits the full 10 s.
        _boardsAtMs = now + BoardsEveryMs;
        // Boards lacking a key, a name, or a land the world can now give.
        List<ObjectRecord> unnamed = _pieceObjects
            .Where(o => IsBoard(o) && (o.Key.Length == 0 || o.Label.Length == 0 || (o.Land.Length == 0 && LandAt(o.X, o.Z) is not null)))
            .ToList();
        if (unnamed.Count > 0)
        {
            // All the unnamed are left out of taken, so they are settled against each other in
            // turn.
            BoardNames taken = OtherBoards(unnamed.Select(o => o.Id).ToList());
            int left = 0;
            try
            {
                foreach (ObjectRecord found in unnamed)
                {
                    JObject shown = new(found.Body);
                    string? refusal;
                    // rename: true numbers a taken name instead of refusing it.
                    ObjectRecord? checkable = BoardSettings(shown, found, found.NpcId, taken, rename: true, out refusal);
                    ObjectRecord? named = checkable is null ? null : ObjectJson.ReadObject(shown, checkable, now, out refusal);
                    if (named is null)
                    {
                        if (_notNamed.Add(found.Id)) _log.Warning($"ALIVE places: the job board {found.Name} ({found.Uid}) could not be given its name and key: {refusal}");
                        continue; // never saved: retried next look, but logged once only
                    }
                    // 0 means removed meanwhile, and the board is passed over.
                    if (_store.SaveWorldObject(found.Id, found.Uid, Text(named.Body), "server", now) == 0) continue;
                    left++;
                    _log.Info($"ALIVE places: the job board at {((int)found.X).ToString(CultureInfo.InvariantCulture)}, {((int)found.Z).ToString(CultureInfo.InvariantCulture)} ({found.NpcId}) is named {named.Label} ({named.Key})" +
                        (named.Land.Length > 0 ? ", its land " + named.Land : ", its land not known") + ". Change it on World → Boards.");
                }
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException or DbException)
            {
                _log.Warning($"ALIVE places: the job boards could not be given their names and keys: {e.Message}");
            }
            // Reloaded only when something was saved.
            if (left > 0) { Reload(); AfterChange(); }
        }
        if (_jobsFilled) return;
        // Once: the jobs handed in before they were counted per board.
        _jobsFilled = true;
        // After the naming above, so boards just given a key are counted under it.
        FillJobsDone(now);
    }

    /// <summary>
    /// Counts, once, the jobs handed in before hand-ins were counted per board:
    /// under every placed board with a key, and every villager board NPC.
    /// </summary>
    private void FillJobsDone(long now)
    {
        try
        {
            Dictionary<long, string> pools = new();
            foreach (ObjectRecord o in _pieceObjects)
                if (o.Key.Length > 0 && IsBoard(o)) pools[o.Id] = o.Key;
            foreach (Core.Storage.NpcPlacementRecord placement in _store.Placements(false))
            {
                NpcDefinition? npc = _placements.Npc(placement.NpcId);
                // NPCs of the object kind are placed boards, already counted above. Non-positive
                // placement ids are skipped.
                if (npc?.Board is null || npc.NpcKind == NpcKind.Object || placement.PlacementId <= 0) continue;
                // Villager boards are keyed by their placement id plus 2^31.
                pools[2147483648L + placement.PlacementId] = VillagerBoardKey(placement.PlacementId);
            }
            // The store says whether it filled anything now, and only then is it logged.
            if (_store.FillJobDoneOnce(pools, now))
                _log.Info("ALIVE places: counted the jobs handed in before 0.61 under their boards (" + pools.Count + " board(s)).");
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or DbException)
        {
            _log.Warning($"ALIVE places: the jobs handed in before 0.61 could not be counted: {e.Message}");
        }
    }

    /// <summary>Tells the rest of the server that a placed object was removed, so its postings are retired.</summary>
    private void Removed(long id)
    {
        // Only these failures of the handler are caught. The removal is already saved.
        try { BoardRemoved?.Invoke(id); }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or DbException)
        {
            _log.Warning($"ALIVE places: the postings of the removed board #{id.ToString(CultureInfo.InvariantCulture)} could not be retired: {e.Message}");
        }
    }

    /// <summary>A string setting, trimmed, or empty where there is none.</summary>
    private static string Setting(JObject o, string key) =>
        o[key]?.Type == JTokenType.String ? ((string)o[key]!).Trim() : "";

    /// <summary>
    /// Takes down ALIVE's own job board piece the asking admin is looking at.
    /// Refused, with the count, while jobs taken from it are still open, until
    /// the admin asks to take it down anyway.
    /// </summary>
    public ObjectRecord? TakeDownBoard(string admin, string uid, bool anyway, string? correlation, out string? refusal, out int jobsOut)
    {
        jobsOut = 0;
        // Any placed record on the uid, whether found in the world or not.
        ObjectRecord? placed = _pieceObjects.FirstOrDefault(o => string.Equals(o.Uid, uid, StringComparison.Ordinal));
        IBoardPieces? pieces = BoardPieces;
        if (placed is null || !string.Equals(placed.Prefab, "ALIVE_JobBoard", StringComparison.Ordinal))
        {
            refusal = "only ALIVE's own job board piece is taken down this way; a board built by a player is made a plain piece instead";
            return null;
        }
        if (pieces is null)
        {
            refusal = "this server cannot take down ALIVE's board piece";
            return null;
        }
        // Without a JobsOut handler, no jobs count as open.
        jobsOut = JobsOut?.Invoke(placed.Id) ?? 0;
        if (jobsOut > 0 && !anyway)
        {
            refusal = jobsOut + (jobsOut == 1 ? " job" : " jobs") + " taken from this board " + (jobsOut == 1 ? "is" : "are") +
                " still open. Choose “Take it down anyway” to take it down: those jobs stay, and are handed in where they say";
            return null;
        }
        // Unmake refuses a board not found in the live world.
        ObjectRecord? found = Unmake(admin, uid, correlation, out refusal);
        if (found is null) return null;
        // The piece is taken down after the record goes. If that fails, a plain piece is left in
        // the world.
        if (!pieces.TakeDown(uid)) _log.Warning($"ALIVE places: the job board {uid} is no longer a board, but its piece could not be taken out of the world.");
        Audit(admin, "board.taken_down", "object", uid, Text(found.Body), "", correlation);
        _log.Info($"ALIVE places: {admin} took down ALIVE's job board {uid} ({found.NpcId})" + (jobsOut > 0 ? "; " + jobsOut + " open job(s) from it stay" : "") + ".");
        return found;
    }
}
