/*
 * Builds the server's core and wires its services together. Start creates the folders, opens the
 * storage, reloads content, checks the audit trail and reconciles balances. It then constructs
 * each service and links them by assigning delegates and properties, because many services call
 * one another and can only be joined once each exists. CreateGateway later attaches a session
 * gateway: it hooks session start and end, registers request handlers, points push callbacks at
 * the gateway and starts the quest notifier. Dispose releases the notifier and the long-lived
 * services, with the store last. A few static helpers turn published definitions into warning
 * lines for the admin tool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content;
using ALIVE.Core.Content.Creatures;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Mods;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Content.Shops;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Admin;
using ALIVE.Server.Authority;
using ALIVE.Server.Content;
using ALIVE.Server.Economy;
using ALIVE.Server.Jobs;
using ALIVE.Server.Persistence;
using ALIVE.Server.Platform;
using ALIVE.Server.Quests;
using ALIVE.Server.Rewards;
using ALIVE.Server.Runtime;
using ALIVE.Server.Sessions;
using ALIVE.Server.Shops;
using ALIVE.Server.Tills;
using ALIVE.Server.Web;
using ALIVE.Server.World;

namespace ALIVE.Server;

/// <summary>
/// The headless core of the server.
/// <para>
/// Building this opens the database, verifies the audit trail, loads and validates the content
/// and reconciles every player's balance. The transport sits on top of it: each host builds its
/// own <see cref="SessionGateway"/> around the same host.
/// </para>
/// </summary>
public sealed class ServerHost : IDisposable
{
    /// <summary>
    /// Private, so Start is the only way to build a host. It only stores the services it is given,
    /// except TurnIns, which it builds here from the quest engine, store, content and placements.
    /// </summary>
    private ServerHost(AlivePaths paths, IAliveStore store, ContentService content, AdminRoster roster, Authorizer authorizer, LedgerService ledger, QuestEngine quests, QuestViews questViews, DialogueRuntime dialogue, KillCredit kills, NpcPlacements placements, GrantService grants, QuestRewardPayer rewards, ShopService shops, TillPayments payments, BankService bank, QuestObjectives objectives, QuestLifecycle lifecycle, QuestGates gates, EffectRunner effects, ConditionEvaluator conditions, QuestWatch watch, QuestWork work)
    {
        Work = work;
        Watch = watch;
        Conditions = conditions;
        Lifecycle = lifecycle;
        Gates = gates;
        Effects = effects;
        Objectives = objectives;
        Shops = shops;
        Payments = payments;
        Bank = bank;
        Grants = grants;
        Rewards = rewards;
        Kills = kills;
        Placements = placements;
        TurnIns = new QuestTurnIns(quests, store, content, placements);
        Paths = paths;
        Store = store;
        Content = content;
        Roster = roster;
        Authorizer = authorizer;
        Ledger = ledger;
        Quests = quests;
        QuestViews = questViews;
        Dialogue = dialogue;
    }

    /// <summary>
    /// Created by CreateGateway. It is disposed before a replacement is made, and again in Dispose.
    /// </summary>
    private QuestNotifier? _notifier;
    /// <summary>
    /// This field and the next are filled on the first read of Drafts and Notes, from folders under
    /// Paths.
    /// </summary>
    private ContentDrafts? _drafts;
    private StoryNotes? _notes;

    /// <summary>Which builds of Path of Valheiman this server has heard each player's client describe.</summary>
    public PovBuilds PovBuilds { get; } = new();

    /// <summary>The quest step engine.</summary>
    public QuestLifecycle Lifecycle { get; }

    /// <summary>
    /// Start feeds it ledger postings and shop trades. The gateway hooks tell it when each player's
    /// session starts and ends.
    /// </summary>
    public QuestWatch Watch { get; }

    /// <summary>
    /// CreateGateway points its Gained callback at the quest notifier and decides, per player,
    /// whether the client reports pickups.
    /// </summary>
    public QuestWork Work { get; }

    /// <summary>
    /// Shared by gates, quest flow, dialogue, shops and places. Many of its lookups, such as
    /// QuestEndingOf, BiomeOf, InPlace and CreatureAlive, are attached in Start once the service
    /// that answers them exists.
    /// </summary>
    public ConditionEvaluator Conditions { get; }

    /// <summary>Which quests each player may be offered.</summary>
    public QuestGates Gates { get; }

    public EffectRunner Effects { get; }

    public ShopService Shops { get; }

    public TillPayments Payments { get; }

    public BankService Bank { get; }

    public GrantService Grants { get; }

    public QuestRewardPayer Rewards { get; }

    /// <summary>Where each NPC stands.</summary>
    public NpcPlacements Placements { get; }

    /// <summary>Reading a quest against what is on this server.</summary>
    public QuestTurnIns TurnIns { get; }

    /// <summary>Where the server's world is. Null until one is set.</summary>
    public IWorldView? World
    {
        // The world lives in Placements. Reading or setting it here reads or sets that same value,
        // so the two cannot differ.
        get => Placements.World;
        set => Placements.World = value;
    }

    /// <summary>Meeting the content's goals: talking to a person and handing items over.</summary>
    public QuestObjectives Objectives { get; }

    /// <summary>The creatures the content names.</summary>
    public CreatureService? Creatures { get; private set; }

    /// <summary>The places and spots the content names.</summary>
    public PlaceService? Places { get; private set; }

    /// <summary>Reputation with each place.</summary>
    public Reputation? Reputation { get; private set; }

    /// <summary>Daily life: where NPCs are at each hour of the game.</summary>
    public NpcLife? Life { get; private set; }

    /// <summary>NPCs talking with each other.</summary>
    public NpcTalks? Talks { get; private set; }

    /// <summary>
    /// These five, like the other nullable services above, are null only while Start is still
    /// wiring. Start assigns each of them before it returns, and CreateGateway relies on that with
    /// the null-forgiving operator.
    /// </summary>
    public JobBoards? Jobs { get; private set; }
    public LandCatalog? Lands { get; private set; }
    public JobPool? JobPool { get; private set; }
    public JobTravel? Travel { get; private set; }
    public JobCounts? JobCounts { get; private set; }

    /// <summary>
    /// Its extra targets come from the job boards and are refreshed when those change. The end of a
    /// session switches test kills off for that player.
    /// </summary>
    public KillCredit Kills { get; }

    /// <summary>What this server knows of Path of Valheiman, or null when it does not have it.</summary>
    public PovFacts? Pov { get; set; }

    public bool EliteHere { get; set; }

    /// <summary>
    /// Whether Path of Valheiman experience can be paid to this player: the server's Path of
    /// Valheiman grants it, and their client has the plugin and is recent enough.
    /// </summary>
    public bool PovXpTo(string platformId) => (Pov?.Has("grant") ?? false)
        && Gateway != null && Gateway.HasPlugin(platformId, PovTerms.PluginId)
        && Gateway.ClientAtLeast(platformId, PovXpSince);

    /// <summary>
    /// Assigned in Start before it returns. The null! initializer leaves it unset only during
    /// wiring.
    /// </summary>
    public SentryKills SentryKills { get; private set; } = null!;

    public Func<long, SentryNow>? SentryNow { get; set; }

    /// <summary>The items the game has, by name.</summary>
    public Func<string, (string Name, string Aliases)?>? ItemInfo { get; set; }

    public DialogueRuntime Dialogue { get; }

    public QuestEngine Quests { get; }

    /// <summary>The per-player read of every quest.</summary>
    public QuestViews QuestViews { get; }

    /// <summary>
    /// Start reconciles it once, before any gateway exists, so no session can post first.
    /// </summary>
    public LedgerService Ledger { get; }

    public AdminRoster Roster { get; }

    public Authorizer Authorizer { get; }

    public AlivePaths Paths { get; }

    /// <summary>The server's own attestation document. Null when none is installed.</summary>
    public string? ShippedAttestation { get; set; }

    /// <summary>The pending content changes the admin tool manages through the server.</summary>
    public ContentDrafts Drafts => _drafts ??= new ContentDrafts(Paths.Drafts);

    /// <summary>The server's own memory of the story.</summary>
    public StoryNotes Notes => _notes ??= new StoryNotes(Paths.StoryMemory);

    /// <summary>
    /// Opened first in Start and disposed last in Dispose. If Start fails after opening it, the
    /// store is disposed at once.
    /// </summary>
    public IAliveStore Store { get; }

    /// <summary>The pictures the server hosts.</summary>
    public WebPictures Pictures { get; private set; } = null!;

    /// <summary>Pictures uploaded by an admin's tool over the game connection.</summary>
    public AdminPictures PictureUploads { get; private set; } = null!;

    /// <summary>The NPCs' face pictures the server hosts.</summary>
    public NpcPortraits Portraits { get; private set; } = null!;

    /// <summary>Editing the content from the admin tool.</summary>
    public ContentAuthoring Authoring { get; private set; } = null!;

    /// <summary>
    /// Built in Start and registered on the gateway in CreateGateway.
    /// </summary>
    public StoryTools Story { get; private set; } = null!;

    /// <summary>The content folder, indexed, validated and assembled.</summary>
    public ContentService Content { get; }

    /// <summary>
    /// Opens the server in <paramref name="root"/>: opens the database, loads and validates the
    /// content, verifies the audit trail and reconciles every balance.
    /// </summary>
    public static ServerHost Start(string root, IAliveLog log, IClock clock, KillOptions? kills = null, JobPayOptions? jobPay = null)
    {
        // Only log is checked here; root is passed to AlivePaths as given.
        if (log is null) throw new ArgumentNullException(nameof(log));

        var paths = new AlivePaths(root);
        // The folders must exist before the database and backups inside them are opened.
        paths.EnsureCreated();
        log.Info($"ALIVE server {AliveCoreVersion.Value} starting in {paths.Root}");

        // Opened outside the try block. If opening itself fails there is nothing to dispose; any
        // failure after this point reaches the catch, which disposes it.
        var store = SqliteAliveStore.Open(paths.Database, new StoreOpenOptions { BackupFolder = paths.Backups, Log = log });
        try
        {
            log.Info($"ALIVE storage: {store.EngineDescription}, schema {store.SchemaVersion}, {paths.Database}");

            var content = new ContentService(paths, store, log, clock);
            // Reloaded before the ledger, quests and other content readers are built, so they
            // start from the loaded content.
            content.Reload();

            var roster = new AdminRoster(log, store, clock);
            var audit = store.VerifyAudit();
            // An altered audit trail is logged as a failure, but startup carries on.
            if (audit.Intact) log.Info($"ALIVE audit: {audit.Detail}.");
            else log.Failure($"ALIVE audit: THE AUDIT LOG HAS BEEN ALTERED - {audit.Detail}. Investigate before trusting it.", null);

            var ledger = new LedgerService(content, store, log, clock);
            ledger.Reconcile();

            var quests = new QuestEngine(store, log, clock);
            // One set of reward locks is shared by the quest gates and the shops.
            var grantLocks = new RewardLocks(content, store);
            var gates = new QuestGates(store, content, grantLocks, clock);
            // A single delegate is handed to both conditions and dialogue, so both answer quest
            // availability through the same gates.
            Func<string, string, bool> isAvailable = gates.Available;
            var conditions = new ConditionEvaluator(store, ledger, roster) { QuestAvailable = isAvailable, UtcNow = () => clock.UtcNow };
            // Gates and conditions each need the other, so the link is made after both exist.
            gates.Conditions = conditions;
            var flow = new QuestFlow(content) { Conditions = conditions };
            quests.Flow = flow;
            // A check can name any quest, so whether another one turned out a particular way has
            // to be asked for when that check is evaluated.
            conditions.QuestEndingOf = (who, q) =>
            {
                // Yields null when the quest has no definition, has no endings, or the player has
                // no instance of it. Because the search is limited to one result, only the first
                // instance found is read for its ending.
                var definition = flow.Definition(q);
                if (definition is null || definition.Endings.Count == 0) return null;
                var found = store.SearchQuestInstances(new QuestInstanceQuery { PlatformId = who, QuestId = q, Limit = 1 });
                return found.Count == 0 ? null : QuestFlow.EndingOf(definition, found[0])?.EndingId;
            };

            var dialogue = new DialogueRuntime(content, conditions, quests, store, log, clock) { QuestAvailable = isAvailable, QuestLockedHint = gates.LockedHint };
            var words = new StoryWords(content, store);
            dialogue.Words = words;
            conditions.VarOf = words.Var;
            var killCredit = new KillCredit(quests, content, store, log, clock, kills);
            var placements = new NpcPlacements(store, content, log, clock);
            dialogue.Reach = placements.InReach;
            dialogue.DistanceTo = placements.DistanceTo;
            dialogue.TalkRange = placements.Range;
            conditions.BiomeOf = placements.BiomeOf;
            // Yields null for a player the store does not know; callers turn that into an empty
            // name.
            string? playerName(string id) => store.FindPlayer(id)?.CharacterName;
            dialogue.PlayerName = playerName;
            // The symbol of the first of the server's currencies that has one.
            string? currencySymbol() => ledger.LedgerCurrencies().Select(c => c.Symbol).FirstOrDefault(sym => !string.IsNullOrEmpty(sym));
            dialogue.CurrencySymbol = currencySymbol;
            var grants = new GrantService(store, content, log, clock, null);
            // Recovers unfinished grants before any reward, till or shop can give through it.
            grants.Recover();
            var rewards = new QuestRewardPayer(quests, grants, ledger, content, store, log);
            // With no options given, defaults are used. A null coin item becomes an empty string.
            var payForIt = jobPay ?? new JobPayOptions();
            rewards.PayCoinAsItems = payForIt.PayCoinAsItems;
            rewards.CoinItem = payForIt.CoinItem ?? string.Empty;
            dialogue.MailWaiting = grants.Waiting;
            dialogue.CollectMail = grants.Collect;
            // Each till return becomes its own grant, keyed by a fresh GUID, with items sorted by
            // prefab name in ordinal order. For example, {Wood: 3, Amber: 1} is given as Amber
            // then Wood.
            var payments = new TillPayments(log, clock) { Returns = (who, items, label) => grants.Give(
                who, GrantReason.TillReturn, "till", Guid.NewGuid().ToString("D"), label,
                items.OrderBy(i => i.Key, StringComparer.Ordinal).Select(i => new GrantItem { Prefab = i.Key, Count = i.Value }).ToList()) };
            var shops = new ShopService(store, content, conditions, ledger, grants, placements, payments, log, clock) { Locks = grantLocks };
            var bank = new BankService(ledger, grants, placements, payments, store, log, clock);
            dialogue.ShopOf = shops.ShopOf;
            var effects = new EffectRunner(store, ledger, grants, content, log, clock) { PlayerName = playerName, Words = words };
            var lifecycle = new QuestLifecycle(quests, store, flow, gates, conditions, ledger, content, log, clock) { Effects = effects };
            // Effects and lifecycle refer to each other. Recover runs only after Effects is
            // attached, so recovered steps have an effect runner.
            effects.Quests = lifecycle;
            lifecycle.Recover();
            dialogue.Lifecycle = lifecycle;
            dialogue.Effects = effects;
            var objectives = new QuestObjectives(quests, store, content, placements, payments, log, clock);
            // Every talk is reported to the objectives, but MetNpc is told only on a first
            // meeting.
            dialogue.Talked = (who, npc, node, first, correlation) =>
            {
                objectives.Talked(who, npc, node, first, correlation);
                if (first) lifecycle.MetNpc(who, npc, correlation);
            };
            dialogue.Deliveries = objectives.Deliveries;
            dialogue.Hand = objectives.Hand;
            var questViews = new QuestViews(content) { Lifecycle = lifecycle, Counter = store.Counter };
            // One step tracker is shared by the quest watch and job travel.
            var steps = new PlayerSteps();
            var watch = new QuestWatch(quests, store, content, placements, lifecycle, log, clock, steps);
            var work = new QuestWork(quests, store, content, placements, lifecycle, log, clock) { Testing = killCredit.TestKills };
            // Ledger postings and shop trades both reach the quest watch.
            ledger.Posted = legs => watch.Posted(legs);
            shops.Traded = trade => watch.Traded(trade);

            // The host is built mid-wiring because the services created after it read from it.
            var host = new ServerHost(paths, store, content, roster, new Authorizer(roster, store, log, clock), ledger, quests, questViews, dialogue, killCredit, placements, grants, rewards, shops, payments, bank, objectives, lifecycle, gates, effects, conditions, watch, work);
            // Reads host.Notes when called, so the story notes are created on first use.
            words.VarStart = id => host.Notes.StartOf(id);
            host.Pictures = new WebPictures(paths.Pictures, log);
            host.Portraits = new NpcPortraits(clock);
            host.PictureUploads = new AdminPictures(host.Pictures, store, roster, log, clock) { Portraits = host.Portraits };
            // At first publishing only refreshes the shops. The handler is replaced below once
            // creatures exist.
            host.Authoring = new ContentAuthoring(paths, content, store, roster, log, clock)
            {
                Published = id => shops.ContentChanged(),
                Placements = placements,
                Quests = quests,
                Drafts = host.Drafts
            };
            host.Story = new StoryTools(content, store, roster, log, clock);
            // Built after the host because it is stored on the host and its lookups are wired into
            // conditions, effects and authoring.
            var creatures = new CreatureService(store, content, killCredit, grants, placements, payments, conditions, log, clock);
            host.Creatures = creatures;
            conditions.CreatureAlive = creatures.CreatureAlive;
            effects.SpawnCreature = creatures.Encounter;
            creatures.OpenLairs = watch.Lairs;
            host.Authoring.Creatures = creatures;
            // Once creatures exist, publishing refreshes them as well as the shops.
            host.Authoring.Published = id =>
            {
                shops.ContentChanged();
                creatures.ContentChanged();
            };

            // Fills the player's name and the story's words into a line of text.
            string fillWords(string who, string text) => DialogueText.Fill(
                text,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["player.name"] = playerName(who) ?? string.Empty },
                (kind, name) => words.Lookup(kind, name, who));

            var places = new PlaceService(store, conditions, placements, roster, log, clock) { Payments = payments, NameOf = playerName };
            places.Words = fillWords;
            host.Places = places;
            conditions.InPlace = places.PlayerInside;
            // Creatures read spots through delegates, so each call sees the places' current spots
            // and generation.
            creatures.SpotByKey = places.DaySpot;
            creatures.CreatureSpots = () => places.CreatureSpots;
            creatures.SpotGeneration = () => places.SpotGeneration;
            // Reads shops.GameHour at call time, and yields null while the shops have none.
            places.GameHour = () => shops.GameHour?.Invoke();
            places.ShopHours = shopId =>
            {
                // Yields the opening hours only when the id parses, content is loaded, the id is
                // published, and its definition is a shop with OpenHours. Otherwise it yields
                // null.
                if (AliveId.TryParse(shopId, out var id, out _)
                    && content.Current is not null
                    && content.Current.Published.TryGetValue(id, out var loaded)
                    && loaded.Definition is ShopDefinition { OpenHours: not null } shop)
                    return (shop.OpenHours.From, shop.OpenHours.To);
                return null;
            };
            // Placements ask places whether a position is inside a place and which spots it has.
            placements.InPlace = places.Inside;
            placements.Spots = places.SpotsOf;
            effects.PlaceMiddle = places.Middle;

            var life = new NpcLife(content, placements, places, store, clock) { GameHour = () => shops.GameHour?.Invoke() };
            life.Words = fillWords;
            host.Life = life;
            host.SentryKills = new SentryKills(log, clock);
            // Placements take an NPC's current position from its daily timetable.
            placements.Now = life.WhereNow;
            // Talks reuse life's word filling and dialogue's open conversations.
            var talks = new NpcTalks(content, placements, store, life, log, clock) { Words = life.Words, Conversations = host.Dialogue.Talking };
            host.Talks = talks;

            // Job services get time as Unix milliseconds from the same clock.
            var jobs = new JobBoards(store, content, places, placements, host.Lifecycle, host.Gates, host.Quests, log, () => UnixMs(clock))
            {
                WorldKey = key => host.Conditions.WorldKey?.Invoke(key),
                Words = places.Words,
                Grants = host.Grants,
                Ledger = host.Ledger
            };
            host.Jobs = jobs;
            var lands = new LandCatalog();
            host.Lands = lands;
            var pool = new JobPool(content, lands)
            {
                ThingName = prefab => jobs.ThingName?.Invoke(prefab) ?? prefab,
                WorldKey = key => host.Conditions.WorldKey?.Invoke(key)
            };
            host.JobPool = pool;
            // Jobs and pool refer to each other, so the link is made after both exist.
            jobs.Pool = pool;
            host.Shops.BiomeItems = lands.ItemsOf;
            var travel = new JobTravel(store, host.Quests, placements, steps, log, () => UnixMs(clock));
            host.Travel = travel;
            jobs.Travel = travel;
            host.Rewards.Adjust = jobs.Adjust;
            host.Rewards.PaySaidElsewhere = jobs.SaysOwnPay;
            // Falls back to the prefab name when the quest views give no name.
            host.Rewards.ItemName = paidPrefab => host.QuestViews.ItemName?.Invoke(paidPrefab) ?? paidPrefab;

            var reputation = new Reputation(store, log, () => UnixMs(clock))
            {
                KeepsReputation = places.KeepsReputation,
                NameOf = whoseId =>
                {
                    // Prefers a place's name. Otherwise it uses the published definition's display
                    // name, and yields an empty string when the id does not parse or is not
                    // published.
                    var place = places.Place(whoseId);
                    if (place is not null) return place.Name;
                    var current = content.Current;
                    if (current is null || !AliveId.TryParse(whoseId, out var id, out _) || !current.Published.TryGetValue(id, out var loaded)) return string.Empty;
                    return loaded.Definition.Envelope.DisplayName;
                }
            };
            host.Reputation = reputation;
            host.Rewards.Reputation = reputation;
            host.Lifecycle.Reputation = reputation;
            host.Effects.Reputation = reputation;
            jobs.Reputation = reputation;
            host.Lifecycle.BoardPlaces = jobs.PlacesOf;
            host.Dialogue.StandsIn = standing =>
            {
                // Yields null when the player stands in no reputation place. Otherwise it pairs
                // the place's name with the stored relationship.
                var place = places.ReputationPlaceOf(standing);
                if (place is null) return null;
                return (place.Name, store.Relationship(standing, place.Key));
            };
            // Runs only after Adjust, ItemName, PaySaidElsewhere and Reputation are attached, so
            // outstanding payments are shaped the same way as new ones.
            host.Rewards.PayOutstanding();

            host.Kills.ExtraTargets = jobs.MadeUpTargets;
            jobs.MadeUpTargetsChanged = host.Kills.Refresh;
            // Refreshed once now that ExtraTargets is set; later changes to made-up targets
            // refresh it through MadeUpTargetsChanged.
            host.Kills.Refresh();
            places.JobsOut = jobs.OpenFrom;
            places.BoardRemoved = jobs.TakenDown;

            var jobCounts = new JobCounts(store, host.Quests, content, places, log, () => UnixMs(clock)) { Board = jobs.BoardRecord, Boards = jobs.BoardRecords };
            host.JobCounts = jobCounts;
            jobs.Counts = jobCounts;
            host.Conditions.JobsDoneAtBoard = jobCounts.Count;
            host.Conditions.JobsDoneInPlace = jobCounts.CountInPlace;
            host.QuestViews.JobsStep = jobCounts.StepWords;
            host.QuestViews.PlacedBoardName = placedId => jobs.BoardRecord(placedId)?.Label ?? string.Empty;
            host.QuestViews.JobNotice = jobs.NoticeOf;
            host.QuestViews.JobRewards = jobs.Adjust;
            host.QuestViews.JobStep = jobs.StepOf;
            host.QuestViews.JobStatus = jobs.CarriedOf;
            host.QuestViews.JobCoin = jobs.CoinWordsOf;

            // Reads host.Pov at call time, so setting Pov after Start takes effect.
            host.Kills.PovOn = () => host.Pov?.Has("creatures") ?? false;
            // Creatures was assigned above, so the null-forgiving operator holds here.
            host.Kills.IsAliveCreature = uid => host.Creatures!.IsAlive(uid);
            host.PovBuilds.ServerHasPov = () => host.Pov is not null;
            host.Conditions.PovBuild = host.PovBuilds.Of;
            host.Dialogue.PovBuild = host.PovBuilds.Of;
            // Rewards, effects and quest views share one PovXpTo check. It yields false until a
            // gateway exists.
            host.Rewards.PovXpTo = host.PovXpTo;
            host.Effects.PovXpTo = host.PovXpTo;
            host.QuestViews.PovXpTo = host.PovXpTo;
            host.QuestViews.PovOn = () => host.Pov is not null;
            host.Dialogue.JobHandIns = jobs.HandInsAt;
            host.Dialogue.JobTalk = jobs.TalkOf;
            life.Busy = talks.Busy;
            effects.StartTalk = talks.Start;

            // What a published definition looks like to this world, as warnings.
            host.Authoring.WorldLines = loaded =>
            {
                // Every definition gets the PoV and job-count lines. Each kind then adds its own
                // checks, and any other kind adds nothing.
                var lines = PovLines(loaded, host.Pov).Concat(jobCounts.WorldLines(loaded));
                IEnumerable<string> own = loaded.Definition switch
                {
                    NpcDefinition npc => life.Warnings(npc).Concat(SentryKills.Warnings(npc, host.ItemInfo)).Concat(jobs.PoolLines(npc)),
                    NpcTalkDefinition talk => talks.Warnings(talk),
                    QuestDefinition quest => LairSpotLines(quest, places).Concat(jobs.ParcelLines(quest)),
                    CreatureDefinition creature => CllcLines(creature, host.Creatures?.World),
                    _ => Enumerable.Empty<string>(),
                };
                return lines.Concat(own);
            };
            return host;
        }
        catch
        {
            // Disposes the opened store and rethrows the original exception unchanged.
            store.Dispose();
            throw;
        }
    }

    /// <summary>A warning for a definition that uses Path of Valheiman on a server that does not have it.</summary>
    private static IEnumerable<string> PovLines(LoadedDefinition loaded, PovFacts? pov)
    {
        // Yields nothing when the server has PoV facts or the definition does not use PoV.
        if (pov is not null || !PackLoader.UsesPov(loaded)) yield break;
        yield return "Warning: this uses Path of Valheiman, which this server does not have. Its PoV parts are kept, and skipped: a kill filter counts any kill of the creature, PoV experience is not paid, and PoV checks are never met.";
    }

    /// <summary>
    /// A lair whose spot is not a creature spot in this world: one not yet marked, or one that is
    /// a spot for NPCs.
    /// </summary>
    private static IEnumerable<string> LairSpotLines(QuestDefinition quest, PlaceService places)
    {
        for (var i = 0; i < quest.Objectives.Count; i++)
        {
            // Skips objectives without a spawn_when_near argument of type SpawnWhenNear that names
            // a spot.
            if (!quest.Objectives[i].Args.TryGetValue("spawn_when_near", out var named)
                || named is not SpawnWhenNear near || near.Spot is not { } spot) continue;
            // The index is written culture-invariantly. Objective 2, for example, gives "Warning
            // /objectives/2/spawn_when_near/at: ".
            var where = $"Warning /objectives/{i.ToString(CultureInfo.InvariantCulture)}/spawn_when_near/at: ";
            // No day spot means the spot is not marked yet. A marked spot not meant for creatures
            // is an NPC spot; either case gives one warning.
            var marked = places.DaySpot(spot.ToString());
            if (marked is null) yield return $"{where}“{spot.Name}” is not a creature spot in this world yet; the creature waits until it is. Make it on the World map (+ Creature spot) or in game with the ALIVE Admin Tool.";
            else if (!marked.ForCreatures) yield return $"{where}“{marked.Name}” is a spot for NPCs' days, not a creature spot; the creature waits there all the same.";
        }
    }

    /// <summary>
    /// The creature's Creature Level &amp; Loot Control settings that this server's CLLC settings
    /// switch off.
    /// </summary>
    private static IEnumerable<string> CllcLines(CreatureDefinition creature, ICreatureWorld? world)
    {
        var settings = creature.Cllc;
        // No warnings unless the creature has CLLC settings, a creature world exists and its CLLC
        // is on.
        if (settings is null || world is null || !world.Cllc) yield break;
        var off = world.CllcOff;
        // Infusions are checked only for non-bosses, extra effects only for non-bosses above level
        // 1, and boss affixes only for bosses.
        if (settings.Infusion is not null && !creature.Boss && off.Contains("infusions"))
            yield return "Warning /cllc/infusion: infusions are switched off in Creature Level & Loot Control's settings on this server, so it has no infusion.";
        if (settings.ExtraEffect is not null && !creature.Boss && creature.Level > 1 && off.Contains("extra effects"))
            yield return "Warning /cllc/extra_effect: extra effects are switched off in Creature Level & Loot Control's settings on this server, so it has no extra effect.";
        if (settings.BossAffix is not null && creature.Boss && off.Contains("boss affixes"))
            yield return "Warning /cllc/boss_affix: boss affixes are switched off in Creature Level & Loot Control's settings on this server, so it has no affix.";
    }

    /// <summary>Creates the gateway without binding to a transport; the caller does.</summary>
    public SessionGateway CreateGateway(IPeerTransport transport, SecurityOptions options, IAliveLog log, IClock clock, ISecureRandom random)
    {
        // Only options and log are checked here.
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (log is null) throw new ArgumentNullException(nameof(log));

        log.Info($"ALIVE sessions: attestation {options.Attestation}{(options.StrictBuilds ? " (strict builds)" : "")}, plugin policy {options.Plugins.Mode}, ALIVE client {(options.RequireAliveClient ? "required" : "optional")}{(options.SameReleaseOnly ? $", clients {AliveCoreVersion.Value} only" : "")}.");
        // ManifestHash is handed over as a delegate rather than a computed value.
        var gateway = new SessionGateway(options, new DirectoryAttestationStore(Paths.Attestation, ShippedAttestation), transport, log, clock, random, ManifestHash)
        {
            SuperAdminCheck = Roster.IsSuperAdmin,
            Authorize = (who, permission, action, correlation) => Authorizer.Check(who, permission, action, correlation).Granted,
            Holds = (who, permission) => Permissions.IsKnown(permission) && Roster.IsSuperAdmin(who),
        };
        // Set before any hook is wired; PovXpTo and the other Gateway checks return false until
        // then.
        Gateway = gateway;
        // An admin added or dropped while the server runs reaches the players it concerns at once.
        Roster.Changed = () => gateway.SuperAdminsChanged();
        // Records the session start, then opens wallets and starts quest, watch and place
        // tracking.
        gateway.SessionStarted = (who, name) =>
        {
            Store.RecordSessionStart(who, name, UnixMs(clock));
            Ledger.OpenWallets(who);
            Lifecycle.SessionStarted(who);
            Watch.SessionStarted(who);
            Places.SessionStarted(who);
        };
        // An added session only starts place tracking; no session is recorded and no wallets are
        // opened.
        gateway.SessionAdded = who =>
        {
            Places.SessionStarted(who);
        };
        // Closes the player's dialogue, shop, bank payment and till, and forgets test kills and
        // the PoV build. Only after that is the session end recorded.
        gateway.SessionEnded = who =>
        {
            Lifecycle.SessionEnded(who);
            Watch.SessionEnded(who);
            Places.SessionEnded(who);
            Dialogue.CloseFor(who, DialogueEnd.OutOfRange);
            Shops.Close(who);
            Shops.ForgetPayFromBank(who);
            Payments.Cancel(who);
            Kills.SetTestKills(who, false);
            PovBuilds.Forget(who);
            Store.RecordSessionEnd(who, UnixMs(clock));
        };
        gateway.Activity = entry => Store.AppendActivity(entry);

        // Stop any notifier left from a previous run of this host before binding a new one, so a
        // restart never leaves two timers pushing at once.
        _notifier?.Dispose();
        _notifier = new QuestNotifier(Quests, QuestViews, gateway, log);
        _notifier.Start();
        Work.Gained = _notifier.Refresh;
        // Refreshes the notifier for the instance; an instance the store cannot find is ignored.
        Travel.PassedHundred = instanceId =>
        {
            var instance = Store.QuestInstance(instanceId);
            if (instance is not null) _notifier?.Refresh(instance);
        };
        PlayerRequests.Register(gateway, Dialogue, Quests, QuestViews, TurnIns);
        // Pickups are reported only by clients at least as recent as PickupsSince.
        Work.ReportsPickups = who => gateway.ClientAtLeast(who, PlayerRequests.PickupsSince);
        PlayerRequests.RegisterPickups(gateway, Work);
        PlayerRequests.RegisterSentryKills(gateway, SentryKills);
        KillHits.Register(gateway, Kills);
        GrantRequests.Register(gateway, Grants);
        Grants.Push = gateway.PushTo;
        ShopRequests.Register(gateway, Shops);
        // Returns the refusal when the shop cannot open. On success it pushes the shop state and
        // returns null.
        Dialogue.OpenShop = (who, npc, shop, correlation) =>
        {
            var state = Shops.Open(who, npc, shop, correlation, out var refusal);
            if (state is null) return refusal;
            gateway.PushTo(who, state);
            return null;
        };
        Shops.Push = gateway.PushTo;
        Dialogue.ShopShut = Shops.ShutByHours;
        Dialogue.ShopLine = Shops.PlayerLine;
        Bank.Push = gateway.PushTo;
        Objectives.Push = gateway.PushTo;
        Objectives.Handed = handed =>
        {
            // A follow-up answer is pushed only when the dialogue step after the hand-in has a
            // node.
            var step = Dialogue.AfterHandIn(handed);
            if (step?.Node is not null)
                gateway.PushTo(handed.PlatformId, PlayerRequests.Answer(step, 0u));
        };
        Effects.Push = gateway.PushTo;
        // Lines are clipped to 512 characters and shown top left; Rewards.Tell below builds the
        // same notice.
        Reputation.Tell = (who, line) => gateway.PushTo(who, new Notice
        {
            Severity = 0,
            MessageKey = "alive.say",
            Params = [WireText.Clip(line, 512), "top_left"],
        });
        Rewards.Tell = (who, line) => gateway.PushTo(who, new Notice
        {
            Severity = 0,
            MessageKey = "alive.say",
            Params = [WireText.Clip(line, 512), "top_left"],
        });
        Dialogue.Ended = (who, end) => gateway.PushTo(who, end);
        // Returns "You walked away." when the NPC is not in reach, and the refusal when no request
        // is made. On success it pushes the request and returns an empty string, not null. Because
        // of the short-circuit, arrived runs only when the payment succeeds.
        Dialogue.AskItems = (who, npc, items, label, arrived) =>
        {
            var npcPlacement = Placements.PlacementInReach(who, npc);
            if (npcPlacement is null) return "You walked away.";
            var request = Payments.Ask(who, npcPlacement.PlacementId, items, label, 0u, ok => ok && arrived(), out var refusal);
            if (request is null) return refusal;
            gateway.PushTo(who, request);
            return string.Empty;
        };
        TillRequests.Register(gateway, Payments, Bank);
        Dialogue.OpenBank = (who, npc) =>
        {
            // Same pattern as OpenShop: the refusal when no state, otherwise push the state and
            // return null.
            var state = Bank.Open(who, npc, out var refusal);
            if (state is null) return refusal;
            gateway.PushTo(who, state);
            return null;
        };
        // Runs after Shops.Push is set, so outstanding shop payments can reach players.
        Shops.PayOutstanding();
        // Mail: the count at each login, and the notice the player sees then.
        gateway.MailCountOf = Grants.Waiting;
        gateway.ReadyNotice = who =>
        {
            // No notice when nothing waits. Otherwise the notice carries the count, written
            // culture-invariantly, and the mailbox name.
            var waiting = Grants.Waiting(who);
            return waiting == 0
                ? null
                : new Notice { Severity = 0, MessageKey = "alive.mail.waiting", Params = [waiting.ToString(CultureInfo.InvariantCulture), Grants.MailboxName()] };
        };
        // Each admin NPC feature is sent only to clients whose version is at least the one it
        // names.
        new AdminNpcCommands(Store, Placements, Roster, clock)
        {
            UnderstandsBuiltOnly = who => gateway.ClientAtLeast(who, AdminNpcCommands.BuiltOnlySince),
            UnderstandsFolders = who => gateway.ClientAtLeast(who, AdminNpcCommands.FoldersSince),
            UnderstandsBoards = who => gateway.ClientAtLeast(who, JobBoards.Since060),
        }.Register(gateway);
        Authoring.Register(gateway);
        AdminQueries.Register(gateway, Content, Store, Ledger, Quests, Lifecycle, Drafts);
        new AdminQuestCommands(Store, Quests, Ledger, Roster, options, log, clock) { Lifecycle = Lifecycle }.Register(gateway);
        new AdminTestKills(Kills, Store, Roster, log, clock).Register(gateway);
        new AdminDebug(DebugLog.Server, Store, Roster, log, clock) { NameOf = who => Store.FindPlayer(who)?.CharacterName ?? string.Empty }.Register(gateway);
        Story.Register(gateway);
        // Uses scans the content folder and the drafts each time it is called.
        new PlayerFlags(Store, Roster, log, clock) { Uses = () => StoryUses.OnServer(Paths.Content, Drafts, log) }.Register(gateway);
        Creatures.Push = gateway.PushTo;
        new AdminCreatureCommands(Store, Creatures, Roster, log, clock).Register(gateway);
        PictureUploads.Register(gateway);
        Places.Push = (who, message) => gateway.PushTo(who, message);
        Places.Understands = who => gateway.ClientAtLeast(who, PlaceService.Since);
        Places.UnderstandsObjects = who => gateway.ClientAtLeast(who, PlaceService.ObjectsSince);
        Places.UnderstandsHover = who => gateway.ClientAtLeast(who, PlaceService.HoverSince);
        Places.UnderstandsHours = who => gateway.ClientAtLeast(who, PlaceService.HoursSince);
        new AdminProtectCommands(Places).Register(gateway);
        Places.UnderstandsBoards = who => gateway.ClientAtLeast(who, PlaceService.BoardsSince);
        // Jobs and JobCounts were assigned in Start, so the null-forgiving operators hold.
        JobRequests.Register(gateway, Jobs!);
        Jobs!.Objectives = Objectives;
        Jobs.Push = gateway.PushTo;
        JobCounts!.Push = gateway.PushTo;
        Jobs.ReadsHandIns = who => gateway.ClientAtLeast(who, JobBoards.Since059);
        Jobs.ReadsParcels = who => gateway.ClientAtLeast(who, JobBoards.Since060);
        // Whether a player's conversation shows a take-a-job line at all. An older client would
        // send nothing back, so the line is withheld rather than opening a board no one can answer.
        Dialogue.PostsJobs = (who, npc) => Jobs!.IsVillagerBoard(npc) && gateway.ClientAtLeast(who, JobBoards.Since059);
        Dialogue.OpenBoard = (who, npc) =>
        {
            var state = Jobs!.OpenVillager(who, npc, out var refusal);
            if (state is null) return refusal;
            gateway.PushTo(who, state);
            return null;
        };
        PovBuilds.Register(gateway);
        // Bit 4 is always set, and bit 2 is added when Pov has "progress". That gives 6 with it
        // and 4 without, including when Pov is null.
        gateway.MoreFeatures = () => (uint)((Pov?.Has("progress") == true ? 2 : 0) | 4);
        Life.Push = (who, message) => gateway.PushTo(who, message);
        Life.Understands = who => gateway.ClientAtLeast(who, PlaceService.LifeSince);
        Life.UnderstandsNamed = who => gateway.ClientAtLeast(who, NpcLife.TimetableSince);
        Life.GameVersion = gateway.ClientVersionOf;
        Talks.Push = (who, message) => gateway.PushTo(who, message);
        Talks.UnderstandsHolds = who => gateway.ClientAtLeast(who, NpcLife.TimetableSince);
        return gateway;
    }

    /// <summary>
    /// Sends the server's diagnostics from <see cref="DebugLog.Server"/> to the Debug folder of
    /// this server, with a snapshot of the server.
    /// </summary>
    public void StartDebug()
    {
        // The snapshot source is set before the folder is chosen, so the folder's diagnostics can
        // include it.
        DebugLog.Server.Snapshot = () => ServerSnapshot.Lines(this);
        DebugLog.Server.UseFolder(Paths.Debug);
    }

    /// <summary>The gateway once it exists; everything else is valid without one.</summary>
    public SessionGateway? Gateway { get; private set; }

    /// <summary>The content manifest hash as the gateway announces it and expects clients to agree with.</summary>
    public ByteString ManifestHash()
    {
        // Expects 64 hex characters and decodes each pair into one of 32 bytes; "0a1f…" gives 0x0A
        // then 0x1F. Any other length returns 32 zero bytes, and a non-hex pair makes byte.Parse
        // throw.
        var hex = Content.ContentHash;
        var bytes = new byte[32];
        if (hex.Length != 64) return ByteString.CopyFrom(bytes);
        for (var i = 0; i < 32; i++) bytes[i] = byte.Parse(hex.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return ByteString.CopyFrom(bytes);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Stops the notifier first so nothing pushes while services close. The store goes last
        // because the others use it.
        _notifier?.Dispose();
        _notifier = null;
        Lifecycle.Dispose();
        Rewards.Dispose();
        Travel?.Dispose();
        Store.Dispose();
    }

    /// <summary>
    /// SpecifyKind relabels the clock's time as UTC without converting it, then converts it to Unix
    /// milliseconds.
    /// </summary>
    private static long UnixMs(IClock clock) => new DateTimeOffset(DateTime.SpecifyKind(clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>The oldest client that can be paid Path of Valheiman experience.</summary>
    public static readonly Version PovXpSince = new(0, 59);
}
