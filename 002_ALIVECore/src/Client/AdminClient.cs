using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Client.Editing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client
{
    /// <summary>
    /// Everything the in-game admin console shows and does: search for a player,
    /// read their quests, mark a step done, take a quest's rewards back, reset a
    /// quest, and approve or refuse the operations a second SuperAdmin must
    /// agree to.
    ///
    /// Pure logic: it is constructed with a sender and touches no Unity type, so
    /// it is unit-testable with no game running. The panel reads it.
    /// </summary>
    public sealed class AdminClient
    {
        public const byte PageSize = 50;

        /// <summary>
        /// Sends a message and returns the sequence number its answer will carry. A return of 0
        /// means nothing was sent, so every *Seq field uses 0 for "no answer awaited".
        /// </summary>
        private readonly Func<IWireMessage, bool, uint> _send;
        private readonly Func<long> _nowUnixMs;
        private readonly List<PlayerSearchItem> _players = new List<PlayerSearchItem>();
        private readonly List<QuestInstanceRow> _quests = new List<QuestInstanceRow>();
        private readonly List<LogSearchItem> _log = new List<LogSearchItem>();
        private readonly List<NpcPlacementRow> _placements = new List<NpcPlacementRow>();
        private readonly List<string> _placeable = new List<string>();
        /// <summary>
        /// These sets and maps are rebuilt whole from each NPC list answer. Ids are compared
        /// ordinally, so "alive:npc/Smith" and "alive:npc/smith" are different NPCs.
        /// </summary>
        private readonly HashSet<string> _people = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _builtOnly = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _boards = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _poolBoards = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _folders = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _shapes = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string> _storyLines = new List<string>();
        private readonly List<CreatureRow> _creatureRows = new List<CreatureRow>();
        private readonly List<SpawnerRow> _spawnerRows = new List<SpawnerRow>();
        private readonly List<SpawnerPlacementRow> _spawnerPlacements = new List<SpawnerPlacementRow>();
        /// <summary>Every creature the server can spawn, as its last list said.</summary>
        public System.Collections.Generic.IReadOnlyList<CreatureRow> CreatureRows => _creatureRows;
        /// <summary>Every spawner the server offers.</summary>
        public System.Collections.Generic.IReadOnlyList<SpawnerRow> SpawnerRows => _spawnerRows;
        public System.Collections.Generic.IReadOnlyList<SpawnerPlacementRow> SpawnerPlacements => _spawnerPlacements;
        public bool CreaturesKnown { get; private set; }
        public uint CreaturesAlive { get; private set; }
        public uint CreaturesMine { get; private set; }
        public uint CreatureLimit { get; private set; }
        public bool CllcOnServer { get; private set; }
        /// <summary>
        /// Chooses which list a tool's answer refreshes: creatures when true, NPC placements when
        /// false. Every tool sets it just before sending.
        /// </summary>
        private bool _toolCreatures;
        private int _logLimit = 25;
        private readonly List<PlayerFlagItem> _flags = new List<PlayerFlagItem>();
        private readonly List<PlayerCounterItem> _counters = new List<PlayerCounterItem>();
        private readonly List<string> _knownFlags = new List<string>();
        private readonly List<string> _knownCounters = new List<string>();
        private readonly List<string> _flagLines = new List<string>();
        /// <summary>
        /// Kept so that a refresh after a mutation asks for the same scope again: open, all, or
        /// waiting.
        /// </summary>
        private byte _questScope;
        /// <summary>
        /// Lets the quiet count's answer be told apart from a list answer. Both arrive as
        /// AdminQuestOverviewResult.
        /// </summary>
        private uint _waitingCountSeq;
        private uint _npcListSeq;
        private uint _toolSeq;
        private uint _testKillsSeq;
        /// <summary>
        /// The state asked for. TestKills takes it only once the server answers Ok.
        /// </summary>
        private bool _testKillsWanted;
        private uint _storySeq;
        private uint _teleportSeq;
        private uint _flagsSeq;
        private uint _flagClearSeq;
        private const string NotConnected = "Not connected to this server's ALIVE.";
        /// <summary>
        /// How many list answers still to come may not set the status line,
        /// because a quiet refresh asked for them.
        /// </summary>
        private int _quietAnswers;
        private uint _debugSeq;
        /// <summary>The largest protection radius a request may ask for.</summary>
        public const int ProtectRadiusMost = 200;

        public AdminClient(Func<IWireMessage, bool, uint> send, Func<long> nowUnixMs)
        {
            _send = send ?? throw new ArgumentNullException(nameof(send));
            _nowUnixMs = nowUnixMs ?? throw new ArgumentNullException(nameof(nowUnixMs));
            Editor = new ContentEditor(send);
            Pictures = new PictureRun(send, nowUnixMs);
            Portraits = new PortraitRun(send, nowUnixMs);
            // Portrait runs write to the same status line as everything else here.
            Portraits.Said = line => Status = line;
        }

        public PictureRun Pictures { get; }
        public PortraitRun Portraits { get; }
        public ContentEditor Editor { get; }

        /// <summary>How many activity log rows to ask for: 25, 50 or 100.</summary>
        public int LogLimit
        {
            get => _logLimit;
            // Snaps to the three sizes the log request offers, so the byte cast in RefreshLog
            // cannot overflow. For example, 0 becomes 25, 30 becomes 50 and 500 becomes 100.
            set => _logLimit = value <= 25 ? 25 : value <= 50 ? 50 : 100;
        }

        /// <summary>Which part of the panel is showing. The panel sets it as the tabs are opened.</summary>
        public AdminTab Tab { get; set; }
        public string PlayerQuery { get; set; } = string.Empty;
        /// <summary>The player whose quests this client is showing. Set on every refresh so a
        /// complete/resume can put the list back the way it was.</summary>
        public string QuestPlayer { get; private set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public string Status { get; private set; } = "Ready.";

        /// <summary>This admin's platform id, when the panel knows it.</summary>
        public string PlatformId { get; set; } = string.Empty;

        /// <summary>Whether this admin is a SuperAdmin on this server.</summary>
        public bool SuperAdmin { get; set; }

        /// <summary>The server's offset from UTC, in minutes, as its last activity log said.</summary>
        public int ServerUtcOffsetMinutes { get; private set; }

        /// <summary>Called with x, y, z and facing when a go-to has somewhere to stand the admin.</summary>
        public Action<double, double, double, double> TeleportTo { get; set; }

        /// <summary>Whether the next list answer should leave the status line alone.</summary>
        private bool KeepStatus { get; set; }

        public IReadOnlyList<PlayerSearchItem> Players => _players;
        public IReadOnlyList<QuestInstanceRow> Quests => _quests;
        public IReadOnlyList<LogSearchItem> Log => _log;
        public IReadOnlyList<NpcPlacementRow> Placements => _placements;
        public IReadOnlyList<string> Placeable => _placeable;

        /// <summary>The operation a second SuperAdmin must approve; empty unless there is one.</summary>
        public string PendingOpId { get; private set; } = string.Empty;

        /// <summary>How many quest instances are waiting for a check. −1 until the count has
        /// been answered.</summary>
        public int WaitingCount { get; private set; } = -1;

        /// <summary>
        /// Whether the server's list of placeable NPCs has arrived. The panel asks
        /// so it can say so rather than showing an empty picker that looks like a
        /// broken one.
        /// </summary>
        public bool PlaceableRead { get; private set; }

        /// <summary>
        /// The server's own reason for not giving out its NPC list, when it has
        /// one. Empty while the answer is still on its way, or once it has
        /// sent the list.
        /// </summary>
        public string PlaceableRefused { get; private set; } = string.Empty;

        /// <summary>Whether the server lists this NPC as a person.</summary>
        public bool IsPerson(string npcId)
            => npcId != null && _people.Contains(npcId);

        /// <summary>Whether the server lists this NPC as one that only a build element stands in.</summary>
        public bool IsBuiltOnly(string npcId)
            => npcId != null && _builtOnly.Contains(npcId);

        /// <summary>Whether this NPC is a job board.</summary>
        public bool IsBoard(string npcId)
            => npcId != null && _boards.Contains(npcId);

        /// <summary>Whether this job board draws from the shared pool.</summary>
        public bool BoardUsesPool(string npcId)
            => npcId != null && _poolBoards.Contains(npcId);

        /// <summary>
        /// The folder an NPC's definition sits in, when the server knows; empty
        /// otherwise.
        /// </summary>
        public string FolderOf(string npcId)
            => npcId != null && _folders.TryGetValue(npcId, out string folder) ? folder : string.Empty;

        /// <summary>Has this NPC already been placed here?</summary>
        public bool IsPlaced(string npcId)
            => npcId != null && _placements.Any(p => string.Equals(p.NpcId, npcId, StringComparison.Ordinal));

        /// <summary>
        /// The folders the server's NPCs are organised into, each with every
        /// folder inside it, in the order the tabs should read in.
        /// </summary>
        public IReadOnlyList<string> NpcFolders
        {
            get
            {
                // Collects each folder once. A nested folder also brings in its top-level folder,
                // even when no NPC sits directly in that top folder.
                var all = new List<string>();
                foreach (string id in _placeable)
                {
                    string folder = FolderOf(id);
                    if (folder.Length == 0)
                    {
                        continue;
                    }
                    // Only the part before the first slash counts as the top level. "a/b/c" adds
                    // "a" and "a/b/c", but not "a/b".
                    int slash = folder.IndexOf('/');
                    if (slash > 0 && !all.Contains(folder.Substring(0, slash))) all.Add(folder.Substring(0, slash));
                    if (!all.Contains(folder)) all.Add(folder);
                }
                // Each top-level folder, followed by the folders inside it.
                var order = new List<string>();
                // Only slash-free folders start a group, and each group takes every folder under
                // "top/". For example, [a/b, c, a] reads a, a/b, c.
                foreach (string top in all.Where(f => f.IndexOf('/') < 0))
                {
                    order.Add(top);
                    order.AddRange(all.Where(f => f.StartsWith(top + "/", StringComparison.Ordinal)));
                }
                return order;
            }
        }

        /// <summary>
        /// What this NPC is, as ALIVE names the shape — "humanoid", "cat",
        /// "snake" …. Empty where the server has not said.
        /// </summary>
        public string ShapeOf(string npcId)
            => npcId != null && _shapes.TryGetValue(npcId, out string shape) ? shape : string.Empty;

        /// <summary>
        /// The name a thing has when the server knows it, otherwise the part of
        /// its id after the last slash.
        /// </summary>
        public string NameOf(string npcId)
        {
            if (string.IsNullOrEmpty(npcId))
            {
                return string.Empty;
            }
            if (_names.TryGetValue(npcId, out string name))
            {
                return name;
            }
            // With no slash, or a trailing one, the whole id is kept. "alive:npc/smith" gives
            // "smith", and "x/" stays "x/".
            int slash = npcId.LastIndexOf('/');
            return slash < 0 || slash >= npcId.Length - 1 ? npcId : npcId.Substring(slash + 1);
        }

        /// <summary>
        /// Stand that NPC where a given position is, facing a given way. The
        /// panel gets both from the character standing in the game.
        /// </summary>
        public void PlaceNpcAt(string npcId, string label, double x, double y, double z, double facing)
        {
            if (string.IsNullOrEmpty(npcId))
            {
                return;
            }
            // The placement answer should refresh the NPC list, not the creature list.
            _toolCreatures = false;
            _toolSeq = Send(new AdminNpcPlaceAtRequest
            {
                NpcId = npcId,
                Label = (label ?? string.Empty).Trim(),
                Reason = Reason,
                Spot = Spot(x, y, z, facing),
            }, "Placing…", mutation: true);
        }

        /// <summary>Move one to a given position.</summary>
        public void MoveNpcTo(ulong placementId, double x, double y, double z, double facing)
        {
            if (placementId == 0)
            {
                return;
            }
            _toolCreatures = false;
            _toolSeq = Send(new AdminNpcMoveRequest { PlacementId = placementId, Reason = Reason,
                Spot = Spot(x, y, z, facing) }, "Moving…", mutation: true);
        }

        /// <summary>
        /// A position in centimetres and a facing in hundredths of a degree,
        /// wrapped into the range 0 to 360.
        /// </summary>
        public static NpcSpot Spot(double x, double y, double z, double facing)
        {
            // C# % keeps the sign of the dividend, so a negative facing needs 360 added to it. For
            // example, −90 becomes 270, which is sent as 27000.
            double deg = facing % 360.0;
            if (deg < 0) deg += 360.0;
            // Rounding can land on exactly 36000. For example, 359.996° gives 35999.6, which
            // rounds to 36000, and the % turns that back into 0.
            long d = Nearest(deg * 100.0) % 36000;
            return new NpcSpot(
                Nearest(x * 100), Nearest(y * 100), Nearest(z * 100), (uint)d);
        }

        // Rounds half away from zero within a clamped range; NaN and infinity
        // become zero.
        private static long Nearest(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0;
            }
            double clamped = Math.Max(-1e15, Math.Min(1e15, value));
            return clamped < 0 ? -((long)Math.Floor(-clamped + 0.5)) : (long)Math.Floor(clamped + 0.5);
        }

        /// <summary>
        /// Every placed NPC on the world, where each one stands. Asked for when
        /// the panel opens, because an NPC placed while we were away is one we
        /// would otherwise be missing.
        /// </summary>
        public void RefreshNpcs()
        {
            // mutation: false. This only reads, and its answer clears _npcListSeq and fills
            // PlaceableRead.
            _npcListSeq = Send(new AdminNpcListRequest(), "Asking where NPCs stand…", mutation: false);
        }

        /// <summary>Ask to be put where a placed NPC stands. The server checks you are an admin.</summary>
        public void GoToNpc(ulong placementId)
        {
            // The answer is matched by _teleportSeq in OnMutation. Only an Ok result that carries
            // x, y and z calls TeleportTo.
            _teleportSeq = Send(new AdminNpcTeleportRequest { PlacementId = placementId },
                "Going to the NPC…", mutation: true);
        }

        /// <summary>
        /// What the server's own debug log is set to. Learned from the server, not
        /// from this machine: this switch belongs to the server's process.
        /// </summary>
        public AdminDebugState ServerDebug { get; private set; }

        /// <summary>Whether an answer about the server's debug log is still awaited.</summary>
        public bool DebugAsked => _debugSeq != 0;

        /// <summary>Ask the server which of its own debug areas are on.</summary>
        public void AskDebug()
        {
            // Action 0 only asks. 1 turns areas on, 2 turns them off, and 3 writes a note (see
            // DebugNote).
            _debugSeq = Send(new AdminDebugRequest { Action = 0 }, "Asking about the server's debug log…");
        }

        /// <summary>Turn the server's debug log on or off, for which of its areas.</summary>
        public void SetServerDebug(bool on, DebugArea areas)
        {
            // Only the low seven area bits are sent; anything above them is
            // masked off rather than trusted.
            ushort bits = (ushort)((int)areas & 0x7F);
            // Each new debug request replaces the sequence number awaited, so only the latest one
            // is matched as its own refusal.
            _debugSeq = Send(new AdminDebugRequest { Action = on ? (byte)1 : (byte)2, Areas = bits },
                on ? "Turning the server's debug log on…" : "Turning the server's debug log off…");
        }

        /// <summary>
        /// Put a line in the server's own debug log — not this machine's — so a
        /// test can be marked there.
        /// </summary>
        public void DebugNote(string note)
        {
            string clean = (note ?? string.Empty).Trim();
            if (clean.Length == 0)
            {
                return;
            }
            // A line, not a document.
            if (clean.Length > 300)
            {
                clean = clean.Substring(0, 300);
            }
            _debugSeq = Send(new AdminDebugRequest { Action = 3, Note = clean },
                "Writing the note…");
        }

        private void OnDebug(AdminDebugState state)
        {
            // The state is applied even when it answers an older request. The waiting flag clears
            // only for the latest one.
            if (state.InReplyToSeq == _debugSeq)
            {
                _debugSeq = 0;
            }
            ServerDebug = state;
            Status = state.Said.Length > 0 ? state.Said
                : state.On ? "The server's debug log is on."
                : "The server's debug log is off.";
        }

        private bool DebugRefused(uint seq, string why)
        {
            // Claims a deny or error only when it answers the pending debug request. Anything else
            // falls through to the general refusal line.
            if (_debugSeq == 0 || seq != _debugSeq)
            {
                return false;
            }
            _debugSeq = 0;
            Status = "The server's debug log: " + why;
            return true;
        }

        /// <summary>
        /// Protect the area around where this admin stands, under a name and
        /// within a radius of at most <see cref="ProtectRadiusMost"/>.
        /// </summary>
        public void ProtectHere(string name, int radius)
        {
            // An empty or blank name sends nothing.
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            _toolCreatures = false;
            _toolSeq = Send(new AdminProtectRequest
            {
                Action = 1,
                Name = WireText.Clip(name.Trim(), 64),
                Radius = (ushort)Math.Max(1, Math.Min(ProtectRadiusMost, radius)),
                Reason = Reason,
            }, "Protecting…", mutation: true);
        }

        /// <summary>Lock this one element of the map against changes.</summary>
        public void LockObject(string uid, string name)
        {
            // Element uids longer than 48 characters are never sent. The same check guards every
            // uid-taking tool here.
            if (string.IsNullOrEmpty(uid) || uid.Length > 48)
            {
                return;
            }
            _toolCreatures = false;
            _toolSeq = Send(new AdminProtectRequest
            {
                Action = 2,
                Uid = uid,
                Name = WireText.Clip((name ?? string.Empty).Trim(), 64),
                Reason = Reason,
            }, "Locking…", mutation: true);
        }

        /// <summary>Mark which side of this element is the outside.</summary>
        public void LockOutside(string uid)
        {
            if (string.IsNullOrEmpty(uid) || uid.Length > 48)
            {
                return;
            }
            _toolCreatures = false;
            _toolSeq = Send(new AdminProtectRequest { Action = 6, Uid = uid, Reason = Reason },
                "Setting which side is outside…", mutation: true);
        }

        /// <summary>Take a lock off an element again.</summary>
        public void UnlockObject(string uid)
        {
            if (string.IsNullOrEmpty(uid) || uid.Length > 48)
            {
                return;
            }
            _toolCreatures = false;
            _toolSeq = Send(new AdminProtectRequest { Action = 3, Uid = uid, Reason = Reason },
                "Unlocking…", mutation: true);
        }

        /// <summary>
        /// Make one element of the map act as the given NPC. The server takes
        /// the NPC by its name, so the alive:npc/ prefix is taken off here.
        /// </summary>
        public void MakeObject(string uid, string npcId)
        {
            if (string.IsNullOrEmpty(uid) || uid.Length > 48
                || npcId == null || !npcId.StartsWith("alive:npc/", StringComparison.Ordinal))
            {
                return;
            }
            // The name must be 1 to 64 characters once the prefix is off. "alive:npc/" on its own
            // sends nothing.
            string name = npcId.Substring("alive:npc/".Length);
            if (name.Length == 0 || name.Length > 64)
            {
                return;
            }
            _toolCreatures = false;
            _toolSeq = Send(new AdminProtectRequest
            {
                Action = 4,
                Uid = uid,
                Name = name,
                Reason = Reason,
            }, "Making it an object…", mutation: true);
        }

        /// <summary>Make one element of the map a named spot.</summary>
        public void MakeSpot(string uid, string name)
        {
            if (string.IsNullOrEmpty(uid) || uid.Length > 48)
            {
                return;
            }
            _toolCreatures = false;
            _toolSeq = Send(new AdminProtectRequest { Action = 7, Uid = uid,
                Name = WireText.Clip((name ?? string.Empty).Trim(), 64), Reason = Reason },
                "Making a spot…", mutation: true);
        }

        /// <summary>Make a named spot where this admin is standing.</summary>
        public void SpotHere(string name)
        {
            _toolCreatures = false;
            _toolSeq = Send(new AdminProtectRequest { Action = 8,
                Name = WireText.Clip((name ?? string.Empty).Trim(), 64), Reason = Reason },
                "Making a spot…", mutation: true);
        }

        /// <summary>Make a spot for creatures, not NPCs, where this admin is standing.</summary>
        public void CreatureSpotHere(string name)
        {
            _toolCreatures = false;
            _toolSeq = Send(new AdminProtectRequest { Action = 10,
                Name = WireText.Clip((name ?? string.Empty).Trim(), 64), Reason = Reason },
                "Making a creature spot…", mutation: true);
        }

        /// <summary>
        /// Move a creature spot to where this admin is standing. `key` is the
        /// spot's own name or id; the server works out which, and refuses one
        /// it does not know.
        /// </summary>
        public void MoveSpotHere(string key)
        {
            // The key goes out as Name untrimmed. Only its length is checked here.
            if (string.IsNullOrEmpty(key) || key.Length > 64)
            {
                return;
            }
            _toolCreatures = false;
            _toolSeq = Send(new AdminProtectRequest { Action = 11,
                Name = key, Reason = Reason },
                "Moving the creature spot…", mutation: true);
        }

        /// <summary>
        /// Save a walked route: x and z in metres, sent as centimetres. Under
        /// two points nothing is sent. `round` joins the last point back to the
        /// first.
        /// </summary>
        public void WalkedRoute(string name, System.Collections.Generic.IReadOnlyList<(double X, double Z)> points,
            bool round)
        {
            if (points == null || points.Count < 2)
            {
                return;
            }
            // At most 64 points, the walked points dropped evenly rather than a
            // prefix lost.
            var keep = new System.Collections.Generic.List<(long, long)>();
            // The stride is the ceiling of Count/64, so taking every stride-th point gives at most
            // 64. For example, 200 points give a stride of 4 and keep points 0, 4, …, 196, which
            // is 50 points.
            int stride = points.Count > 64 ? (points.Count + 63) / 64 : 1;
            int i = 0;
            while (i < points.Count && keep.Count < 64)
            {
                keep.Add(Cm(points[i]));
                i += stride;
            }
            // Always keep the end of the walk, so the route goes all the way
            // there: unless it already does, or the 64th point is that end.
            if ((points.Count - 1) % stride != 0)
            {
                if (keep.Count < 64)
                {
                    keep.Add(Cm(points[points.Count - 1]));
                }
                else
                {
                    // With the list full, the last sampled point gives way to the true end. For
                    // example, 128 points with a stride of 2 keep 0..126 (64 points), and then 126
                    // is replaced by 127.
                    keep[keep.Count - 1] = Cm(points[points.Count - 1]);
                }
            }
            _toolCreatures = false;
            _toolSeq = Send(new AdminProtectRequest
            {
                Action = 9,
                Name = WireText.Clip((name ?? string.Empty).Trim(), 64),
                Kind = (byte)(round ? 1 : 0),
                Route = keep,
                Reason = Reason,
            }, "Saving the route…", mutation: true);
        }

        private static (long, long) Cm((double X, double Z) p)
        {
            // A checked conversion throws OverflowException for a value too large for a long, or
            // for NaN, instead of sending a wrapped coordinate.
            return (checked((long)System.Math.Floor(p.X * 100.0 + 0.5)),
                    checked((long)System.Math.Floor(p.Z * 100.0 + 0.5)));
        }

        /// <summary>
        /// Choose which NPC a job board files its hand-ins under. An id written
        /// "alive:npc/name" is sent by its name, any other as given; an empty id
        /// clears the choice.
        /// </summary>
        public void SetBoardHandIn(string uid, string npcId)
        {
            if (string.IsNullOrEmpty(uid) || uid.Length > 48)
            {
                return;
            }
            // "alive:npc/".Length is 10. A null id is sent as empty, which clears the choice.
            string name = npcId == null ? string.Empty
                : npcId.StartsWith("alive:npc/", StringComparison.Ordinal)
                ? npcId.Substring(10)
                : npcId;
            _toolCreatures = false;
            _toolSeq = Send(new AdminProtectRequest
            {
                Action = 12,
                Uid = uid,
                Name = name,
                Reason = Reason,
            }, "Choosing who takes its hand-ins…", mutation: true);
        }

        /// <summary>
        /// Stand a job board where a given position is, facing a given way, with
        /// up to 12 notices and the NPC its hand-ins go under.
        /// </summary>
        /// <param name="boardId">An <c>alive:npc/</c> id of the board to put up.</param>
        public void PutUpBoard(string boardId, string handInId, int notices,
            double x, double y, double z, double facing, string land = "")
        {
            if (boardId == null || !boardId.StartsWith("alive:npc/", StringComparison.Ordinal))
            {
                return;
            }
            string name = boardId.Substring("alive:npc/".Length);
            string hand = handInId == null ? string.Empty
                : handInId.StartsWith("alive:npc/", StringComparison.Ordinal)
                ? handInId.Substring("alive:npc/".Length) : handInId;
            // The board name must be 1 to 64 characters and the hand-in name at most 64. Either
            // failing sends nothing.
            if (name.Length == 0 || name.Length > 64 || hand.Length > 64)
            {
                return;
            }
            _toolCreatures = false;
            NpcSpot spot = Spot(x, y, z, facing);
            _toolSeq = Send(new AdminProtectRequest
            {
                Action = 13,
                Name = name,
                Prefab = hand,
                Kind = (byte)Math.Max(0, Math.Min(12, notices)),
                XCm = spot.XCm,
                YCm = spot.YCm,
                ZCm = spot.ZCm,
                // The facing goes out in whole degrees.
                Radius = (ushort)(spot.FacingCentiDeg / 100),
                Reason = Reason,
                Land = WireText.Clip((land ?? string.Empty).Trim(), 64),
            }, "Putting up the job board…", mutation: true);
        }

        /// <summary>
        /// Take a job board down. `anyway` asks the server to take it down even
        /// where it would otherwise refuse.
        /// </summary>
        public void TakeDownBoard(string uid, bool anyway)
        {
            if (string.IsNullOrEmpty(uid) || uid.Length > 48)
            {
                return;
            }
            _toolCreatures = false;
            _toolSeq = Send(new AdminProtectRequest { Action = 14, Uid = uid,
                Kind = (byte)(anyway ? 1 : 0), Reason = Reason }, "Taking the job board down…",
                true);
        }

        /// <summary>Place an NPC where this admin is standing.</summary>
        public void PlaceNpc(string npcId, string label)
        {
            if (string.IsNullOrEmpty(npcId))
            {
                return;
            }
            // Neither _toolSeq nor _toolCreatures is set, so the answer goes through the general
            // mutation path and refreshes by the open tab.
            Send(new AdminNpcPlaceRequest
            {
                NpcId = npcId,
                Label = (label ?? string.Empty).Trim(),
                Reason = Reason,
            }, "Placing…", mutation: true);
        }

        /// <summary>Take an NPC off the placements file.</summary>
        public void RemoveNpc(ulong placementId)
        {
            Send(new AdminNpcRemoveRequest
            {
                PlacementId = placementId,
                Reason = Reason,
            }, "Removing…", mutation: true);
        }

        /// <summary>Make an element of the map a plain piece again.</summary>
        public void UnmakeObject(string uid)
        {
            if (string.IsNullOrEmpty(uid) || uid.Length > 48)
            {
                return;
            }
            _toolCreatures = false;
            _toolSeq = Send(new AdminProtectRequest { Action = 5, Uid = uid, Reason = Reason },
                "Making it a plain piece…", true);
        }

        public void RefreshPlayers()
        {
            // IsDigits runs on the untrimmed query, so " 123" is searched as text and "123" as a
            // platform id.
            bool digits = PlayerQuery.Length > 0 && IsDigits(PlayerQuery);
            Send(new AdminPlayerSearchRequest
            {
                QueryKind = digits ? AdminPlayerSearchRequest.ByPlatformId : AdminPlayerSearchRequest.ByNamePrefix,
                Query = PlayerQuery.Trim(),
                Limit = PageSize,
            }, "Looking up players…");
        }

        public void RefreshQuests(string platformId, bool openOnly = false)
        {
            // Remembered so that a refresh after a mutation reloads this same player's list.
            QuestPlayer = platformId ?? string.Empty;
            // Showing a player's quests switches the tab, so a later mutation refreshes the
            // quests.
            Tab = AdminTab.Quests;
            _questScope = openOnly ? AdminQuestOverviewRequest.ScopeOpen : AdminQuestOverviewRequest.ScopeAll;
            Send(new AdminQuestOverviewRequest
            {
                PlatformId = QuestPlayer,
                Scope = _questScope,
                Limit = PageSize,
            }, "Loading quests…");
        }

        /// <summary>Is the quests tab showing the cross-player "waiting for you" view?</summary>
        public bool ShowingWaiting => _questScope == AdminQuestOverviewRequest.ScopeWaiting;

        /// <summary>
        /// Every quest instance, on any player, that waits for an admin to check
        /// a step.
        /// </summary>
        public void RefreshWaiting()
        {
            // The waiting view spans every player. An empty QuestPlayer keeps a later refresh from
            // reloading one player's quests.
            QuestPlayer = string.Empty;
            Tab = AdminTab.Quests;
            _questScope = AdminQuestOverviewRequest.ScopeWaiting;
            Send(new AdminQuestOverviewRequest
            {
                Scope = AdminQuestOverviewRequest.ScopeWaiting,
                Limit = PageSize,
            }, "Loading what waits for you…");
        }

        /// <summary>
        /// How many quest instances are waiting. Read quietly: the answer only
        /// sets <see cref="WaitingCount"/> and leaves the quest list alone.
        /// </summary>
        public void CountWaiting()
        {
            // A count is nobody's business: the status line stays as it is.
            string before = Status;
            // The current line is passed as the sending status, so a successful send leaves it as
            // it was. If nothing was sent, the line still says NotConnected.
            _waitingCountSeq = Send(new AdminQuestOverviewRequest
            {
                Scope = AdminQuestOverviewRequest.ScopeWaiting,
                Limit = PageSize,
            }, before);
        }

        public void CompleteQuest(ulong instanceId, string objectiveId = "")
        {
            Send(new AdminQuestCompleteRequest
            {
                InstanceId = instanceId,
                ObjectiveId = objectiveId ?? string.Empty,
                Reason = Reason,
            }, string.IsNullOrEmpty(objectiveId)
                ? "Completing the quest…" : "Marking the step done…", mutation: true);
        }

        /// <summary>Let a resting quest carry on.</summary>
        public void ResumeQuest(ulong instanceId)
        {
            Send(new AdminQuestResumeRequest { InstanceId = instanceId, Reason = Reason },
                "Letting it carry on…", mutation: true);
        }

        /// <summary>Ask for the activity log of the last 31 days.</summary>
        public void RefreshLog(uint categories = 0)
        {
            long now = _nowUnixMs();
            // 2678400000 ms is 31 × 86 400 000, which is 31 days. The floor of 0 keeps a clock
            // that reads under 31 days since the epoch from going negative.
            long from = Math.Max(0, checked(now - 2678400000L));
            Send(new AdminLogSearchRequest
            {
                FromUnixMs = checked((ulong)from),
                ToUnixMs = checked((ulong)now),
                Categories = categories,
                Limit = checked((byte)LogLimit),
            }, "Loading the activity log…");
        }

        /// <summary>
        /// Reset a quest: a full reset lets the player take it again, otherwise
        /// only its progress is cleared.
        /// </summary>
        public void ResetQuest(ulong instanceId, bool full)
        {
            Send(new AdminQuestResetRequest
            {
                InstanceId = instanceId,
                Mode = full ? (byte)2 : (byte)1,
                Reason = Reason,
            }, full ? "Resetting the quest…" : "Clearing progress…", mutation: true);
        }

        /// <summary>Wipe a quest from the player's history.</summary>
        public void WipeQuest(ulong instanceId)
        {
            Send(new AdminQuestResetRequest
            {
                InstanceId = instanceId,
                Mode = 3,
                Reason = Reason,
            }, "Wiping the quest from their history…", mutation: true);
        }

        public void CancelQuest(ulong instanceId)
        {
            Send(new AdminQuestCancelRequest { InstanceId = instanceId, Reason = Reason },
                "Cancelling…", mutation: true);
        }

        /// <summary>Take back what a quest paid, currency included.</summary>
        public void RevokeQuest(ulong instanceId)
        {
            Send(new AdminQuestRevokeRequest
            {
                InstanceId = instanceId,
                RevokeCurrency = true,
                Reason = Reason,
            }, "Taking the rewards back…", mutation: true);
        }

        /// <summary>Close a quest to a player, until a given time if one is given, or reopen it.</summary>
        public void DenyQuest(string platformId, string questId, bool deny, ulong untilUnixMs = 0)
        {
            Send(new AdminQuestDenyRequest
            {
                PlatformId = platformId,
                QuestId = questId,
                Deny = deny,
                UntilUnixMs = untilUnixMs,
                Reason = Reason,
            }, deny ? "Closing the quest…" : "Reopening the quest…", mutation: true);
        }

        public IReadOnlyList<ALIVE.Core.Protocol.Messages.PlayerFlagItem> PlayerFlags => _flags;
        public IReadOnlyList<ALIVE.Core.Protocol.Messages.PlayerCounterItem> PlayerCounters => _counters;
        public IReadOnlyList<string> KnownFlags => _knownFlags;
        public IReadOnlyList<string> KnownCounters => _knownCounters;
        /// <summary>
        /// What the last give or clear said, line by line, for the panel to read back.
        /// This does not go on the status line.
        /// </summary>
        public IReadOnlyList<string> FlagLines => _flagLines;

        /// <summary>The player whose flags this client is showing; empty means none.</summary>
        public string FlagsPlayer { get; private set; } = string.Empty;
        /// <summary>The name the server last saw them with.</summary>
        public string FlagsName { get; private set; } = string.Empty;
        /// <summary>How many flags they hold. −1 until their flags have been answered.</summary>
        public int FlagsTotal { get; private set; } = -1;

        /// <summary>
        /// Look at a player's flags and counters. Selecting a different player
        /// puts the old one's flags down rather than leaving them beside the new
        /// one's.
        /// </summary>
        public void ShowFlags(string platformId)
        {
            string id = (platformId ?? string.Empty).Trim();
            // When the player is the same, the current lists and _flagLines are kept. A give or
            // clear relies on this to keep its lines while their flags are asked for again.
            if (!string.Equals(id, FlagsPlayer, StringComparison.Ordinal))
            {
                _flags.Clear();
                _counters.Clear();
                _flagLines.Clear();
                FlagsTotal = -1;
                FlagsName = string.Empty;
            }
            FlagsPlayer = id;
            // An empty id clears the view and sends nothing.
            if (id.Length == 0)
            {
                return;
            }
            _flagsSeq = Send(new AdminPlayerStateRequest { PlatformId = id }, "Asking for their flags…");
        }

        /// <summary>Put their flags down, and forget which player they belonged to.</summary>
        public void HideFlags()
        {
            FlagsPlayer = string.Empty;
            FlagsName = string.Empty;
            FlagsTotal = -1;
            _flags.Clear();
            _counters.Clear();
            _flagLines.Clear();
            _flagsSeq = 0;
        }

        /// <summary>
        /// The flag last given, written the way the store writes it. Empty
        /// lights nothing.
        /// </summary>
        public string LitFlag { get; private set; } = string.Empty;

        /// <summary>Set a counter's number outright for the open player.</summary>
        public void SetCounter(string counter, long value)
        {
            string name = (counter ?? string.Empty).Trim();
            if (FlagsPlayer.Length == 0 || name.Length == 0)
            {
                return;
            }
            // Emptied now, so lines left from an earlier operation are not read as this one's
            // answer.
            _flagLines.Clear();
            _flagClearSeq = Send(new AdminPlayerGiveRequest
            {
                PlatformId = FlagsPlayer,
                Action = 2,
                Name = name,
                Value = value,
                Reason = Reason,
            }, "Setting " + name + " to " + value.ToString(CultureInfo.InvariantCulture) + "…", mutation: true);
        }

        /// <summary>Give a flag to the open player. An empty name does nothing.</summary>
        public void GiveFlag(string flag)
        {
            string name = (flag ?? string.Empty).Trim();
            if (FlagsPlayer.Length == 0 || name.Length == 0)
            {
                return;
            }
            // The name the flag takes once it is lit, spelled the way it will be
            // written now.
            LitFlag = name.IndexOf(':') < 0 ? "alive:flag/" + name : name;
            _flagLines.Clear();
            _flagClearSeq = Send(new AdminPlayerGiveRequest
            {
                PlatformId = FlagsPlayer,
                Action = 1,
                Name = name,
                Reason = Reason,
            }, "Giving " + name + "…", mutation: true);
        }

        /// <summary>Take flags off the open player; empty means all of them.</summary>
        public void ClearFlags(string flag)
        {
            if (FlagsPlayer.Length == 0)
            {
                return;
            }
            _flagLines.Clear();
            _flagClearSeq = Send(new AdminPlayerFlagsRequest
            {
                PlatformId = FlagsPlayer,
                Flag = (flag ?? string.Empty).Trim(),
                Reason = Reason,
            }, string.IsNullOrEmpty(flag) ? "Clearing all their flags…" : "Clearing " + flag + "…", mutation: true);
        }

        /// <summary>What the last story tool said, line by line.</summary>
        public IReadOnlyList<string> StoryLines => _storyLines;

        /// <summary>Run one of the server's story tools on a target.</summary>
        public void UseStoryTool(byte action, string target)
        {
            _storyLines.Clear();
            // The answer's warnings become StoryLines, matched by _storySeq.
            _storySeq = Send(new AdminStoryToolsRequest
            {
                Action = action,
                Target = (target ?? string.Empty).Trim(),
                Reason = Reason,
            }, "Asking the server…", mutation: true);
        }

        /// <summary>
        /// Whether test mode is on at the connected server. Set only when the
        /// server confirms the change, so the panel says what the server did
        /// rather than what was asked of it.
        /// </summary>
        public bool TestKills { get; private set; }

        public void SetTestKills(bool on)
        {
            // Remembered until the answer arrives. TestKills takes it only on an Ok result.
            _testKillsWanted = on;
            _testKillsSeq = Send(new AdminTestKillsRequest { On = on, Reason = Reason },
                on ? "Turning test mode on…" : "Turning test mode off…", mutation: true);
        }

        /// <summary>Called with the kinds of picture the server asks this client for.</summary>
        public Action<IReadOnlyList<byte>> PicturesWanted { get; set; }

        /// <summary>
        /// Put this session's answers away, so the next session is asked afresh
        /// rather than acted on by what the last one said.
        /// </summary>
        public void SessionReady()
        {
            // A server forgets its test kills when it stops, so this client
            // must too.
            TestKills = false;
            // Clearing every awaited sequence number means an answer meant for the previous
            // session matches nothing here.
            _storySeq = 0;
            _flagsSeq = _flagClearSeq = 0;
            _testKillsSeq = 0;
            _debugSeq = 0;
            ServerDebug = null;
            _toolSeq = 0;
            _waitingCountSeq = 0;
            WaitingCount = -1;
            _npcListSeq = 0;
            PlaceableRead = false;
            PlaceableRefused = string.Empty;
        }

        /// <summary>Approve or refuse an operation a second SuperAdmin has held.</summary>
        public void Decide(string opId, bool approve)
        {
            Send(new AdminDualApproveRequest
            {
                PendingOpId = opId,
                Approve = approve,
                Reason = Reason,
            }, approve ? "Approving…" : "Refusing…", mutation: true);
        }

        public void Handle(ushort type, ByteString payload)
        {
            // Editor sees the message first. Whatever it claims never reaches the cases below.
            if (payload == null) throw new ArgumentNullException(nameof(payload));

            // The content tab's replies are not mixed into ours: each answers to
            // the request it was sent for, and the editor is the only one waiting.
            if (Editor.Handle(type, payload))
            {
                return;
            }

            switch (type)
            {
                case MessageTypes.AdminPlayerSearchResult:
                    if (WireMessage.TryParse(payload, AdminPlayerSearchResult.Read, out var search, out _, out _))
                    {
                        Replace(_players, search.Players);
                        Tell($"{search.Players.Count} player(s).");
                    }
                    break;

                case MessageTypes.AdminQuestOverviewResult:
                    if (WireMessage.TryParse(payload, AdminQuestOverviewResult.Read, out var overview, out _, out _))
                    {
                        // The count takes the number it came back with and does
                        // not touch the list.
                        if (_waitingCountSeq != 0 && overview.InReplyToSeq == _waitingCountSeq)
                        {
                            _waitingCountSeq = 0;
                            WaitingCount = overview.Instances.Count;
                        }
                        else
                        {
                            Replace(_quests, overview.Instances);
                            if (ShowingWaiting)
                            {
                                // The list just loaded is itself the waiting set, so the count
                                // follows it.
                                WaitingCount = overview.Instances.Count;
                                Tell(overview.Instances.Count == 0
                                    ? "Nothing is waiting for you to check."
                                    : $"{overview.Instances.Count} quest(s) wait for you to check a step.");
                            }
                            else
                            {
                                Tell($"{overview.Instances.Count} quest instance(s).");
                            }
                        }
                    }
                    break;

                case MessageTypes.AdminLogSearchResult:
                    if (WireMessage.TryParse(payload, AdminLogSearchResult.Read, out var log, out _, out _))
                    {
                        // The server's clock is the only clock that agrees between
                        // two admins and between host and client.
                        ServerUtcOffsetMinutes = log.ServerUtcOffsetMinutes;
                        Replace(_log, log.Rows);
                        Tell($"{log.Rows.Count} activity row(s).");
                    }
                    break;

                case MessageTypes.AdminNpcListResult:
                    if (WireMessage.TryParse(payload, AdminNpcListResult.Read, out var npcs, out _, out _))
                    {
                        Replace(_placements, npcs.Placements);
                        Replace(_placeable, npcs.Placeable);
                        // PlaceableRefused is cleared, so an earlier refusal stops showing once
                        // the list arrives.
                        PlaceableRead = true;
                        PlaceableRefused = string.Empty;
                        _npcListSeq = 0;
                        _people.Clear();
                        foreach (string id in npcs.People)
                        {
                            _people.Add(id);
                        }
                        _builtOnly.Clear();
                        foreach (string id in npcs.BuiltOnly)
                        {
                            _builtOnly.Add(id);
                        }
                        _boards.Clear();
                        foreach (string id in npcs.Boards)
                        {
                            _boards.Add(id);
                        }
                        _poolBoards.Clear();
                        // BoardsUsePool runs in step with Boards. The loop stops at the shorter
                        // list, so mismatched lengths cannot index out of range.
                        for (int i = 0; i < npcs.Boards.Count && i < npcs.BoardsUsePool.Count; i++)
                        {
                            if (npcs.BoardsUsePool[i]) _poolBoards.Add(npcs.Boards[i]);
                        }
                        _names.Clear();
                        // Names, Shapes and Folders run in step with Placeable by index. Empty
                        // entries are skipped, so NameOf, ShapeOf and FolderOf fall back as they
                        // would for an unknown id.
                        for (int i = 0; i < npcs.Placeable.Count && i < npcs.Names.Count; i++)
                        {
                            if (npcs.Names[i].Length > 0)
                            {
                                _names[npcs.Placeable[i]] = npcs.Names[i];
                            }
                        }
                        _shapes.Clear();
                        for (int i = 0; i < npcs.Placeable.Count && i < npcs.Shapes.Count; i++)
                        {
                            if (npcs.Shapes[i].Length > 0)
                            {
                                _shapes[npcs.Placeable[i]] = npcs.Shapes[i];
                            }
                        }
                        _folders.Clear();
                        for (int i = 0; i < npcs.Placeable.Count && i < npcs.Folders.Count; i++)
                        {
                            if (npcs.Folders[i].Length > 0)
                            {
                                _folders[npcs.Placeable[i]] = npcs.Folders[i];
                            }
                        }
                        Tell($"{npcs.Placements.Count} placement(s).");
                    }
                    break;

                case MessageTypes.AdminPlayerStateResult:
                    // The answer must match both the request awaited and the player still open. An
                    // answer for a player the admin has since moved away from is dropped.
                    if (WireMessage.TryParse(payload, AdminPlayerStateResult.Read, out var state, out _, out _)
                        && state.InReplyToSeq == _flagsSeq
                        && string.Equals(state.PlatformId, FlagsPlayer, StringComparison.Ordinal))
                    {
                        _flagsSeq = 0;
                        Replace(_flags, state.Flags);
                        Replace(_counters, state.Counters);
                        Replace(_knownFlags, state.KnownFlags);
                        Replace(_knownCounters, state.KnownCounters);
                        // Capped at int.MaxValue so the narrowing cast cannot turn negative.
                        // FlagsTotal keeps −1 for "not yet answered".
                        FlagsTotal = (int)Math.Min(int.MaxValue, state.TotalFlags);
                        FlagsName = state.LastName;
                        Tell($"{(state.LastName.Length > 0 ? state.LastName : state.PlatformId)} " +
                             $"holds {state.TotalFlags.ToString(CultureInfo.InvariantCulture)} ALIVE flag(s).");
                    }
                    break;

                case MessageTypes.AdminPicturesWanted:
                    if (WireMessage.TryParse(payload, AdminPicturesWanted.Read, out var wanted, out _, out _))
                    {
                        PicturesWanted?.Invoke(wanted.Kinds);
                    }
                    break;

                case MessageTypes.AdminPortraitsWanted:
                    if (WireMessage.TryParse(payload, AdminPortraitsWanted.Read, out var drawn, out _, out _))
                    {
                        Portraits.Want(drawn.Looks);
                    }
                    break;

                case MessageTypes.AdminCreatureListResult:
                    if (WireMessage.TryParse(payload, AdminCreatureListResult.Read, out var creats, out _, out _))
                    {
                        OnCreatures(creats);
                    }
                    break;

                case MessageTypes.AdminPictureListResult:
                    if (WireMessage.TryParse(payload,
                        AdminPictureListResult.Read, out var pictures, out _, out _))
                    {
                        Pictures.Handle(pictures);
                    }
                    break;

                case MessageTypes.AdminDebugState:
                    if (WireMessage.TryParse(payload, AdminDebugState.Read, out var debug, out _, out _))
                    {
                        OnDebug(debug);
                    }
                    break;

                case MessageTypes.AdminMutationResult:
                    if (!WireMessage.TryParse(payload, AdminMutationResult.Read, out var result, out _, out _)
                        || Pictures.Handle(result) || Portraits.Handle(result))
                    {
                        break;
                    }
                    OnMutation(result);
                    break;
            }
        }

        /// <summary>
        /// Every creature the Creatures tab can show. Replaces the last list:
        /// it was the whole truth at the server when it was asked for.
        /// </summary>
        private void OnCreatures(AdminCreatureListResult list)
        {
            Replace(_creatureRows, list.Creatures);
            Replace(_spawnerRows, list.Spawners);
            Replace(_spawnerPlacements, list.Placements);
            CreaturesAlive = list.Alive;
            CreaturesMine = list.Mine;
            CreatureLimit = list.Limit;
            CllcOnServer = list.Cllc;
            // Set once, on the first list. Nothing here sets it back to false.
            CreaturesKnown = true;
            Tell($"{list.Creatures.Count} creature(s), {list.Spawners.Count} spawner(s), " +
                $"{list.Alive} ALIVE creature(s) alive.");
        }

        /// <summary>Ask the server for its creatures, spawners and spawner placements.</summary>
        public void RefreshCreatures()
        {
            Send(new AdminCreatureListRequest(), "Asking about creatures…", mutation: false);
        }

        /// <summary>
        /// What one creature is called: its display name when the server has
        /// one, else the part of its id after the last slash.
        /// </summary>
        public string CreatureName(string creatureId)
        {
            foreach (var row in _creatureRows)
            {
                if (string.Equals(row.Id, creatureId, StringComparison.Ordinal)
                    && row.Name.Length > 0)
                {
                    return row.Name;
                }
            }
            return Tail(creatureId);
        }

        /// <summary>
        /// The base a creature is built on, as the server says. Empty when the
        /// creature is not in the list.
        /// </summary>
        public string CreatureBase(string creatureId)
        {
            foreach (var row in _creatureRows)
            {
                if (string.Equals(row.Id, creatureId, StringComparison.Ordinal))
                {
                    return row.Base;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// One creature's size as a multiplier, never below a quarter; 1 when
        /// the creature is not in the list.
        /// </summary>
        public float CreatureScale(string creatureId)
        {
            foreach (var row in _creatureRows)
            {
                if (string.Equals(row.Id, creatureId, StringComparison.Ordinal))
                {
                    // ScaleCenti is hundredths. For example, 150 gives 1.5, and 10 is raised to
                    // the floor of 0.25.
                    return Math.Max(0.25f, row.ScaleCenti / 100f);
                }
            }
            return 1f;
        }

        /// <summary>A spawner's display name, else the part of its id after the last slash.</summary>
        public string SpawnerName(string spawnerId)
        {
            SpawnerRow row = Spawner(spawnerId);
            // The name is used only when non-empty. Otherwise the id's tail is shown.
            return row == null || row.Name.Length <= 0 ? Tail(spawnerId) : row.Name;
        }

        /// <summary>The spawner with this id, or null.</summary>
        public SpawnerRow Spawner(string spawnerId)
        {
            foreach (var row in _spawnerRows)
            {
                if (string.Equals(row.Id, spawnerId, StringComparison.Ordinal))
                {
                    return row;
                }
            }
            return null;
        }

        /// <summary>Spawn between one and five of a creature at a given position.</summary>
        public void SpawnCreatureAt(string creatureId, int count, double x, double y, double z, double facing)
        {
            if (string.IsNullOrEmpty(creatureId))
            {
                return;
            }
            // The spawn answer should refresh the creature list, not the NPC list.
            _toolCreatures = true;
            _toolSeq = Send(new AdminCreatureSpawnRequest
            {
                CreatureId = creatureId,
                Count = (byte)Math.Max(1, Math.Min(5, count)),
                Spot = Spot(x, y, z, facing),
            }, "Spawning…", mutation: true);
        }

        /// <summary>Remove creatures, within a scope and optionally for one placement.</summary>
        public void ClearCreatures(CreatureClearScope scope, ulong placementId = 0)
        {
            Send(new AdminCreatureClearRequest
            {
                Scope = scope,
                PlacementId = placementId,
                Reason = Reason,
            }, "Removing…", mutation: true);
        }

        /// <summary>Place a spawner where this admin is standing.</summary>
        public void PlaceSpawner(string spawnerId, string label)
        {
            if (string.IsNullOrEmpty(spawnerId))
            {
                return;
            }
            Send(new AdminSpawnerPlaceRequest
            {
                Action = SpawnerPlaceAction.PlaceHere,
                SpawnerId = spawnerId,
                Label = (label ?? string.Empty).Trim(),
                Reason = Reason,
            }, "Placing…", mutation: true);
        }

        /// <summary>Place a spawner at a given position.</summary>
        public void PlaceSpawnerAt(string spawnerId, string label, double x, double y, double z, double facing)
        {
            if (string.IsNullOrEmpty(spawnerId))
            {
                return;
            }
            _toolCreatures = true;
            _toolSeq = Send(new AdminSpawnerPlaceRequest
            {
                Action = SpawnerPlaceAction.PlaceAt,
                SpawnerId = spawnerId,
                Label = (label ?? string.Empty).Trim(),
                Spot = Spot(x, y, z, facing),
                Reason = Reason,
            }, "Placing…", mutation: true);
        }

        /// <summary>Move a placed spawner to a given position.</summary>
        public void MoveSpawnerTo(ulong placementId, double x, double y, double z, double facing)
        {
            if (placementId == 0)
            {
                return;
            }
            _toolCreatures = true;
            _toolSeq = Send(new AdminSpawnerPlaceRequest
            {
                Action = SpawnerPlaceAction.Move,
                PlacementId = placementId,
                Spot = Spot(x, y, z, facing),
                Reason = Reason,
            }, "Moving…", mutation: true);
        }

        /// <summary>Take a placed spawner away.</summary>
        public void RemoveSpawner(ulong placementId)
        {
            Send(new AdminSpawnerPlaceRequest
            {
                Action = SpawnerPlaceAction.Remove,
                PlacementId = placementId,
                Reason = Reason,
            }, "Removing…", mutation: true);
        }

        /// <summary>
        /// The part of an id after its last slash; the whole id when it has no
        /// slash, and empty for none.
        /// </summary>
        private static string Tail(string id)
        {
            int at = (id ?? string.Empty).LastIndexOf('/');
            // Unlike NameOf, a trailing slash gives an empty tail ("x/" → ""), and null gives
            // empty.
            return at < 0 ? id ?? string.Empty : id.Substring(at + 1);
        }

        private static bool IsDigits(string text)
        {
            foreach (var c in text)
            {
                if (c < '0' || c > '9') return false;
            }
            // The loop alone would accept an empty string. Only ASCII 0–9 count as digits.
            return text.Length > 0;
        }

        private void OnMutation(AdminMutationResult result)
        {
            // Checked before any sequence match, so a held operation always shows its id,
            // whichever request it answers.
            if (result.PendingApproval)
            {
                // A second SuperAdmin has to say yes. Show the id they need.
                PendingOpId = result.OpId;
                Status = $"Held for a second SuperAdmin: operation {result.OpId}.";
                return;
            }

            if (_teleportSeq != 0 && result.InReplyToSeq == _teleportSeq)
            {
                _teleportSeq = 0;
                // Only a result that says where to stand moves anyone: a
                // refused or empty one is not read as the origin.
                if (result.Ok && Placed(result.AfterJson, out double bx, out double by,
                    out double bz, out double brot))
                {
                    Status = "On your way.";
                    TeleportTo?.Invoke(bx, by, bz, brot);
                }
                else
                {
                    Status = "Nothing changed.";
                }
                return;
            }

            if (_toolSeq != 0 && result.InReplyToSeq == _toolSeq)
            {
                // Every tool answers to its own request rather than to whatever
                // tab is open.
                _toolSeq = 0;
                Status = result.Ok ? $"Done (audit row {result.AuditId.ToString(CultureInfo.InvariantCulture)})." : "Nothing changed.";
                // Kept over whatever the list refresh will set the line to.
                string told = Status;
                // The panel is told before the refresh is sent. The message is the first warning
                // when there is one, and otherwise "Done.".
                ToolAnswered?.Invoke(result.Ok,
                    result.Ok
                        ? result.Warnings.Count > 0 ? result.Warnings[0] : "Done."
                        : "Nothing changed.");
                // The refresh goes to the list this tool changed, not to the open tab.
                if (_toolCreatures)
                {
                    RefreshCreatures();
                }
                else
                {
                    RefreshNpcs();
                }
                // The refresh's own Send has just set "Asking…" on the line. The tool's answer is
                // put back, and KeepStatus stops the list answer from replacing it.
                Status = told;
                KeepStatus = true;
                return;
            }

            if (_flagClearSeq != 0 && result.InReplyToSeq == _flagClearSeq)
            {
                _flagClearSeq = 0;
                // The operation's own lines are kept for the panel rather than
                // put on the status line.
                _flagLines.Clear();
                // The server's lines for a give or clear go to FlagLines, not the status line.
                _flagLines.AddRange(result.Warnings);
                string told = result.Ok
                    ? $"Done (audit row {result.AuditId.ToString(CultureInfo.InvariantCulture)})."
                    : "Nothing changed.";
                // Ask for their flags again, keeping this answer on the line.
                ShowFlags(FlagsPlayer);
                Status = told;
                KeepStatus = true;
                return;
            }

            if (_storySeq != 0 && result.InReplyToSeq == _storySeq)
            {
                _storySeq = 0;
                _storyLines.Clear();
                _storyLines.AddRange(result.Warnings);
                Status = result.Ok
                    ? $"Done (audit row {result.AuditId.ToString(CultureInfo.InvariantCulture)})."
                    : "Nothing changed.";
                return;
            }

            if (_testKillsSeq != 0 && result.InReplyToSeq == _testKillsSeq)
            {
                _testKillsSeq = 0;
                if (result.Ok)
                {
                    // The state changes only on success, so TestKills reflects what the server
                    // did.
                    TestKills = _testKillsWanted;
                }
                // The server's own words become the line. With no warnings the line is empty.
                Status = string.Join(" ", result.Warnings);
                return;
            }

            // The result for the held operation, once decided, clears the id the panel is showing.
            if (!string.IsNullOrEmpty(PendingOpId)
                && string.Equals(PendingOpId, result.OpId, StringComparison.Ordinal))
            {
                PendingOpId = string.Empty;
            }

            string tail = result.Warnings.Count == 0 ? string.Empty : " " + string.Join(" ", result.Warnings);
            Status = (result.Ok ? $"Done (audit row {result.AuditId.ToString(CultureInfo.InvariantCulture)})." : "Nothing changed.") + tail;

            // These change what the tabs show, so a tab that is on screen asks
            // again rather than continuing to show the answer from before.
            if (Tab == AdminTab.Quests || Tab == AdminTab.Npcs || Tab == AdminTab.Creatures)
            {
                // Each refresh below calls Send, which rewrites the line. The mutation's answer is
                // restored afterwards, and KeepStatus makes the list answer's Tell skip once.
                string told = Status;
                if (Tab == AdminTab.Npcs)
                {
                    RefreshNpcs();
                }
                else if (Tab == AdminTab.Creatures)
                {
                    RefreshCreatures();
                }
                else if (ShowingWaiting)
                {
                    RefreshWaiting();
                }
                else
                {
                    // Reloads the same player with the same open/all scope that was showing.
                    RefreshQuests(QuestPlayer, _questScope == AdminQuestOverviewRequest.ScopeOpen);
                }
                Status = told;
                KeepStatus = true;
            }
        }

        /// <summary>Capitalise the first letter, so a detail can stand as its own sentence.</summary>
        private static string Capital(string text)
            => string.IsNullOrEmpty(text) ? string.Empty : char.ToUpperInvariant(text[0]) + text.Substring(1);

        /// <summary>
        /// Set the status line with what a list answer says about itself, unless
        /// a quiet refresh asked for the answer or the operation just run already
        /// said what it did.
        /// </summary>
        private void Tell(string line)
        {
            // A quiet answer is consumed before KeepStatus is looked at, so each flag covers
            // exactly one later list answer.
            if (_quietAnswers > 0)
            {
                _quietAnswers--;
                return;
            }
            // Set after an answer that is still the whole truth about whatever
            // was just done.
            if (KeepStatus)
            {
                KeepStatus = false;
                return;
            }
            Status = line;
        }

        /// <summary>
        /// Run a panel action that refreshes a list this panel shows for
        /// itself, without overwriting whatever answer it sets.
        /// </summary>
        public void Quietly(Action read)
        {
            if (read == null) throw new ArgumentNullException(nameof(read));
            string before = Status;
            read();
            // Only when an answer is actually coming: otherwise the line says
            // it could not be sent, and that stays.
            if (Status != NotConnected)
            {
                Status = before;
                // Capped at 4, so quiet refreshes whose answers never come can swallow at most
                // four later list lines.
                _quietAnswers = Math.Min(_quietAnswers + 1, 4);
            }
        }

        private uint Send(IWireMessage message, string status, bool mutation = false)
        {
            // Every request sets the line: the given status when sent, NotConnected when not.
            uint seq = _send(message, mutation);
            Status = seq == 0 ? NotConnected : status;
            return seq;
        }

        /// <summary>
        /// Called with success and one line for the panel, for tool answers, denies and errors
        /// only.
        /// </summary>
        public Action<bool, string> ToolAnswered { get; set; }

        /// <summary>Whether a tool's answer is still on its way.</summary>
        public bool ToolWaiting => _toolSeq != 0;

        /// <summary>
        /// Where a mutation put an NPC, as x/y/z metres and rot degrees.
        ///
        /// False when the result says nothing usable: a denied or failed
        /// result carries no placement at all.
        /// </summary>
        private static bool Placed(string json, out double x, out double y, out double z, out double rot)
        {
            x = y = z = rot = 0;
            try
            {
                // Null parses as an empty string, which throws a JsonReaderException (a
                // JsonException) and is read as false.
                var j = JObject.Parse(json ?? string.Empty);
                if (j["x"] == null || j["y"] == null || j["z"] == null)
                {
                    return false;
                }
                x = (double)j["x"];
                y = (double)j["y"];
                z = (double)j["z"];
                // A result without a facing stands the admin facing 0 rather than failing.
                rot = j["rot"] == null ? 0 : (double)j["rot"];
                return !double.IsNaN(x) && !double.IsNaN(y) && !double.IsNaN(z);
            }
            catch (JsonException)
            {
                return false;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static void Replace<T>(List<T> target, IReadOnlyList<T> rows)
        {
            target.Clear();
            target.AddRange(rows);
        }

        public void HandleDeny(DenyReply deny)
        {
            if (deny == null) throw new ArgumentNullException(nameof(deny));

            // Order matters here. Pictures, portraits, the NPC list, the tool, the editor and
            // debug each claim only their own sequence number, and whatever is left gets the
            // general line.
            if (Pictures.HandleDeny(deny) || Portraits.HandleDeny(deny))
            {
                return;
            }

            // There is no return, so the general "Not allowed" line is also set for a denied NPC
            // list.
            if (_npcListSeq != 0 && deny.InReplyToSeq == _npcListSeq)
            {
                _npcListSeq = 0;
                PlaceableRefused = "this server has not given you '" + deny.Permission + "'";
            }

            if (_toolSeq != 0 && deny.InReplyToSeq == _toolSeq)
            {
                _toolSeq = 0;
                Status = $"Not allowed: this server has not given you '{deny.Permission}'.";
                ToolAnswered?.Invoke(false, "This server has not given you '" + deny.Permission + "'.");
                return;
            }

            if (Editor.HandleDeny(deny))
            {
                return;
            }

            if (DebugRefused(deny.InReplyToSeq, "this server has not given you '" + deny.Permission + "'."))
            {
                return;
            }

            // The line names the identity the server knows this admin by, unless they are a
            // SuperAdmin or no id is known.
            Status = $"Not allowed: this server has not given you '{deny.Permission}' (reference {deny.CorrelationId}).{WhoYouAre()}";
        }

        public void HandleError(ErrorReply error)
        {
            if (error == null) throw new ArgumentNullException(nameof(error));

            if (Pictures.HandleError(error) || Portraits.HandleError(error))
            {
                return;
            }

            if (_npcListSeq != 0 && error.InReplyToSeq == _npcListSeq)
            {
                _npcListSeq = 0;
                // The server's detail is preferred. Explain covers a refusal that carries none.
                PlaceableRefused = error.Detail.Length > 0 ? error.Detail : Explain(error.Code);
            }

            // A refused give or clear is said beside the flags it was about.
            if (_flagClearSeq != 0 && error.InReplyToSeq == _flagClearSeq)
            {
                _flagClearSeq = 0;
                _flagLines.Clear();
                _flagLines.Add(Capital(error.Detail.Length > 0 ? error.Detail : Explain(error.Code)));
                // Their flags are asked for again, quietly.
                if (FlagsPlayer.Length > 0)
                {
                    // _send is called directly rather than through Send, so the refusal on the
                    // line stays. The extra quiet answer stops the state answer's Tell from
                    // replacing it.
                    _flagsSeq = _send(new AdminPlayerStateRequest { PlatformId = FlagsPlayer }, false);
                    if (_flagsSeq != 0)
                    {
                        _quietAnswers = Math.Min(_quietAnswers + 1, 4);
                    }
                }
            }

            if (_toolSeq != 0 && error.InReplyToSeq == _toolSeq)
            {
                _toolSeq = 0;
                string told = error.Detail.Length > 0 ? error.Detail : Explain(error.Code);
                Status = "Refused: " + told + ".";
                // Reset so that the next tool's answer does not refresh the creature list by
                // mistake.
                _toolCreatures = false;
                ToolAnswered?.Invoke(false, Capital(told) + ".");
                return;
            }

            if (Editor.HandleError(error))
            {
                return;
            }

            if (DebugRefused(error.InReplyToSeq, Capital(error.Detail.Length > 0 ? error.Detail : Explain(error.Code)) + "."))
            {
                return;
            }

            Status = $"Refused: {(error.Detail.Length > 0 ? error.Detail : Explain(error.Code))} (reference {error.CorrelationId}).";
        }

        /// <summary>Why a failed request failed, worded for the player: the same text wherever the failure lands — the status line or an editor's failure box.</summary>
        public static string Explain(ushort code)
        {
            // Unlisted codes read as "error N", N in invariant digits, so a new code still says
            // something.
            return (ErrorCode)code switch
            {
                ErrorCode.Validation => "the server did not accept one of those values",
                ErrorCode.NotFound => "the server could not find that",
                ErrorCode.PermissionDenied => "you do not have that permission on this server",
                ErrorCode.SuperAdminRequired => "only a SuperAdmin can do that",
                ErrorCode.DualApprovalSelf => "the admin who asked for an operation cannot approve it",
                ErrorCode.QuestAlreadyCompleted => "that quest is already finished or given up; Full reset lets the player take it again",
                ErrorCode.InstanceNotFound => "there is no such quest instance",
                ErrorCode.NoRewardTransaction => "that quest never paid anything to take back",
                ErrorCode.PendingExpired => "that approval window has closed",
                ErrorCode.RateLimited => "you are sending that faster than the server allows",
                ErrorCode.UnknownCorrelation => "the client reused a request id; try again",
                ErrorCode.Internal => "the server hit an internal error; the log has the details",
                ErrorCode.AdminTooFar => "you are too far away",
                ErrorCode.QuestNotComplete => "that quest is not finished yet",
                ErrorCode.QuestAlreadyTurnedIn => "that has already been handed in",
                ErrorCode.QuestNotOffered => "that is not on offer to you here",
                ErrorCode.ListTooLong => "that is more than one request can hold",
                ErrorCode.MarketStoreClosed => "the shop is shut",
                ErrorCode.MarketOfferChanged => "it has changed since you looked; load it again",
                ErrorCode.MarketPriceChanged => "the price has changed since you looked",
                ErrorCode.MarketOfferSpent => "there is not enough left",
                ErrorCode.MarketTooPoor => "you cannot afford that",
                ErrorCode.MarketFull => "you have reached the limit for now",
                ErrorCode.ContentInvalid => "that is not valid content for this definition",
                ErrorCode.ContentTooLarge => "that definition is too large to edit in game",
                _ => $"error {code.ToString(CultureInfo.InvariantCulture)}",
            };
        }

        /// <summary>
        /// What to tell someone the server does not see as an admin, naming the
        /// identity it knows them by where there is one.
        /// </summary>
        public static string NotAnAdmin(string platformId)
        {
            string id = (platformId ?? string.Empty).Trim();
            // With no id known, the admin is told only to add themselves, since no identity can be
            // named.
            if (id.Length == 0)
            {
                return "This server does not see you as an admin, so it will refuse these commands. Add yourself to adminlist.txt.";
            }
            return "This server does not see you as an admin, so it will refuse these commands. It knows you as " + id
                + ": add that line to its adminlist.txt. The change is picked up within seconds.";
        }

        /// <summary>
        /// A sentence that names who the server thinks you are, where a platform
        /// id is known and you are not a SuperAdmin, so a refusal says which
        /// identity to add to the admin list.
        /// </summary>
        private string WhoYouAre()
            => SuperAdmin || PlatformId.Length == 0
                ? string.Empty
                : $" This server knows you as {PlatformId}; ALIVE's admins are the players in its adminlist.txt.";

        /// <summary>
        /// The one sentence a list tab with no rows should say, honest about why
        /// there are none: a server that would not give the list is not the same
        /// as a world with no NPCs.
        /// </summary>
        public string EmptyListLine(string what, string none)
        {
            // A refusal is checked first. It stays until a list arrives or SessionReady clears it,
            // and it wins over the "still asking" line.
            if (PlaceableRefused.Length > 0)
            {
                return $"The server would not say which {what} there are: {PlaceableRefused}.";
            }
            return PlaceableRead ? none : $"Asking the server which {what} there are…";
        }
    }
}
