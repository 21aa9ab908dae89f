/*
 * Runs the ALIVE quest server inside a dedicated game server: Awake checks it is running headless
 * and that the installed files match, then builds the ServerHost and wires its services to the
 * game through delegates that read live game singletons. It also creates the network bridge and
 * session gateway, the world watchers and tills, and applies Harmony patch groups, counting those
 * that fail. Update then drives every watcher each frame and the slower services on 0.25 s, 1 s
 * and 5 s timers. Each step reports success or failure to its own guarded area, and Stop tears the
 * pieces down in reverse dependency order after a failed start or on destroy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ALIVE.Client;
using ALIVE.Core;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Life;
using ALIVE.Core.Places;
using ALIVE.Server.Persistence;
using ALIVE.Server.Platform;
using ALIVE.Server.Rewards;
using ALIVE.Server.Sessions;
using ALIVE.Server.Web;
using ALIVE.Server.World;
using Harmony = HarmonyLib.Harmony;

namespace ALIVE.Server.Adapter
{
    [BepInPlugin("com.calronex.alive.server", "ALIVE Server", "0.61.0")]
    [BepInDependency("com.jotunn.jotunn")]
    [BepInDependency(ALIVE.Core.Content.Mods.PovTerms.PluginId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(EliteLink.PluginId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(PickFix.RunicProduction, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("com.calronex.alive.client.player")]
    [BepInIncompatibility("com.calronex.alive.client.admin")]
    [BepInIncompatibility("net.melralia.alive.server")]
    [BepInIncompatibility("net.melralia.alive.client.player")]
    [BepInIncompatibility("net.melralia.alive.client.admin")]
    public sealed class AliveServerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Null until Awake succeeds; Update, Stop and the wiring delegates all null-check these,
        /// so a failed or skipped start leaves each component absent rather than half made.
        /// </summary>
        private ServerHost? _host;
        private NetBridge? _bridge;
        private CreatureWatch? _creatures;
        private PlayerDeaths? _deaths;
        private WorkWatch? _work;
        private NpcSpawner? _npcs;
        private AliveCreatures? _aliveCreatures;
        private AliveAtlas? _atlas;
        private LockTills? _lockTills;
        private BoardTills? _boardTills;
        private LandCatalogBuilder? _landList;
        private WebEditor? _web;
        private EditorBridge? _editorBridge;
        private Harmony? _harmony;
        /// <summary>
        /// Next realtimeSinceStartup second at which the admin list is read and mail swept; it
        /// starts at 0, so the first Update with a host runs the read at once.
        /// </summary>
        private float _nextRosterRead;
        /// <summary>
        /// Next second for the one-second batch of quest, place, job and life ticks; like the other
        /// timers it starts at 0 and fires on the first frame.
        /// </summary>
        private float _nextObjectiveTick;
        /// <summary>
        /// Next second for the quarter-second tick of NPC talks.
        /// </summary>
        private float _nextTalkTick;
        /// <summary>
        /// One guarded area per subsystem, made in MakeGuard before anything else, so Update can
        /// report to them even when Awake returns early.
        /// </summary>
        private ErrorGuard _guard = null!;
        private GuardedArea _gClock = null!;
        private GuardedArea _gPickFix = null!;
        private GuardedArea _gSessions = null!;
        private GuardedArea _gKills = null!;
        private GuardedArea _gGathering = null!;
        private GuardedArea _gNpcs = null!;
        private GuardedArea _gTalks = null!;
        private GuardedArea _gCreatures = null!;
        private GuardedArea _gAtlas = null!;
        private GuardedArea _gLockTills = null!;
        private GuardedArea _gBoardTills = null!;
        private GuardedArea _gPayments = null!;
        private GuardedArea _gWeb = null!;
        private GuardedArea _gObjectives = null!;
        private GuardedArea _gDialogue = null!;
        private GuardedArea _gDeaths = null!;
        private GuardedArea _gWatch = null!;
        private GuardedArea _gWork = null!;
        private GuardedArea _gPlaces = null!;
        private GuardedArea _gJobs = null!;
        private GuardedArea _gJobTravel = null!;
        private GuardedArea _gLandList = null!;
        private GuardedArea _gLife = null!;
        private GuardedArea _gLifecycle = null!;
        private GuardedArea _gRoster = null!;
        private GuardedArea _gMail = null!;
        /// <summary>
        /// Counts every Harmony patch group attempted, successful or not; failed ones are also
        /// named in _patchGroupsOff, and both go into the ready line.
        /// </summary>
        private int _patchGroups;
        /// <summary>
        /// One instance shared with PlaceCreaturePatches through a delegate; it is refreshed in
        /// place every second, so the patches see current protections without being registered
        /// again.
        /// </summary>
        private readonly ProtectionView _serverPlaces = new ProtectionView();
        private readonly List<string> _patchGroupsOff = new List<string>();
        /// <summary>
        /// Fed both from Update through WatchClock and from the GameHour delegate, so both read the
        /// same smoothed world hour.
        /// </summary>
        private readonly SteadyClock _dayClock = new SteadyClock();
        /// <summary>
        /// The last Steady state that was logged; the clock message is written only when Steady
        /// changes from this value.
        /// </summary>
        private bool _saidClockSteady;

        private void Awake()
        {
            // One log for the whole plugin: it writes to the BepInEx logger and mirrors into the
            // server debug log.
            DebugMirrorLog server = new DebugMirrorLog(new BepInExLog(Logger), DebugLog.Server);
            // Made before the batch-mode check, because Update calls the guard areas on every
            // frame whether or not the rest of the plugin started.
            MakeGuard(server);
            // A game client is not in batch mode, so there the plugin only warns and stays idle
            // with every component null.
            if (!UnityEngine.Application.isBatchMode)
            {
                Logger.LogWarning("ALIVE Server is the dedicated-server mod and does nothing in a game client. Install ALIVE Player or ALIVE Admin instead.");
                return;
            }
            // Carries settings over from the old plugin id before any Config.Bind below, so the
            // binds read the carried values.
            CarrySettings(server);
            IReadOnlyList<string> oldCopies = OldCopies.Find(Paths.PluginPath, OldCopies.VersionOfFile);
            // Any older ALIVE plugin file found under the plugins folder stops the start, with the
            // ready line saying why.
            if (oldCopies.Count > 0)
            {
                Logger.LogError(OldCopies.Refusal("ALIVE Server", "0.61.0", oldCopies));
                SayNotReady("an older copy of ALIVE is in BepInEx/plugins");
                return;
            }
            // ALIVE.Core must report exactly the same version string as this plugin, compared
            // ordinally; any other value stops the start.
            if (!string.Equals(AliveCoreVersion.Value, "0.61.0", StringComparison.Ordinal))
            {
                Logger.LogError("ALIVE Server 0.61.0 was installed with ALIVE.Core " + AliveCoreVersion.Value
                    + ". The files come from different releases; reinstall ALIVE Server so they match. ALIVE is not starting.");
                SayNotReady("ALIVE Server 0.61.0 was installed with ALIVE.Core " + AliveCoreVersion.Value + ", files of different releases");
                return;
            }
            PickFix.Apply(server);
            NpcProp.Register(server);
            // Everything from here is inside one try: an exception anywhere logs the error, prints
            // a not-ready line and runs Stop, so a partial start is torn down.
            try
            {
                SecurityOptions security = ReadSecurityOptions();
                KillOptions killOptions = ReadKillOptions();
                // Both job pay settings are read once at start, so a change in the config file
                // takes effect on the next start.
                JobPayOptions pay = new JobPayOptions
                {
                    PayCoinAsItems = Config.Bind("Jobs", "PayCoinAsItems", true,
                        "A job's Coin is paid as real coins into the player's pack (mailed when the pack is full), not into their ALIVE bank. Off: into the bank, as before "
                        + "0.61. Only jobs taken from boards; other quests pay as before.").Value,
                    CoinItem = Config.Bind("Jobs", "CoinItem", "Coins",
                        "The item a job's Coin is paid as when PayCoinAsItems is on: the game's own coin unless another item is named here.").Value
                };
                _host = ServerHost.Start(Path.Combine(Paths.ConfigPath, "ALIVE"), server, SystemClock.Instance, killOptions, pay);
                _bridge = NetBridge.Create(server);
                // NetBridge.Create returns null when it cannot hook the game's networking; nothing
                // else can work then, so the host already started is stopped again.
                if (_bridge is null)
                {
                    SayNotReady("the game's networking has changed and ALIVE's could not be set up");
                    Stop();
                    return;
                }
                // The attestation folder shipped beside the plugin DLL; with no directory name the
                // path becomes just "attestation".
                _host.ShippedAttestation = Path.Combine(Path.GetDirectoryName(Info.Location) ?? string.Empty, "attestation");
                // The gateway is made from the bridge and the security options, and is handed back
                // to the bridge so incoming messages reach it.
                SessionGateway gateway = _host.CreateGateway(_bridge, security, server, SystemClock.Instance, new CryptoRandom());
                gateway.PlayerNameOf = peerId => ZNet.instance?.GetPeer(peerId)?.m_playerName;
                // A peer that cannot be found counts as in the world; a found peer counts only
                // once it has a character, so a player still loading returns false.
                gateway.InWorld = peerId =>
                {
                    ZNetPeer? peer = ZNet.instance?.GetPeer(peerId);
                    return peer is null || !peer.m_characterID.IsNone();
                };
                _bridge.Gateway = gateway;
                _creatures = new CreatureWatch(_host.Kills, gateway, server);
                _deaths = new PlayerDeaths(gateway, _host.Watch);
                _work = new WorkWatch(_host.Work, gateway, server);
                _host.World = new GameWorld(gateway);
                // Pictures a quest or dialogue names are checked against the game's own catalogues, like a shop's items.
                _host.QuestViews.ItemName = GameCatalog.ItemName;
                // A picture name is known when it is either a scene prefab or an item prefab;
                // while both catalogues are missing, no name is known.
                _host.PictureUploads.KnownPrefab = name => (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) != null)
                    || (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(name) != null);
                // The reverse of KnownPrefab: while ObjectDB is not loaded every item name is
                // accepted, and only once it loads are unknown names refused.
                _host.Grants.ItemExists = name => ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(name) != null;
                // Returns null until both the environment and the network exist; otherwise it
                // feeds the shared day clock a fresh sample and returns the clock's KnownHour.
                _host.Shops.GameHour = () =>
                {
                    if (EnvMan.instance == null || ZNet.instance == null) return null;
                    _dayClock.See(ZNet.instance.GetTimeSeconds(), EnvMan.instance.m_dayLengthSec, UnityEngine.Time.realtimeSinceStartup);
                    return _dayClock.KnownHour;
                };
                _host.Shops.GameDay = () => GameDay();
                // Gates and conditions use the same hour and day delegates as shops, so every
                // service agrees on the time of day.
                _host.Gates.GameHour = _host.Shops.GameHour;
                _host.Gates.GameDay = _host.Shops.GameDay;
                // World seconds come straight from the network clock, or null before the world is
                // up.
                _host.Lifecycle.WorldSeconds = () => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : (double?)null;
                _host.Jobs.Morning = () => GameMorning();
                _host.Jobs.ThingName = GameCatalog.ThingName;
                // The setting is read once here and is also reported in the ready line.
                _host.Travel.PayOnlyDistanceCovered = Config.Bind("Jobs", "PayOnlyDistanceCovered", true,
                    "A delivery job pays for the distance the player carried it on foot, by boat or by mount; portals do not count, and the posted pay is the most it can pay. "
                    + "Off: every delivery pays its posted pay in full, as before 0.61.").Value;
                _host.Conditions.GameHour = _host.Shops.GameHour;
                // Returns null while the zone system is absent, so callers can tell "not known
                // yet" from a key that is not set.
                _host.Conditions.WorldKey = key => ZoneSystem.instance == null ? (bool?)null : ZoneSystem.instance.GetGlobalKey(key);
                _host.Reputation.TellPlayers = Config.Bind("Reputation", "TellPlayers", true,
                    "Tell a player when their reputation with a person or a place changes: \"Reputation with Fort Alpha +2 (now 14)\". Off: it changes without a word.").Value;
                // Gives the item type name of an item prefab, or null when ObjectDB, the prefab or
                // its ItemDrop is missing.
                _host.Shops.ItemTypeOf = name =>
                {
                    UnityEngine.GameObject? prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
                    ItemDrop? drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                    return drop == null ? null : Enum.GetName(typeof(ItemDrop.ItemData.ItemType), drop.m_itemData.m_shared.m_itemType);
                };
                // Built with the host's placements and store; the four Life texts come from the
                // NPC life service, which in turn asks the spawner where each NPC is.
                _npcs = new NpcSpawner(_host.Placements, _host.Store, server)
                {
                    Away = _host.Shops.AwayWhileShut,
                    Life = _host.Life.PlanText,
                    Life2 = _host.Life.PlanTimetableText,
                    Life3 = _host.Life.PlanWaysText,
                    Life4 = _host.Life.PlanSidesText
                };
                _host.Life.Where = _npcs.Where;
                // The next three checks share a pattern: a peer with no known platform id gets
                // false, otherwise the answer depends on whether its client is at least the
                // version the named feature needs.
                _npcs.Lives = peer =>
                {
                    string? platformId = gateway.PlatformIdOf(peer);
                    return platformId != null && gateway.ClientAtLeast(platformId, PlaceService.LifeSince);
                };
                _npcs.LivesFully = peer =>
                {
                    string? platformId = gateway.PlatformIdOf(peer);
                    return platformId != null && gateway.ClientAtLeast(platformId, NpcLife.TimetableSince);
                };
                _npcs.Fights = peer =>
                {
                    string? platformId = gateway.PlatformIdOf(peer);
                    return platformId != null && gateway.ClientAtLeast(platformId, SentryKills.Since);
                };
                // Assigned after the spawner exists, because the host's sentry lookup is the
                // spawner's own.
                _host.SentryNow = _npcs.Sentry;
                // Returns the item type and skill type names of an item, each an empty string when
                // the enum has no name for the value, or null when the item has no ItemDrop.
                _host.ItemInfo = name =>
                {
                    UnityEngine.GameObject? prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
                    ItemDrop? drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                    if (drop == null) return null;
                    ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                    return (Enum.GetName(typeof(ItemDrop.ItemData.ItemType), shared.m_itemType) ?? string.Empty,
                        Enum.GetName(typeof(Skills.SkillType), shared.m_skillType) ?? string.Empty);
                };
                _creatures.SentryKilled = _host.SentryKills.Killed;
                // Must exist before BiomeDrops, which is given it to work out which items each
                // biome offers shops.
                _landList = new LandCatalogBuilder(_host.Lands, server);
                BiomeDrops biomes = new BiomeDrops(_host.Lands, _landList, server);
                _host.Shops.BiomeItems = biomes.For;
                // The creature service's world is this object, which is also passed below as the
                // altars of the game tills.
                _aliveCreatures = new AliveCreatures(_host, gateway, server);
                _host.Creatures.World = _aliveCreatures;
                ReadCreatureLimits();
                PlaceService places = _host.Places;
                // The atlas reads the place service's locked objects each time it asks and reports
                // gone objects back to it; it is made before the web editor, which receives it.
                _atlas = new AliveAtlas(_host.Paths.Web, gateway, server)
                {
                    Watched = () => places.LockedObjects,
                    Gone = places.ObjectGone
                };
                _host.Places.Objects = _atlas;
                _host.Places.BoardPieces = new BoardPieces(server);
                _lockTills = new LockTills(_host.Places, server);
                _boardTills = new BoardTills(_host.Jobs, server);
                // Till payments go through one port that combines NPC tills with the altar, lock
                // and board tills made above.
                _host.Payments.Port = new GameTills(_npcs, server) { Altars = _aliveCreatures, Locks = _lockTills, Boards = _boardTills };
                _harmony = new Harmony("com.calronex.alive.server");
                // These two groups are patched outside PatchServerGame, so an exception here
                // reaches the outer catch and stops the whole plugin.
                _harmony.PatchAll(typeof(NetPatches));
                _patchGroups++;
                _harmony.PatchAll(typeof(CatalogSources));
                _patchGroups++;
                _host.Pov = PovLink.Find(server, "this server");
                PovLink.LeaveAlone("ALIVE_Sentry", "com.calronex.alive.server", server);
                _host.EliteHere = EliteLink.Here;
                EliteLink.Patch(_harmony, server, "this server");
                // The server game's protections are applied once here and then refreshed each
                // second in Update.
                _serverPlaces.Apply(_host.Places.ForServerGame());
                ALIVE.Client.PlaceCreaturePatches.Use(() => _serverPlaces, server, DebugLog.Server, "the server's game", null, null);
                SentryKills kills = _host.SentryKills;
                // Sentry deaths seen in the server's own game are reported to the host's sentry
                // kill record with "the server" as the source.
                ServerSentryDeaths.Use((uid, prefab) =>
                {
                    kills.Told(uid, prefab, "the server");
                }, server);
                // Each group below goes through PatchServerGame: a failure only disables that
                // group, logs what will not work, and the start goes on.
                PatchServerGame(typeof(ALIVE.Client.PlaceCreaturePatches), "protected places cannot hold back the creatures this server's own game runs",
                    server);
                PatchServerGame(typeof(ALIVE.Client.PlaceCreatureBirths), "creatures made inside protected places by ways not seen cannot be removed in this server's own game",
                    server);
                PatchServerGame(typeof(ALIVE.Client.PieceShieldPatches), "protected places and locks cannot keep the pieces this server's own game owns from damage",
                    server);
                PatchServerGame(typeof(ALIVE.Client.CreaturePatches), "ALIVE's creatures run by this server's own game are as their base", server);
                PatchServerGame(typeof(ServerSentryDeaths), "a sentry's kill in this server's own game drops loot and counts", server);
                PatchServerGame(typeof(ALIVE.Client.SentryLoot), "a sentry's kill in this server's own game drops loot when its body fades", server);
                // The tame patches are applied only when the kill settings make tames count.
                if (_host.Kills.TamesCount)
                {
                    TameWatch.Use(_host.Kills, server);
                    PatchServerGame(typeof(TameWatch), "a tame's blow in this server's own game cannot be seen, so there it counts for nobody's job", server);
                }
                PatchServerGame(typeof(LiveSpawners), "a live spawner's lists cannot be read, so made-up jobs know only the creatures on the game's spawner prefab", server);
                ServerSentrySides.Use(server);
                PatchServerGame(typeof(ServerSentrySides), "the wild animals this server's own game runs go for sentries", server);

                server.Info("ALIVE network: listening on ALIVE.c2s.player and ALIVE.c2s.admin.");
                // Runs after the atlas and gateway are ready, since the editor and its game bridge
                // use both.
                StartWebEditor(server, gateway);
                DebugLog.Server.Version = "0.61.0";
                _host.StartDebug();
                PackLoadResult? packs = _host.Content.Current;
                // Summarises the start: versions, content packs published and quarantined, patch
                // groups and those off, key security and kill settings, editor state, and the web
                // port, or 0 when the editor is not listening.
                Logger.LogInfo(ReadyLine.Of("0.61.0", _host.Store.SchemaVersion,
                    packs?.Published.Count ?? 0, packs?.Quarantined.Count ?? 0, _patchGroups, _patchGroupsOff,
                    security.SameReleaseOnly, killOptions.RequireHit, security.Attestation.ToString(),
                    _editorBridge != null, _web is not null && _web.Listening ? _web.Port : 0,
                    (_host.Store as SqliteAliveStore)?.LastBackup,
                    killOptions.TamesCountForJobs, _host.Travel.PayOnlyDistanceCovered));
            }
            catch (Exception error)
            {
                Logger.LogError("ALIVE Server could not start and is disabled for this session: " + error);
                SayNotReady(error.Message);
                Stop();
            }
        }

        /// <summary>
        /// Logs a not-ready line carrying this version and the reason.
        /// </summary>
        private void SayNotReady(string why) => Logger.LogError(ReadyLine.Not("0.61.0", why));

        private void MakeGuard(DebugMirrorLog log)
        {
            // The guard takes its time from NetBridge.NowMs; each area below is named in plain
            // words for the messages it logs.
            _guard = new ErrorGuard(log, () => NetBridge.NowMs) { Explain = SqliteAliveStore.LockedBy };
            _gClock = _guard.Area("the world's clock");
            _gPickFix = _guard.Area("the pick fix");
            _gSessions = _guard.Area("sessions");
            _gKills = _guard.Area("kill credit");
            _gGathering = _guard.Area("gathering and crafting");
            _gNpcs = _guard.Area("NPCs in the world");
            _gTalks = _guard.Area("talks between NPCs");
            _gCreatures = _guard.Area("ALIVE's creatures");
            _gAtlas = _guard.Area("the world map");
            _gLockTills = _guard.Area("locks' tills");
            _gBoardTills = _guard.Area("boards' drop boxes");
            _gPayments = _guard.Area("till payments");
            _gWeb = _guard.Area("the web editor");
            _gObjectives = _guard.Area("quests: places reached");
            _gDialogue = _guard.Area("conversations");
            _gDeaths = _guard.Area("quests: players' deaths");
            _gWatch = _guard.Area("quests: the world around players");
            _gWork = _guard.Area("quests: gathering");
            _gPlaces = _guard.Area("places");
            _gJobs = _guard.Area("job boards");
            _gJobTravel = _guard.Area("job travel");
            _gLandList = _guard.Area("the land list");
            _gLife = _guard.Area("NPC life");
            _gLifecycle = _guard.Area("quests over time");
            _gRoster = _guard.Area("the admin list");
            _gMail = _guard.Area("the mail");
        }

        /// <summary>
        /// Counts the group before trying it, so the total includes failures; a failing group's
        /// type name is recorded and its consequence logged as a warning instead of being thrown.
        /// </summary>
        private void PatchServerGame(Type patches, string otherwise, DebugMirrorLog log)
        {
            _patchGroups++;
            try
            {
                _harmony?.PatchAll(patches);
            }
            catch (Exception error)
            {
                _patchGroupsOff.Add(patches.Name);
                log.Warning("ALIVE: " + otherwise + " (" + error.Message + ").");
            }
        }

        /// <summary>
        /// Samples the world time into the shared day clock and logs only when the clock switches
        /// between steady and racing, and only when network debug logging is on.
        /// </summary>
        private void WatchClock(float now)
        {
            if (EnvMan.instance == null || ZNet.instance == null) return;
            _dayClock.See(ZNet.instance.GetTimeSeconds(), EnvMan.instance.m_dayLengthSec, now);
            if (_dayClock.Steady == _saidClockSteady) return;
            _saidClockSteady = _dayClock.Steady;
            if (!DebugLog.Server.On(DebugArea.Network)) return;
            // The hour can run past a day; it is folded into minutes of one day, so 25.5 gives
            // 1530 % 1440 = 90 minutes and prints "01:30".
            if (_dayClock.Hour is double hour)
            {
                int minutes = (int)(hour * 60) % 1440;
                DebugLog.Server.Write(DebugArea.Network, "the world's clock reads " + (minutes / 60).ToString("00", CultureInfo.InvariantCulture)
                    + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture) + "; opening hours and NPCs' days go by it");
            }
            else
            {
                DebugLog.Server.Write(DebugArea.Network, "the world's time is racing (a night slept through, or the clock set); opening hours go by the hour it was until it keeps its pace");
            }
        }

        /// <summary>
        /// Each step has its own try and guard area, so one subsystem throwing does not stop the
        /// others later in the same frame.
        /// </summary>
        private void Update()
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            try { WatchClock(now); _gClock.Ok(); } catch (Exception e) { _gClock.Failed(e); }
            try
            {
                // The pick fix order is checked only while the network is up.
                if (ZNet.instance != null) PickFix.CheckOrder();
                _gPickFix.Ok();
            }
            catch (Exception e) { _gPickFix.Failed(e); }
            try { _bridge?.Update(now); _gSessions.Ok(); } catch (Exception e) { _gSessions.Failed(e); }
            try { _creatures?.Update(now); _gKills.Ok(); } catch (Exception e) { _gKills.Failed(e); }
            try { _work?.Update(now); _gGathering.Ok(); } catch (Exception e) { _gGathering.Failed(e); }
            try { _npcs?.Update(now); _gNpcs.Ok(); } catch (Exception e) { _gNpcs.Failed(e); }
            // Talks tick at most every 0.25 s; the host is copied to a local so the delegate uses
            // the instance seen on this frame.
            if (_host != null && now >= _nextTalkTick)
            {
                _nextTalkTick = now + 0.25f;
                ServerHost host = _host;
                _gTalks.Run(() => host.Talks.Tick());
            }
            try { _aliveCreatures?.Update(now); _gCreatures.Ok(); } catch (Exception e) { _gCreatures.Failed(e); }
            try { _atlas?.Update(now); _gAtlas.Ok(); } catch (Exception e) { _gAtlas.Failed(e); }
            try { _lockTills?.Update(now); _gLockTills.Ok(); } catch (Exception e) { _gLockTills.Failed(e); }
            try { _boardTills?.Update(now); _gBoardTills.Ok(); } catch (Exception e) { _gBoardTills.Failed(e); }
            try { _landList?.Update(now); _gLandList.Ok(); } catch (Exception e) { _gLandList.Failed(e); }
            try { _host?.Payments.Tick(); _gPayments.Ok(); } catch (Exception e) { _gPayments.Failed(e); }
            // The web editor handles up to 8 queued items per frame, then the game-connection
            // bridge ticks.
            try { _web?.Pump(8); _editorBridge?.Tick(); _gWeb.Ok(); } catch (Exception e) { _gWeb.Failed(e); }
            // The one-second batch runs in this order, each step under its own guard area.
            if (_host != null && now >= _nextObjectiveTick)
            {
                _nextObjectiveTick = now + 1f;
                ServerHost host = _host;
                _gObjectives.Run(() => host.Objectives.Tick());
                _gDialogue.Run(() => host.Dialogue.Sweep());
                _gDeaths.Run(() => _deaths?.Tick());
                _gWatch.Run(() => host.Watch.Tick());
                _gWork.Run(() => host.Work.Tick());
                // After the place service ticks, its view for the server game is reapplied into
                // the shared protection view the creature patches read.
                _gPlaces.Run(() => { host.Places.Tick(); _serverPlaces.Apply(host.Places.ForServerGame()); });
                _gJobs.Run(() => host.Jobs.Tick());
                _gJobTravel.Run(() => host.Travel.Tick());
                _gLife.Run(() => host.Life.Tick());
                _gLifecycle.Run(() => host.Lifecycle.Tick());
            }
            // The roster timer is advanced before the network check, so a missing network is tried
            // again only after another 5 s.
            if (_host is null || now < _nextRosterRead)
            {
                return;
            }
            _nextRosterRead = now + 5f;
            ZNet? net = ZNet.instance;
            if (net is null)
            {
                return;
            }
            ReadRosterAndSweepMail(_host, net);
        }

        /// <summary>
        /// A failing read of the admin list is passed on as null rather than thrown; the mail sweep
        /// runs on the same 5 s timer.
        /// </summary>
        private void ReadRosterAndSweepMail(ServerHost host, ZNet net)
        {
            List<string>? ids = null;
            try { ids = net.GetAdminList(); } catch (Exception) { ids = null; }
            _gRoster.Run(() => host.Roster.Update(ids, "adminlist.txt"));
            _gMail.Run(() => host.Grants.Sweep());
        }

        /// <summary>
        /// Unity calls this when the plugin object is destroyed; after a failed start Stop has
        /// already run once, and the cleared fields leave only the static shutdown calls to repeat.
        /// </summary>
        private void OnDestroy()
        {
            Stop();
        }

        /// <summary>
        /// Web and Harmony go first so no patch or request reaches components being stopped; the
        /// network bridge is shut down before the host it feeds is disposed.
        /// </summary>
        private void Stop()
        {
            _editorBridge = null;
            _web?.Dispose();
            _web = null;
            _harmony?.UnpatchSelf();
            _harmony = null;
            _creatures?.Stop();
            _work?.Stop();
            _work = null;
            _creatures = null;
            _npcs?.Stop();
            _npcs = null;
            _aliveCreatures?.Stop();
            _aliveCreatures = null;
            _atlas?.Stop();
            _atlas = null;
            _lockTills = null;
            _boardTills = null;
            _landList = null;
            NetBridge.Shutdown();
            _bridge = null;
            _host?.Dispose();
            _host = null;
            DebugLog.Server.Dispose();
        }

        /// <summary>
        /// The editor object is made when either the local listener or the route through admins'
        /// games is on; with both off it is never created.
        /// </summary>
        private void StartWebEditor(DebugMirrorLog log, SessionGateway gateway)
        {
            ConfigEntry<bool> webEnabled = Config.Bind("WebEditor", "Enabled", false,
                "Serve the browser quest editor to a browser on this machine (127.0.0.1 only). Open BepInEx/config/ALIVE/web/open-editor.html to use it.");
            ConfigEntry<int> webPort = Config.Bind("WebEditor", "Port", 2460,
                new ConfigDescription("The port the browser editor listens on, on 127.0.0.1 only.",
                    new AcceptableValueRange<int>(1024, 65535)));
            ConfigEntry<bool> throughGame = Config.Bind("WebEditor", "ThroughAdminsGames", true,
                "Let SuperAdmins (adminlist.txt) use the browser editor on their own PC: they open it from the admin console (F6), and their game carries what it "
                + "asks on the connection it already has. Nothing new listens on the server. Changes are recorded as theirs.");
            // Also returns when no host exists, since the editor is built from the host's paths
            // and content.
            if (_host is null || (!webEnabled.Value && !throughGame.Value))
            {
                return;
            }
            try
            {
                _web = WebEditor.Create(_host.Paths, _host.Content, log);
                _web.Catalog = () => GameCatalog.Read(log);
                _web.CatalogStamp = GameCatalog.Stamp;
                _web.WorldName = () => ZNet.instance == null ? null : ZNet.instance.GetWorldName();
                _web.Pictures = _host.Pictures;
                _web.Host = _host;
                _web.Atlas = _atlas;
            }
            catch (Exception error)
            {
                Logger.LogError("ALIVE web editor: could not be made ready: " + error.Message);
                _web = null;
                return;
            }
            // A failed listen is only logged: the editor object stays, so the route through
            // admins' games can still use it.
            if (webEnabled.Value)
            {
                try
                {
                    _web.Listen(webPort.Value, new CryptoRandom());
                }
                catch (Exception error)
                {
                    Logger.LogError("ALIVE web editor: could not start on port " + webPort.Value + ": " + error.Message);
                }
            }
            if (!throughGame.Value)
            {
                return;
            }
            try
            {
                // The bridge carries editor requests over players' existing game sessions and is
                // registered on the gateway.
                EditorBridge bridge = new EditorBridge(_web, gateway, log, () => NetBridge.NowMs);
                bridge.Register(gateway);
                // The existing session-ended handler is kept and called first, then the bridge is
                // told, so neither listener replaces the other.
                Action<string>? ended = gateway.SessionEnded;
                gateway.SessionEnded = platformId => { ended?.Invoke(platformId); bridge.SessionEnded(platformId); };
                _editorBridge = bridge;
                log.Info("ALIVE web editor: SuperAdmins can open it on their own PC, through their game (admin console, F6).");
            }
            catch (Exception error)
            {
                Logger.LogError("ALIVE web editor: the editor through admins' games could not start: " + error.Message);
                _editorBridge = null;
            }
        }

        /// <summary>
        /// Reads the global and per-zone creature caps into the host's creature service; values
        /// outside the ranges given are limited by the config entries.
        /// </summary>
        private void ReadCreatureLimits()
        {
            if (_host is null)
            {
                return;
            }
            ConfigEntry<int> maxAlive = Config.Bind("Creatures", "MaxAlive", 60,
                new ConfigDescription("Most ALIVE creatures (from spawn points, altars, quests and conversations, and admins' Admin Tools) alive on the server at once.",
                    new AcceptableValueRange<int>(1, 500)));
            ConfigEntry<int> maxPerZone = Config.Bind("Creatures", "MaxPerZone", 12,
                new ConfigDescription("Most ALIVE creatures alive in one 64 m part of the world at once.",
                    new AcceptableValueRange<int>(1, 100)));
            _host.Creatures.MaxTotal = maxAlive.Value;
            _host.Creatures.MaxPerZone = maxPerZone.Value;
        }

        /// <summary>
        /// Reads the kill-credit settings into one options object that is passed to
        /// ServerHost.Start; a far lifetime of 0 counts a creature's death at once.
        /// </summary>
        private KillOptions ReadKillOptions()
        {
            ConfigEntry<double> minObservedLifetimeSeconds = Config.Bind("Kills", "MinObservedLifetimeSeconds", 20d,
                new ConfigDescription(
                    "How long the server must have watched a creature that first appeared right beside a player (where a spawn command puts one) before its death can count toward a quest.",
                    new AcceptableValueRange<double>(0d, 300d)));
            ConfigEntry<double> minObservedLifetimeFarSeconds = Config.Bind("Kills", "MinObservedLifetimeFarSeconds", 0d,
                new ConfigDescription(
                    "The same wait for a creature first seen farther away than SpawnedBesideMetres: one that walked in or was already there. 0 counts it at once.",
                    new AcceptableValueRange<double>(0d, 300d)));
            ConfigEntry<double> spawnedBesideMetres = Config.Bind("Kills", "SpawnedBesideMetres", 12d,
                new ConfigDescription("A creature first seen closer than this to a player may have been spawned there, and waits MinObservedLifetimeSeconds.",
                    new AcceptableValueRange<double>(0d, 60d)));
            ConfigEntry<double> creditRadiusMetres = Config.Bind("Kills", "CreditRadiusMetres", 60d,
                new ConfigDescription("A player must be this close to a death for it to count for them.",
                    new AcceptableValueRange<double>(5d, 200d)));
            ConfigEntry<int> killsPerMinute = Config.Bind("Kills", "KillsPerMinute", 20,
                new ConfigDescription("Most kills of one creature type one player is credited for per minute.",
                    new AcceptableValueRange<int>(1, 600)));
            ConfigEntry<int> populationCeiling = Config.Bind("Kills", "PopulationCeiling", 30,
                new ConfigDescription("Most live creatures of one type the server will believe in one zone.",
                    new AcceptableValueRange<int>(1, 500)));
            ConfigEntry<bool> onlyThoseWhoHurtIt = Config.Bind("Kills", "OnlyThoseWhoHurtIt", true,
                "A kill counts only for players near who hurt the creature. Off: for every player near, as before 0.60.3.");
            ConfigEntry<bool> tamesCountForJobs = Config.Bind("Kills", "TamesCountForJobs", true,
                "A kill by a tamed creature that follows a player counts for that player's open jobs for the creature, and for nothing else. Off: a tame's kill counts only for a "
                + "player who also hurt the creature, as in 0.60.3. With OnlyThoseWhoHurtIt off this does nothing: every player near is credited for every kill, a tame's included, on story quests too.");
            return new KillOptions
            {
                RequireHit = onlyThoseWhoHurtIt.Value,
                TamesCountForJobs = tamesCountForJobs.Value,
                MinObservedLifetimeSec = minObservedLifetimeSeconds.Value,
                MinObservedLifetimeFarSec = minObservedLifetimeFarSeconds.Value,
                SpawnedBesideMetres = spawnedBesideMetres.Value,
                CreditRadius = creditRadiusMetres.Value,
                KillsPerMinute = killsPerMinute.Value,
                PopulationCeiling = populationCeiling.Value
            };
        }

        /// <summary>
        /// Moves the settings file of the older plugin id to this id; a null answer means there was
        /// nothing to carry, otherwise the config is reloaded so later binds see the carried
        /// values.
        /// </summary>
        private void CarrySettings(DebugMirrorLog log)
        {
            try
            {
                string? said = SettingsCarry.FromOldId(Path.GetDirectoryName(Config.ConfigFilePath) ?? string.Empty, "net.melralia.alive.server", "com.calronex.alive.server");
                if (said is null)
                {
                    return;
                }
                Config.Reload();
                log.Info("ALIVE: " + said);
            }
            catch (Exception error)
            {
                log.Warning("ALIVE: could not carry over the settings of net.melralia.alive.server.cfg (" + error.Message
                    + "); ALIVE starts from its default settings. Copy that file to com.calronex.alive.server.cfg by hand to keep them.");
            }
        }

        /// <summary>
        /// Reads the join and client-check settings; the check time is clamped to 5 to 120 seconds
        /// and turned into milliseconds, so 15 becomes 15000.
        /// </summary>
        private SecurityOptions ReadSecurityOptions()
        {
            ConfigEntry<AttestationMode> attestation = Config.Bind("Security", "AttestationMode", AttestationMode.Audit,
                "Checks that players' ALIVE client files are an unmodified release. Off, Audit (log only; recommended for the first weeks) or Enforce (refuse mismatches).");
            ConfigEntry<bool> strictBuilds = Config.Bind("Security", "StrictBuilds", false,
                "With Enforce: also refuse ALIVE client versions this server has no copy of (its own release's ship with it, in its attestation folder; add others under BepInEx/config/ALIVE/attestation).");
            ConfigEntry<bool> requireAliveClient = Config.Bind("Security", "RequireAliveClient", true,
                "Disconnect players who join without an ALIVE client mod. Turn off to let them play without ALIVE features.");
            ConfigEntry<int> clientCheckSeconds = Config.Bind("Security", "ClientCheckSeconds", 15,
                new ConfigDescription("How long a joining player has, once loaded into the world, to show an ALIVE client mod before RequireAliveClient disconnects them. ALIVE clients answer within about a second of loading; the extra time covers slow connections.",
                    new AcceptableValueRange<int>(5, 120)));
            ConfigEntry<PluginPolicyMode> pluginPolicyMode = Config.Bind("Security", "PluginPolicyMode", PluginPolicyMode.Audit,
                "What to do with other BepInEx plugins players report. Off, Audit (log only), Denylist or Allowlist. Rules are managed by SuperAdmins.");
            ConfigEntry<bool> sameReleaseOnly = Config.Bind("Security", "SameReleaseOnly", true,
                "Admit only players whose ALIVE client is this server's own release. Anyone else is told which version to install. (0.60.3, the owner: \"only the most current build\".)");
            return new SecurityOptions
            {
                SameReleaseOnly = sameReleaseOnly.Value,
                Attestation = attestation.Value,
                StrictBuilds = strictBuilds.Value,
                RequireAliveClient = requireAliveClient.Value,
                HelloTimeoutMs = Math.Min(120, Math.Max(5, clientCheckSeconds.Value)) * 1000L,
                Plugins = new PluginPolicy { Mode = pluginPolicyMode.Value }
            };
        }

        /// <summary>
        /// Counts whole days shifted back by 0.12 of a day, so the morning count rolls over later
        /// than GameDay: with 1800 s days, at 3700 s the day is floor(2.055) = 2 but the morning is
        /// floor(1.935) = 1.
        /// </summary>
        private static long? GameMorning()
        {
            // Null while the environment or the network is missing, or when the day length is not
            // positive, which also keeps the division below from using zero.
            if (EnvMan.instance == null || ZNet.instance == null || EnvMan.instance.m_dayLengthSec <= 0) return null;
            return (long)Math.Floor(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec - 0.12);
        }

        /// <summary>
        /// The number of whole days of world time; for example, 3600 s with 1800 s days gives day
        /// 2.
        /// </summary>
        private static long? GameDay()
        {
            if (EnvMan.instance == null || ZNet.instance == null || EnvMan.instance.m_dayLengthSec <= 0) return null;
            return (long)Math.Floor(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec);
        }
    }
}
