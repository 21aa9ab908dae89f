/*
 * A placing and world-editing tool for admins, driven once per frame by Tick and drawn by Draw,
 * with a single Mode value deciding which of them acts. Choosing a row in the chooser, or clicking
 * a placed NPC or altar, starts carrying a ghost. Aim moves the ghost to the ground under the
 * camera each frame, and Clear decides whether it may stand there. Handle turns it with the wheel
 * and sends the placement through AdminClient, then waits in Sending until Answered or a timeout.
 * The world tools send their own requests from the chooser and set _protectWaiting first, so
 * Answered shows their reply even though the tool has already stopped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Places;
using ALIVE.Core.Protocol.Messages;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// The Admin Tool. Pick something, take it to the world as a ghost that follows the player's
    /// aim, turn it with the mouse wheel, and click where it should stand; the server puts the
    /// chosen thing there for everyone. There is no way to type a position: the tool takes the X,
    /// Y, Z and facing from where the player is looking.
    ///
    /// It places and it moves: aiming at a placed NPC or altar and clicking picks it up to move it.
    /// The chooser also holds the world tools: protecting a place, locks, objects, job boards,
    /// spots for NPCs, walked routes and creature spots.
    /// </summary>
    internal sealed class AdminPlacer
    {
        /// <summary>
        /// Off: nothing open. Choosing: the chooser window is drawn and Tick only watches for the
        /// console. Carrying: the ghost follows the aim and clicks are read. Sending: the request
        /// is out, and Aim still runs but Handle does not. AskingLand: the land question for a job
        /// board is on screen. Stop is the only path back to Off.
        /// </summary>
        private enum Mode { Off, Choosing, Carrying, Sending, AskingLand }

        /// <summary>
        /// What the ghost is carrying: an NPC, a free-standing creature, a spawner or a job board.
        /// </summary>
        private enum Thing { Npc, Creature, Spawner, Board }

        /// <summary>
        /// Which list the chooser shows.
        /// </summary>
        private enum ChooserList { Npcs, Creatures, Spawners, World }

        /// <summary>
        /// How far the tool reaches from the player. Past this a spot is refused rather than being
        /// placed somewhere surprising, and the reply says why.
        /// </summary>
        private const float Reach = 30f;

        /// <summary>
        /// How far the ray is cast to find the ground. Longer than the reach, so that aiming at
        /// something too far away still finds it, and the refusal can say how far away it is.
        /// </summary>
        private const float AimRange = 60f;

        /// <summary>Degrees turned per scroll notch.</summary>
        private const float TurnStep = 15f;

        /// <summary>Degrees turned per scroll notch while Shift is held.</summary>
        private const float FineStep = 1f;

        /// <summary>
        /// Body size for the clearance test in Clear. The capsule's lower sphere centre is 0.5 m
        /// above the spot and its upper one is 1.8 − 0.35 = 1.45 m above it. With the 0.35 m
        /// radius, the tested body spans 0.15 m to 1.8 m, so the ground it stands on is not counted
        /// as in the way.
        /// </summary>
        private const float BodyRadius = 0.35f;
        private const float BodyHeight = 1.8f;

        /// <summary>The steepest slope an NPC keeps their feet on.</summary>
        private const float SteepestNormalY = 0.6f;

        /// <summary>
        /// Say keeps a message on screen this long, through _messageUntil, and Draw lets it outrank
        /// the standing line for that time.
        /// </summary>
        private const float MessageSeconds = 5f;

        /// <summary>How long to wait for the server's word before the ghost can be placed again.</summary>
        private const float AnswerSeconds = 10f;

        /// <summary>
        /// Separator between clauses in the lead text. Draw turns only its first occurrence into a
        /// line break.
        /// </summary>
        private const string Dot = "   ·   ";

        /// <summary>
        /// Every server request and every lookup of NPCs, creatures, spawners, boards and
        /// placements goes through this client.
        /// </summary>
        private readonly AdminClient _admin;
        private readonly IAliveLog _log;
        /// <summary>
        /// The state Tick, Draw and Answered branch on; see Mode.
        /// </summary>
        private Mode _mode = Mode.Off;
        /// <summary>
        /// Kept between openings, so the chooser reopens on the last list unless Tick switches it
        /// to World because something in the world is aimed at or a route is being walked.
        /// </summary>
        private ChooserList _list;
        /// <summary>
        /// Set by a world-tool button just before its request goes out and the tool stops. Answered
        /// checks it before anything else, so that reply is shown even though the mode is Off, and
        /// clears it.
        /// </summary>
        private bool _protectWaiting;

        /// <summary>
        /// Despite the name, this holds the id of whatever is carried: an NPC, a creature, a
        /// spawner or a board object.
        /// </summary>
        private string _npcId = string.Empty;
        // Who a new job board's jobs are handed in to: null is the board itself
        private string _boardHandIn;
        /// <summary>
        /// Needed because null in _boardHandIn already means "the board itself". This flag says
        /// whether anything has been chosen at all, and the put-up button stays disabled until it
        /// is true.
        /// </summary>
        private bool _boardHandInChosen;
        /// <summary>
        /// 0 leaves the count to the board's own setting. The slider in DrawBoards gives whole
        /// numbers from 0 to 12.
        /// </summary>
        private int _boardNotices;
        private Vector2 _boardScroll;
        private Vector2 _handInScroll;
        private string _name = string.Empty;
        private string _label = string.Empty;
        /// <summary>
        /// Set by Hover when the aimed ZDO's prefab hash equals BoardPieceHash. DrawObject then
        /// offers to take the board down instead of turning it back into a plain piece.
        /// </summary>
        private bool _aimBoardPiece;
        /// <summary>
        /// -1 means no zoom sensitivity is saved. HoldZoom saves it once when carrying starts and
        /// puts it back on Stop.
        /// </summary>
        private float _savedZoom = -1f;

        // 0 places a new NPC; a placement id moves that one
        private ulong _moveId;
        /// <summary>
        /// The preview that follows the aim. It may be null when no preview could be built, and
        /// then only the marker shows the spot. Stop destroys it.
        /// </summary>
        private GameObject _ghost;

        /// <summary>Degrees added to the aimed facing by the wheel: 0..360.</summary>
        private float _turn;

        // Where the ground is, read from the camera every frame
        private Vector3 _spot;
        /// <summary>
        /// Final yaw in degrees, in [0, 360): the facing toward the player plus _turn, read by
        /// Handle when the request is sent.
        /// </summary>
        private float _facing;
        /// <summary>
        /// True when this frame's ray found ground. _clear and _why come from Clear and are only
        /// meaningful while this is true.
        /// </summary>
        private bool _aimed;
        private bool _clear;
        private string _why = string.Empty;

        // The message the player reads once the tool has gone
        private string _message = string.Empty;
        /// <summary>
        /// Time.time when the request went out. Tick returns to Carrying once AnswerSeconds have
        /// passed without an answer.
        /// </summary>
        private float _sentAt;
        private bool _messageOk;
        private float _messageUntil;
        /// <summary>
        /// Window id passed to the land question's frame, separate from the chooser's id so both
        /// can exist as distinct windows.
        /// </summary>
        private const int LandWindowId = 4279372;
        private readonly WindowFrame _landAsk = new WindowFrame(new Vector2(380f, 300f), new Vector2(300f, 240f));
        // The biome where the board stands, read once per spot
        private string _landAt = string.Empty;
        /// <summary>
        /// Where the biome was last read. LandAtSpot reuses _landAt while the spot stays within 0.5
        /// m of this, and Stop and Handle clear _landRead to force a fresh read.
        /// </summary>
        private Vector3 _landSpot;
        private bool _landRead;
        /// <summary>
        /// A route point is added once the player is this many metres from the last one. RouteMost
        /// caps how many points the route holds.
        /// </summary>
        private const float RouteEvery = 5f;
        private const int RouteMost = 400;
        /// <summary>
        /// Not cleared by Stop, so a route keeps being sampled in Tick after the chooser closes and
        /// even when the tool is not in hand. Only finishing or throwing it away ends it.
        /// </summary>
        private bool _walking;
        private bool _routeRound;
        /// <summary>
        /// Control name set on the find box so GUI.FocusControl can give it the keyboard.
        /// </summary>
        private const string FindControl = "alive-tool-find";
        /// <summary>
        /// Set when the chooser opens and cleared on the first repaint that focuses the find box,
        /// so focus is taken once and not forced every frame.
        /// </summary>
        private bool _focusFind;
        /// <summary>
        /// Radius of the "near me" list of locks, objects and spots, measured on the ground plane.
        /// </summary>
        private const float NearMost = 100f;
        private Vector2 _nearScroll;
        /// <summary>
        /// Creature spots are listed within 60 m. A spawner aimed within 4 m of one is said to sit
        /// on it (OnCreatureSpot).
        /// </summary>
        private const float CreatureSpotsNear = 60f;
        private const float CreatureSpotSnap = 4f;

        // The placement under the aim, to be picked up and moved
        private ulong _hoverId;
        /// <summary>
        /// The view of the hovered NPC. FindPlaced uses it before searching the whole scene. Altars
        /// leave it null.
        /// </summary>
        private ZNetView _hoverView;
        private string _hoverName = string.Empty;
        private string _hoverNpc = string.Empty;

        private Thing _what;

        // The chooser, and what it is for: NPCs, creatures, spawners or the world
        private readonly WindowFrame _chooser = new WindowFrame(new Vector2(460f, 520f), new Vector2(320f, 260f));
        /// <summary>
        /// Shared scroll position of the NPC, creature and spawner lists and of DrawObject's object
        /// list. OpenChooser resets it to the top.
        /// </summary>
        private Vector2 _scroll;
        /// <summary>
        /// Frame number of the last Tick, so a second call in the same frame does nothing.
        /// </summary>
        private int _tickedFrame = -1;
        /// <summary>
        /// Frame in which carrying (re)started. Handle ignores left clicks up to and including it,
        /// so the click that began the carry does not also place.
        /// </summary>
        private int _startedFrame = -1;

        // The spawner behind a hovered altar or spawn point
        private string _hoverSpawner = string.Empty;

        // What the world tools work on
        private string _aimUid = string.Empty;
        private string _aimKind = string.Empty;
        private string _aimName = string.Empty;
        private string _aimPiece = string.Empty;
        private string _aimPieceName = string.Empty;
        private string _placeName = string.Empty;
        private string _lockName = string.Empty;
        private float _placeRadius = 30f;
        private string _boardId = string.Empty;

        // The text the chooser is filtering by
        private string _find = string.Empty;
        /// <summary>
        /// Folder paths the admin has expanded, compared exactly. A subfolder is drawn only while
        /// its first-segment parent is in here.
        /// </summary>
        private readonly HashSet<string> _openFolders = new HashSet<string>(StringComparer.Ordinal);

        private string _aimSpot = string.Empty;
        private string _spotName = string.Empty;

        // The route being walked, as X and Z in metres
        private readonly List<(double X, double Z)> _route = new List<(double X, double Z)>();
        private string _creatureSpotName = string.Empty;
        /// <summary>
        /// Colliders of a placed NPC that LetAimThrough turned off during a move. Unhide turns them
        /// back on and empties the list.
        /// </summary>
        private readonly List<Collider> _hiddenColliders = new List<Collider>();
        /// <summary>
        /// Starts 10 s in the past so the first NotNow is never held back by its 3 s throttle.
        /// </summary>
        private float _notNowAt = -10f;
        /// <summary>
        /// Unscaled time the chooser opened, and whether Draw has drawn it since. The first draw
        /// logs the delay when it reaches half a second.
        /// </summary>
        private float _chooserOpenedAt = -1f;
        private bool _chooserDrawn = true;
        /// <summary>
        /// True while the chooser has been drawn. The first Draw after it goes releases keyboard
        /// focus, so the find box stops taking keys.
        /// </summary>
        private bool _chooserShown;

        /// <summary>
        /// Layers the placement ray treats as ground. Terrain is included and characters are not,
        /// so aiming through a standing creature still reaches the ground behind it.
        /// </summary>
        private static readonly string[] SolidLayers = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" };
        /// <summary>
        /// Layers the clearance capsule tests. Characters are included and terrain is not, so the
        /// ground under the spot never counts as being in the way.
        /// </summary>
        private static readonly string[] BodyLayers = { "Default", "static_solid", "Default_small", "piece", "vehicle", "character" };
        /// <summary>
        /// Layers the hover ray hits. It adds non-solid pieces and characters, so placed NPCs and
        /// decorative pieces can be picked.
        /// </summary>
        private static readonly string[] HoverLayers = { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character" };
        /// <summary>
        /// Stable hash of the board piece's prefab name, compared against ZDO.GetPrefab in Hover.
        /// </summary>
        private static readonly int BoardPieceHash = "ALIVE_JobBoard".GetStableHashCode();

        internal AdminPlacer(AdminClient admin, IAliveLog log)
        {
            // Both collaborators are required. A null one fails at construction rather than at the
            // first frame.
            _admin = admin ?? throw new ArgumentNullException(nameof(admin));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// True while the chooser or the land question is on screen.
        /// </summary>
        internal bool Choosing => _mode == Mode.Choosing || _mode == Mode.AskingLand;

        /// <summary>
        /// True while a ghost is carried, or its placement is waiting on the server.
        /// </summary>
        internal bool Carrying => _mode == Mode.Carrying || _mode == Mode.Sending;

        /// <summary>
        /// True while this feature holds any part of the mouse, meaning the console must not act on
        /// the same wheel or click: the tool is open, or the Admin Tool is in hand.
        /// </summary>
        internal bool HoldsTheMouse => _mode != Mode.Off || NpcHammer.Held() != null;

        /// <summary>
        /// Start carrying an NPC to place them.
        /// </summary>
        internal void BeginPlace(string npcId, string label)
        {
            // An empty id is ignored, leaving the current state untouched.
            if (string.IsNullOrEmpty(npcId)) return;
            // Recorded as recent, so the NPC shows under RECENT the next time the chooser lists
            // NPCs.
            ConsolePrefs.UsedRecently(npcId);
            // With placement 0, FindLook returns the first placed copy of this NPC, if any, to
            // dress the ghost. When none is found, the ghost is built from the NPC's shape alone.
            Carry(npcId, moveId: 0, label ?? string.Empty, look: FindLook(npcId, 0));
        }

        /// <summary>A free-standing creature, spawned where the admin clicks.</summary>
        internal void BeginCreature(string creatureId)
        {
            if (string.IsNullOrEmpty(creatureId)) return;
            // Name, base and scale come from the admin client's creature data. An empty base means
            // no ghost, and CarryThing applies the scale to the preview.
            CarryThing(Thing.Creature, creatureId, moveId: 0, string.Empty,
                _admin.CreatureName(creatureId), _admin.CreatureBase(creatureId), _admin.CreatureScale(creatureId));
        }

        /// <summary>A spawner: a spawn point or an altar.</summary>
        internal void BeginSpawner(string spawnerId, string label)
        {
            if (string.IsNullOrEmpty(spawnerId)) return;
            // A spawner whose Look is empty, or one the client does not know, is carried without a
            // ghost, and only the marker shows where it goes.
            CarryThing(Thing.Spawner, spawnerId, moveId: 0, label ?? string.Empty,
                _admin.SpawnerName(spawnerId), _admin.Spawner(spawnerId)?.Look ?? string.Empty, 1f);
        }

        /// <summary>
        /// Start moving an already-placed spawner (or altar), as BeginMove does for an NPC.
        /// </summary>
        internal void BeginSpawnerMove(ulong placementId, string spawnerId)
        {
            // Placement id 0 means "place a new one" elsewhere in the class, so it cannot name
            // something to move.
            if (placementId == 0 || string.IsNullOrEmpty(spawnerId)) return;
            CarryThing(Thing.Spawner, spawnerId, placementId, string.Empty,
                _admin.SpawnerName(spawnerId), _admin.Spawner(spawnerId)?.Look ?? string.Empty, 1f);
        }

        /// <summary>
        /// Start moving an already-placed NPC. The old copy stays where it was while the move is
        /// being worked out, and the server takes the old one down when the new spot is confirmed,
        /// so a refusal never loses anyone. Their ZDO supplies their look for the ghost.
        /// </summary>
        internal void BeginMove(ulong placementId, string npcId)
        {
            if (placementId == 0 || string.IsNullOrEmpty(npcId)) return;
            // Prefers the live network view, reached through the hover cache when possible,
            // because its ZDO holds how this exact placement looks.
            ZNetView placed = FindPlaced(placementId);
            // Falls back to a scene search when the view is gone, for example when it unloaded
            // between hovering and clicking.
            ZDO look = placed != null && placed.IsValid() ? placed.GetZDO() : FindLook(npcId, placementId);
            Carry(npcId, placementId, string.Empty, look);

            // The ground is read by raycasting the camera against anything with a collider, and the
            // placed NPC being moved has colliders: they would be read as the ground, or as something
            // in the way, so the aim passes through them until the tool stops
            if (placed != null) LetAimThrough(placed.gameObject);
        }

        /// <summary>
        /// Opens the chooser. The player right-clicks to reach this; the left click is what places.
        /// </summary>
        internal void OpenChooser()
        {
            // A chooser opening over a half-finished move replaces it: the old ghost goes
            Stop();
            // Stop has already destroyed any ghost and put the zoom back. The chooser takes over
            // from a clean Off state.
            _mode = Mode.Choosing;
            _scroll = Vector2.zero;
            _focusFind = true;
            _chooserOpenedAt = Time.unscaledTime;
            // Cleared so the first Draw in Choosing logs how long the window took to appear.
            _chooserDrawn = false;
            _log.Info($"ALIVE: the Admin Tool's list opened ({_list}).");
            // Both lists are asked for afresh on every opening, so what was published since the
            // last opening appears.
            _admin.RefreshNpcs();
            _admin.RefreshCreatures();
        }

        /// <summary>
        /// Leaves the placing tool without placing, and says why when there is a reason to.
        /// </summary>
        internal void Cancel(string why)
        {
            // Captured before Stop, because Stop sets the mode to Off. A cancel while the tool was
            // already off says nothing.
            bool was = _mode != Mode.Off;
            Stop();
            if (was && !string.IsNullOrEmpty(why)) Say(why, ok: false);
        }

        /// <summary>
        /// The server has answered: either the placement stands, or it was refused. A placement
        /// that stands leaves the tool; a spawned creature keeps it in hand for another.
        /// </summary>
        internal void Answered(bool ok, string text)
        {
            // An answer to one of the world tools (protect, lock, object, spot): the tool has
            // already stopped, so only the answer is shown
            if (_protectWaiting)
            {
                // Returns before the mode check because the world tools stop the tool as they
                // send, so the mode is Off when their reply arrives.
                _protectWaiting = false;
                Say(text, ok);
                return;
            }

            // A reply while not Sending is dropped. This covers a reply arriving after the 10 s
            // timeout has already put the ghost back in hand.
            if (_mode != Mode.Sending) return;

            // A creature stays at hand for another try
            if (ok && _what == Thing.Creature)
            {
                // A spawned creature goes back to Carrying rather than stopping, so the admin can
                // click again. An empty reply text falls back to "Spawned ...".
                _mode = Mode.Carrying;
                Say(text.Length > 0 ? text : $"Spawned {_name}.", ok: true);
                return;
            }

            if (ok)
            {
                // A board shows the server's own wording when there is any. Otherwise the text
                // depends on _moveId, which Stop is about to reset, so it is worked out first.
                string what = _what == Thing.Board && text.Length > 0
                    ? text
                    : _moveId != 0 ? $"Moved {_name}." : $"Placed {_name}.";
                Stop();
                Say(what, ok: true);
                return;
            }

            // A refusal keeps the ghost in hand at the same turn, so the admin can aim somewhere
            // else. The server's reason is shown in rust.
            _mode = Mode.Carrying;
            Say(text, ok: false);
        }

        /// <summary>
        /// Runs every frame. While the ghost is being carried it reads the aim and the clicks;
        /// otherwise, with the Admin Tool in hand, it reads what is under the aim and opens the
        /// chooser on a right-click.
        /// </summary>
        internal void Tick(bool inTheWorld, bool consoleOpen, bool windowOpen)
        {
            // Tick may be called more than once per frame. Only the first call does anything, so a
            // click is never handled twice.
            if (_tickedFrame == Time.frameCount) return;
            _tickedFrame = Time.frameCount;

            try
            {
                Player me = Player.m_localPlayer;
                // Leaving the world, losing the player or dying closes whatever is open, ghost
                // included.
                if (!inTheWorld || me == null || me.IsDead())
                {
                    if (_mode != Mode.Off) Stop();
                    return;
                }

                // The tool is for admins: a player who is not one has it taken out of their hand
                ItemDrop.ItemData equipped = NpcHammer.Held();
                // The tool is taken out of the hand of anyone who is not a super admin. The local
                // equipped is then cleared, so the rest of this frame behaves as if nothing were
                // held.
                if (equipped != null && !_admin.SuperAdmin)
                {
                    me.UnequipItem(equipped, true);
                    me.Message(MessageHud.MessageType.Center, "Only admins on this server's admin list can use the ALIVE Admin Tool.", 0, null);
                    equipped = null;
                }

                // Opening the console while carrying puts the ghost away
                if ((Carrying || _mode == Mode.AskingLand) && consoleOpen)
                {
                    Stop();
                    return;
                }

                // While the chooser or land question is up, all input goes through the IMGUI
                // windows in Draw, so Tick does nothing more.
                if (Choosing) return;

                // Any of the game's own surfaces on screen keeps the wheel and clicks for the game
                bool gameReading = GameUiOpen();

                // A carried ghost is handled whether or not the tool is still in hand.
                if (Carrying)
                {
                    // Runs in Sending too, so the ghost keeps following the aim while the answer
                    // is awaited.
                    Aim(me);

                    // Wheel and clicks are read only when no ALIVE window or game surface has the
                    // screen, so scrolling a menu does not turn the ghost.
                    if (_mode == Mode.Carrying && !windowOpen && !gameReading)
                    {
                        Handle();
                    }

                    // An answer that never comes must not keep the ghost waiting for ever
                    if (_mode == Mode.Sending && Time.time - _sentAt > AnswerSeconds)
                    {
                        // For example, a request sent at Time.time 100.0 is given up at the first
                        // frame after 110.0. The ghost goes back in hand, and a late reply is then
                        // dropped by Answered.
                        _mode = Mode.Carrying;
                        Say("No answer from the server. Try again.", ok: false);
                    }

                    return;
                }

                // Hover fills these fresh each frame. Clearing them first means a target no longer
                // under the aim is forgotten, and Draw's hints and the right-click list switch see
                // only this frame's target.
                _hoverId = 0;
                _aimUid = string.Empty;
                _aimPiece = string.Empty;
                _aimSpot = string.Empty;
                _aimBoardPiece = false;
                // Routes are sampled here, before the check for the tool, so walking keeps
                // recording with the tool put away.
                if (_walking) Sample(me, now: false);

                // Without the tool in hand there is no hover and no click to read.
                if (equipped == null)
                {
                    return;
                }

                if (windowOpen || gameReading)
                {
                    // A right-click while another surface has the screen says what is in the way
                    if (ZInput.GetMouseButtonDown(1))
                    {
                        // Names what has the screen. NotNow throttles the message to once every 3
                        // s.
                        NotNow(consoleOpen ? "the admin console" : windowOpen ? "an ALIVE window" : GameUiName());
                    }

                    return;
                }

                // Nothing is being carried, and the tool is held: check what is under the aim
                Hover();

                // A right-click opens the chooser; aimed at something in the world, or walking a
                // route, it opens on the world list
                if (ZInput.GetMouseButtonDown(1))
                {
                    // Something aimed at in the world, or a route underway, opens the chooser on
                    // the world tools. Otherwise it opens on the last list used.
                    if (_aimUid.Length > 0 || _aimPiece.Length > 0 || _walking)
                    {
                        _list = ChooserList.World;
                    }
                    OpenChooser();
                    return;
                }

                // A left click picks up the hovered placement. An altar or spawn point has a
                // spawner id and goes through BeginSpawnerMove. Anything else is an NPC.
                if (ZInput.GetMouseButtonDown(0) && _hoverId != 0)
                {
                    if (_hoverSpawner.Length > 0) BeginSpawnerMove(_hoverId, _hoverSpawner);
                    else BeginMove(_hoverId, _hoverNpc);
                }
            }
            catch (Exception ex)
            {
                // Any failure in a frame is logged and closes the tool, rather than leaving a
                // ghost half in hand.
                _log.Warning($"ALIVE: the placing tool stopped: {ex.Message}");
                Stop();
            }
        }

        /// <summary>
        /// Draws the chooser, and the note over the ghost while it is on screen.
        /// </summary>
        internal void Draw()
        {
            // The rune skin is swapped in for the panel, and the finally block restores the
            // previous skin even if drawing throws.
            GUISkin skin = RuneSkin.Prepare();
            GUISkin previous = GUI.skin;
            if (skin != null) GUI.skin = skin;

            try
            {
                if (_mode == Mode.Choosing)
                {
                    // Remembered so that the first frame after the chooser closes releases
                    // keyboard focus.
                    _chooserShown = true;
                    // The window frame is drawn in the game's own skin; its contents use the rune skin
                    GUI.skin = previous;
                    // Runs once per opening and only logs a slow first draw. For example, a window
                    // drawn 0.8 s after opening logs "0.8 s".
                    if (!_chooserDrawn)
                    {
                        _chooserDrawn = true;
                        float waited = Time.unscaledTime - _chooserOpenedAt;
                        if (waited >= 0.5f)
                        {
                            _log.Info($"ALIVE: the Admin Tool's list was drawn {waited.ToString("0.0", CultureInfo.InvariantCulture)} s after it opened.");
                        }
                    }
                    // The window id keeps the chooser's drag and focus state separate from the
                    // land question's window.
                    _chooser.Draw(4279376, "ALIVE ADMIN TOOL", DrawChooser);
                }
                else if (_mode == Mode.AskingLand)
                {
                    GUI.skin = previous;
                    _landAsk.Draw(LandWindowId, "ALIVE ADMIN TOOL", DrawLandAsk);
                }
                else
                {
                    // The chooser's find box must not keep the keyboard once the chooser has gone
                    if (_chooserShown)
                    {
                        // Setting keyboardControl to 0 clears IMGUI's focus, so the find box's
                        // typing stops once the chooser is gone.
                        _chooserShown = false;
                        GUIUtility.keyboardControl = 0;
                    }

                    string lead;
                    Color leadColour;

                    if (Carrying)
                    {
                        Marker();

                        // Creatures get their own line because Shift changes the count. Everyone
                        // else gets a line where Shift gives fine turning, and spawners are "it"
                        // where NPCs are "they".
                        lead = _what == Thing.Creature
                            ? $"Spawning {_name}   ·   Click: one there, Shift+click: five   ·   Wheel: turn   ·   Right-click: stop"
                            : (_moveId != 0 ? "Moving " : "Placing ") + _name + OnCreatureSpot() + "   ·   Click where " + (_what == Thing.Spawner ? "it should stand" : "they should stand") + "   ·   Wheel: turn (Shift: finely)   ·   Right-click: cancel";
                        leadColour = RuneSkin.Parchment;
                    }
                    else if (_walking)
                    {
                        // Shown whether or not the tool is held. The hint changes because
                        // finishing needs a right-click with the tool in hand.
                        lead = "Walking a route: " + _route.Count.ToString(CultureInfo.InvariantCulture) + " points, " +
                            Whole((float)RouteLength()) + " m   ·   " +
                            (NpcHammer.Held() != null ? "Right-click: finish it, or throw it away" : "Take the ALIVE Admin Tool in hand and right-click to finish it");
                        leadColour = RuneSkin.Parchment;
                    }
                    else if (NpcHammer.Held() != null)
                    {
                        // The hint follows what Tick's Hover found this frame. A lockable comes
                        // first, then a plain piece that is not a pickable placement, and
                        // otherwise the general hint with or without the pick-up clause.
                        if (_aimUid.Length > 0)
                        {
                            lead = $"ALIVE Admin Tool   ·   Right-click: lock or unlock this {_aimKind}, make it an object, or protect a place";
                        }
                        else if (_aimPiece.Length > 0 && _hoverId == 0)
                        {
                            lead = $"ALIVE Admin Tool   ·   Right-click: make this {_aimPieceName} an object{(_aimSpot.Length > 0 ? " or a spot for NPCs" : string.Empty)}, or protect a place";
                        }
                        else
                        {
                            lead = "ALIVE Admin Tool   ·   Right-click: choose an NPC, creature or spawner, or protect a place" +
                                (_hoverId != 0
                                    ? $"   ·   Click: pick up {_hoverName} to move {(_hoverSpawner.Length > 0 ? "it" : "them")}"
                                    : "   ·   Aim at an NPC or altar and click to pick it up");
                        }
                        leadColour = RuneSkin.Parchment;
                    }
                    else if (Time.time < _messageUntil)
                    {
                        // With nothing else to say but a live message, the lead is empty and only
                        // the message line is drawn.
                        lead = string.Empty;
                        leadColour = RuneSkin.Parchment;
                    }
                    else
                    {
                        // No tool, no route and no message: nothing is drawn at all.
                        return;
                    }

                    // The standing line exists only while carrying. Sending shows that the server
                    // is being asked, a missed ray asks for aim, and otherwise it shows the
                    // distance or Clear's reason.
                    string line = Carrying
                        ? (_mode == Mode.Sending
                            ? "Asking the server…"
                            : !_aimed
                                ? "Aim at the ground where they should stand."
                                : _clear
                                    ? "Clear ground, " + Whole(Distance()) + " m from you."
                                    : _why)
                        : string.Empty;
                    // Rust only while the ghost is in hand and the spot fails Clear. Moss
                    // otherwise, including while Sending.
                    Color lineColour = Carrying && _mode == Mode.Carrying && !_clear ? RuneSkin.Rust : RuneSkin.Moss;

                    // A message outranks the standing line: the answer to the last action is what
                    // the builder needs to see
                    if (Time.time < _messageUntil)
                    {
                        line = _message;
                        lineColour = _messageOk ? RuneSkin.Moss : RuneSkin.Rust;
                    }

                    // The land cost line shows only for a carried board whose object draws from a
                    // pool of jobs, and only while the ground is aimed at. LandAtSpot caches the
                    // biome so this is not recomputed each frame.
                    string cost = Carrying && _what == Thing.Board && _aimed && _admin.BoardUsesPool(_npcId)
                        ? BoardLands.CarryLine(LandAtSpot())
                        : string.Empty;

                    // The first clause of the lead goes on a line of its own, and the panel is
                    // sized to the wrapped text so nothing clips at the screen's edge
                    const float GhostLines = 4f;
                    // Only the first separator becomes a break. For example, "Placing Ada   ·
                    // Click where ..." draws "Placing Ada" on its own line, followed by the rest
                    // with its later separators intact.
                    string leadText = lead;
                    int split = leadText.IndexOf(Dot, StringComparison.Ordinal);
                    if (split > 0)
                    {
                        leadText = leadText.Substring(0, split) + "\n" + leadText.Substring(split + Dot.Length);
                    }
                    // The panel is the screen width less 40 px, but never wider than 1100 px. The
                    // text area is 24 px narrower, with 12 px of padding each side.
                    float ghostWidth = Mathf.Min(Screen.width - 40f, 1100f);
                    float innerWidth = ghostWidth - 24f;
                    // Overflow clipping with word wrap, so the measured heights below hold the
                    // whole text and nothing is cut.
                    GUIStyle ghostLines = new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        wordWrap = true,
                        clipping = TextClipping.Overflow
                    };
                    // Each block is at least GhostLines × 6 = 24 px tall, or 0 when its text is
                    // empty, so an empty block takes no room.
                    float leadHeight = leadText.Length > 0 ? Mathf.Max(GhostLines * 6f, ghostLines.CalcHeight(new GUIContent(leadText), innerWidth)) : 0f;
                    float lineHeight = line.Length > 0 ? Mathf.Max(GhostLines * 6f, ghostLines.CalcHeight(new GUIContent(line), innerWidth)) : 0f;
                    float costHeight = cost.Length > 0 ? Mathf.Max(GhostLines * 6f, ghostLines.CalcHeight(new GUIContent(cost), innerWidth)) : 0f;
                    float ghostHeight = 12f + leadHeight + lineHeight + (leadHeight > 0f && lineHeight > 0f ? GhostLines : 0f) + (costHeight > 0f ? costHeight + GhostLines : 0f);
                    // Centred horizontally, with its bottom edge 92 px above the bottom of the
                    // screen.
                    Rect panel = new Rect((Screen.width - ghostWidth) / 2f, Screen.height - 92f - ghostHeight, ghostWidth, ghostHeight);
                    GUI.Box(panel, GUIContent.none);
                    GUI.Box(panel, GUIContent.none);

                    // Blocks are stacked from 6 px inside the panel in this order: lead, cost,
                    // line.
                    float ghostY = panel.y + 6f;
                    if (leadText.Length > 0)
                    {
                        Label(new Rect(panel.x + 12f, ghostY, innerWidth, leadHeight), leadText, leadColour, ghostLines);
                        ghostY += leadHeight + GhostLines;
                    }

                    if (cost.Length > 0)
                    {
                        Label(new Rect(panel.x + 12f, ghostY, innerWidth, costHeight), cost, RuneSkin.Parchment, ghostLines);
                        ghostY += costHeight + GhostLines;
                    }

                    if (line.Length > 0)
                    {
                        Label(new Rect(panel.x + 12f, ghostY, innerWidth, lineHeight), line, lineColour, ghostLines);
                    }
                }
            }
            finally
            {
                GUI.skin = previous;
            }
        }

        private void DrawChooser(int id)
        {
            // Swaps in the rune skin for the window's contents only. The frame itself was drawn in
            // the game's skin by Draw.
            GUISkin skin = RuneSkin.Current;
            GUISkin previous = GUI.skin;
            if (skin != null) GUI.skin = skin;

            try
            {
                // Grip and DragWindow are handled by WindowFrame and IMGUI. DragWindow comes after
                // the contents and the skin restore, with a 30 px drag strip across the top.
                _chooser.Grip();
                DrawChoices();
            }
            finally
            {
                GUI.skin = previous;
            }

            GUI.DragWindow(new Rect(0f, 0f, 10000f, 30f));
        }

        /// <summary>
        /// Asks which land a job board's jobs come from, before it is put up.
        /// </summary>
        private void DrawLandAsk(int id)
        {
            GUISkin skin = RuneSkin.Current;
            GUISkin previous = GUI.skin;
            if (skin != null) GUI.skin = skin;

            // The choice and the cancel are only recorded during layout. The state changes happen
            // after the skin is restored and the drag strip is set.
            string chosen = string.Empty;
            bool cancelled = false;
            try
            {
                _landAsk.Grip();
                GUIStyle wrap = new GUIStyle(RuneSkin.Or(RuneSkin.Aside, GUI.skin.label)) { wordWrap = true };
                GUILayout.Label("Jobs from: choose a land", wrap);
                GUILayout.Space(6f);

                // The lands are laid out two buttons to a row. An odd count leaves the last row
                // with one button.
                IReadOnlyList<string> lands = BoardLands.Choices;
                for (int i = 0; i < lands.Count; i += 2)
                {
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(BoardLands.Words(lands[i]))) chosen = lands[i];
                    if (i + 1 < lands.Count && GUILayout.Button(BoardLands.Words(lands[i + 1]))) chosen = lands[i + 1];
                    GUILayout.EndHorizontal();
                }

                GUILayout.Space(8f);
                if (GUILayout.Button("Cancel")) cancelled = true;
            }
            finally
            {
                GUI.skin = previous;
            }

            GUI.DragWindow(new Rect(0f, 0f, 10000f, 30f));

            // The mode is checked again, so a choice is acted on only while the question is still
            // the current state.
            if (_mode != Mode.AskingLand) return;

            if (chosen.Length > 0)
            {
                // The request's land is worked out by BoardLands from the biome read at the spot
                // and the admin's choice. PutUpBoard then moves to Sending.
                PutUpBoard(BoardLands.ForRequest(_landAt, chosen));
                return;
            }

            if (cancelled)
            {
                // Back to Carrying the same board. _startedFrame is set to this frame so the
                // Cancel click is not read by Handle as a placement.
                _mode = Mode.Carrying;
                _startedFrame = Time.frameCount;
                Say("Not put up. Aim where the board stands and click, or right-click to stop.", ok: true);
            }
        }

        private void DrawChoices()
        {
            GUIStyle wrap = new GUIStyle(RuneSkin.Or(RuneSkin.Aside, GUI.skin.label)) { wordWrap = true };

            GUILayout.BeginHorizontal();
            // Toggles styled as buttons act as tabs. Clicking one makes it the list, and drawing
            // the others unpressed follows from _list.
            if (GUILayout.Toggle(_list == ChooserList.Npcs, "NPCs", GUI.skin.button)) _list = ChooserList.Npcs;
            if (GUILayout.Toggle(_list == ChooserList.Creatures, "Creatures", GUI.skin.button)) _list = ChooserList.Creatures;
            if (GUILayout.Toggle(_list == ChooserList.Spawners, "Spawners", GUI.skin.button)) _list = ChooserList.Spawners;
            if (GUILayout.Toggle(_list == ChooserList.World, "Places & boards", GUI.skin.button)) _list = ChooserList.World;
            GUILayout.EndHorizontal();

            // The world list has its own layout, with no find box and no shared scroll view.
            if (_list == ChooserList.World)
            {
                DrawWorld(wrap);
                return;
            }

            if (_list == ChooserList.Creatures)
            {
                GUILayout.Label("Choose a creature to spawn where you aim, to try it. It gives no loot or kill credit unless your test mode is on.", wrap);
            }
            else
            {
                GUILayout.Label(_list == ChooserList.Npcs
                    ? "Choose who to place. They follow where you aim; click to put them down."
                    : "Choose a spawn point or an altar to place. Spawn points are seen only by admins holding the Admin Tool.", wrap);
                // The label field shows only for NPCs and spawners. The creature path sends no
                // label, and spawning does not use _label.
                _label = LabelField(_label);
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("Find", GUILayout.Width(90f));
            // The name must be set immediately before the TextField it labels.
            GUI.SetNextControlName(FindControl);
            _find = GUILayout.TextField(_find ?? string.Empty, 48, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();

            // Focus is given once, on a repaint event. Doing it during layout or every frame would
            // fight the admin clicking elsewhere.
            if (_focusFind && Event.current.type == EventType.Repaint)
            {
                GUI.FocusControl(FindControl);
                _focusFind = false;
            }

            // Trimmed, so a stray space does not hide every row.
            string find = (_find ?? string.Empty).Trim();
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));

            if (_list == ChooserList.Npcs)
            {
                // A click on a row returns its id during this very event.
                string picked = DrawNpcChoices(find);
                if (picked != null)
                {
                    // The scroll view is closed before leaving, so IMGUI's begin and end calls
                    // stay paired. BeginPlace then changes the mode to Carrying.
                    GUILayout.EndScrollView();
                    BeginPlace(picked, _label);
                    return;
                }

                if (_admin.Placeable.Count == 0)
                {
                    GUILayout.Label(_admin.EmptyListLine("NPCs", "This server has no NPCs yet: make one in the browser editor and publish it."), wrap);
                }
            }
            else if (_list == ChooserList.Creatures)
            {
                // A creature matches on its name or its base.
                foreach (CreatureRow row in _admin.CreatureRows.Where(c => Matches(find, c.Name, c.Base)))
                {
                    // One star per level above the first, capped at nine. For example, base "Boar"
                    // at level 3 as a boss reads "  (Boar, ★★, boss)".
                    string side = "  (" + row.Base +
                        (row.Level > 1 ? ", " + new string('★', Math.Min(9, row.Level - 1)) : string.Empty) +
                        (row.Boss ? ", boss" : string.Empty) + ")";
                    if (GUILayout.Button(row.Name + side, RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
                    {
                        // The loop stops at once, because the tool has left Choosing and the
                        // remaining rows should not be laid out as if it had not.
                        BeginCreature(row.Id);
                        break;
                    }
                }

                if (_admin.CreatureRows.Count == 0)
                {
                    GUILayout.Label(_admin.CreaturesKnown
                        ? "No creatures yet: make one in the browser editor and publish it."
                        : "Asking the server which creatures there are…");
                }
            }
            else
            {
                // Spawners match on name alone.
                foreach (SpawnerRow row in _admin.SpawnerRows.Where(sp => Matches(find, sp.Name, string.Empty)))
                {
                    if (GUILayout.Button(row.Name + (row.Altar ? "  (altar)" : "  (spawn point)"), RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
                    {
                        BeginSpawner(row.Id, _label);
                        break;
                    }
                }

                if (_admin.SpawnerRows.Count == 0)
                {
                    GUILayout.Label(_admin.CreaturesKnown
                        ? "No spawners yet: make one in the browser editor and publish it."
                        : "Asking the server which spawners there are…");
                }
            }

            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Cancel closes the chooser without a message. Stop sets Off, and Draw then releases
            // the find box's focus.
            if (GUILayout.Button("Cancel", GUILayout.Width(100f))) Stop();
            GUILayout.Space(22f);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The NPC list: what was found, or those not placed yet, the recent ones and the folders.
        /// Returns the NPC chosen, or null.
        /// </summary>
        private string DrawNpcChoices(string find)
        {
            // NPCs for which IsBuiltOnly is true are left out of every section below.
            List<string> npcs = _admin.Placeable.Where(n => !_admin.IsBuiltOnly(n)).ToList();
            GUIStyle heading = RuneSkin.Or(RuneSkin.Aside, GUI.skin.label);

            if (find.Length > 0)
            {
                // While searching, only the matches are shown, sorted by name without regard to
                // case. A folder path can match too, and is shown beside each name.
                List<string> found = npcs
                    .Where(n => Matches(find, _admin.NameOf(n), _admin.FolderOf(n)))
                    .OrderBy(n => _admin.NameOf(n), StringComparer.OrdinalIgnoreCase)
                    .ToList();
                GUILayout.Label(found.Count != 0 ? found.Count + " FOUND" : "NOBODY BY THAT NAME", heading);
                foreach (string npc in found)
                {
                    if (NpcRow(npc, FolderWords(_admin.FolderOf(npc)))) return npc;
                }
                return null;
            }

            // These sections are not exclusive: an NPC can appear under NOT PLACED YET, under
            // RECENT and again in its folder.
            List<string> notPlaced = npcs.Where(n => !_admin.IsPlaced(n)).ToList();
            if (notPlaced.Count > 0)
            {
                GUILayout.Label("NOT PLACED YET", heading);
                foreach (string npc in notPlaced)
                {
                    if (NpcRow(npc, FolderWords(_admin.FolderOf(npc)))) return npc;
                }
            }

            // The recent ids are kept in ConsolePrefs' order, but only those that are still in the
            // placeable list.
            List<string> recent = ConsolePrefs.Recent.Where(npcs.Contains).ToList();
            if (recent.Count > 0)
            {
                GUILayout.Space(4f);
                GUILayout.Label("RECENT", heading);
                foreach (string npc in recent)
                {
                    if (NpcRow(npc, FolderWords(_admin.FolderOf(npc)))) return npc;
                }
            }

            // With no folders at all, everyone is listed flat by name and the folder section is
            // skipped.
            IReadOnlyList<string> folders = _admin.NpcFolders;
            GUILayout.Space(4f);
            if (folders.Count == 0)
            {
                GUILayout.Label("EVERYONE", heading);
                foreach (string npc in npcs.OrderBy(n => _admin.NameOf(n), StringComparer.OrdinalIgnoreCase))
                {
                    if (NpcRow(npc, string.Empty)) return npc;
                }
                return null;
            }

            GUILayout.Label("FOLDERS", heading);
            // The empty string is added as a last pseudo-folder, collecting the NPCs in no folder
            // under "Not in a folder".
            foreach (string folder in folders.Concat(new[] { string.Empty }))
            {
                // The rows shown under a folder are only the NPCs directly in it. The count on its
                // button also includes its subfolders, so "Town" with one NPC in "Town" and one in
                // "Town/Inn" shows 2 but lists one row.
                List<string> inFolder = npcs
                    .Where(n => string.Equals(_admin.FolderOf(n), folder, StringComparison.Ordinal))
                    .OrderBy(n => _admin.NameOf(n), StringComparer.OrdinalIgnoreCase)
                    .ToList();
                int count = npcs.Count(n => FolderIn(_admin.FolderOf(n), folder));
                if (count == 0) continue;

                // A subfolder shows only while its parent is open
                string parent = folder.IndexOf('/') > 0 ? folder.Substring(0, folder.IndexOf('/')) : string.Empty;
                // The parent is the first path segment, so "Town/Inn" waits for "Town" to be open.
                // A folder nested deeper looks only at that first segment.
                if (parent.Length > 0 && !_openFolders.Contains(parent)) continue;

                bool open = _openFolders.Contains(folder);
                // Only the last segment is shown, indented by six spaces when the folder has a
                // parent.
                string shown = folder.Length == 0 ? "Not in a folder" : folder.Substring(folder.LastIndexOf('/') + 1);
                if (GUILayout.Button((parent.Length > 0 ? "      " : string.Empty) + (open ? "▾ " : "▸ ") + shown + "   " + count,
                    RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
                {
                    // The folder's button toggles it open or shut. The change shows from the next
                    // layout pass.
                    if (open) _openFolders.Remove(folder);
                    else _openFolders.Add(folder);
                }

                if (open)
                {
                    foreach (string npc in inFolder)
                    {
                        // Rows are indented one step under a top-level folder and two under a
                        // subfolder.
                        if (NpcRow(npc, string.Empty, parent.Length > 0 ? 2 : 1)) return npc;
                    }
                }
            }

            return null;
        }

        private bool NpcRow(string npc, string side, int indent = 0)
        {
            // People get no suffix. Anything else names its shape, or is called a banner when it
            // has none.
            string shape = _admin.ShapeOf(npc);
            string looks = _admin.IsPerson(npc) ? string.Empty : shape.Length > 0 ? "  (looks like " + shape + ")" : "  (banner)";
            // Six spaces per indent level, matching the subfolder indent in DrawNpcChoices.
            string pad = indent == 0 ? string.Empty : new string(' ', indent * 6);
            return GUILayout.Button(pad + _admin.NameOf(npc) + looks + (side.Length > 0 ? "   · " + side : string.Empty),
                RuneSkin.Or(RuneSkin.Row, GUI.skin.button));
        }

        private static string FolderWords(string folder)
        {
            return folder.Replace("/", " / ");
        }

        private static bool FolderIn(string folder, string outer)
        {
            // The "/" keeps "Towns" out of "Town". An empty outer matches only NPCs with no
            // folder.
            return string.Equals(folder, outer, StringComparison.Ordinal)
                || (outer.Length > 0 && folder.StartsWith(outer + "/", StringComparison.Ordinal));
        }

        private static bool Matches(string find, string a, string b)
        {
            // An empty search matches everything. Null fields count as empty, and matching ignores
            // case anywhere in the text.
            if (find.Length == 0) return true;
            return (a ?? string.Empty).Contains(find, StringComparison.OrdinalIgnoreCase)
                || (b ?? string.Empty).Contains(find, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The locks, objects and spots near the player, nearest first; choosing one aims at it.
        /// </summary>
        private void DrawNear(GUIStyle wrap)
        {
            Player me = Player.m_localPlayer;
            ProtectionView protection = ClientHost.Current?.Protection;
            // Listing needs both the local player and the protection data. Without either, the
            // section is left out.
            if ((object)me == null || protection == null) return;

            Vector3 at = me.transform.position;
            var near = new List<(string Name, string What, float Metres, Action Choose)>();

            foreach (LockItem item in protection.Locks)
            {
                // Stored positions are in centimetres and are compared on the ground plane in
                // metres. For example, XCm 1500 and ZCm 0 is 15 m east of a player at the origin.
                float metres = Vector2.Distance(new Vector2(at.x, at.z), new Vector2(item.XCm / 100f, item.ZCm / 100f));
                if (metres > NearMost) continue;
                string kind = LockWord(item.Kind);
                // Choosing a lock row fills in the same fields Hover fills, so the LOCK section
                // below acts on it as if it had been aimed at.
                near.Add((item.Label.Length > 0 ? item.Label : kind, "lock on a " + kind, metres, () =>
                {
                    _aimUid = item.Uid;
                    _aimKind = kind;
                    _aimName = item.Label.Length > 0 ? item.Label : "the " + kind;
                }));
            }

            foreach (ObjectItem item in protection.Objects)
            {
                float metres = Vector2.Distance(new Vector2(at.x, at.z), new Vector2(item.XCm / 100f, item.ZCm / 100f));
                if (metres > NearMost) continue;
                near.Add((item.Label.Length > 0 ? item.Label : item.Name, "object", metres, () =>
                {
                    _aimPiece = item.Uid;
                    _aimPieceName = item.Label.Length > 0 ? item.Label : item.Name;
                }));
            }

            foreach (SpotItem item in protection.Spots)
            {
                float metres = Vector2.Distance(new Vector2(at.x, at.z), new Vector2(item.XCm / 100f, item.ZCm / 100f));
                if (metres > NearMost) continue;
                // Kind 5 is a creature spot. Its row only says where to move or teleport it,
                // because that happens in DrawCreatureSpots.
                if (item.Kind == 5)
                {
                    near.Add((item.Name, "creature spot", metres, () =>
                        Say(item.Name + " is " + item.Key + ": move it, or teleport to it, under Creature spots below.", ok: true)));
                }
                else
                {
                    // Spot kinds 1 to 4 are shown as seat, bed, place of work and route. Any other
                    // kind is just "spot".
                    string kind = item.Kind == 1 ? "seat" : item.Kind == 2 ? "bed" : item.Kind == 3 ? "place of work" : item.Kind == 4 ? "route" : "spot";
                    near.Add((item.Name, kind + " for NPCs", metres, () =>
                        Say(item.Name + " is " + item.Key + ": give it to NPCs on the browser editor.", ok: true)));
                }
            }

            // The places that contain the player's position, named above the list.
            IReadOnlyList<PlaceItem> places = protection.PlacesAt(at.x, at.y, at.z);
            GUILayout.Label("NEAR ME · WITHIN " + ((int)NearMost).ToString(CultureInfo.InvariantCulture) + " M", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            if (places.Count > 0)
            {
                GUILayout.Label("You stand in " + string.Join(", ", places.Select(p => p.Name)) + ".", wrap);
            }

            if (near.Count == 0)
            {
                GUILayout.Label("No locks, objects or spots near here.", wrap);
                return;
            }

            _nearScroll = GUILayout.BeginScrollView(_nearScroll, GUILayout.MinHeight(60f), GUILayout.MaxHeight(170f));
            // At most the 12 nearest are listed, nearest first, inside a scroll view between 60
            // and 170 px tall.
            foreach (var row in near.OrderBy(n => n.Metres).Take(12))
            {
                if (GUILayout.Button(row.Name + "   · " + row.What + ", " + ((int)row.Metres).ToString(CultureInfo.InvariantCulture) + " m",
                    RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
                {
                    row.Choose();
                }
            }
            GUILayout.EndScrollView();
        }

        private static string LockWord(byte kind)
        {
            // The same words Hover uses for doors, chests, item stands and portals. Any other kind
            // reads "thing".
            switch (kind)
            {
                case 1: return "door";
                case 2: return "chest";
                case 3: return "item stand";
                case 4: return "portal";
                default: return "thing";
            }
        }

        private void DrawWorld(GUIStyle wrap)
        {
            GUILayout.Space(6f);
            DrawNear(wrap);

            // Putting up a board stops the chooser and starts carrying. The rest of the world list
            // is skipped once that happens.
            if (DrawBoards(wrap)) return;

            GUILayout.Space(8f);
            GUILayout.Label("PROTECT A PLACE", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            GUILayout.Label("A circle around where you stand, holding back building, removing, damage and digging. Set what it holds back, who it does not, and what players read when they walk in, on the browser editor's World page.", wrap);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Name", GUILayout.Width(90f));
            _placeName = GUILayout.TextField(_placeName ?? string.Empty, 64, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Radius " + ((int)_placeRadius).ToString(CultureInfo.InvariantCulture) + " m", GUILayout.Width(110f));
            // Whole metres from 5 to 200. The label truncates the same value.
            _placeRadius = Mathf.Round(GUILayout.HorizontalSlider(_placeRadius, 5f, 200f, GUILayout.ExpandWidth(true)));
            GUILayout.EndHorizontal();

            // The protect button is disabled until a name with non-space text is typed.
            GUI.enabled = (_placeName ?? string.Empty).Trim().Length > 0;
            if (GUILayout.Button("Protect a circle around me"))
            {
                // The flag is set before the request goes out. Stop then ends the tool, and
                // Answered will show the server's reply in place of "Asking the server…".
                _protectWaiting = true;
                _admin.ProtectHere(_placeName.Trim(), (int)_placeRadius);
                Stop();
                Say("Asking the server…", ok: true);
                // GUI.enabled is global IMGUI state, so it is set back before leaving early, or
                // later controls would stay greyed out.
                GUI.enabled = true;
                return;
            }
            GUI.enabled = true;

            GUILayout.Space(10f);
            GUILayout.Label("LOCK", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            if (_aimUid.Length == 0)
            {
                GUILayout.Label("Aim at a door, gate, chest, item stand or portal, then right-click, to lock it or take its lock off.", wrap);
            }
            else
            {
                // Null here means the aimed thing has no lock yet, and the section offers to lock
                // it.
                LockItem locked = ClientHost.Current?.Protection.LockOn(_aimUid);
                GUILayout.Label("You aimed at " + _aimName + " (" + _aimKind + ")" +
                    (locked != null ? ": locked" + (locked.Label.Length > 0 ? " as " + locked.Label : string.Empty) + "." : "."), wrap);

                if (locked != null)
                {
                    // Kind 1 is a door. Only a door has an outside to set, and the request takes
                    // the side the admin stands on.
                    if (locked.Kind == 1)
                    {
                        GUILayout.Label(locked.HasOutside
                            ? "Stand on the outside of the door and choose this to turn its sides round."
                            : "Which side is outside is not known yet: stand outside the door and choose this, so that outside its hours anyone inside can still get out.", wrap);
                        if (GUILayout.Button("This side is outside"))
                        {
                            // Same order as the other world requests: flag, request, Stop, then
                            // the waiting message.
                            _protectWaiting = true;
                            _admin.LockOutside(_aimUid);
                            Stop();
                            Say("Asking the server…", ok: true);
                            return;
                        }
                    }

                    if (GUILayout.Button("Take its lock off"))
                    {
                        _protectWaiting = true;
                        _admin.UnlockObject(_aimUid);
                        Stop();
                        Say("Asking the server…", ok: true);
                        return;
                    }
                }
                else
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Name", GUILayout.Width(90f));
                    _lockName = GUILayout.TextField(_lockName ?? string.Empty, 64, GUILayout.ExpandWidth(true));
                    GUILayout.EndHorizontal();

                    if (GUILayout.Button("Lock it"))
                    {
                        _protectWaiting = true;
                        // The name field is cleared once sent, so the next lock starts blank.
                        _admin.LockObject(_aimUid, _lockName ?? string.Empty);
                        _lockName = string.Empty;
                        Stop();
                        Say("Asking the server…", ok: true);
                        return;
                    }

                    GUILayout.Label("It opens for nobody but admins until you say what opens it, on the browser editor's World page (Locks): flags, quests, a key item carried or handed over.", wrap);
                }
            }

            // Each of these returns true when it sent a request or started something and stopped
            // the tool. The sections after it are then not drawn in this layout pass.
            if (DrawObject(wrap)) return;
            if (DrawSpots(wrap)) return;
            if (DrawCreatureSpots(wrap)) return;

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Cancel", GUILayout.Width(100f))) Stop();
            GUILayout.Space(22f);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Putting up a job board: which board, who its jobs are handed in to, and how many notices.
        /// Returns true once the board is in hand.
        /// </summary>
        private bool DrawBoards(GUIStyle wrap)
        {
            GUIStyle heading = RuneSkin.Or(RuneSkin.Aside, GUI.skin.label);
            GUILayout.Space(8f);
            GUILayout.Label("PUT UP A JOB BOARD", heading);

            // Board objects are the placeable ids that IsBoard accepts.
            List<string> boards = _admin.Placeable.Where(_admin.IsBoard).ToList();
            if (boards.Count == 0)
            {
                GUILayout.Label(_admin.EmptyListLine("job boards", "No job board objects yet: on the browser editor's Objects page, make an object, turn on “Job board”, and publish it. (A server older than 0.60 does not say which they are.)"), wrap);
                return false;
            }

            GUILayout.Label("ALIVE's own notice board: a job board the moment it stands. Players cannot build on it, damage it or take it down.", wrap);
            // A remembered board that is no longer listed falls back to the first one.
            if (!boards.Contains(_boardId)) _boardId = boards[0];

            if (boards.Count > 1)
            {
                GUILayout.Label("Which board", wrap);
                foreach (string board in boards)
                {
                    if (GUILayout.Toggle(_boardId == board, _admin.NameOf(board), GUI.skin.button)) _boardId = board;
                }
            }

            GUILayout.Label("Its jobs are handed in to:" +
                (_boardHandInChosen ? "  " + (_boardHandIn == null ? "at the board itself" : _admin.NameOf(_boardHandIn)) : "  (choose)"), wrap);

            _boardScroll = GUILayout.BeginScrollView(_boardScroll, GUILayout.MinHeight(70f), GUILayout.MaxHeight(150f));
            // People are listed nearest first, and those not placed come last (see NearestPeople).
            foreach ((string npcId, double metres) in NearestPeople())
            {
                // -1 marks an NPC with no enabled placement, shown as "not placed".
                string far = metres < 0d ? "   · not placed" : "   · " + Whole((float)metres) + " m";
                if (GUILayout.Toggle(_boardHandInChosen && _boardHandIn == npcId, _admin.NameOf(npcId) + far, RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
                {
                    _boardHandIn = npcId;
                    _boardHandInChosen = true;
                }
            }
            // Choosing the board itself stores null in _boardHandIn while marking a choice as
            // made.
            if (GUILayout.Toggle(_boardHandInChosen && _boardHandIn == null, "At the board itself (its own drop box)", RuneSkin.Or(RuneSkin.Row, GUI.skin.button)))
            {
                _boardHandIn = null;
                _boardHandInChosen = true;
            }
            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            GUILayout.Label(_boardNotices == 0 ? "Notices: the board's own" : "Notices: " + _boardNotices.ToString(CultureInfo.InvariantCulture), GUILayout.Width(170f));
            // The slider returns a float, which is rounded to a whole count. 0 leaves the notices
            // to the board.
            _boardNotices = (int)Mathf.Round(GUILayout.HorizontalSlider(_boardNotices, 0f, 12f, GUILayout.ExpandWidth(true)));
            GUILayout.EndHorizontal();

            // Putting up a board needs a hand-in choice, so the button stays disabled until one is
            // made.
            GUI.enabled = _boardHandInChosen;
            bool putUp = GUILayout.Button("Put it up: aim where it stands, then click");
            GUI.enabled = true;
            if (!putUp) return false;

            // Stop first, so any previous ghost is gone. The board then becomes what is carried,
            // with no move id and no label.
            Stop();
            _what = Thing.Board;
            _npcId = _boardId;
            _moveId = 0;
            _label = string.Empty;
            _name = _admin.NameOf(_boardId);
            _turn = 0f;
            _aimed = false;
            // The preview comes from JobBoardPiece, not from the NPC or shape builders used for
            // other things.
            _ghost = JobBoardPiece.Ghost();
            _mode = Mode.Carrying;
            // Marked as started this frame so the click on the button is not taken as a placement
            // by Handle.
            _startedFrame = Time.frameCount;
            HoldZoom(true);
            Say("Aim where the board stands; the wheel turns it. Click to put it up, right-click to stop.", ok: true);
            return true;
        }

        /// <summary>
        /// The people a board's jobs can be handed in to, nearest placement first; -1 metres for
        /// those not placed.
        /// </summary>
        private List<(string NpcId, double Metres)> NearestPeople()
        {
            Player me = Player.m_localPlayer;
            Vector3 at = me != null ? me.transform.position : Vector3.zero;
            var people = new List<(string NpcId, double Metres)>();

            foreach (string npcId in _admin.Placeable.Where(_admin.IsPerson))
            {
                // -1 means no enabled placement has been seen yet. The first match replaces it,
                // and later ones replace it only when nearer.
                double nearest = -1d;
                foreach (NpcPlacementRow placement in _admin.Placements)
                {
                    // Disabled placements and other NPCs' placements are skipped.
                    if (!placement.Enabled || !string.Equals(placement.NpcId, npcId, StringComparison.Ordinal)) continue;
                    double dx = placement.XCm / 100d - at.x;
                    double dz = placement.ZCm / 100d - at.z;
                    double metres = Math.Sqrt(dx * dx + dz * dz);
                    // The ground-plane distance to the nearest placement. For example, placements
                    // 30 m and 12 m away give 12.
                    if (nearest < 0d || metres < nearest) nearest = metres;
                }
                people.Add((npcId, nearest));
            }

            // Unplaced people sort as if infinitely far, so they come after every placed one. Ties
            // sort by name, and the list is cut at 40.
            return people
                .OrderBy(r => r.Metres < 0d ? double.MaxValue : r.Metres)
                .ThenBy(r => _admin.NameOf(r.NpcId), StringComparer.OrdinalIgnoreCase)
                .Take(40)
                .ToList();
        }

        private bool DrawObject(GUIStyle wrap)
        {
            GUILayout.Space(10f);
            GUILayout.Label("MAKE IT AN OBJECT", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            if (_aimPiece.Length == 0)
            {
                GUILayout.Label("Aim at something built (a painting, a sign, a book stand), then right-click, to make it speak as one of your objects: players use it and read its words, or talk with it.", wrap);
                return false;
            }

            ObjectItem current = ClientHost.Current?.Protection.ObjectOn(_aimPiece);
            GUILayout.Label("You aimed at " + _aimPieceName + (current != null ? ": it speaks as " + current.Name + "." : "."), wrap);

            // A board piece cannot become a plain piece again. It can only be taken down, and
            // "anyway" asks the server to go ahead even while players hold jobs from it.
            if (_aimBoardPiece)
            {
                GUILayout.Label("It is ALIVE's own board piece. Taking it down asks first while players hold jobs from it; those jobs stay.", wrap);
                bool takeDown = GUILayout.Button("Take this board down");
                bool anyway = GUILayout.Button("Take it down anyway (open jobs from it stay)");
                if (takeDown || anyway)
                {
                    _protectWaiting = true;
                    // Both buttons send the same request. The flag says which one was pressed.
                    _admin.TakeDownBoard(_aimPiece, anyway);
                    Stop();
                    Say("Asking the server…", ok: true);
                    return true;
                }
            }

            // The button is offered only for an object that is not ALIVE's own board piece.
            if (current != null && !_aimBoardPiece && GUILayout.Button("Make it a plain piece again"))
            {
                _protectWaiting = true;
                _admin.UnmakeObject(_aimPiece);
                Stop();
                Say("Asking the server…", ok: true);
                return true;
            }

            if (current != null && current.Board)
            {
                GUILayout.Label("It is a job board. Its jobs are handed in to:", wrap);
                // Stays null when "At the board itself" is pressed. SetBoardHandIn then receives
                // null for that choice.
                string handIn = null;
                bool atBoard = false;
                _handInScroll = GUILayout.BeginScrollView(_handInScroll, GUILayout.MinHeight(90f), GUILayout.MaxHeight(220f));
                foreach (string npc in _admin.Placeable.Where(n => _admin.IsPerson(n)))
                {
                    if (GUILayout.Button(_admin.NameOf(npc), RuneSkin.Or(RuneSkin.Row, GUI.skin.button))) handIn = npc;
                }
                if (GUILayout.Button("At the board itself", RuneSkin.Or(RuneSkin.Row, GUI.skin.button))) atBoard = true;
                GUILayout.EndScrollView();

                if (handIn != null || atBoard)
                {
                    _protectWaiting = true;
                    // Sent for either kind of choice. The person's id, or null for the board.
                    _admin.SetBoardHandIn(_aimPiece, handIn);
                    Stop();
                    Say("Asking the server…", ok: true);
                    return true;
                }
            }

            // Anything that is not a person can be chosen for a piece to speak as.
            List<string> objects = _admin.Placeable.Where(n => !_admin.IsPerson(n)).ToList();
            if (objects.Count == 0)
            {
                GUILayout.Label(_admin.EmptyListLine("objects", "No objects yet: what you aim at speaks as one of your objects, so make one on the browser editor's Objects page and publish it first."), wrap);
                return false;
            }

            GUILayout.Label(current != null ? "Or choose another object for it:" : "Choose the object it speaks as:", wrap);
            string chosen = null;
            // Shares _scroll with the NPC lists. Both are drawn only in the chooser, so the shared
            // position is harmless.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.MinHeight(90f), GUILayout.ExpandHeight(true));
            foreach (string obj in objects)
            {
                if (GUILayout.Button(_admin.NameOf(obj), RuneSkin.Or(RuneSkin.Row, GUI.skin.button))) chosen = obj;
            }
            GUILayout.EndScrollView();

            if (chosen == null) return false;

            _protectWaiting = true;
            _admin.MakeObject(_aimPiece, chosen);
            Stop();
            Say("Asking the server…", ok: true);
            return true;
        }

        private bool DrawSpots(GUIStyle wrap)
        {
            GUILayout.Space(10f);
            GUILayout.Label("SPOTS FOR NPCS' DAYS", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            GUILayout.Label("Where NPCs stand, wander, sit, work, sleep or gather. Give a spot to an NPC on its pane on the browser editor's World page (Spots), or on their page under Their day.", wrap);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Name", GUILayout.Width(90f));
            _spotName = GUILayout.TextField(_spotName ?? string.Empty, 64, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();

            ProtectionView protection = ClientHost.Current?.Protection;
            // Offered only when Hover found both a plain piece and something on it worth a spot: a
            // bed, a seat or a working station.
            if (_aimSpot.Length > 0 && _aimPiece.Length > 0)
            {
                SpotItem spot = protection?.SpotOn(_aimPiece);
                // "work" is what Hover records for crafting, cooking, smelting and fermenting
                // stations. It is worded for the button.
                string kind = _aimSpot == "work" ? "place of work" : _aimSpot;
                if (spot != null)
                {
                    GUILayout.Label("You aimed at " + _aimPieceName + ": it is the spot “" + spot.Name + "”.", wrap);
                    // For a piece that is already a place of work (kind 3), the request is sent
                    // with an empty name, asking that NPCs work from where the admin stands.
                    if (spot.Kind == 3 && GUILayout.Button("NPCs work at it from where I stand"))
                    {
                        _protectWaiting = true;
                        _admin.MakeSpot(_aimPiece, string.Empty);
                        Stop();
                        Say("Asking the server…", ok: true);
                        return true;
                    }
                }
                else if (GUILayout.Button("Make " + _aimPieceName + " a spot (a " + kind + ")"))
                {
                    // The typed name goes with the request and is then cleared.
                    _protectWaiting = true;
                    _admin.MakeSpot(_aimPiece, _spotName ?? string.Empty);
                    _spotName = string.Empty;
                    Stop();
                    Say("Asking the server…", ok: true);
                    return true;
                }
            }
            else
            {
                GUILayout.Label("Aim at a chair, bench, bed or crafting station, then right-click, to make it a seat, a bed or a place of work for NPCs.", wrap);
            }

            if (GUILayout.Button("A spot where I stand"))
            {
                // A spot at the player's own position, named with the typed name, which may be
                // empty.
                _protectWaiting = true;
                _admin.SpotHere(_spotName ?? string.Empty);
                _spotName = string.Empty;
                Stop();
                Say("Asking the server…", ok: true);
                return true;
            }

            Player me = Player.m_localPlayer;
            // Before a route starts, the section offers only to start one.
            if (!_walking)
            {
                if (GUILayout.Button("Walk a route") && me != null)
                {
                    // The route starts cleared. Sample with now adds the first point at once,
                    // because an empty route has no last point to measure from.
                    _walking = true;
                    _route.Clear();
                    // Stop then closes the chooser, but _walking stays set, so Tick keeps adding
                    // points as the admin walks.
                    Sample(me, now: true);
                    Stop();
                    Say("Walk the route: a point every " + ((int)RouteEvery).ToString(CultureInfo.InvariantCulture) + " m. Right-click with the Admin Tool to finish it.", ok: true);
                    return true;
                }
                return false;
            }

            GUILayout.Label("Walking a route: " + _route.Count.ToString(CultureInfo.InvariantCulture) + " points, " + Whole((float)RouteLength()) + " m so far. NPCs walk it there and back, or round.", wrap);
            _routeRound = GUILayout.Toggle(_routeRound, " Round: from the last point back to the first");

            if (GUILayout.Button("Finish the route here") && me != null)
            {
                // Finishing adds the current position, when it is at least 0.5 m from the last
                // point.
                Sample(me, now: true);
                // Fewer than two points is refused. The route stays underway so the admin can keep
                // walking.
                if (_route.Count < 2)
                {
                    Say("Walk a little further first: a route needs two points.", ok: false);
                    return false;
                }

                _protectWaiting = true;
                // A copy is sent, because _route is cleared straight after.
                _admin.WalkedRoute(_spotName ?? string.Empty, _route.ToList(), _routeRound);
                _walking = false;
                _route.Clear();
                _spotName = string.Empty;
                Stop();
                Say("Asking the server…", ok: true);
                return true;
            }

            if (GUILayout.Button("Throw the route away"))
            {
                // Discarding ends the walk without a request. The chooser stays open.
                _walking = false;
                _route.Clear();
                Say("The route is thrown away.", ok: true);
            }

            return false;
        }

        private bool DrawCreatureSpots(GUIStyle wrap)
        {
            GUILayout.Space(10f);
            GUILayout.Label("CREATURE SPOTS", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            GUILayout.Label("Where a quest's creature waits, or a spawner stands; what waits or spawns there moves with the spot. A spawner placed with the hammer within " + ((int)CreatureSpotSnap).ToString(CultureInfo.InvariantCulture) + " m of one sits on it.", wrap);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Name", GUILayout.Width(90f));
            _creatureSpotName = GUILayout.TextField(_creatureSpotName ?? string.Empty, 64, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();

            if (GUILayout.Button("A creature spot where I stand"))
            {
                _protectWaiting = true;
                _admin.CreatureSpotHere(_creatureSpotName ?? string.Empty);
                _creatureSpotName = string.Empty;
                Stop();
                Say("Asking the server…", ok: true);
                return true;
            }

            Player me = Player.m_localPlayer;
            ProtectionView protection = ClientHost.Current?.Protection;
            if (me == null || protection == null) return false;

            Vector3 at = me.transform.position;
            // Only creature spots (kind 5) within 60 m on the ground plane are listed, nearest
            // first, at most eight.
            List<(SpotItem Spot, float Metres)> near = protection.Spots
                .Where(sp => sp.Kind == 5)
                .Select(sp => (Spot: sp, Metres: Vector2.Distance(new Vector2(at.x, at.z), new Vector2(sp.XCm / 100f, sp.ZCm / 100f))))
                .Where(n => n.Metres <= CreatureSpotsNear)
                .OrderBy(n => n.Metres)
                .Take(8)
                .ToList();

            if (near.Count == 0)
            {
                GUILayout.Label("No creature spots within " + ((int)CreatureSpotsNear).ToString(CultureInfo.InvariantCulture) + " m.", wrap);
                return false;
            }

            foreach ((SpotItem spot, float metres) in near)
            {
                GUILayout.Label("✦ " + spot.Name + "   · " + ((int)metres).ToString(CultureInfo.InvariantCulture) + " m", wrap);
                GUILayout.BeginHorizontal();

                if (GUILayout.Button("Move it to where I stand"))
                {
                    // The horizontal group is ended before returning, keeping IMGUI's begin and
                    // end calls paired.
                    _protectWaiting = true;
                    _admin.MoveSpotHere(spot.Key);
                    Stop();
                    Say("Asking the server…", ok: true);
                    GUILayout.EndHorizontal();
                    return true;
                }

                if (GUILayout.Button("Teleport to it"))
                {
                    // Stored centimetres are turned into metres for the teleport target, height
                    // included.
                    Vector3 to = new Vector3(spot.XCm / 100f, spot.YCm / 100f, spot.ZCm / 100f);
                    IAliveLog log = AliveProps.Log;
                    Stop();
                    // The teleport keeps the player's current yaw. It happens only when a log is
                    // available to hand to ContentTeleport.
                    if (log != null) ContentTeleport.Begin(to, string.Empty, log, me.transform.eulerAngles.y);
                    Say("To " + spot.Name + ".", ok: true);
                    GUILayout.EndHorizontal();
                    return true;
                }

                GUILayout.EndHorizontal();
            }

            return false;
        }

        /// <summary>
        /// For a spawner aimed close enough to a creature spot, the words saying it will sit on it.
        /// </summary>
        private string OnCreatureSpot()
        {
            // Only a spawner with the ground aimed at can sit on a creature spot.
            if (_what != Thing.Spawner || !_aimed) return string.Empty;
            ProtectionView protection = ClientHost.Current?.Protection;
            if (protection == null) return string.Empty;

            SpotItem nearest = null;
            // Starts at the 4 m snap distance, so only spots within it qualify. Each nearer one
            // lowers the bar. For example, spots at 3 m and 1.5 m pick the 1.5 m one.
            float best = CreatureSpotSnap;
            foreach (SpotItem spot in protection.Spots)
            {
                if (spot.Kind != 5) continue;
                float metres = Vector2.Distance(new Vector2(_spot.x, _spot.z), new Vector2(spot.XCm / 100f, spot.ZCm / 100f));
                // Uses ">" rather than ">=", so a spot at exactly the current best distance
                // replaces it.
                if (metres > best) continue;
                best = metres;
                nearest = spot;
            }

            return nearest != null ? " on the spot " + nearest.Name : string.Empty;
        }

        /// <summary>
        /// Adds the player's position to the route being walked, once they are far enough from the
        /// last point.
        /// </summary>
        private void Sample(Player me, bool now)
        {
            // Only X and Z are recorded. Height is not part of a route.
            Vector3 at = me.transform.position;
            if (_route.Count > 0)
            {
                (double x, double z) = _route[_route.Count - 1];
                float metres = Vector2.Distance(new Vector2((float)x, (float)z), new Vector2(at.x, at.z));
                // During walking, a point needs 5 m from the last. A forced sample needs only 0.5
                // m. For example, standing 3 m past the last point adds nothing while walking, but
                // finishing there adds a point.
                if (metres < (now ? 0.5f : RouteEvery)) return;
            }

            // At RouteMost points the newest point is removed before the next is added. The count
            // stays at 400 and the earliest points are kept.
            if (_route.Count >= RouteMost) _route.RemoveAt(_route.Count - 1);
            // Coordinates are rounded to a tenth of a metre.
            _route.Add((Math.Round(at.x, 1), Math.Round(at.z, 1)));
        }

        private double RouteLength()
        {
            // The sum of straight segments between consecutive points. For example, (0,0), (3,4),
            // (3,10) gives 5 + 6 = 11 m. The closing segment of a round route is not included.
            double length = 0d;
            for (int i = 1; i < _route.Count; i++)
            {
                double dx = _route[i].X - _route[i - 1].X;
                double dz = _route[i].Z - _route[i - 1].Z;
                length += Math.Sqrt(dx * dx + dz * dz);
            }
            return length;
        }

        private static string LabelField(string label)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Spot label", GUILayout.Width(90f));
            // Returns the edited text. The caller stores it back in _label.
            string text = GUILayout.TextField(label ?? string.Empty, 64, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            return text;
        }

        private void Carry(string npcId, ulong moveId, string label, ZDO look)
        {
            // Stop first, so any earlier ghost, hidden colliders and zoom hold are cleared before
            // the new carry begins.
            Stop();
            _what = Thing.Npc;
            _npcId = npcId;
            _moveId = moveId;
            _label = label;
            _name = _admin.NameOf(npcId);
            _turn = 0f;
            _aimed = false;
            // May return null. Carrying then goes on with the marker alone.
            _ghost = MakeGhost(npcId, look);
            _mode = Mode.Carrying;
            _startedFrame = Time.frameCount;
            // The zoom is frozen so the wheel turns the ghost instead of moving the camera.
            HoldZoom(true);
            // An empty NPC list is asked for again, so names and shapes are there for the hints.
            if (_admin.Placeable.Count == 0) _admin.RefreshNpcs();
        }

        private void CarryThing(Thing what, string id, ulong moveId, string label, string name, string shape, float scale)
        {
            // Same start as Carry, for creatures and spawners.
            Stop();
            _what = what;
            _npcId = id;
            _moveId = moveId;
            _label = label;
            _name = name;
            _turn = 0f;
            _aimed = false;
            // A preview exists only when there is a shape to build. Scale applies only to it.
            _ghost = shape.Length > 0 ? MakeShapeGhost(shape, scale) : null;
            _mode = Mode.Carrying;
            _startedFrame = Time.frameCount;
            HoldZoom(true);
            // Creature and spawner data are asked for if they have not arrived yet.
            if (!_admin.CreaturesKnown) _admin.RefreshCreatures();
        }

        private void Stop()
        {
            // Stop leaves _walking, _protectWaiting and the current message alone. A route
            // underway and a reply being awaited both survive it.
            _mode = Mode.Off;
            _landRead = false;
            // Destroy is deferred to the end of the frame, so the reference is cleared at once and
            // nothing uses the ghost again.
            if (_ghost != null) UnityEngine.Object.Destroy(_ghost);
            _ghost = null;
            // Gives the aim back its collision with a moved NPC's colliders, whether or not the
            // move went through.
            Unhide();
            HoldZoom(false);
            // Reset so that the next carry counts as a new placement unless it sets a move id.
            _moveId = 0;
        }

        /// <summary>
        /// Reads the ground under the camera's aim, the facing, and whether the spot is clear, and
        /// moves the ghost there.
        /// </summary>
        private void Aim(Player player)
        {
            GameCamera camera = GameCamera.instance;
            if (camera == null)
            {
                _aimed = false;
                return;
            }

            Transform view = camera.transform;
            // The ray reaches 60 m, twice the 30 m reach, so a spot too far away is still found
            // and Clear can say how far it is.
            _aimed = Physics.Raycast(view.position, view.forward, out RaycastHit hit, AimRange, LayerMask.GetMask(SolidLayers), QueryTriggerInteraction.Ignore);
            if (!_aimed)
            {
                // With no ground in range, the ghost is hidden rather than left at the last spot.
                if (_ghost != null && _ghost.activeSelf) _ghost.SetActive(false);
                return;
            }

            // The hit point is where the feet go. The capsule test and the request both use it.
            _spot = hit.point;

            // They face the player, unless the wheel has turned them; a board shows its face the other way
            Vector3 toPlayer = player.transform.position - _spot;
            // The Y component is flattened so the facing is a pure yaw, whatever the height
            // difference.
            toPlayer.y = 0f;
            // When the spot is within 0.1 m of the player horizontally (0.01 squared), no
            // direction can be derived, so the player's own yaw turned half round is used.
            float facing = toPlayer.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(toPlayer).eulerAngles.y
                : player.transform.eulerAngles.y + 180f;
            // A board is turned half round, so its face is toward the player.
            if (_what == Thing.Board) facing += 180f;
            // Wrapped into [0, 360). For example, a facing of 350 with a turn of 30 gives 20.
            _facing = Mathf.Repeat(facing + _turn, 360f);

            // The reason is stored even when empty. Draw and Handle show it only when _clear is
            // false.
            _clear = Clear(player, hit, out _why);

            if (_ghost != null)
            {
                if (!_ghost.activeSelf) _ghost.SetActive(true);
                _ghost.transform.SetPositionAndRotation(_spot, Quaternion.Euler(0f, _facing, 0f));
            }
        }

        private bool Clear(Player player, RaycastHit hit, out string why)
        {
            // Checks run in order and the first failure gives the reason: horizontal distance,
            // then height difference, then slope, then clearance.
            float distance = Distance();
            if (distance > Reach)
            {
                why = "Too far: " + Whole(distance) + " m from you. The tool reaches " + Whole(Reach) + " m.";
                return false;
            }

            // Height is limited separately, by the same 30 m, because Distance ignores it.
            if (Mathf.Abs(_spot.y - player.transform.position.y) > Reach)
            {
                why = "Too far above or below you.";
                return false;
            }

            // A surface normal with a Y component below 0.6 is refused. That is a slope steeper
            // than about 53°.
            if (hit.normal.y < SteepestNormalY)
            {
                why = "Too steep to stand on.";
                return false;
            }

            // The capsule starts half a metre up, so small bumps and the ground itself are not
            // counted as obstacles.
            Vector3 bottom = _spot + Vector3.up * 0.5f;
            Vector3 top = _spot + Vector3.up * (BodyHeight - BodyRadius);
            // Triggers are ignored, so only solid things block. Characters count, which means
            // standing on someone is refused.
            if (Physics.CheckCapsule(bottom, top, BodyRadius, LayerMask.GetMask(BodyLayers), QueryTriggerInteraction.Ignore))
            {
                why = "Something is in the way there.";
                return false;
            }

            why = string.Empty;
            return true;
        }

        private float Distance()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return 0f;
            // Distance is measured on the ground plane. Height is checked on its own in Clear.
            Vector3 apart = _spot - me.transform.position;
            apart.y = 0f;
            return apart.magnitude;
        }

        /// <summary>
        /// The wheel turns the ghost, a right-click cancels and a left click places.
        /// </summary>
        private void Handle()
        {
            float wheel = ZInput.GetMouseScrollWheel();
            // Tiny wheel values are treated as no movement. The amount is not used, only its sign.
            if (Mathf.Abs(wheel) > 0.001f)
            {
                bool fine = ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
                // Each notch turns 15°, or 1° with either Shift held, wrapping at 360. For
                // example, 350 + 15 gives 5, and 0 − 15 gives 345.
                _turn = Mathf.Repeat(_turn + Mathf.Sign(wheel) * (fine ? FineStep : TurnStep), 360f);
            }

            // A right-click drops the ghost. Only a move says so, since the placed NPC stays where
            // it was.
            if (ZInput.GetMouseButtonDown(1))
            {
                Cancel(_moveId != 0 ? _name + " stays where they were." : null);
                return;
            }

            // The click that started the tool is not also a placement
            if (!ZInput.GetMouseButtonDown(0) || Time.frameCount <= _startedFrame) return;

            // A refused click shows the reason without changing the mode, so the admin can aim
            // again.
            if (!_aimed || !_clear)
            {
                Say(_aimed ? _why : "Aim at the ground where they should stand.", ok: false);
                return;
            }

            // A board does not go straight to Sending. It may first ask which land its jobs come
            // from.
            if (_what == Thing.Board)
            {
                // Forces LandAtSpot to read the biome again at the exact spot being confirmed.
                _landRead = false;
                // Only a board that draws from a pool, standing somewhere BoardLands says needs a
                // choice, asks. Otherwise it goes up with an empty land.
                if (_admin.BoardUsesPool(_npcId) && BoardLands.MustAsk(LandAtSpot()))
                {
                    _mode = Mode.AskingLand;
                    return;
                }
                PutUpBoard(string.Empty);
                return;
            }

            // Set before the request, so the timeout in Tick counts from now, and an answer
            // arriving is accepted only in this state.
            _mode = Mode.Sending;
            _sentAt = Time.time;

            if (_what == Thing.Creature)
            {
                // Shift at the moment of the click decides between five creatures and one.
                bool five = ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
                _admin.SpawnCreatureAt(_npcId, five ? 5 : 1, _spot.x, _spot.y, _spot.z, _facing);
            }
            else if (_what == Thing.Spawner)
            {
                if (_moveId != 0) _admin.MoveSpawnerTo(_moveId, _spot.x, _spot.y, _spot.z, _facing);
                else _admin.PlaceSpawnerAt(_npcId, _label, _spot.x, _spot.y, _spot.z, _facing);
            }
            else if (_moveId != 0)
            {
                _admin.MoveNpcTo(_moveId, _spot.x, _spot.y, _spot.z, _facing);
            }
            else
            {
                _admin.PlaceNpcAt(_npcId, _label, _spot.x, _spot.y, _spot.z, _facing);
            }

            // The coordinates and facing are logged as whole numbers, truncated by Whole.
            _log.Info("ALIVE: asking to " +
                (_moveId != 0 ? "move #" + _moveId.ToString(CultureInfo.InvariantCulture) : "place " + _npcId) +
                " at " + Whole(_spot.x) + ", " + Whole(_spot.y) + ", " + Whole(_spot.z) + " facing " + Whole(_facing) + ".");
        }

        private void PutUpBoard(string land)
        {
            _mode = Mode.Sending;
            _sentAt = Time.time;
            // An empty land leaves the choice to the board's own setting. The hand-in and the
            // notice count come from DrawBoards.
            _admin.PutUpBoard(_npcId, _boardHandIn, _boardNotices, _spot.x, _spot.y, _spot.z, _facing, land);
            _log.Info("ALIVE: asking to place " + _npcId + " at " + Whole(_spot.x) + ", " + Whole(_spot.y) + ", " + Whole(_spot.z) +
                " facing " + Whole(_facing) + (land.Length > 0 ? ", its jobs from " + land : string.Empty) + ".");
        }

        /// <summary>
        /// The biome at the aimed spot, read again only when the spot has moved.
        /// </summary>
        private string LandAtSpot()
        {
            // A spot within 0.5 m of the last read (0.25 squared) reuses the cached biome.
            if (_landRead && (_spot - _landSpot).sqrMagnitude < 0.25f) return _landAt;

            _landSpot = _spot;
            _landRead = true;
            try
            {
                WorldGenerator world = WorldGenerator.instance;
                // The biome is read at height 0, from X and Z only. With no world generator, or if
                // reading throws, the land is empty.
                _landAt = world == null ? string.Empty : world.GetBiome(new Vector3(_spot.x, 0f, _spot.z)).ToString();
            }
            catch (Exception)
            {
                _landAt = string.Empty;
            }
            return _landAt;
        }

        /// <summary>
        /// Reads what is under the aim: a lockable thing, a built piece, or a placed NPC or altar.
        /// </summary>
        private void Hover()
        {
            GameCamera camera = GameCamera.instance;
            if (camera == null) return;

            Transform view = camera.transform;
            // Nothing under the aim within 60 m leaves every hover field as Tick cleared it.
            if (!Physics.Raycast(view.position, view.forward, out RaycastHit hit, AimRange, LayerMask.GetMask(HoverLayers), QueryTriggerInteraction.Ignore)) return;

            // The network view may sit on a parent of the hit collider. Objects without a valid
            // one are ignored.
            ZNetView netView = hit.collider.GetComponentInParent<ZNetView>();
            if (netView == null || !netView.IsValid()) return;
            ZDO zdo = netView.GetZDO();
            if (zdo == null) return;

            GameObject target = netView.gameObject;
            // The component checks run in order, so an object with both a door and a container
            // counts as a door.
            string kind = target.GetComponent<Door>() != null ? "door"
                : target.GetComponent<Container>() != null ? "chest"
                : target.GetComponent<ItemStand>() != null ? "item stand"
                : target.GetComponent<TeleportWorld>() != null ? "portal"
                : string.Empty;

            if (kind.Length > 0)
            {
                _aimUid = ProtectionPatches.Uid(target);
                _aimKind = kind;
                Piece piece = target.GetComponent<Piece>();
                string name = piece != null ? piece.m_name : target.name;
                _aimName = Localization.instance != null ? Localization.instance.Localize(name) : name;
            }

            // A plain piece carries no ALIVE NPC, altar, till or creature key, and is neither a
            // character nor a dropped item. Only these can become objects or spots.
            bool plainPiece = zdo.GetString("alive_npc", string.Empty).Length == 0
                && zdo.GetLong("alive_altar", 0L) == 0L
                && zdo.GetLong("alive_till", 0L) == 0L
                && zdo.GetString("alive_creature", string.Empty).Length == 0
                && target.GetComponent<Character>() == null
                && target.GetComponent<ItemDrop>() == null;
            if (plainPiece)
            {
                _aimPiece = ProtectionPatches.Uid(target);
                // ALIVE's own board piece is told apart by its prefab hash.
                _aimBoardPiece = zdo.GetPrefab() == BoardPieceHash;
                Piece piece = target.GetComponent<Piece>();
                string name = piece != null ? piece.m_name : target.name.Replace("(Clone)", string.Empty);
                _aimPieceName = Localization.instance != null ? Localization.instance.Localize(name) : name;
                // Searches children too, including inactive ones. Bed is checked before seat, then
                // any working station. A piece with none of these is not offered as a spot.
                _aimSpot = target.GetComponentInChildren<Bed>(true) != null ? "bed"
                    : target.GetComponentInChildren<Chair>(true) != null ? "seat"
                    : target.GetComponentInChildren<CraftingStation>(true) != null
                      || target.GetComponentInChildren<CookingStation>(true) != null
                      || target.GetComponentInChildren<Smelter>(true) != null
                      || target.GetComponentInChildren<Fermenter>(true) != null ? "work"
                    : string.Empty;
            }

            // An altar's key is its placement id. It is pickable only when that id is among the
            // spawner placements the admin client knows, and either way nothing further is
            // checked.
            long altar = zdo.GetLong("alive_altar", 0L);
            if (altar > 0L)
            {
                foreach (SpawnerPlacementRow row in _admin.SpawnerPlacements)
                {
                    if (row.PlacementId != (ulong)altar) continue;
                    _hoverId = (ulong)altar;
                    _hoverSpawner = row.SpawnerId;
                    _hoverNpc = string.Empty;
                    _hoverView = null;
                    _hoverName = zdo.GetString("alive_name", _admin.SpawnerName(row.SpawnerId));
                    return;
                }
                return;
            }

            // An NPC needs both a positive placement id and an NPC id to be picked up.
            long placement = zdo.GetLong("alive_placement", 0L);
            string npc = zdo.GetString("alive_npc", string.Empty);
            // Anything else keeps _hoverId at 0, so a left click does nothing.
            if (placement <= 0L || npc.Length == 0) return;

            _hoverId = (ulong)placement;
            _hoverSpawner = string.Empty;
            _hoverNpc = npc;
            _hoverView = netView;
            _hoverName = zdo.GetString("alive_name", _admin.NameOf(npc));
        }

        /// <summary>
        /// A lifeless copy of the NPC's prefab, dressed like them, with no colliders and no network
        /// presence.
        /// </summary>
        private GameObject MakeGhost(string npcId, ZDO look)
        {
            try
            {
                // Without a scene there is no prefab to copy, and the carry proceeds without a
                // preview.
                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return null;

                // The placed NPC's own shape is preferred. Otherwise the shape defined for the NPC
                // is used.
                string shape = look?.GetString("alive_shape", string.Empty) ?? string.Empty;
                if (shape.Length == 0) shape = _admin.ShapeOf(npcId);

                // People, or anything whose look comes from a villager prefab, use the villager.
                // Others use the model when there is a shape, and the signpost when there is none.
                string prefabName = _admin.IsPerson(npcId) || (look != null && look.GetPrefab() == "ALIVE_Villager".GetStableHashCode())
                    ? "ALIVE_Villager"
                    : shape.Length > 0 ? "ALIVE_Model" : "ALIVE_Signpost";

                GameObject prefab = scene.GetPrefab(prefabName);
                if (prefab == null) return null;

                // Instantiated inactive, so none of its components wake up as a real NPC
                bool wasActive = prefab.activeSelf;
                // The prefab is deactivated before copying, so the copy's Awake and OnEnable do
                // not run yet, and nothing starts acting as an NPC.
                prefab.SetActive(false);
                GameObject ghost;
                try
                {
                    ghost = UnityEngine.Object.Instantiate(prefab);
                }
                finally
                {
                    // Restored in a finally block, so the shared prefab is never left inactive,
                    // even if Instantiate throws.
                    prefab.SetActive(wasActive);
                }

                ghost.name = "ALIVE_PlacerPreview";
                // Removed with DestroyImmediate while the copy is inactive, so these components
                // are gone before it ever wakes.
                Strip<AliveInteractable>(ghost);
                Strip<AliveNpcLabel>(ghost);
                Strip<AliveNpcBody>(ghost);
                Strip<AliveModelBody>(ghost);
                // Inactive children are included, so no part of the ghost can block the aim or the
                // clearance test.
                foreach (Collider collider in ghost.GetComponentsInChildren<Collider>(true))
                {
                    collider.enabled = false;
                }

                bool forceDisable = ZNetView.m_forceDisableInit;
                // The static flag is set only while activating, so the copy's ZNetView skips its
                // network setup, then restored in a finally block.
                ZNetView.m_forceDisableInit = true;
                try
                {
                    ghost.SetActive(true);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = forceDisable;
                }

                if (look != null)
                {
                    try
                    {
                        // Dressing failures are logged and the undressed ghost is kept.
                        AliveNpcBody.DressFrom(look, ghost.GetComponent<VisEquipment>(), ghost.transform);
                    }
                    catch (Exception ex)
                    {
                        _log.Warning("ALIVE: the preview could not be dressed like the NPC: " + ex.Message);
                    }
                }

                // Only the model prefab is shaped. A failure leaves the bare model and is logged.
                if (string.Equals(prefabName, "ALIVE_Model", StringComparison.Ordinal))
                {
                    try
                    {
                        AliveModelBody.Build(ghost.transform, shape, null);
                    }
                    catch (Exception ex)
                    {
                        _log.Warning("ALIVE: the preview could not look like '" + shape + "': " + ex.Message);
                    }
                }

                // Handed back inactive. Aim activates it on the first frame the ground is hit.
                ghost.SetActive(false);
                return ghost;
            }
            catch (Exception ex)
            {
                _log.Warning("ALIVE: no preview for the placing tool (" + ex.Message + "); the marker still shows the spot.");
                return null;
            }
        }

        private GameObject MakeShapeGhost(string shape, float scale)
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                // Always the model prefab, since only a shape is known. A missing scene or prefab
                // gives no preview.
                GameObject prefab = scene == null ? null : scene.GetPrefab("ALIVE_Model");
                if (prefab == null) return null;

                bool wasActive = prefab.activeSelf;
                prefab.SetActive(false);
                GameObject ghost;
                try
                {
                    ghost = UnityEngine.Object.Instantiate(prefab);
                }
                finally
                {
                    prefab.SetActive(wasActive);
                }

                ghost.name = "ALIVE_PlacerPreview";
                Strip<AliveInteractable>(ghost);
                Strip<AliveNpcLabel>(ghost);
                Strip<AliveModelBody>(ghost);
                foreach (Collider collider in ghost.GetComponentsInChildren<Collider>(true))
                {
                    collider.enabled = false;
                }

                bool forceDisable = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                try
                {
                    ghost.SetActive(true);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = forceDisable;
                }

                AliveModelBody.Build(ghost.transform, shape, null);

                // The built model brings colliders of its own
                foreach (Collider collider in ghost.GetComponentsInChildren<Collider>(true))
                {
                    collider.enabled = false;
                }

                // Applied only when the scale differs from 1 by more than 0.001, multiplying the
                // model's own scale. For example, 1.5 turns a scale of 1 into 1.5.
                if (Mathf.Abs(scale - 1f) > 0.001f) ghost.transform.localScale *= scale;

                ghost.SetActive(false);
                return ghost;
            }
            catch (Exception ex)
            {
                _log.Warning("ALIVE: no preview of '" + shape + "' for the Admin Tool (" + ex.Message + "); the marker still shows the spot.");
                return null;
            }
        }

        private static ZDO FindLook(string npcId, ulong placementId)
        {
            // The first AliveInteractable in scene order whose ZDO matches is returned, either by
            // the placement id when one is given or by the NPC id. Null when nothing matches.
            foreach (AliveInteractable placed in UnityEngine.Object.FindObjectsByType<AliveInteractable>(FindObjectsSortMode.None))
            {
                ZNetView view = placed.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                // A placement id of 0 skips the placement test, so only the NPC id is compared.
                if (placementId != 0 && zdo.GetLong("alive_placement", 0L) == (long)placementId) return zdo;
                if (string.Equals(zdo.GetString("alive_npc", string.Empty), npcId, StringComparison.Ordinal)) return zdo;
            }
            return null;
        }

        private ZNetView FindPlaced(ulong placementId)
        {
            // The hovered view is trusted only if it is still valid and still carries this
            // placement id. Otherwise the scene is searched.
            if (_hoverView != null && _hoverView.IsValid() && _hoverView.GetZDO().GetLong("alive_placement", 0L) == (long)placementId)
            {
                return _hoverView;
            }

            foreach (AliveInteractable placed in UnityEngine.Object.FindObjectsByType<AliveInteractable>(FindObjectsSortMode.None))
            {
                ZNetView view = placed.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO().GetLong("alive_placement", 0L) == (long)placementId)
                {
                    return view;
                }
            }
            return null;
        }

        private void LetAimThrough(GameObject real)
        {
            // Only active, enabled colliders are turned off and recorded, so Unhide turns back on
            // exactly what was turned off here.
            foreach (Collider collider in real.GetComponentsInChildren<Collider>(false))
            {
                if (!collider.enabled) continue;
                collider.enabled = false;
                _hiddenColliders.Add(collider);
            }
        }

        private void Unhide()
        {
            foreach (Collider collider in _hiddenColliders)
            {
                // Colliders destroyed in the meantime compare equal to null and are skipped.
                if (collider != null) collider.enabled = true;
            }
            _hiddenColliders.Clear();
        }

        /// <summary>
        /// While the wheel turns the ghost, the camera must not zoom with it.
        /// </summary>
        private void HoldZoom(bool hold)
        {
            GameCamera camera = GameCamera.instance;
            if (camera == null)
            {
                _savedZoom = -1f;
                return;
            }

            // The sensitivity is saved only when nothing is saved yet, so a second hold cannot
            // overwrite the real value with 0.
            if (hold && _savedZoom < 0f)
            {
                _savedZoom = camera.m_zoomSens;
                camera.m_zoomSens = 0f;
                return;
            }

            // Restored only when something was saved. Without a camera the saved value is
            // forgotten instead.
            if (!hold && _savedZoom >= 0f)
            {
                camera.m_zoomSens = _savedZoom;
                _savedZoom = -1f;
            }
        }

        /// <summary>
        /// A diamond on screen over the aimed spot: green when clear, red when not.
        /// </summary>
        private void Marker()
        {
            GameCamera gameCamera = GameCamera.instance;
            if (!_aimed || gameCamera == null) return;

            Camera camera = gameCamera.GetComponent<Camera>();
            if (camera == null) camera = Camera.main;
            if (camera == null) return;

            Vector3 onScreen = camera.WorldToScreenPoint(_spot);
            // A spot behind the camera gives a negative depth and is not drawn.
            if (onScreen.z <= 0f) return;

            GUIStyle style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 22 };
            // Screen Y grows upward and GUI Y downward, so the point is flipped and a 40 px box is
            // centred on it.
            Label(new Rect(onScreen.x - 20f, Screen.height - onScreen.y - 20f, 40f, 40f), "◆", _clear ? RuneSkin.Moss : RuneSkin.Rust, style);
        }

        private static bool GameUiOpen()
        {
            return GameUiName().Length > 0;
        }

        /// <summary>
        /// The game's own surface that has the screen, in words, or empty when there is none.
        /// </summary>
        private static string GameUiName()
        {
            try
            {
                // Checked in this order, and the first surface found names the reason. An
                // exception counts as no surface, leaving the tool usable.
                if (InventoryGui.IsVisible()) return "the inventory";
                if (Menu.IsVisible()) return "the game's menu";
                if (Minimap.IsOpen()) return "the map";
                if (Hud.IsPieceSelectionVisible()) return "the build menu";
                if (Hud.InRadial()) return "a radial menu";
                if (Chat.instance != null && Chat.instance.HasFocus()) return "the chat";
                if (Console.IsVisible()) return "the game's console";
                return TextInput.IsVisible() ? "the game's text box" : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private void NotNow(string what)
        {
            // At most one such message every 3 s of unscaled time, so holding or repeating the
            // right-click does not flood the screen or the log.
            if (Time.unscaledTime - _notNowAt < 3f) return;
            _notNowAt = Time.unscaledTime;
            Say("The Admin Tool's list opens once " + what + " is closed.", ok: false);
            _log.Info("ALIVE: the Admin Tool was right-clicked and its list did not open: " + what + " has the screen.");
        }

        private void Say(string text, bool ok)
        {
            _message = text;
            _messageOk = ok;
            // Time.time is used, as in Draw's checks, so a paused game also pauses the message's
            // countdown.
            _messageUntil = Time.time + MessageSeconds;
        }

        private static void Label(Rect rect, string text, Color colour, GUIStyle style)
        {
            Color previous = GUI.contentColor;
            // The content colour is global GUI state, so it is restored after the label.
            GUI.contentColor = colour;
            GUI.Label(rect, text, style);
            GUI.contentColor = previous;
        }

        private static void Strip<T>(GameObject ghost) where T : Component
        {
            foreach (T part in ghost.GetComponentsInChildren<T>(true))
            {
                // Immediate destruction, so the components are gone before the ghost is activated
                // later in the same call.
                UnityEngine.Object.DestroyImmediate(part);
            }
        }

        // No decimals: a person does not carry a place to the centimetre.
        private static string Whole(float value)
        {
            // The cast truncates toward zero. For example, 12.9 reads "12" and −3.7 reads "−3",
            // with invariant digits.
            return ((int)value).ToString(CultureInfo.InvariantCulture);
        }
    }
}
