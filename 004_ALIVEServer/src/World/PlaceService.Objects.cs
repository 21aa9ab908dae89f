using System.Globalization;
using System.Text;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Places;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.World;

/// <summary>
/// The job boards: pieces made objects whose NPC is a board, with a name, a
/// key and a land of their own.
/// </summary>
public sealed partial class PlaceService
{
    public const string BoardKeyPrefix = "alive:board/";
    /// <summary>
    /// This prefix marks a villager board's key. BoardKeyFor never makes one.
    /// </summary>
    public const string VillagerKeyPrefix = "alive:board/villager_";
    public const long BoardsEveryMs = 10_000;

    /// <summary>
    /// When NameBoards may look again, in Unix ms.
    /// </summary>
    private long _boardsAtMs;
    /// <summary>
    /// Set once the old hand-ins are counted, so FillJobsDone runs once per service.
    /// </summary>
    private bool _jobsFilled;

    /// <summary>Tells the rest of the server that a placed board was removed.</summary>
    public Action<long>? BoardRemoved { get; set; }

    /// <summary>Puts up and takes down ALIVE's own board piece in the world.</summary>
    public IBoardPieces? BoardPieces { get; set; }

    /// <summary>How many jobs taken from a placed board are still open.</summary>
    public Func<long, int>? JobsOut { get; set; }

    /// <summary>Whether a placed object is a job board.</summary>
    public bool IsBoard(ObjectRecord? placed) =>
        placed is not null && _placements.Npc(placed.NpcId)?.Board is not null;

    /// <summary>Whether a placed board counts its jobs on one shared pool.</summary>
    public bool UsesPool(ObjectRecord? placed) =>
        placed is not null && (_placements.Npc(placed.NpcId)?.Board?.UsesPool ?? false);

    /// <summary>The board a key names, or none.</summary>
    public ObjectRecord? BoardByKey(string key) => string.IsNullOrEmpty(key) ? null :
        _pieceObjects.FirstOrDefault(o => o.Key.Length > 0 && string.Equals(o.Key, key, StringComparison.Ordinal));

    /// <summary>A villager board's key, fixed by the NPC's own placement id.</summary>
    public static string VillagerBoardKey(long placementId) => VillagerKeyPrefix + placementId.ToString(CultureInfo.InvariantCulture);

    /// <summary>The land (biome) at a point, or none.</summary>
    public string? LandAt(double x, double z)
    {
        try
        {
            // A failing biome look-up counts as none.
            string? land = _placements.World?.BiomeAt(x, z);
            return string.IsNullOrWhiteSpace(land) ? null : land.Trim();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A land's name as a player reads it.</summary>
    public static string LandWords(string land) => land switch
    {
        "BlackForest" => "Black Forest",
        "Mountain" => "Mountains",
        "AshLands" => "Ashlands",
        "DeepNorth" => "Deep North",
        _ => land,
    };

    /// <summary>A board's key made from its name: lower case letters, digits and underscores.</summary>
    public static string BoardKeyFor(string name)
    {
        StringBuilder built = new();
        foreach (char c in (name ?? "").ToLowerInvariant())
        {
            // Any run of other characters becomes one underscore, letters outside a to z included:
            // "Café Jobs" gives caf_jobs.
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) built.Append(c);
            else if (built.Length > 0 && built[built.Length - 1] != '_') built.Append('_');
        }
        string key = built.ToString().Trim('_');
        // Cut to 40, then trimmed of a trailing underscore.
        if (key.Length > 40) key = key.Substring(0, 40).TrimEnd('_');
        if (key.Length == 0) key = "board";
        if (key.Length < 2) key += "_board";
        // A key starting with a digit or "villager_" is prefixed, so "7" becomes board_7_board and
        // only villager boards keep the villager prefix.
        if (key[0] < 'a' || key[0] > 'z' || key.StartsWith("villager_", StringComparison.Ordinal)) key = "board_" + key;
        return BoardKeyPrefix + key;
    }

    /// <summary>Changes a placed board's hand-ins, notices and settings.</summary>
    public ObjectRecord? SetBoard(string admin, long id, string handIn, int notices, BoardChange change, string? correlation, out string? refusal)
    {
        if (change is null) throw new ArgumentNullException(nameof(change));
        ObjectRecord? board = _pieceObjects.FirstOrDefault(o => o.Id == id);
        if (board is null)
        {
            refusal = "that board is not in this world";
            return null;
        }
        // Edited on a copy, so the board's own body stays as it was for the audit.
        JObject settings = new(board.Body);
        // An empty hand-in, or notices of 0 or less, drops the setting.
        if (string.IsNullOrEmpty(handIn)) settings.Remove("hand_in");
        else settings["hand_in"] = handIn;
        if (notices > 0) settings["notices"] = notices;
        else settings.Remove("notices");
        // A null name leaves the label. A blank one clears it, so BoardSettings gives the default
        // name.
        if (change.Name is not null)
        {
            if (change.Name.Trim().Length == 0) settings.Remove("label");
            else settings["label"] = change.Name.Trim();
        }
        if (change.Land is not null)
        {
            // A land given is marked set, so the world's land no longer replaces it. A blank one
            // clears both, and the land is looked up again.
            settings.Remove("land_set");
            if (change.Land.Trim().Length == 0) settings.Remove("land");
            else
            {
                settings["land"] = change.Land.Trim();
                settings["land_set"] = true;
            }
        }
        if (change.SetPay)
        {
            if (change.Pay is null) settings.Remove("pay");
            else settings["pay"] = change.Pay.ToJson();
        }
        if (change.Notes is not null) settings["notes"] = change.Notes;
        // Checked against every other board, and refused rather than renamed if its name is taken.
        ObjectRecord? kept = BoardSettings(settings, board, board.NpcId, OtherBoards(new[] { board.Id }), rename: false, out refusal);
        if (kept is null) return null;
        ObjectRecord? changed = ObjectJson.ReadObject(settings, kept, NowMs(), out refusal);
        if (changed is null) return null;
        // 0 from the store means the board was removed meanwhile.
        if (_store.SaveWorldObject(board.Id, board.Uid, Text(changed.Body), admin, NowMs()) == 0)
        {
            refusal = "it was removed meanwhile; try again";
            return null;
        }
        Audit(admin, "object.changed", "object", board.Uid, Text(board.Body), Text(changed.Body), correlation);
        Reload();
        AfterChange();
        return _pieceObjects.FirstOrDefault(o => o.Id == id);
    }

    /// <summary>Changes a placed board's hand-ins and notices, and nothing else.</summary>
    public ObjectRecord? SetBoard(string admin, long id, string handIn, int notices, string? correlation, out string? refusal) =>
        SetBoard(admin, id, handIn, notices, BoardChange.None, correlation, out refusal);

    /// <summary>Sets where a job board's jobs are handed in.</summary>
    public ObjectRecord? SetBoardHandIn(string admin, string uid, string handIn, string? correlation, out string? refusal)
    {
        ObjectRecord? board = _pieceObjects.FirstOrDefault(o =>
            string.Equals(o.Uid, uid, StringComparison.Ordinal) && Enforced(ObjectKey(o.Id)));
        // Only a board found in the live world counts.
        if (board is null || _placements.Npc(board.NpcId)?.Board is null)
        {
            refusal = "it is not a job board; make it a board object first";
            return null;
        }
        if (handIn.Length > 0 && _placements.Npc(handIn) is null)
        {
            refusal = "there is no NPC " + handIn;
            return null;
        }
        // The board's notices are kept as they are.
        return SetBoard(admin, board.Id, handIn, board.Notices, correlation, out refusal);
    }

    /// <summary>
    /// A board's name, key and land, settled against the names and keys the
    /// other boards hold. A name already taken is refused, or with
    /// <paramref name="rename" /> made free.
    /// </summary>
    private ObjectRecord? BoardSettings(JObject settings, ObjectRecord fixedPart, string npcId, BoardNames taken, bool rename, out string? problem)
    {
        problem = "";
        NpcDefinition? npc = _placements.Npc(npcId);
        // Settings of a piece that is not a board are left alone.
        if (npc?.Board is null) return fixedPart;
        string land = Setting(settings, "land");
        // Land set by an admin is kept. Any other follows the world at the board's spot, keeping
        // the saved land where the world gives none.
        bool landSet = land.Length > 0 && settings["land_set"]?.Type == JTokenType.Boolean && (bool)settings["land_set"]!;
        if (!landSet)
        {
            land = LandAt(fixedPart.X, fixedPart.Z) ?? land;
            settings.Remove("land_set");
            if (land.Length > 0) settings["land"] = land;
            else settings.Remove("land");
        }
        string label = Setting(settings, "label");
        // With no label, the default name is used, numbered if it is taken.
        if (label.Length == 0)
        {
            label = Free(DefaultBoardName(fixedPart, npc, land), taken.Names);
        }
        else if (taken.Names.Contains(label))
        {
            if (!rename)
            {
                problem = label + ": another job board already has that name. Choose another.";
                return null;
            }
            label = Free(label, taken.Names);
        }
        settings["label"] = label;
        // Added to taken, so later boards settled in the same batch do not reuse it. Names are
        // compared with case ignored.
        taken.Names.Add(label);
        string key = fixedPart.Key;
        // A board keeps its key once it has one, through any rename. A new key is numbered where
        // taken: riverside_jobs, then riverside_jobs_2.
        if (key.Length == 0)
        {
            string first = BoardKeyFor(label);
            key = first;
            for (int n = 2; taken.Keys.Contains(key); n++)
                key = first + "_" + n.ToString(CultureInfo.InvariantCulture);
            fixedPart = ObjectJson.WithKey(fixedPart, key);
        }
        taken.Keys.Add(key);
        return fixedPart;
    }

    /// <summary>A board's name by default: the smallest named place it stands in, or its NPC's name and land.</summary>
    private string DefaultBoardName(ObjectRecord at, NpcDefinition npc, string land)
    {
        // The smallest named place wins: a 20 by 15 m rectangle (300 m²) over a circle of radius
        // 10 m (about 314 m²).
        PlaceRecord? around = _places
            .Where(p => p.Name.Length > 0 && p.Area.Contains(at.X, at.Y, at.Z))
            .OrderBy(p => Size(p.Area))
            .FirstOrDefault();
        if (around is not null) return around.Name + " board";
        string name = npc.Envelope.DisplayName.Trim().Length > 0 ? npc.Envelope.DisplayName.Trim() : "Job board";
        // For example "Job board, Black Forest".
        return land.Length > 0 ? name + ", " + LandWords(land) : name;
    }

    private static double Size(PlaceArea area) =>
        area.Circle
            ? Math.PI * area.R * area.R
            : Math.Abs(area.X2 - area.X1) * Math.Abs(area.Z2 - area.Z1);

    /// <summary>A name of at most 64 characters that none of the others has, numbered where it must be.</summary>
    private static string Free(string name, HashSet<string> names)
    {
        // Numbered from 2, with the stem cut so name and number fit in 64: "Mill board" taken
        // gives "Mill board 2".
        if (name.Length > 64) name = name.Substring(0, 64).TrimEnd();
        if (!names.Contains(name)) return name;
        for (int n = 2; ; n++)
        {
            string suffix = " " + n.ToString(CultureInfo.InvariantCulture);
            string stem = name.Length + suffix.Length > 64 ? name.Substring(0, 64 - suffix.Length).TrimEnd() : name;
            if (!names.Contains(stem + suffix)) return stem + suffix;
        }
    }

    /// <summary>
    /// Puts up ALIVE's own job board piece where the admin points, near where
    /// they stand, and makes it the board NPC given.
    /// </summary>
    public ObjectRecord? PutUpBoard(string admin, string boardName, double x, double y, double z, double facing,
                                    string handIn, int notices, string? correlation, out string? refusal, string land = "")
    {
        // The board NPC is named by the part after alive:npc/.
        string npcId = "alive:npc/" + (boardName ?? "").Trim();
        if (!IsObject(npcId, "", out refusal)) return null;
        if (_placements.Npc(npcId)?.Board is null)
        {
            refusal = ObjectName(npcId) + " is not a job board: turn on “Job board” on its page in the browser editor";
            return null;
        }
        if (handIn.Length > 0 && _placements.Npc(handIn) is null)
        {
            refusal = "there is no NPC " + handIn;
            return null;
        }
        if (_placements.World is not { } world ||
            !world.TryGetPlayer(admin, out double ax, out _, out double az, out _))
        {
            refusal = "the server cannot see where you are";
            return null;
        }
        // Up to 40 m on the ground from the admin. MakeObject then checks the piece through Find
        // as well.
        if ((ax - x) * (ax - x) + (az - z) * (az - z) > BoardReach * BoardReach)
        {
            refusal = "that is too far from you";
            return null;
        }
        if (BoardPieces is not { } pieces)
        {
            refusal = "this server cannot put up ALIVE's board piece";
            return null;
        }
        string? uid = pieces.PutUp(x, y, z, facing, out refusal);
        if (uid is null) return null;
        ObjectRecord? made = MakeObject(admin, uid, boardName, correlation, out refusal);
        // A piece that could not be made a board is taken down again, so no bare piece is left.
        if (made is null)
        {
            pieces.TakeDown(uid);
            return null;
        }
        BoardChange change = string.IsNullOrWhiteSpace(land) ? BoardChange.None : new BoardChange { Land = land.Trim() };
        // Notices are held to 0 to 12. If SetBoard fails, the board stays up as made, with a
        // warning.
        ObjectRecord board = SetBoard(admin, made.Id, handIn, Math.Max(0, Math.Min(12, notices)), change, correlation, out string? notSet) ?? made;
        if (!string.IsNullOrEmpty(notSet))
            _log.Warning("ALIVE places: the job board " + uid + " is up, but its hand-ins could not be set: " + notSet + ".");
        Audit(admin, "board.put_up", "object", uid, "", Text(board.Body), correlation);
        _log.Info("ALIVE places: " + admin + " put up ALIVE's job board " + uid + " as " + npcId + " at " +
                  ((int)x).ToString(CultureInfo.InvariantCulture) + ", " + ((int)z).ToString(CultureInfo.InvariantCulture) +
                  (handIn.Length > 0 ? ", hand-ins to " + handIn : ", hand-ins at the board") + ".");
        // Cleared, since the board is up even where SetBoard refused.
        refusal = "";
        return board;
    }

    /// <summary>
    /// The names (case ignored) and keys already held, filled in as boards are settled.
    /// </summary>
    private sealed class BoardNames
    {
        internal HashSet<string> Names { get; } = new(StringComparer.OrdinalIgnoreCase);

        internal HashSet<string> Keys { get; } = new(StringComparer.Ordinal);
    }
}
