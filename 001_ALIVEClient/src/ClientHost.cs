/*
 * Runs ALIVE's client inside the game. Start checks the install, builds one ClientSession and the
 * player, journal, shop, bank, altar and board clients around it and, for the admin role, the
 * console, placer and editor too. It wires their callbacks and applies the Harmony patch groups.
 * Server frames arrive through OnRoutedRpc, are filtered by method hash and sender, and go to the
 * session, whose callbacks fan results, errors and notices out to the clients; frames leave
 * through SendToServer. Update ticks every client each frame, WatchSession handles lost links and
 * rejoins, and OnGUI draws and routes keys. OnPeerAdded arms the handshake; OnPeerRemoved and
 * LeftServer tear it down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using ALIVE.Core;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Places;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// Everything ALIVE's client mod does once it has hooked the game: its
    /// receive and send seams, its session, its admin and player clients, its
    /// input and the callbacks between them. One per loaded copy, kept in
    /// Current.
    /// </summary>
    internal sealed class ClientHost : IClientTransport, IDisposable
    {
        /// <summary>
        /// Byte position in a raw routed-RPC package where OnRoutedRpc reads the method hash; a
        /// package must hold at least 40 bytes so the four-byte int at 36 can be read.
        /// </summary>
        private const int MethodHashOffset = 36;
        /// <summary>
        /// Delay before a rejoin's handshake goes out. The same 3000 ms also throttles SayWhyNot
        /// and Refused, so each speaks at most once every three seconds.
        /// </summary>
        private const long RejoinAfterMs = 3000;
        /// <summary>
        /// Rejoins allowed before ConnectAgain gives up; _rejoinTries counts them and is reset on
        /// each join or after RejoinForgetMs of unbroken readiness.
        /// </summary>
        private const int MaxRejoinTries = 3;
        /// <summary>
        /// 600000 ms, ten minutes Ready in a row, after which earlier rejoin attempts are
        /// forgotten.
        /// </summary>
        private const long RejoinForgetMs = 600000;
        /// <summary>
        /// A guarded area that failed is marked healthy again only once this long has passed since
        /// its last recorded failure with no new one.
        /// </summary>
        private const long QuietMs = 5000;

        /// <summary>
        /// One monotonic clock, started when the class loads, behind every millisecond timestamp
        /// here; changes to the wall clock do not move it.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static long NowMs => Clock.ElapsedMilliseconds;

        /// <summary>
        /// Parameter list used to find the CanRemove(Piece, Player) method that
        /// PatchPlantEverything patches.
        /// </summary>
        private static readonly System.Type[] PieceAndPlayer = new System.Type[] { typeof(Piece), typeof(Player) };
        /// <summary>
        /// Looked up once by reflection; when it is null Greet falls back to a plain message.
        /// </summary>
        private static readonly MethodInfo BiomeBanner = AccessTools.Method(typeof(MessageHud), "ShowBiomeFoundMsg", new System.Type[] { typeof(string), typeof(bool) });
        /// <summary>
        /// Per component type, its public bool isFocused property, or null when the type has none;
        /// Focused fills an entry the first time it sees each type.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> FocusedProperty = new Dictionary<Type, PropertyInfo>();

        private ClientSession _session;
        private readonly IAliveLog _log;
        private readonly Func<ZNet, ZRpc, ZNetPeer> _peerByRpc;
        private readonly Harmony _harmony;
        private readonly ClientRole _role;
        private AdminClient _admin;
        private AdminConsole _console;
        private EditorBridgeClient _editorBridge;
        private BrowserEditorHost _editorHost;
        private AdminPlacer _placer;
        private PictureTaker _pictures;
        private PortraitTaker _portraits;
        private PlayerClient _player;
        private GameObject _talkingTo;
        private QuestLog _questLog;
        private PickupReports _pickups;
        private HitReports _hits;
        private GrantInbox _grants;
        private ShopClient _shop;
        private ShopPanel _shopPanel;
        private TillPayer _till;
        private BankClient _bank;
        private BankPanel _bankPanel;
        private AltarClient _altar;
        private AltarPanel _altarPanel;
        private BoardClient _board;
        private PovBuildReporter _povBuild;
        private BoardPanel _boardPanel;
        private AlivePanels _panels;
        private QuestSounds _sounds;
        private NpcCheck _npcCheck;
        /// <summary>
        /// Id of the lock whose hand-over was last asked about, with _askedAt holding when, in game
        /// seconds; set back to 0 once a hand-over is sent.
        /// </summary>
        private uint _askedLock;
        /// <summary>
        /// Peer uid of the joined server; 0 means none, which makes SendToServer drop frames and
        /// keeps ConnectAgain from rejoining.
        /// </summary>
        private long _serverUid;
        private bool _worldSaid;
        /// <summary>
        /// One error guard with separate areas, so a failure while drawing the console is reported
        /// apart from one in the loop or in closing windows.
        /// </summary>
        private readonly ErrorGuard _guard;
        private readonly GuardedArea _loopArea;
        private readonly GuardedArea _closeArea;
        private readonly GuardedArea _consoleArea;
        private readonly GuardedArea _placerArea;
        /// <summary>
        /// Times of the last failure in the loop, console and placer areas, compared with QuietMs
        /// before each area is marked healthy again.
        /// </summary>
        private long _loopFailedAtMs;
        private long _consoleFailedAtMs;
        private long _placerFailedAtMs;
        /// <summary>
        /// Set by the first LoopFailed after a join, so the windows are closed and the player is
        /// told only once; OnPeerAdded clears it.
        /// </summary>
        private bool _loopStopped;
        /// <summary>
        /// _wasReady and _readyAtMs let WatchSession notice the frame on which the session becomes
        /// Ready or stops being Ready.
        /// </summary>
        private bool _wasReady;
        private long _readyAtMs;
        private int _rejoinTries;
        /// <summary>
        /// True between a lost link and the rejoin's outcome; OnReady uses it to tell the player
        /// the connection is back.
        /// </summary>
        private bool _rejoining;
        /// <summary>
        /// Last value handed to the game's input blocker, so HoldInput calls the blocker only when
        /// the wanted value changes.
        /// </summary>
        private bool _holdingInput;
        private bool _loopSeen;
        /// <summary>
        /// Counters reset at each handshake start: only the first three sends and the first three
        /// frames not from the server are logged.
        /// </summary>
        private int _sentThisSession;
        private int _notFromServerSaid;
        /// <summary>
        /// Hashes from GetStableHashCode of the three routed-RPC names ALIVE uses; OnRoutedRpc
        /// compares the hash inside each package with these.
        /// </summary>
        private readonly int _hashServer = "ALIVE.s2c".GetStableHashCode();
        private readonly int _hashPlayer = "ALIVE.c2s.player".GetStableHashCode();
        private readonly int _hashAdmin = "ALIVE.c2s.admin".GetStableHashCode();
        private readonly DenyModal _modal = new DenyModal();
        private readonly ProtectionView _protection = new ProtectionView();
        /// <summary>
        /// Starting values lie far in the past, so the first hand-over, refusal, explanation or
        /// toggle is never taken for a repeat inside its time window. _startAtMs and _joinedAtMs
        /// use -1 for not set.
        /// </summary>
        private float _askedAt = -100f;
        private long _startAtMs = -1;
        private long _joinedAtMs = -1;
        private long _refusedAtMs = -1000000;
        /// <summary>
        /// Frame number and button of the last Act call, so a press seen by both the Update pass
        /// and OnGUI in the same frame acts only once.
        /// </summary>
        private int _inputFrame = -1;
        private string _inputButton = string.Empty;
        private float _journalAt = -10f;
        private float _consoleAt = -10f;
        /// <summary>
        /// Which reader saw the console key, kept for the line Act logs when the console toggles.
        /// </summary>
        private string _consoleSeen = string.Empty;
        private long _whyNotAtMs = -1000000;
        private float _journalRefusalAt = -10f;

        /// <summary>
        /// Private: only Start builds a host, after the install checks pass. Each guard area is
        /// named for what the player was doing when it fails.
        /// </summary>
        private ClientHost(IAliveLog log, ClientRole role, Func<ZNet, ZRpc, ZNetPeer> peerByRpc, Harmony harmony)
        {
            _log = log;
            _role = role;
            _peerByRpc = peerByRpc;
            _harmony = harmony;
            // The guard reads time through NowMs, the same clock as the failure stamps.
            _guard = new ErrorGuard(log, () => NowMs);
            _loopArea = _guard.Area("the client loop");
            _closeArea = _guard.Area("closing ALIVE's windows");
            _consoleArea = _guard.Area("drawing the admin console");
            _placerArea = _guard.Area("drawing the Admin Tool's window");
            Joining = _guard.Area("joining a server");
            Leaving = _guard.Area("leaving a server");
        }

        /// <summary>
        /// Guarded areas for joining and leaving a server, open to other code in the assembly.
        /// </summary>
        internal GuardedArea Joining { get; }

        internal GuardedArea Leaving { get; }

        /// <summary>
        /// The live host; Start sets it before any patch group is applied, and it is cleared by a
        /// failed Start or by Dispose of this same host.
        /// </summary>
        internal static ClientHost Current { get; private set; }

        /// <summary>
        /// True while one of ALIVE's windows holds the input: the admin
        /// console, a panel, or the admin placer's choice.
        /// </summary>
        internal static bool UiIsOpen
        {
            get
            {
                // Current is read once, so every check below looks at the same host. The
                // null-conditional checks count any window not built for this role, such as the
                // admin console on a player client, as closed.
                ClientHost h = Current;
                if (h == null) return false;
                if (h._console?.Visible ?? false) return true;
                if (h._panels?.HoldsInput ?? false) return true;
                if (h._shopPanel?.HoldsInput ?? false) return true;
                if (h._bankPanel?.HoldsInput ?? false) return true;
                if (h._altarPanel?.HoldsInput ?? false) return true;
                if (h._boardPanel?.HoldsInput ?? false) return true;
                if (h._placer?.Choosing ?? false) return true;
                return false;
            }
        }

        /// <summary>
        /// False when there is no admin client, so a player client never counts as a SuperAdmin.
        /// </summary>
        internal bool IsSuperAdmin => _admin?.SuperAdmin ?? false;

        // The shared protection state, for what else draws or checks
        // protection.
        internal ProtectionView Protection => _protection;

        /// <summary>
        /// Whether the admin placer has the mouse.
        /// </summary>
        internal bool PlacerHoldsTheMouse => _placer?.HoldsTheMouse ?? false;

        /// <summary>
        /// Shows text to the local player; any style other than exactly "center" shows at the top
        /// left. Nothing is shown when there is no local player or the text is empty.
        /// </summary>
        private static void Say(string text, string style)
        {
            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            player.Message(string.Equals(style, "center", StringComparison.Ordinal) ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>
        /// Checks the install, patches the game and wires the session to the
        /// clients and panels. Returns null when ALIVE stays off.
        /// </summary>
        internal static ClientHost Start(ClientRole role, string pluginGuid, string pluginPath, ManualLogSource logger)
        {
            // Batch mode means the game runs without graphics, as on a dedicated server, where
            // this client mod has nothing to do.
            if (Application.isBatchMode)
            {
                logger.LogWarning("This is an ALIVE client mod and does nothing on a dedicated server. Install ALIVE Server there instead.");
                return null;
            }

            // The client and ALIVE.Core must carry the same version string; any mismatch turns
            // ALIVE off before anything is patched.
            if (!string.Equals(AliveCoreVersion.Value, "0.61.0", StringComparison.Ordinal))
            {
                logger.LogError("This ALIVE client 0.61.0 was installed with ALIVE.Core " + AliveCoreVersion.Value + ". The files come from different releases; reinstall the ALIVE client mod so they match. ALIVE is off.");
                return null;
            }

            string roleName = role == ClientRole.AdminClient ? "Admin" : "Player";
            // Log lines go both to the BepInEx logger and to the game's debug log, whose version,
            // snapshot and folder are set next.
            DebugMirrorLog log = new DebugMirrorLog(new ClientLog(logger), DebugLog.Game);
            log.Info("ALIVE " + roleName + " 0.61.0 loaded from " + pluginPath);
            DebugLog.Game.Version = "0.61.0";
            DebugLog.Game.Snapshot = () => GameSnapshot(role);
            DebugLog.Game.UseFolder(Path.Combine(Paths.ConfigPath, "ALIVE", "debug"));
            AliveProps.Register(log, role == ClientRole.AdminClient);

            try
            {
                // Without ZNet.GetPeer(ZRpc) the sender of a routed message cannot be checked, so
                // its absence throws into the outer catch and ALIVE stays off.
                MethodInfo getPeer = AccessTools.Method(typeof(ZNet), "GetPeer", new System.Type[] { typeof(ZRpc) })
                    ?? throw new MissingMethodException("ZNet.GetPeer(ZRpc)");
                ClientIdentity identity = PluginInventory.Identity(role, pluginPath);
                ClientHost host = new ClientHost(log, role, AccessTools.MethodDelegate<Func<ZNet, ZRpc, ZNetPeer>>(getPeer, null, true), new Harmony(pluginGuid));
                // Every client sends through this delegate. It reads host._session when called,
                // not when made, so it works once the session below is set. The bool is passed on
                // to Request as the mutation flag.
                Func<IWireMessage, bool, uint> send = (message, mutation) => host._session.Request(message, mutation);

                // The session is the host's transport, and it reports to the clients through the
                // callbacks set here and below.
                host._session = new ClientSession(identity, host, log)
                {
                    OnDenied = d => host._modal.Show(d),
                    OnNotice = n =>
                    {
                        log.Info("ALIVE notice: " + n.MessageKey + " " + string.Join(", ", n.Params));
                        // The grant inbox gets the first try at a notice. Only when it does not
                        // take it are the say, place and shop-closed keys checked, in that order.
                        // Missing params fall back to empty text, the center style or the banner
                        // style.
                        if (host._grants?.HandleNotice(n) ?? false)
                        {
                            return;
                        }

                        if (string.Equals(n.MessageKey, "alive.say", StringComparison.Ordinal))
                        {
                            // Example: params ["Hello"] show Hello in the center; ["Hello",
                            // "top_left"] show it at the top left.
                            Say(n.Params.Count > 0 ? n.Params[0] : string.Empty, n.Params.Count > 1 ? n.Params[1] : "center");
                            return;
                        }

                        if (string.Equals(n.MessageKey, "alive.place", StringComparison.Ordinal))
                        {
                            Greet(n.Params.Count > 0 ? n.Params[0] : string.Empty, n.Params.Count > 1 ? n.Params[1] : string.Empty, n.Params.Count > 2 ? n.Params[2] : "banner");
                            return;
                        }

                        // The shop's state is cleared and the journal gets a Shop entry, with the
                        // server's text or a default when the notice carries none.
                        if (string.Equals(n.MessageKey, "alive.shop.closed", StringComparison.Ordinal))
                        {
                            host._shop?.Clear();
                            host._questLog?.Tell("Shop", n.Params.Count > 0 ? n.Params[0] : "The shop is shut.", string.Empty, NowMs, false);
                        }
                    },
                };

                // A conversation's teleport goes through ContentTeleport with the text shown
                // during the move; the admin's teleport below passes a rotation instead.
                host._player = new PlayerClient(send)
                {
                    TeleportTo = (x, y, z, text) => ContentTeleport.Begin(new Vector3((float)x, (float)y, (float)z), text, log),
                };
                host._questLog = new QuestLog(send);
                host._pickups = new PickupReports(send);
                host._hits = new HitReports(send);

                // Delivered grants are tracked in a file under BepInEx's config folder rather than
                // only in memory. One GameInventory is shared by the inbox, shop, bank, altar,
                // board, their panels and the journal's carried count.
                FileDeliveredSet delivered = new FileDeliveredSet(Path.Combine(Paths.ConfigPath, "ALIVE", "delivered-grants.txt"));
                // The inbox reports what it delivers as journal entries stamped with the current
                // clock.
                host._grants = new GrantInbox(send, delivered, (kicker, title, detail, sound) => host._questLog.Tell(kicker, title, detail, NowMs, sound));
                GameInventory inventory = new GameInventory();
                host._grants.Inventory = inventory;

                host._shop = new ShopClient(send) { Purse = inventory };
                // These lambdas read host.PayFromBankChanged and host.TrackerMoved when they fire,
                // so handlers set on the host after Start still receive the events.
                host._shopPanel = new ShopPanel(host._shop, log)
                {
                    BankSwitched = on => host.PayFromBankChanged?.Invoke(on),
                    Guard = host._guard.Area("the shop window"),
                };
                // The till logs each payment attempt: an info line when items moved, and a warning
                // with the reason when they did not.
                host._till = new TillPayer(send)
                {
                    Till = new GameTill(),
                    Paid = (purpose, moved, detail) =>
                    {
                        if (moved)
                        {
                            log.Info("ALIVE till: paid in for " + purpose + " (" + detail + ").");
                            return;
                        }

                        log.Warning("ALIVE till: could not pay in for " + purpose + ": " + detail + ".");
                    },
                };
                host._bank = new BankClient(send) { Purse = inventory };
                host._bankPanel = new BankPanel(host._bank, log) { Guard = host._guard.Area("the bank window") };
                host._altar = new AltarClient(send) { Say = PackItems.Say };
                host._altarPanel = new AltarPanel(host._altar, inventory, log) { Guard = host._guard.Area("the altar window") };
                host._board = new BoardClient(send) { Pack = inventory, Say = PackItems.Say };
                host._povBuild = new PovBuildReporter(send, PovLink.Build);
                host._boardPanel = new BoardPanel(host._board, inventory, log) { Guard = host._guard.Area("the job board window") };
                host._panels = new AlivePanels(host._questLog, host._player, host._grants, log)
                {
                    TrackerMoved = anchor => host.TrackerMoved?.Invoke(anchor),
                    Carried = inventory.Count,
                    Guard = host._guard.Area("the journal and conversations"),
                };
                host._sounds = new QuestSounds(log);

                // Only the admin role gets the admin client, console, editor bridge and browser
                // host, placer and picture takers; on a player client these fields stay null.
                if (role == ClientRole.AdminClient)
                {
                    host._admin = new AdminClient(send, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    host._console = new AdminConsole(host._admin);
                    EditorBridgeClient editorBridge = new EditorBridgeClient(send, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    BrowserEditorHost editorHost = new BrowserEditorHost(editorBridge, Path.Combine(Paths.ConfigPath, "ALIVE", "editor-cache"), log);
                    host._editorBridge = editorBridge;
                    host._editorHost = editorHost;
                    host._console.OpenEditor = editorHost.OpenInBrowser;
                    host._console.StopEditor = editorHost.Stop;
                    host._console.EditorLine = () => editorHost.Line;

                    AdminClient admin = host._admin;
                    // A deny reply goes to the editor bridge first. If it belongs to an editor
                    // request, the bridge answers it as a 403 and the admin client never sees it.
                    host._session.OnDenyReply = d =>
                    {
                        if (editorBridge.Refused(d.InReplyToSeq, 403, "Only SuperAdmins can use the editor through their game."))
                        {
                            return;
                        }

                        admin.HandleDeny(d);
                    };
                    host._admin.TeleportTo = (x, y, z, rot) => ContentTeleport.Begin(new Vector3((float)x, (float)y, (float)z), string.Empty, log, (float)rot);

                    AdminPlacer placer = new AdminPlacer(host._admin, log);
                    host._placer = placer;
                    host._admin.ToolAnswered = (ok, text) => placer.Answered(ok, text);
                    // Every tool action below runs in the same order: the console is hidden first,
                    // and then the placer starts the chosen placement, move, creature or spawner.
                    host._console.PlaceWithTool = (npcId, label) =>
                    {
                        host._console.Hide();
                        placer.BeginPlace(npcId, label);
                    };
                    host._console.MoveWithTool = (placementId, npcId) =>
                    {
                        host._console.Hide();
                        placer.BeginMove(placementId, npcId);
                    };
                    host._console.GiveHammer = NpcHammer.Give;
                    host._console.SpawnWithTool = creatureId =>
                    {
                        host._console.Hide();
                        placer.BeginCreature(creatureId);
                    };
                    host._console.PlaceSpawnerWithTool = (spawnerId, label) =>
                    {
                        host._console.Hide();
                        placer.BeginSpawner(spawnerId, label);
                    };
                    host._console.MoveSpawnerWithTool = (placementId, spawnerId) =>
                    {
                        host._console.Hide();
                        placer.BeginSpawnerMove(placementId, spawnerId);
                    };
                    host._pictures = new PictureTaker(host._admin.Pictures, log);
                    host._portraits = new PortraitTaker(host._admin.Portraits, log);
                }

                // On Ready, bit 1 of FeatureFlags is read as SuperAdmin for the admin client,
                // editor bridge and console, and bit 4 as whether jobs may be given up. Example:
                // flags 5 give both, and flags 4 give only the give-up choice. The journal and
                // mail are refreshed last.
                host._session.OnReady = ready =>
                {
                    log.Info("ALIVE: session ready " + host.Since() + ".");
                    // Only a rejoin tells the player the link is back; a first connection says
                    // nothing here.
                    if (host._rejoining)
                    {
                        host._rejoining = false;
                        Say("ALIVE is connected again.", "top_left");
                    }

                    host._admin?.SessionReady();
                    if (host._admin != null)
                    {
                        host._admin.SuperAdmin = (ready.FeatureFlags & 1u) != 0u;
                        host._admin.PlatformId = ready.PlatformId;
                    }

                    host._editorBridge?.SessionReady((ready.FeatureFlags & 1u) != 0u);
                    host._shop.SessionReady();
                    host._povBuild.SessionReady(ready.FeatureFlags);
                    bool canGiveUp = (ready.FeatureFlags & 4u) != 0u;
                    host._questLog.CanGiveUpJobs = canGiveUp;
                    host._board.CanGiveUp = canGiveUp;
                    host._console?.OnSessionReady((ready.FeatureFlags & 1u) != 0u);
                    host._questLog.Refresh(true);
                    host._grants.RefreshMail();
                };

                // Flags arriving mid-session matter only to an admin client, and only when bit 1
                // actually changes; then the bridge, the console and the player all hear of it.
                host._session.OnFlags = flags =>
                {
                    bool superAdmin = (flags.FeatureFlags & 1u) != 0u;
                    if (host._admin == null || host._admin.SuperAdmin == superAdmin)
                    {
                        return;
                    }

                    host._admin.SuperAdmin = superAdmin;
                    host._editorBridge?.SuperAdminChanged(superAdmin);
                    host._console?.OnSuperAdminChanged(superAdmin);
                    Say(superAdmin ? "ALIVE: this server now sees you as a SuperAdmin." : "ALIVE: this server no longer sees you as a SuperAdmin.", "top_left");
                };

                // Results go to the editor bridge first. Types 180, 182, 183 and 184 are parsed
                // here and applied to protection, objects, NPC speech and NPC holds. Such a type
                // that fails to parse, and every other type, is offered to each client in turn, so
                // every client sees every such result.
                host._session.OnResult = (type, payload) =>
                {
                    if (host._editorBridge?.Handle(type, payload) ?? false)
                    {
                        return;
                    }

                    // Out values for the parses below; code and why are shared, and nothing reads
                    // them afterwards.
                    ProtectionState protection = default;
                    ObjectsState objects = default;
                    NpcSays says = default;
                    NpcHold hold = default;
                    ErrorCode code = default;
                    string why = default;
                    if (type == 180 && WireMessage.TryParse<ProtectionState>(payload, ProtectionState.Read, out protection, out code, out why))
                    {
                        Seen(type, protection);
                        host._protection.Apply(protection);
                        return;
                    }

                    if (type == 182 && WireMessage.TryParse<ObjectsState>(payload, ObjectsState.Read, out objects, out code, out why))
                    {
                        Seen(type, objects);
                        host._protection.ApplyObjects(objects);
                        return;
                    }

                    if (type == 183 && WireMessage.TryParse<NpcSays>(payload, NpcSays.Read, out says, out code, out why))
                    {
                        Seen(type, says);
                        AliveNpcLife.Say(says);
                        return;
                    }

                    if (type == 184 && WireMessage.TryParse<NpcHold>(payload, NpcHold.Read, out hold, out code, out why))
                    {
                        Seen(type, hold);
                        NpcHolds.Apply(hold);
                        return;
                    }

                    host._player.Handle(type, payload);
                    host._questLog.Handle(type, payload, NowMs);
                    host._grants.Handle(type, payload);
                    host._shop.Handle(type, payload);
                    host._till.Handle(type, payload);
                    host._bank.Handle(type, payload);
                    host._altar.Handle(type, payload);
                    host._board.Handle(type, payload);
                    host._admin?.Handle(type, payload);
                };

                // Errors go to the first place waiting on one: the editor bridge for its own
                // requests, then whichever of board, altar, bank, shop or conversation is open or
                // waiting, in that order, then the journal. The admin client gets an error only
                // when the journal does not take it.
                host._session.OnError = e =>
                {
                    // For the editor, code 6001 is passed on as 429 with a retry hint, and any
                    // other code as 502 naming the server's code.
                    if (host._editorBridge?.Refused(
                            e.InReplyToSeq,
                            e.Code == 6001 ? 429 : 502,
                            e.Code == 6001 ? "Too many requests through your game just now. Try again in a moment." : "The server refused that request (" + e.Code.ToString() + ").") ?? false)
                    {
                        return;
                    }

                    if (host._board.Waiting || host._board.IsOpen)
                    {
                        host._board.HandleError(e);
                        return;
                    }

                    if (host._altar.Waiting || host._altar.IsOpen)
                    {
                        host._altar.HandleError(e);
                        return;
                    }

                    if (host._bank.Waiting || host._bank.IsOpen)
                    {
                        host._bank.HandleError(e);
                        return;
                    }

                    if (host._shop.Waiting || host._shop.IsOpen)
                    {
                        host._shop.HandleError(e);
                        return;
                    }

                    if (host._player.InConversation || host._player.Waiting)
                    {
                        host._player.HandleError(e);
                        return;
                    }

                    if (!host._questLog.HandleError(e, NowMs))
                    {
                        host._admin?.HandleError(e);
                    }
                };

                // Set before patching, because the protection lookup handed to
                // PlaceCreaturePatches.Use below reaches the host through Current.
                Current = host;

                // Counts the patch groups applied and names those that failed. ClientPatches and
                // CreaturePatches sit outside any inner try, so their failure reaches the outer
                // catch and turns ALIVE off; each optional group below fails on its own.
                int patched = 0;
                List<string> off = new List<string>();
                host._harmony.PatchAll(typeof(ClientPatches));
                patched++;
                PovLink.Find(log, "this game");
                PovLink.LeaveAlone("ALIVE_Sentry", pluginGuid, log);
                PovLink.WhenBuildChanges(host._povBuild.Changed, log);
                EliteLink.Patch(host._harmony, log, "this game");
                host._harmony.PatchAll(typeof(CreaturePatches));
                patched++;

                try
                {
                    host._harmony.PatchAll(typeof(CreatureColorPatches));
                    patched++;
                }
                catch (Exception e)
                {
                    off.Add("CreatureColorPatches");
                    log.Failure("ALIVE: creatures' own colours could not be applied in this game build: " + e.Message, e);
                }

                if (role == ClientRole.AdminClient)
                {
                    host._harmony.PatchAll(typeof(PlacerPatches));
                    patched++;
                }

                // protectionOn tells which of the pair failed. Example: if ProtectionPatches
                // applies and PieceShieldPatches throws, only PieceShieldPatches is listed off. If
                // ProtectionPatches throws, PieceShieldPatches is never tried and both are listed.
                bool protectionOn = false;
                try
                {
                    host._harmony.PatchAll(typeof(ProtectionPatches));
                    patched++;
                    protectionOn = true;
                    host._harmony.PatchAll(typeof(PieceShieldPatches));
                    patched++;
                }
                catch (Exception e)
                {
                    if (!protectionOn)
                    {
                        off.Add("ProtectionPatches");
                    }

                    off.Add("PieceShieldPatches");
                    log.Failure("ALIVE: protected places and locks could not be applied in this game build: " + e.Message, e);
                }

                PatchPlantEverything(host._harmony, log);
                // The protection source, the logs and the test for ALIVE's own creatures are
                // handed over before PlaceCreaturePatches is applied. A creature with an
                // AliveCreatureMark or a sentry body passes the test.
                PlaceCreaturePatches.Use(
                    () => Current?.Protection,
                    log,
                    DebugLog.Game,
                    "this game",
                    c => c.GetComponent<AliveCreatureMark>() != null || AliveSentryBody.Of(c) != null,
                    ProtectionPatches.Say);

                try
                {
                    host._harmony.PatchAll(typeof(PlaceCreaturePatches));
                    patched++;
                }
                catch (Exception e)
                {
                    off.Add("PlaceCreaturePatches");
                    log.Warning("ALIVE: protected places cannot hold creatures back in this game build: " + e.Message);
                }

                try
                {
                    host._harmony.PatchAll(typeof(PlaceCreatureBirths));
                    patched++;
                }
                catch (Exception e)
                {
                    off.Add("PlaceCreatureBirths");
                    log.Warning("ALIVE: creatures made inside protected places by ways not seen cannot be removed in this game build: " + e.Message);
                }

                try
                {
                    host._harmony.PatchAll(typeof(ObjectPatches));
                    patched++;
                }
                catch (Exception e)
                {
                    off.Add("ObjectPatches");
                    log.Warning("ALIVE: pieces made objects cannot be shown or used in this game build: " + e.Message);
                }

                try
                {
                    host._harmony.PatchAll(typeof(SentryPatches));
                    patched++;
                }
                catch (Exception e)
                {
                    off.Add("SentryPatches");
                    log.Warning("ALIVE: sentries cannot fight in this game build: " + e.Message);
                }

                try
                {
                    host._harmony.PatchAll(typeof(SentryLoot));
                    patched++;
                }
                catch (Exception e)
                {
                    off.Add("SentryLoot");
                    log.Warning("ALIVE: a sentry's kill may drop loot in this game build: " + e.Message);
                }

                try
                {
                    host._harmony.PatchAll(typeof(PickupPatches));
                    patched++;
                }
                catch (Exception e)
                {
                    off.Add("PickupPatches");
                    log.Warning("ALIVE: could not watch what the player picks up, so gathering steps count one per pick-up. " + e.Message);
                }

                try
                {
                    host._harmony.PatchAll(typeof(HitPatches));
                    patched++;
                }
                catch (Exception e)
                {
                    off.Add("HitPatches");
                    log.Warning("ALIVE: this game build does not show the player's blows, so kills of creatures this game runs may not count. " + e.Message);
                }

                // Example: a player client with every group applied logs 12 of 12, and the admin
                // role adds PlacerPatches for 13 of 13. If only CreatureColorPatches failed, a
                // player client logs 11 of 12 and names it off.
                string groups = patched.ToString(CultureInfo.InvariantCulture) + " of " + (patched + off.Count).ToString(CultureInfo.InvariantCulture) + " patch groups on";
                log.Info("ALIVE ready: " + roleName + " 0.61.0, " + groups + (off.Count > 0 ? " (off: " + string.Join(", ", off) + ")." : "."));
                ClientRunner.Create();
                return host;
            }
            catch (Exception failure)
            {
                // Any failure not caught above turns ALIVE off. It is logged twice, the second
                // line giving the overall outcome, and Current is cleared so no caller finds a
                // half-built host.
                log.Failure("ALIVE: this game build does not expose what ALIVE needs, so ALIVE is off. " + failure.Message, failure);
                log.Failure("ALIVE NOT ready: " + roleName + " 0.61.0 is off for this session: " + failure.Message + ". See the lines above.", null);
                Current = null;
                return null;
            }
        }

        /// <summary>
        /// Runs once per frame. A handshake that has come due is sent first, and the session is
        /// ticked before WatchSession reads its state; the clients are ticked after that. Any
        /// exception goes to LoopFailed, and the finally block sets input blocking on every path, a
        /// failed frame included.
        /// </summary>
        internal void Update()
        {
            try
            {
                long now = NowMs;
                if (!_loopSeen)
                {
                    // The first frame of this host logs that the loop is running, once.
                    _loopSeen = true;
                    _log.Info("ALIVE: client loop running.");
                }

                DayClock.Read();
                // _startAtMs is -1 when no handshake is due; OnPeerAdded sets it to now, and
                // ConnectAgain sets it three seconds ahead. It is cleared before sending, and the
                // per-session log counters reset with it.
                if (_startAtMs >= 0 && now >= _startAtMs)
                {
                    _startAtMs = -1;
                    _sentThisSession = 0;
                    _notFromServerSaid = 0;
                    _log.Info("ALIVE: sending the handshake.");
                    _session.Start(now);
                }

                _session.Tick(now);
                WatchSession(now);
                _questLog.Tick(now);
                _pickups.Tick(now);
                _hits.Tick(now);
                _player.Tick(now);
                _shop.Tick(now);
                _bank.Tick(now);
                _altar.Tick(now);
                _board.Tick(now);

                // A gesture the conversation asked for plays on the NPC body last passed to
                // TalkTo.
                string gesture = _player.TakeGesture();
                if (gesture != null)
                {
                    NpcGesture.Play(_talkingTo, gesture, _log);
                }

                NpcGesture.Tick();
                ContentTeleport.Tick();
                // Lock doors, the NPC check, the build reporter and the panels act only with a
                // Ready session and a character in the world. The NPC check is built on the first
                // such frame.
                if (InTheWorld())
                {
                    LockDoors.Tick();
                }

                if (InTheWorld())
                {
                    (_npcCheck ?? (_npcCheck = new NpcCheck(_log))).Tick(now);
                }

                QuestNotice sound = _questLog.TakeSound();
                if (sound != null)
                {
                    _sounds.Play(sound);
                }

                // Keys and the placer run after the clients' ticks. The placer is told whether the
                // world is up, whether the console is visible and whether any window is open.
                Keys();
                _placer?.Tick(InTheWorld(), _console?.Visible ?? false, UiIsOpen);
                _pictures?.Tick();
                _portraits?.Tick();
                _admin?.Pictures.Tick();
                _editorBridge?.Tick();
                _panels.Tick(InTheWorld(), now);
                _till.Tick(now);
                _shopPanel.Tick(InTheWorld());
                _bankPanel.Tick(InTheWorld());
                _altarPanel.Tick(InTheWorld());
                _boardPanel.Tick(InTheWorld());
                if (InTheWorld())
                {
                    _povBuild.Tick(now);
                }

                // Example: a loop failure at 10000 ms leaves the area failing until a frame after
                // 15000 ms runs to this point without throwing.
                if (_loopArea.Failing && now - _loopFailedAtMs > QuietMs)
                {
                    _loopArea.Ok();
                }
            }
            catch (Exception e)
            {
                LoopFailed(e);
            }
            finally
            {
                // Input is taken only while in the world with one of ALIVE's windows open, and
                // released otherwise.
                HoldInput(InTheWorld() && UiIsOpen);
            }
        }

        /// <summary>
        /// The game's loop threw inside ALIVE: the failure is logged, the
        /// session is dropped and ALIVE stays off until the next join.
        /// </summary>
        private void LoopFailed(Exception e)
        {
            // Every failure is stamped and reported, and the session is abandoned with no
            // handshake or rejoin pending, so WatchSession will not reconnect. Only the first
            // failure since the last join closes the windows and tells the player.
            _loopFailedAtMs = NowMs;
            _loopArea.Failed(e);
            _startAtMs     = -1;
            _rejoining     = false;
            _wasReady      = false;
            _session.Abandon();
            if (_loopStopped) return;
            _loopStopped   = true;

            // And no client window keeps drawing once the game's loop is gone.
            CloseEverythingSafely();
            try
            {
                // The message is guarded so a failure while showing it cannot escape Update's
                // catch.
                Say("ALIVE stopped in this game and is off until you join again. Its log says why.", "center");
            }
            catch (Exception) { /* a session is gone; the log already says why */ }
        }

        /// <summary>
        /// Watches the session between goodbyes: a link dropped by a logout
        /// goes back through the handshake on its own, and anything that ends
        /// the session closes the player's windows.
        /// </summary>
        private void WatchSession(long now)
        {
            // While Ready, the first frame seen stamps _readyAtMs; after that, the rejoins used
            // are forgotten once the session has stayed Ready past RejoinForgetMs. Example: Ready
            // at 20000 ms with two tries used, the count returns to 0 on a frame after 620000 ms.
            ClientState state = _session.State;
            if (state == ClientState.Ready)
            {
                if (!_wasReady)
                {
                    _wasReady = true;
                    _readyAtMs = now;
                }
                else if (_rejoinTries > 0 && now - _readyAtMs > RejoinForgetMs)
                {
                    // Ten minutes of connection behind it: the allowance of
                    // rejoins starts over.
                    _rejoinTries = 0;
                }

                return;
            }

            // Leaving Ready closes every window, whatever the reason; only a Closed state with
            // goodbye code 2 starts a rejoin.
            if (_wasReady)
            {
                _wasReady = false;
                CloseEverything();
                if (state == ClientState.Closed
                    && _session.LastGoodbye == 2)
                {
                    ConnectAgain(now);
                }
                return;
            }

            // Only a rejoin whose handshake has already gone out is watched.
            if (!_rejoining || _startAtMs >= 0)
            {
                return;
            }

            // The rejoin's handshake went unanswered: try again.
            if (state == ClientState.TimedOut)
            {
                ConnectAgain(now);
                return;
            }

            // The server refused the rejoin.
            if (state == ClientState.Failed)
            {
                _rejoining = false;
            }
        }

        private void ConnectAgain(long now)
        {
            // A rejoin needs a known server uid, a running ZNet and tries left. Example: a third
            // lost link in a row, with no ten-minute Ready stretch between them, still rejoins; a
            // fourth gives up and leaves ALIVE off. Timed-out rejoins count toward the limit too.
            if (_serverUid != 0 && ZNet.instance != null && _rejoinTries < MaxRejoinTries)
            {
                _rejoinTries++;
                _rejoining = true;
                // After a wait, so the handshake does not go out on a link
                // that is still down.
                _startAtMs = now + RejoinAfterMs;
                _log.Info("ALIVE: the server lost contact with this game's ALIVE; starting a new handshake in 3 s (" + _rejoinTries.ToString(CultureInfo.InvariantCulture) + " of " + MaxRejoinTries.ToString(CultureInfo.InvariantCulture) + ").");
                Say("ALIVE lost contact with the server and is connecting again.", "top_left");
            }
            else
            {
                _rejoining = false;
                _log.Warning("ALIVE: lost contact with the server's ALIVE and could not connect again; ALIVE is off until the next join.");
                Say("ALIVE is off until you join the server again: it lost contact and could not connect.", "top_left");
            }
        }

        /// <summary>
        /// Said, at most once every few seconds, when the player asks for
        /// something ALIVE could not give.
        /// </summary>
        private void SayWhyNot()
        {
            // Silent when there is no character or the session is Ready. The first matching case
            // picks the message: loop stopped, rejoin pending, still connecting, timed out,
            // refused, and otherwise off until the next join.
            if (Player.m_localPlayer == null || _session.State == ClientState.Ready) return;
            long now = NowMs;
            // Example: with calls at 5000 and 7000 ms only the first speaks, and a call at 8000 ms
            // speaks again.
            if (now - _whyNotAtMs < RejoinAfterMs) return;
            _whyNotAtMs = now;
            string says = _loopStopped
                ? "ALIVE stopped in this game and is off until you join again. Its log says why."
                : _rejoining && _startAtMs >= 0
                    ? "ALIVE lost contact with the server and is connecting again."
                    : _session.State == ClientState.Connecting || _session.State == ClientState.New || _session.State == ClientState.Handshake
                        ? "ALIVE is still connecting to the server. Try again in a moment."
                        : _session.State == ClientState.TimedOut
                            ? "This server does not answer ALIVE, so NPCs, shops and quests are off here."
                            : _session.State == ClientState.Failed
                                ? "The server refused ALIVE on this connection."
                                : "ALIVE is off until you join the server again.";

            Say(says, "top_left");
        }

        /// <summary>
        /// Closes every window ALIVE put up and forgets what the session had
        /// sent, when the session or the game's loop stops under them.
        /// </summary>
        private void CloseEverything()
        {
            // SuperAdmin is dropped too, so OnGUI stops drawing protection until the next OnReady
            // sets it again. _talkingTo is cleared so no gesture lands on the old NPC.
            _console?.Hide();
            _placer?.Cancel(null);
            if (_admin != null) _admin.SuperAdmin = false;
            _editorBridge?.SessionEnded();

            _panels?.HideAll();
            _player?.Leave();
            _talkingTo = null;
            NpcGesture.Release();
            NpcHolds.Clear();
            _shop?.Clear();
            _shopPanel?.Hide();
            _bank?.Clear();
            _bankPanel?.Hide();
            _altar?.Clear();
            _altarPanel?.Hide();
            _board?.Clear();
            _povBuild?.Clear();
            _boardPanel?.Hide();
            _till?.Clear();
            _questLog?.Clear();
            _grants?.Clear();
            _hits?.Clear();
            _protection.Clear();
        }

        /// <summary>
        /// Used where the caller must not throw, as in LoopFailed; a failure is reported to its own
        /// area instead.
        /// </summary>
        private void CloseEverythingSafely()
        {
            try
            {
                CloseEverything();
                _closeArea.Ok();
            }
            catch (Exception e)
            {
                _closeArea.Failed(e);
            }
        }

        /// <summary>
        /// Talking to an NPC, asked for from where it stands. Returns whether
        /// the request left.
        /// </summary>
        internal bool TalkTo(string npcId, GameObject body = null)
        {
            // An empty id is refused silently. Outside the world the player is told why, and under
            // an open ALIVE window nothing happens. A true return means the talk request was
            // handed to the player client.
            if (string.IsNullOrEmpty(npcId)) return false;
            if (!InTheWorld())
            {
                SayWhyNot();
                return false;
            }

            // No conversation opens under one of ALIVE's windows.
            if (UiIsOpen)
            {
                return false;
            }

            // Any gesture held on a previous NPC is released, and the body is kept for later
            // gestures and for NpcGone.
            NpcGesture.Release();
            _talkingTo = body;
            _log.Info("ALIVE: asking to talk to " + npcId + ".");
            // The shop and bank are told to expect a reply before the talk request is made.
            _shop.Expect();
            _bank.Expect();
            _player.Talk(npcId, 0);
            return true;
        }
        internal static bool InWorldNow => Current?.InTheWorld() ?? false;

        /// <summary>
        /// The body ALIVE is talking with is gone: the conversation with it
        /// ends and the player is told why.
        /// </summary>
        internal void NpcGone(GameObject body, string why)
        {
            // The conversation ends only when the vanished body is the one being talked to and a
            // conversation is open; any other body is ignored.
            if (body == null || _talkingTo != body || !_player.InConversation)
            {
                return;
            }

            _player.Leave();
            Player local = Player.m_localPlayer;
            if (local != null) local.Message(MessageHud.MessageType.Center, why);
        }

        /// <summary>
        /// Plant Everything takes plants down with its own removal check, which
        /// knows nothing of ALIVE's protection; when that check is found, ALIVE's
        /// protection is added after it.
        /// </summary>
        private static void PatchPlantEverything(Harmony harmony, DebugMirrorLog log)
        {
            // The other mod's type is looked up by name, and when it is absent nothing is patched
            // or logged. When it is present, a postfix from ProtectionPatches runs after its
            // CanRemove. Any failure is only a warning, and ALIVE stays on.
            try
            {
                System.Type removal = AccessTools.TypeByName("Advize_PlantEverything.PieceRemovalPatches+PlayerRemovePiece");
                if (removal == null)
                {
                    return;
                }
                MethodInfo gate = AccessTools.Method(removal, "CanRemove", PieceAndPlayer);
                if (gate == null)
                {
                    log.Warning("ALIVE: this Plant Everything has no CanRemove(Piece, Player), so its plants can be taken down inside protected places.");
                    return;
                }
                harmony.Patch(
                    original: gate,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ProtectionPatches), nameof(ProtectionPatches.PlantEverythingCanRemove))));
                log.Info("ALIVE: Plant Everything's taking down of its plants asks ALIVE's protected places and locks too.");
            }
            catch (Exception e)
            {
                log.Warning("ALIVE: Plant Everything's plants can be taken down inside protected places (" + e.Message + ").");
            }
        }

        /// <summary>
        /// A sentry's kill, reported to the server.
        /// </summary>
        internal void SentryKilled(Character creature)
        {
            // Skipped without a valid network view or a Ready session. Example: a ZDOID with
            // UserID 12 and ID 345 is sent as "12:345" with the creature's prefab name, as a
            // request that is not a mutation.
            ZNetView view = creature == null ? null : creature.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || _session.State != ClientState.Ready) return;
            string uid = zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture);
            _session.Request(new SentryKill { Uid = uid, Prefab = Utils.GetPrefabName(creature.gameObject) }, false);
            if (DebugLog.Game.On(DebugArea.Sentries))
            {
                DebugLog.Game.Write(DebugArea.Sentries, Utils.GetPrefabName(creature.gameObject) + " " + uid + " killed by a sentry; no drops, and the server is told");
            }
        }

        /// <summary>
        /// A blow the player dealt to a creature, kept for the hit reports.
        /// </summary>
        internal void HurtCreature(ZDOID id)
        {
            // Blows count only with a Ready session; the creature's id takes the same "user:id"
            // form that UidOf builds.
            if (_hits == null || _session.State != ClientState.Ready) return;
            string uid = id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
            _hits.Hit(uid, NowMs);
        }

        /// <summary>
        /// A blow a tamed creature dealt to a creature, kept for the hit
        /// reports.
        /// </summary>
        internal void TameHurtCreature(ZDOID creature, ZDOID tame)
        {
            if (_hits == null || _session.State != ClientState.Ready) return;
            // Both the struck creature and the tame are sent in "user:id" form with the current
            // time.
            _hits.TameHit(UidOf(creature), UidOf(tame), NowMs);
        }

        /// <summary>
        /// Example: UserID 7 and ID 42 give "7:42", formatted with the invariant culture.
        /// </summary>
        private static string UidOf(ZDOID id)
        {
            return id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Something the player picked up, kept for the pickup reports.
        /// </summary>
        internal void PickedUp(string uid, string prefab, int stack)
        {
            // Forwarded with the current time; unlike the blow reports, no session check is made
            // here.
            _pickups?.PickedUp(uid, prefab, stack, NowMs);
        }

        /// <summary>
        /// Using an altar, asked for from where it stands.
        /// </summary>
        internal bool UseAltar(ulong placementId)
        {
            // Id 0 is refused. The other checks and their order match TalkTo, and the result is
            // whatever AltarClient.Open returns.
            if (placementId == 0) return false;
            if (!InTheWorld())
            {
                SayWhyNot();
                return false;
            }
            if (UiIsOpen) return false;
            _log.Info("ALIVE: asking about altar #" + placementId.ToString(CultureInfo.InvariantCulture) + ".");
            return _altar.Open(placementId);
        }

        /// <summary>
        /// Reading a job board, asked for from where it stands.
        /// </summary>
        internal bool UseBoard(uint objectId)
        {
            // The same checks as UseAltar, for a job board's object id.
            if (objectId == 0) return false;
            if (!InTheWorld())
            {
                SayWhyNot();
                return false;
            }
            if (UiIsOpen) return false;
            _log.Info("ALIVE: reading job board #" + objectId.ToString(CultureInfo.InvariantCulture) + ".");
            return _board.Open(objectId);
        }

        /// <summary>
        /// The quest tracker's settings, forwarded to and from the journal's
        /// panel.
        /// </summary>
        internal bool TrackerEnabled
        {
            // Before the panels exist, the getters report defaults: tracker on, centre (0.9, 0.6),
            // scale 1. Values set then are dropped.
            get => _panels?.TrackerEnabled ?? true;
            set { if (_panels != null) _panels.TrackerEnabled = value; }
        }

        internal Vector2 TrackerCenter
        {
            get => _panels?.TrackerCenter ?? new Vector2(0.9f, 0.6f);
            set { if (_panels != null) _panels.TrackerCenter = value; }
        }

        internal float TrackerScale
        {
            get => _panels?.TrackerScale ?? 1f;
            set { if (_panels != null) _panels.TrackerScale = value; }
        }

        /// <summary>
        /// The quest sounds and their volume, forwarded to the player of
        /// those sounds.
        /// </summary>
        internal bool SoundEnabled
        {
            // With no sound player, the getters report sound on at volume 0.5, and values set then
            // are dropped.
            get => _sounds?.Enabled ?? true;
            set { if (_sounds != null) _sounds.Enabled = value; }
        }

        internal float SoundVolume
        {
            get => _sounds?.Volume ?? 0.5f;
            set { if (_sounds != null) _sounds.Volume = value; }
        }

        /// <summary>
        /// The tracker's anchor, given back when someone moves it.
        /// </summary>
        internal Action<Vector2> TrackerMoved { get; set; }

        /// <summary>
        /// 'Pay from Bank' at the shop: forwarded to and from the shop.
        /// </summary>
        internal bool PayFromBank
        {
            get => _shop?.PayFromBank ?? false;
            // The setter hands the value to the shop's Remembered rather than writing PayFromBank
            // directly.
            set => _shop?.Remembered(value);
        }

        /// <summary>
        /// The shop window switched 'Pay from Bank'.
        /// </summary>
        internal Action<bool> PayFromBankChanged { get; set; }

        /// <summary>
        /// Drawn on every GUI event. The deny modal is drawn even outside the world; everything
        /// else needs a Ready session and a character.
        /// </summary>
        internal void OnGUI()
        {
            _modal.Draw();

            // Windows belong to the world: the title screen and a quit game
            // keep none of the console's or the journal's toggles.
            if (!InTheWorld())
            {
                _panels?.CloseJournal();
                _console?.Hide();
                return;
            }

            Event key = Event.current;
            if (key != null && key.type == EventType.KeyDown)
            {
                // A key press is handled when no text field holds the keyboard, or when it is a
                // key that may still act while one does: closing the console, closing the journal
                // or opening the console. Escape goes to Close and any other key to Handle; a key
                // that is taken is marked used for the rest of the GUI pass.
                if (!Typing() || ClosesTheConsole(key.keyCode) || ClosesTheJournal(key.keyCode) || OpensTheConsole(key.keyCode))
                {
                    bool took = key.keyCode == KeyCode.Escape
                        ? Close()
                        : Handle(key.keyCode);
                    if (took) key.Use();
                }
            }

            // The cursor is free while one of ALIVE's windows is up.
            if (UiIsOpen)
            {
                Cursor.visible   = true;
                Cursor.lockState = CursorLockMode.None;
            }

            // Nothing the console or the placer draws may change what the
            // rest of the frame paints, on the success path or on the way out
            // of one that was cut short.
            Matrix4x4 savedMatrix = GUI.matrix;
            GUISkin   savedSkin   = GUI.skin;
            try
            {
                _console?.Draw();
                if (_consoleArea.Failing && NowMs - _consoleFailedAtMs > QuietMs) _consoleArea.Ok();
            }
            catch (ExitGUIException)
            {
                // ExitGUIException is how Unity ends a GUI pass early, so it is passed on rather
                // than reported as a failure.
                throw;
            }
            catch (Exception e)
            {
                // A failed console draw restores the matrix and skin saved above and stamps the
                // time, so the area recovers only after QuietMs with no new failure.
                _consoleFailedAtMs = NowMs;
                DrawFailed(_consoleArea, e, savedMatrix, savedSkin);
            }

            try
            {
                _placer?.Draw();
                if (_placerArea.Failing && NowMs - _placerFailedAtMs > QuietMs) _placerArea.Ok();
            }
            catch (ExitGUIException)
            {
                throw;
            }
            catch (Exception e)
            {
                _placerFailedAtMs = NowMs;
                DrawFailed(_placerArea, e, savedMatrix, savedSkin);
            }

            // Protection is drawn only for a SuperAdmin holding the NPC hammer.
            if (_admin != null && _admin.SuperAdmin && NpcHammer.Held() != null)
            {
                ProtectionDrawing.Draw(_protection);
            }
        }

        /// <summary>
        /// Hands a lock its key items: the first use asks, a second use
        /// within a few seconds sends the hand-over to the server.
        /// </summary>
        internal void HandOver(LockItem lockItem, string ask)
        {
            // A null lock is ignored, and too few key items only explains the shortfall. Otherwise
            // the first use arms the lock, and a second use of the same lock within 8 game seconds
            // sends the hand-over. Example: uses at 100 s and 105 s send it; uses at 100 s and 110
            // s arm the lock again.
            if (lockItem == null)
            {
                return;
            }

            int carried = new GameTill().Carried(lockItem.KeyItem);
            if (carried < lockItem.KeyCount)
            {
                // Example: a lock wanting 3 of an item while 1 is carried says so and sends
                // nothing.
                ProtectionPatches.Say(lockItem.Message + " It wants " + lockItem.KeyCount.ToString() + " " + ProtectionPatches.ItemName(lockItem.KeyItem) + "; you carry " + carried.ToString() + ".");
                return;
            }

            if (_askedLock == lockItem.Id && Time.time - _askedAt < 8f)
            {
                _askedLock = 0;
                _log.Info("ALIVE: handing over the key for lock #" + lockItem.Id.ToString() + ".");
                // A request id of 0 means nothing went out, which is reported as no connection;
                // the lock is disarmed either way.
                if (_session.Request(new LockHandOverRequest { LockId = lockItem.Id }, true) == 0)
                {
                    ProtectionPatches.Say("Not connected to this server's ALIVE.");
                }
                return;
            }

            _askedLock = lockItem.Id;
            _askedAt = Time.time;
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, ask + " Use it again to hand it over.");
            }
        }

        /// <summary>
        /// The banner style shows the text through the game's biome banner, with the second line at
        /// 55% size. If the banner is unavailable or throws, a plain message follows. Only exactly
        /// "top_left" shows at the top left; every other style shows in the center.
        /// </summary>
        private static void Greet(string text, string line, string style)
        {
            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            if (string.Equals(style, "banner", StringComparison.Ordinal)
                && MessageHud.instance != null
                && BiomeBanner != null)
            {
                try
                {
                    BiomeBanner.Invoke(MessageHud.instance, new object[] { line.Length > 0 ? text + "\n<size=55%>" + line + "</size>" : text, false });
                    return;
                }
                catch (Exception)
                {
                    // Gone or changed: the player is still greeted.
                }
            }

            string message = line.Length > 0 ? text + "\n" + line : text;
            MessageHud.MessageType shows = string.Equals(style, "top_left", StringComparison.Ordinal)
                ? MessageHud.MessageType.TopLeft
                : MessageHud.MessageType.Center;
            player.Message(shows, message);
        }

        /// <summary>
        /// The console and journal keys, read in the game's Update pass.
        /// </summary>
        private void Keys()
        {
            // Three readers are asked about the console key. Outside the world, a press only
            // explains why the console cannot open.
            string consoleSeen = _console == null ? string.Empty : ConsoleKeySeen();
            bool consoleIsOnScreen = consoleSeen.Length > 0;
            if (consoleIsOnScreen)
            {
                _consoleSeen = consoleSeen;
            }

            if (!InTheWorld())
            {
                if (consoleIsOnScreen) Refused(string.Empty);
                return;
            }

            if (!_worldSaid)
            {
                _worldSaid = true;
                _log.Info("ALIVE: in the world " + Since() + "; ALIVE's keys work from now.");
            }

            KeyCode consoleKey = AliveInput.KeyOf("alive_console");
            // When the console key types no character, only the game's own text fields block it;
            // when it does type one, any keyboard holder blocks it, including a mod's IMGUI text
            // box. Example: an F1 toggle works while another mod's text box has focus, and a
            // letter key would not.
            string blocked         = consoleKey != KeyCode.None && !Types(consoleKey) ? GameTyping() : KeyboardHolder();
            bool   typing          = blocked.Length > 0;

            // A press acts when nothing blocks it or when it closes the visible console; a blocked
            // press while the console is hidden is explained through Refused.
            if (consoleIsOnScreen && (!typing || ClosesTheConsole(consoleKey)))
            {
                Act("alive_console");
            }
            else if (consoleIsOnScreen && !(_console?.Visible ?? false))
            {
                Refused(blocked);
            }

            bool journalIsOpen = _panels.JournalOpen;
            // While the journal is open, the raw key and device readers count as well, and only
            // the game's own text fields block closing it. A refused close is logged at most once
            // a second.
            bool journalSaysFromThisPass = AliveInput.Pressed("alive_journal")
                || (journalIsOpen && (AliveInput.KeyDown("alive_journal") || AliveInput.DeviceKeyDown("alive_journal")));
            string journalCannotAct = journalIsOpen ? GameTyping() : blocked;
            if (journalSaysFromThisPass && journalCannotAct.Length == 0)
            {
                Act("alive_journal");
            }
            else if (journalSaysFromThisPass && journalIsOpen && Time.unscaledTime - _journalRefusalAt > 1f)
            {
                // A refusal to close the window the player is looking at.
                _journalRefusalAt = Time.unscaledTime;
                _log.Info("ALIVE: the journal key did not close the journal, because " + journalCannotAct + " has the keyboard.");
            }
        }

        private bool ClosesTheConsole(KeyCode key)
        {
            // True only with the console visible and a console key that types nothing.
            return (_console?.Visible ?? false) && key != KeyCode.None && key == AliveInput.KeyOf("alive_console") && !Types(key);
        }

        /// <summary>
        /// The console's toggle opens it while none of the game's own text
        /// fields has the keyboard, if that key types nothing.
        /// </summary>
        private static bool OpensTheConsole(KeyCode key)
        {
            return key != KeyCode.None && key == AliveInput.KeyOf("alive_console") && !Types(key) && GameTyping().Length == 0;
        }

        private bool ClosesTheJournal(KeyCode key)
        {
            // Closing the journal needs only that none of the game's own text fields has the
            // keyboard.
            return _panels.JournalOpen && key != KeyCode.None && key == AliveInput.KeyOf("alive_journal") && GameTyping().Length == 0;
        }

        /// <summary>
        /// Which of the game's own text fields has the keyboard, or empty.
        /// </summary>
        private static string GameTyping()
        {
            // An error while asking the game counts as nothing typing.
            try
            {
                if (Chat.instance != null && Chat.instance.HasFocus()) return "the chat";
                if (Console.IsVisible()) return "the game's console";
                if (TextInput.IsVisible()) return "a text box";
                if (Minimap.InTextInput()) return "a map pin's name";
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Whether a key types a character: printable ASCII or the keypad.
        /// </summary>
        private static bool Types(KeyCode key)
        {
            // Example: KeyCode.A (97) and Keypad5 (261) type; F1 (282) and Escape (27) do not.
            int code = (int)key;
            return (code >= 32 && code <= 126) || (code >= 256 && code <= 272);
        }

        /// <summary>
        /// Restores the GUI state a failed draw left behind and reports the
        /// failure.
        /// </summary>
        private static void DrawFailed(GuardedArea area, Exception e, Matrix4x4 matrix, GUISkin skin)
        {
            GUI.matrix = matrix;
            GUI.skin   = skin;
            area.Failed(e);
        }

        /// <summary>
        /// Which reader saw the console key this pass, for the log, or empty.
        /// </summary>
        private static string ConsoleKeySeen()
        {
            // Checked in this order, so the first reader that saw the press is the one named.
            if (AliveInput.Pressed("alive_console")) return "the game's buttons";
            if (AliveInput.KeyDown("alive_console")) return "the key itself";
            if (AliveInput.DeviceKeyDown("alive_console")) return "the keyboard device";
            return string.Empty;
        }

        private bool Handle(KeyCode key)
        {
            // This is the OnGUI route; it labels the console press so that Act's log line says it
            // came through the window layer.
            if (!InTheWorld() || key == KeyCode.None) return false;
            if (_console != null && key == AliveInput.KeyOf("alive_console"))
            {
                _consoleSeen = "the window layer";
                return Act("alive_console");
            }
            return key == AliveInput.KeyOf("alive_journal") && Act("alive_journal");
        }

        private bool Act(string button)
        {
            // A second call for the same button within one frame returns false, so a press read by
            // both Keys and OnGUI acts only once.
            if (_inputFrame == Time.frameCount && string.Equals(_inputButton, button, StringComparison.Ordinal))
            {
                return false;
            }

            _inputFrame  = Time.frameCount;
            _inputButton = button;

            if (string.Equals(button, "alive_console", StringComparison.Ordinal))
            {
                // Console presses within 0.25 s of the last toggle are swallowed and still count
                // as taken when a console exists. The log line gives the key, the reader that saw
                // it and, when the console opens, where it is.
                if (Time.unscaledTime - _consoleAt < 0.25f)
                {
                    return _console != null;
                }
                _consoleAt = Time.unscaledTime;
                if (_console == null) return false;
                _console.Toggle();
                _log.Info("ALIVE: the admin console " + (_console.Visible ? "opened" : "closed")
                    + " (" + AliveInput.KeyOf("alive_console").ToString() + ", seen through " + (_consoleSeen.Length > 0 ? _consoleSeen : "the game's buttons") + ")"
                    + (_console.Visible ? "; " + _console.Where() : string.Empty)
                    + ", " + Since() + ".");
                _consoleSeen = string.Empty;
                return true;
            }

            // The journal toggles only when no console, placer choice, conversation, or shop,
            // bank, altar or board window is open. Within 0.25 s of the last toggle, the press is
            // taken without toggling.
            if (!string.Equals(button, "alive_journal", StringComparison.Ordinal)
                || (_console?.Visible ?? false)
                || (_placer?.Choosing ?? false)
                || _player.InConversation
                || _shop.IsOpen
                || _bank.IsOpen
                || _altar.IsOpen
                || _board.IsOpen)
            {
                return false;
            }

            if (Time.unscaledTime - _journalAt < 0.25f)
            {
                return true;
            }
            _journalAt = Time.unscaledTime;
            _panels.ToggleJournal();
            return true;
        }

        /// <summary>
        /// Escape closes one thing per press, in this order: the placer's choice or carried item,
        /// shop, bank, altar, board, conversation, journal, the console's popup, then the console
        /// itself. It returns false when nothing was open, which leaves the key unused.
        /// </summary>
        private bool Close()
        {
            if (_placer != null && (_placer.Choosing || _placer.Carrying))
            {
                _placer.Cancel(null);
                return true;
            }

            if (_shop.IsOpen)
            {
                _shop.Close();
                return true;
            }

            if (_bank.IsOpen)
            {
                _bank.Close();
                return true;
            }

            if (_altar.IsOpen)
            {
                _altar.Close();
                return true;
            }

            if (_board.IsOpen)
            {
                _board.Close();
                return true;
            }

            if (_player.InConversation || _player.Waiting || _player.Closing.Length > 0)
            {
                _player.Leave();
                return true;
            }

            if (_panels.JournalOpen)
            {
                _panels.CloseJournal();
                return true;
            }

            if (_console?.Visible != true) return false;
            if (_console.ClosePopup()) return true;    // the popup first, under one keypress each, like the window above it
            _console.Hide();
            return true;
        }

        private void HoldInput(bool wanted)
        {
            // Example: a frame that wants input while input is already held calls nothing. If
            // blocking throws, the flag returns to false, so the next frame that wants input tries
            // again.
            if (wanted == _holdingInput) return;
            _holdingInput = wanted;
            try
            {
                Jotunn.Managers.GUIManager.BlockInput(wanted);
            }
            catch (Exception e)
            {
                _holdingInput = false;
                _log.Warning("ALIVE: could not take the input for its window: " + e.Message);
            }
        }

        private bool InTheWorld()
        {
            try
            {
                // Needs a Ready session and a local character; any exception reads as not in the
                // world.
                return _session.State == ClientState.Ready && Player.m_localPlayer != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool Typing()
        {
            return KeyboardHolder().Length > 0;
        }

        /// <summary>
        /// What holds the keyboard, or empty: a text box in a mod's IMGUI
        /// window, one of the game's own text fields, or a focused input
        /// field selected in the event system.
        /// </summary>
        private static string KeyboardHolder()
        {
            try
            {
                // Checked in order: an IMGUI control with keyboard focus, the game's own text
                // fields, then a focused input field on the event system's selected object. That
                // field is found by a type name containing "InputField", so any such component
                // counts.
                if (GUIUtility.keyboardControl != 0) return "a text box in a mod's window";
                if (Chat.instance != null && Chat.instance.HasFocus()) return "the chat";
                if (Console.IsVisible()) return "the game's console";
                if (TextInput.IsVisible()) return "a text box";
                if (Minimap.InTextInput()) return "a map pin's name";

                UnityEngine.EventSystems.EventSystem events = UnityEngine.EventSystems.EventSystem.current;
                GameObject selected = events == null ? null : events.currentSelectedGameObject;
                if (selected == null) return string.Empty;
                foreach (Component behaviour in selected.GetComponents<Component>())
                {
                    if (behaviour != null && behaviour.GetType().Name.Contains("InputField", StringComparison.Ordinal) && Focused(behaviour))
                    {
                        return "the text box '" + selected.name + "'";
                    }
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Whether a selected input field really has the focus, read from its
        /// isFocused property; a field without one counts as focused.
        /// </summary>
        private static bool Focused(Component field)
        {
            // Cached per type, with a missing or non-bool property stored as null. A field counts
            // as focused when there is no such property, when its value is not a bool, or when the
            // value is true.
            Type type = field.GetType();
            if (!FocusedProperty.TryGetValue(type, out PropertyInfo property))
            {
                property = type.GetProperty("isFocused", BindingFlags.Instance | BindingFlags.Public);
                if (property != null && property.PropertyType != typeof(bool)) property = null;
                FocusedProperty[type] = property;
            }
            return property == null || !(property.GetValue(field) is bool owned) || owned;
        }

        private void Refused(string keyboard)
        {
            long now = NowMs;
            // Speaks at most once every three seconds. A held keyboard is named first; with a
            // Ready session and no holder, the line is logged but nothing is shown, since the
            // message is empty.
            if (now - _refusedAtMs < RejoinAfterMs) return;
            _refusedAtMs = now;

            Player player = Player.m_localPlayer;
            string says = keyboard.Length > 0 ? "ALIVE: " + keyboard + " has the keyboard. Press Escape or click outside it, then press the console key again."
                : _session.State == ClientState.Ready ? string.Empty
                : _session.State == ClientState.Connecting || _session.State == ClientState.New || _session.State == ClientState.Handshake ? "ALIVE is still connecting to the server; try again in a moment."
                : _session.State == ClientState.TimedOut ? "ALIVE: this server does not answer ALIVE, so the console is off here."
                : _session.State == ClientState.Failed ? "ALIVE: the server refused ALIVE on this connection."
                : "ALIVE: the connection to the server's ALIVE has ended; rejoin to use the console.";

            _log.Info("ALIVE: the console key was pressed, and the console could not open: session "
                + _session.State + ", character " + (player != null ? "in the world" : "not in the world yet")
                + (keyboard.Length > 0 ? ", keyboard held by " + keyboard : string.Empty) + ", " + Since() + ".");
            if (says.Length > 0 && player != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, says);
            }
        }

        private string Since()
        {
            // Example: 12345 ms after joining reads "12 s after joining", in whole seconds rounded
            // down.
            return _joinedAtMs >= 0 ? ((NowMs - _joinedAtMs) / 1000).ToString(CultureInfo.InvariantCulture) + " s after joining" : "before joining a server";
        }

        internal void OnPeerAdded(ZNetPeer peer)
        {
            ZNet net = ZNet.instance;
            // Only a client acts, and only for the server's peer. The join resets rejoin and
            // failure state, repairs the panels and makes the handshake due now; Update then runs
            // at once, so the handshake goes out in this call instead of on the next frame.
            if (peer == null || net == null || net.IsServer() || !peer.m_server) return;

            _serverUid = peer.m_uid;
            _modal.Hide();
            _log.Info("ALIVE: joined a server (server peer " + peer.m_uid + "); starting the ALIVE handshake.");
            _joinedAtMs   = NowMs;
            _worldSaid    = false;
            _rejoinTries = 0;
            _rejoining     = false;
            _loopStopped   = false;
            _wasReady      = false;
            _panels?.Mend();
            _shopPanel?.Mend();
            _bankPanel?.Mend();
            _altarPanel?.Mend();
            _boardPanel?.Mend();
            _startAtMs = NowMs;
            Update();
        }

        internal void OnPeerRemoved(ZNetPeer peer)
        {
            // Losing the server peer closes every window, releases input and abandons the session,
            // leaving no rejoin pending.
            if (peer == null || !peer.m_server) return;
            _startAtMs = -1;
            _serverUid = 0;
            _rejoining = false;
            _wasReady  = false;
            CloseEverything();
            HoldInput(false);
            _session.Abandon();
        }

        internal void LeftServer()
        {
            // Unlike OnPeerRemoved, leaves the windows alone and swallows any failure.
            try
            {
                _startAtMs     = -1;
                _serverUid     = 0;
                _rejoining     = false;
                _wasReady      = false;
                HoldInput(false);
                _session.Abandon();
            }
            catch (Exception) { /* no session to abandon */ }
        }

        internal bool OnRoutedRpc(ZRpc rpc, ZPackage pkg)
        {
            // Returns true for packages it leaves alone: those too short to hold a method hash at
            // byte 36, and those whose hash is none of ALIVE's three. The read position is put
            // back after the peek.
            if (pkg == null || pkg.Size() < 40)
            {
                return true;
            }

            int restore = pkg.GetPos();
            pkg.SetPos(MethodHashOffset);
            int method = pkg.ReadInt();
            pkg.SetPos(restore);
            if (method != _hashServer && method != _hashPlayer && method != _hashAdmin)
            {
                return true;
            }

            // A package with ALIVE's player or admin hash is claimed but not passed on; only the
            // server hash reaches the session. A package that fails to deserialize is also claimed
            // and dropped.
            ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData();
            try
            {
                data.Deserialize(new ZPackage(pkg.GetArray()));
            }
            catch (Exception)
            {
                return false;
            }

            if (data.m_methodHash != _hashServer)
            {
                return false;
            }

            ZNetPeer from = ZNet.instance == null ? null : _peerByRpc(ZNet.instance, rpc);
            // fromServer holds only when the connection belongs to the server peer and the sender
            // id inside matches that peer's uid. Frames that fail this still reach the session
            // with the flag false, and the first three per session are logged with the reason.
            bool fromServer = from != null && from.m_server && data.m_senderPeerID == from.m_uid;
            if (!fromServer && _notFromServerSaid < 3)
            {
                _notFromServerSaid++;
                _log.Info("ALIVE: the message ALIVE ignored says it is from peer " + data.m_senderPeerID + "; " + (from == null ? "it came on a connection the game does not know"
                    : !from.m_server ? "it came on peer " + from.m_uid + "'s connection, which is not the server's"
                    : "it came on the server's connection (peer " + from.m_uid + ")") + (ZNet.instance != null && data.m_senderPeerID == ZNet.GetUID() ? ", and that peer is this game" : string.Empty) + ".");
            }
            _session.Receive(ExtractFrame(data.m_parameters), fromServer, NowMs);
            return false;
        }

        /// <summary>
        /// Send one ALIVE message to the server peer through the game's RPC layer.
        /// Routed straight at the server peer's uid (never ZRoutedRpc.Broadcast,
        /// which would flood every peer); the RPC travels ordered and reliable.
        /// </summary>
        public void SendToServer(byte[] frame)
        {
            // Without the router a warning is logged, and without a server uid the frame is
            // dropped silently. Only the first three sends of a session are logged.
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null)
            {
                _log.Warning("ALIVE: cannot send - the game's routed RPC is not available.");
                return;
            }

            if (_serverUid == 0)
            {
                return;
            }

            if (_sentThisSession < 3)
            {
                _log.Info("ALIVE: sending " + frame.Length + " bytes to server peer " + _serverUid + " on " + _session.Channel + ".");
            }

            _sentThisSession++;
            router.InvokeRoutedRPC(_serverUid, _session.Channel, new ZPackage(frame));
        }

        /// <summary>
        /// Writes a message read off the connection to the debug log, when
        /// the debug log records that kind of traffic.
        /// </summary>
        private static void Seen(ushort type, object message)
        {
            // Writes nothing when the debug log records no traffic area for this type.
            DebugArea traffic = DebugText.Traffic(DebugLog.Game, type);
            if (traffic != DebugArea.None) DebugLog.Game.Write(traffic, "  read " + MessageTypes.NameOf(type) + " " + DebugText.Of(message));
        }

        public void Dispose()
        {
            // Disposes the editor host and the panels, then removes every patch made under this
            // host's Harmony id; Current is cleared only if it still points at this host.
            _editorHost?.Dispose();
            _panels?.Dispose();
            _shopPanel?.Dispose();
            _bankPanel?.Dispose();
            _altarPanel?.Dispose();
            _boardPanel?.Dispose();
            _harmony.UnpatchSelf();
            if (ReferenceEquals(Current, this)) Current = null;
        }

        private static byte[] ExtractFrame(ZPackage parameters)
        {
            // The parameters start with a little-endian four-byte length, which must equal the
            // rest of the bytes exactly and be at most 8192. Example: 14 bytes starting 10 0 0 0
            // give a 10-byte frame; a prefix of 11 on the same bytes, or fewer than four bytes in
            // all, gives an empty array.
            if (parameters == null) return Array.Empty<byte>();
            byte[] raw = parameters.GetArray();
            if (raw.Length < 4) return Array.Empty<byte>();
            int len = raw[0] | raw[1] << 8 | raw[2] << 16 | raw[3] << 24;
            if (len < 0 || len > 8192 || len != raw.Length - 4) return Array.Empty<byte>();
            byte[] frame = new byte[len];
            Buffer.BlockCopy(raw, 4, frame, 0, len);
            return frame;
        }

        /// <summary>
        /// What a debug report should say about this game: the mod's role and
        /// version with the game's version, then the character and where it
        /// stands, with the session's state.
        /// </summary>
        private static IEnumerable<string> GameSnapshot(ClientRole role)
        {
            // Always yields the version line first, then either the no-character line or the
            // character's name, its position to one decimal and the session state, read through
            // Current.
            string version = "ALIVE " + (role == ClientRole.AdminClient ? "Admin" : "Player") + " 0.61.0; Valheim " + Version.GetVersionString(false);
            yield return version;

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                yield return "no character in the world yet";
                yield break;
            }

            Vector3 where = player.transform.position;
            yield return "character " + player.GetPlayerName() + " at " + where.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + where.y.ToString("0.0", CultureInfo.InvariantCulture) + ", " + where.z.ToString("0.0", CultureInfo.InvariantCulture) + "; " + "ALIVE session " + (Current?._session?.State.ToString() ?? "none");
        }
    }
}
