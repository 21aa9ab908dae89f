/*
 * Declares the one storage contract for the server's lasting state: players and their sessions,
 * flags, counters, variables and relationships, quest instances and denials, the currency ledger
 * and wallets, grants, shop stock and trades, job postings and travel, NPC and spawner placements,
 * tracked creatures, the world's places, locks, objects and spots, server switches, pending
 * operations and the audit log. Writes that carry a time take it as a parameter, either in
 * milliseconds (nowMs, atMs) or as a game morning or day. The store is IDisposable, so whoever
 * creates it also disposes of it.
 */
namespace ALIVE.Core.Storage
{
    /// <summary>
    /// The server's one store: players, quests, ledger, grants, shops, placements and the audit log.
    /// </summary>
    public interface IAliveStore : IDisposable
    {
        // Schema, content loads, audit, spawner placements and creatures
        int SchemaVersion { get; }
        void RecordContentLoad(ContentLoadRecord record);
        /// <summary>
        /// Several writes take a request type and hand back a record type: AuditEntry gives
        /// AuditRecord here, as NewGrant, NewNpcPlacement, NewQuestInstance and NewPendingOp do
        /// below. Callers read the stored form from the return value, not from what they passed in.
        /// </summary>
        AuditRecord AppendAudit(AuditEntry entry);
        bool MoveSpawnerPlacement(long placementId, double x, double y, double z, double rotY, long nowMs);
        bool RemoveSpawnerPlacement(long placementId);
        /// <summary>
        /// Works on every placement of one spawner, named by spawner id, and returns a count.
        /// RemoveSpawnerPlacement above takes a single placement id and returns a bool.
        /// </summary>
        int RemoveSpawnerPlacements(string spawnerId);
        void SetSpawnerPlacementObject(long placementId, string zdoId, long nowMs);
        void SetSpawnerPlacementSpawned(long placementId, long nowMs);
        bool SetSpawnerPlacementSpot(long placementId, string spotKey, long nowMs);
        void AddAliveCreature(AliveCreatureRecord creature);
        IReadOnlyList<AliveCreatureRecord> AliveCreatures();
        AliveCreatureRecord AliveCreature(string uid);
        void SeeAliveCreature(string uid, double x, double y, double z, long lastNearMs);
        /// <summary>
        /// Changes the uid that AliveCreature, SeeAliveCreature and EndAliveCreature look a
        /// creature up by. After a true result, a caller still holding the old uid must switch to
        /// newUid.
        /// </summary>
        bool RenameAliveCreature(string uid, string newUid);
        /// <summary>
        /// Ending records a state string and a time. Purging is a separate call that takes a
        /// cut-off time and returns a count, so ending a creature and dropping it are two steps.
        /// </summary>
        bool EndAliveCreature(string uid, string state, long nowMs);
        int PurgeEndedCreatures(long endedBeforeMs);

        // Audit reads, editor folders, grants and job postings
        IReadOnlyList<AuditRecord> RecentAudit(int max);
        IReadOnlyList<string> EditorFolders();
        bool AddEditorFolder(string folder, string madeBy, long atMs);
        bool RemoveEditorFolder(string folder);
        void RenameEditorFolder(string oldFolder, string newFolder);
        GrantRecord AddGrant(NewGrant grant);
        /// <summary>
        /// The only single-record lookup here whose return is annotated as nullable, so callers
        /// must check for null before use.
        /// </summary>
        GrantRecord? Grant(string grantId);
        /// <summary>
        /// The nullable platformId may be passed as null. The states list and the limit, 200 unless
        /// given, narrow the list returned.
        /// </summary>
        IReadOnlyList<GrantRecord> Grants(string? platformId, IReadOnlyList<GrantState> states, int limit = 200);
        int CountGrantsFrom(string sourceKind, string sourceIdPrefix);
        /// <summary>
        /// The caller names both the state it expects the grant to be in and the state to move it
        /// to. countAttempt and detail travel with the same call, and the bool reports the outcome.
        /// </summary>
        bool MoveGrant(string grantId, GrantState fromState, GrantState toState, long nowMs, bool countAttempt, string detail);
        bool SaveJobPosting(JobPosting posting);

        // Jobs, travel and the currency ledger
        JobPosting LatestJobPosting(long placedId);
        bool MarkJobHanded(long instanceId, long morning);
        int JobsHandedSince(string platformId, long fromMorning);
        int JobsHandedOn(string platformId, long morning);
        IReadOnlyList<KeyValuePair<string, string>> JobTakers(long placedId, long posting);
        void RetireJobPostings(long placedId);
        /// <summary>
        /// Travel rows are keyed by instance id. Save and Freeze both carry the counted metres, and
        /// only Freeze also carries a finish time (doneMs).
        /// </summary>
        void StartJobTravel(long instanceId);
        void SaveJobTravel(long instanceId, double countedMetres);
        void FreezeJobTravel(long instanceId, double countedMetres, long doneMs);
        JobTravelRow JobTravel(long instanceId);
        IReadOnlyList<JobTravelRow> OpenJobTravel();
        bool AddJobDone(string platformId, string boardKey, long nowMs);
        int JobsDone(string platformId, string boardKey);
        bool FillJobDoneOnce(IReadOnlyDictionary<long, string> boardKeyByPlacedId, long nowMs);
        /// <summary>
        /// All ledger legs, the bounds keyed by string and the matching activity entries go in one
        /// call with one timestamp. A caller hands over a whole posting at once, not leg by leg,
        /// and reads the outcome from PostResult.
        /// </summary>
        PostResult Post(IReadOnlyList<LedgerPosting> legs, IReadOnlyDictionary<string, LedgerBounds> bounds, IReadOnlyList<ActivityEntry> activity, long nowMs);
        long Balance(string platformId, string currencyId);
        (int Holders, long MinorTotal) CurrencyHeld(string currencyId);
        IReadOnlyList<WalletRecord> Wallets(string platformId);
        IReadOnlyList<LedgerRecord> SearchLedger(LedgerQuery query);

        // Ledger checks, NPC placements and the world's places, locks, objects and spots
        IReadOnlyList<LedgerRecord> LedgerGroup(string groupId);
        /// <summary>
        /// WalletReconciles checks one player's wallet in one currency and answers with a bool.
        /// Reconcile takes only the time, names no player or currency, and returns a
        /// ReconcileReport.
        /// </summary>
        bool WalletReconciles(string platformId, string currencyId);
        ReconcileReport Reconcile(long nowMs);
        NpcPlacementRecord AddPlacement(NewNpcPlacement placement);
        IReadOnlyList<NpcPlacementRecord> Placements(bool includeDisabled = false);
        NpcPlacementRecord Placement(long placementId);
        void SetPlacementObject(long placementId, string zdoId, long nowMs);
        bool MovePlacement(long placementId, double x, double y, double z, double rotY, long nowMs);
        bool RemovePlacement(long placementId, long nowMs);
        /// <summary>
        /// The four world tables (places, locks, objects, spots) share one shape. Each has a list
        /// of WorldRow, and a Save that takes an id, a key or uid, a text body, the actor and the
        /// time, and returns a long. Each also has a Remove by id that returns a bool.
        /// </summary>
        IReadOnlyList<WorldRow> WorldPlaces();
        long SaveWorldPlace(long id, string key, string body, string by, long nowMs);
        bool RemoveWorldPlace(long id);
        IReadOnlyList<WorldRow> WorldLocks();
        long SaveWorldLock(long id, string uid, string body, string by, long nowMs);
        bool RemoveWorldLock(long id);
        IReadOnlyList<WorldRow> WorldObjects();
        long SaveWorldObject(long id, string uid, string body, string by, long nowMs);
        bool RemoveWorldObject(long id);
        IReadOnlyList<WorldRow> WorldSpots();
        long SaveWorldSpot(long id, string key, string body, string by, long nowMs);
        bool RemoveWorldSpot(long id);
        void RenameWorldThings(bool objects, IReadOnlyList<KeyValuePair<long, string>> names);
        bool LockOpened(long lockId, string platformId);
        void MarkLockOpened(long lockId, string platformId, long nowMs);
        long PlaceSeen(long placeId, string platformId);
        void MarkPlaceSeen(long placeId, string platformId, long nowMs);

        // Players, activity, relationships and unlocks
        bool ApplyPlayerState(PlayerStateChange change);
        string RewardRolls(string groupId);
        bool HasFlag(string platformId, string flagId);
        long Counter(string platformId, string counterId);
        int Relationship(string platformId, string npcId);
        PlayerRecord RecordSessionStart(string platformId, string characterName, long nowMs);
        void RecordSessionEnd(string platformId, long nowMs);
        PlayerRecord FindPlayer(string platformId);
        IReadOnlyList<PlayerRecord> SearchPlayers(PlayerQuery query);
        long AppendActivity(ActivityEntry entry);
        IReadOnlyList<ActivityRecord> SearchActivity(ActivityQuery query);
        void SetRelationship(string platformId, string id, int value, long nowMs);
        IReadOnlyList<RelationshipRow> RelationshipsWith(string id);
        int CountRelationshipsWith(string id);
        /// <summary>
        /// Count and Forget take the same id. A caller can therefore show how many relationship
        /// rows a Forget would drop before making it, and Forget returns its own count.
        /// </summary>
        int ForgetRelationshipsWith(string id);
        bool HasUnlock(string platformId, byte kind, string reference);
        void SetRewardChoice(long instanceId, string platformId, int choice, long atMs);
        /// <summary>
        /// Returns a nullable int, so having no stored choice is a distinct result from every int
        /// value, including zero.
        /// </summary>
        int? RewardChoice(long instanceId);

        // Quest instances
        QuestWipe WipeQuest(string platformId, string questId, string note, long nowMs);
        QuestInstanceRecord CreateQuestInstance(NewQuestInstance instance);
        QuestInstanceRecord QuestInstance(long instanceId);
        QuestInstanceRecord OpenQuestInstance(string platformId, string questId);
        IReadOnlyList<QuestInstanceRecord> SearchQuestInstances(QuestInstanceQuery query);
        QuestInstanceRecord ApplyQuestTransition(QuestTransition transition);
        IReadOnlyList<QuestEventRecord> QuestEvents(long instanceId, int max);
        bool SetQuestClock(long instanceId, QuestClock clock);
        /// <summary>
        /// Takes a window in milliseconds next to the current time, and answers with a bool per
        /// player, quest and objective.
        /// </summary>
        bool ClaimObjectiveEffects(string platformId, string questId, string objectiveId, long nowMs, long windowMs);

        // Shops
        IReadOnlyDictionary<string, int> SoldByItem(string platformId, SellWindow window);
        IReadOnlyDictionary<string, int> SoldByItemAt(string platformId, string shopId, SellWindow window);
        long SoldValue(string platformId, SellWindow window);
        long MerchantPaid(string shopId, SellWindow window);
        ShopStockRecord ShopStock(string shopId, string entryId);
        /// <summary>
        /// Passes the restock time the caller expects next to the new stock. The expectation is
        /// nullable, so a call can also carry no expected restock time at all.
        /// </summary>
        bool SetShopStock(ShopStockRecord stock, long? expectedRestockedMs);
        long ShopCredit(string platformId, string shopId);
        /// <summary>
        /// Two ways to count a player's trades of one kind and reference: this one from a time in
        /// milliseconds, the next from a game day.
        /// </summary>
        int ShopTradeCount(string platformId, ShopTradeKind kind, string refId, long sinceMs);
        int ShopTradeCountSinceGameDay(string platformId, ShopTradeKind kind, string refId, long fromGameDay);
        long LastShopTradeMs(string platformId, ShopTradeKind kind, string refId);
        /// <summary>
        /// A trade is committed first, and its grant is attached later through SetShopTradeGrant by
        /// trade id. UngrantedShopTrades lists trades still without one, up to the limit.
        /// </summary>
        ShopCommitOutcome CommitShopTrade(ShopCommit commit);
        void SetShopTradeGrant(string tradeId, string grantId);
        IReadOnlyList<ShopTradeRecord> UngrantedShopTrades(int limit);

        // Flags, counters, server switches and variables
        void AddCounters(string platformId, IReadOnlyDictionary<string, long> deltas, long atMs);
        IReadOnlyList<HeldFlag> FlagsHeld(string platformId);
        bool GiveFlag(string platformId, string flagId, long atMs);
        long SetCounter(string platformId, string counterId, long value);
        IReadOnlyList<KeyValuePair<string, long>> CountersOf(string platformId, string prefix, int most);
        IReadOnlyList<string> ClearFlags(string platformId, IReadOnlyList<string> flags);
        /// <summary>
        /// Takes exact counter names, counter name prefixes and flag names in one call, and returns
        /// a single int covering all of them.
        /// </summary>
        int ForgetPlayerState(string platformId, IReadOnlyList<string> counters, IReadOnlyList<string> counterPrefixes, IReadOnlyList<string> flags);
        IReadOnlyList<HeldName> HeldFlags();
        IReadOnlyList<HeldName> HeldCounters(string prefix);
        int CountFlagHolders(string flagId);
        int CountCounterHolders(string counterId);
        IReadOnlyList<string> ClearFlagEverywhere(string flagId);
        IReadOnlyList<string> ClearCounterEverywhere(string counterId);
        bool DeleteServerSwitch(string switchId);
        bool ServerSwitchOn(string switchId);
        IReadOnlyList<ServerSwitchRecord> ServerSwitches();
        void SetServerSwitch(string switchId, bool isOn, string actor, long nowMs);
        string PlayerVar(string platformId, string varId);
        void SetPlayerVar(string platformId, string varId, string value, long atMs);
        int CountVarHolders(string varId);
        IReadOnlyList<string> ClearVarEverywhere(string varId);

        // Pending operations, quest denials and spawner placements
        PendingOpRecord CreatePendingOp(NewPendingOp op);
        /// <summary>
        /// Deciding and applying are separate calls. DecidePendingOp records the approver, the
        /// verdict and a note, and MarkPendingOpApplied later stamps the same op id with its own
        /// time.
        /// </summary>
        DecideResult DecidePendingOp(string opId, string approver, bool approve, string note, long nowMs);
        void MarkPendingOpApplied(string opId, long nowMs);
        int ExpirePendingOps(long nowMs);
        /// <summary>
        /// untilMs is nullable, so a denial can be set without an end time. ClearQuestDenial
        /// removes it by player and quest.
        /// </summary>
        void SetQuestDenial(string platformId, string questId, long? untilMs, string reason, string actor, long nowMs);
        bool ClearQuestDenial(string platformId, string questId);
        QuestDenialRecord QuestDenial(string platformId, string questId);
        /// <summary>
        /// Unlike AddPlacement for NPCs, this takes the spawner, label, position, rotation, actor
        /// and time as plain arguments rather than a request object.
        /// </summary>
        SpawnerPlacementRecord AddSpawnerPlacement(string spawnerId, string label, double x, double y, double z, double rotY, string placedBy, long nowMs);
        IReadOnlyList<SpawnerPlacementRecord> SpawnerPlacements();
        SpawnerPlacementRecord SpawnerPlacement(long placementId);
    }
}
