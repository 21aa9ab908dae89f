using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Mods;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Economy;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.Economy;
using ALIVE.Server.Quests;

namespace ALIVE.Server.Rewards;

/// <summary>
/// Pays a quest's reward when the quest completes (spec 13.1, 13.4, 24.3).
///
/// It listens to <see cref="QuestEngine.Moved"/>, which the engine raises once the row is saved and only when the state really changed, so a
/// reward cannot be paid before the record says it is due, nor paid twice for one transition. The payment goes through <see cref="GrantService"/> with
/// SourceId = the quest's instance id: that one (Source kind, Source id) pair is the ledger that makes a second payment a no-op (spec 13.4), and the
/// grant both runs the game's additem command later and paints the "you received" message, so those two things cannot drift apart.
///
/// Duplication prevention by construction:
///  * one payment per completion transition, and a second call for the same row pays nothing twice.
/// </summary>
public sealed class QuestRewardPayer : IDisposable
{
    /// <summary>The GrantRecord source kind for a quest reward; the retry sweep and its audit both match on it.</summary>
    public const string SourceKind = "quest";

    public const string GameCoins = "Coins";

    /// <summary>
    /// The suffix on the instance id that keys the grant row a job's coin is paid under as items, so "is this already paid" is one read.
    /// </summary>
    public const string CoinSource = "#coin";

    /// <summary>The most lines a reward ever names on its own; a quest paying five prefab names would overrun the popup.</summary>
    public const int MostPaidSaid = 4;

    private readonly QuestEngine _quests;
    private readonly GrantService _grants;
    private readonly LedgerService _ledger;
    private readonly ContentService _content;
    private readonly QuestCatalog _catalog;
    private readonly IAliveStore _store;
    private readonly IAliveLog _log;

    /// <summary>
    /// Whether the coin a job pays becomes physical Coins in the player's bag right away (spec 48.52).
    ///
    /// On (the default) the coin a handed-in job pays goes out as items through the grant path. Off, or with no <see cref="CoinItem"/>, it is
    /// credited in the ledger instead, and what a quest pays while the player is offline waits until they log in either way.
    /// </summary>
    public bool PayCoinAsItems { get; set; } = true;

    /// <summary>
    /// The bag item a job's coin becomes, as a game prefab name (spec 48.52).
    /// </summary>
    public string CoinItem { get; set; } = "Coins";

    public QuestRewardPayer(QuestEngine quests, GrantService grants, LedgerService ledger, ContentService content, IAliveStore store, IAliveLog log)
    {
        _quests = quests ?? throw new ArgumentNullException(nameof(quests));
        _grants = grants ?? throw new ArgumentNullException(nameof(grants));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _content = content ?? throw new ArgumentNullException(nameof(content));
        // This must come after _content is assigned, since the catalogue is built from the checked
        // field.
        _catalog = new QuestCatalog(_content);
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        Reputation = new Reputation(_store, _log, null);
        // The handler stays attached until Dispose.
        _quests.Moved += OnMoved;
    }

    /// <summary>Writes what a completion changes about the player: flags, counters, unlocks, relationships and the rolled part.</summary>
    public Reputation Reputation { get; set; }

    public void Dispose()
    {
        // After this, completions are only paid through Pay or PayOutstanding.
        _quests.Moved -= OnMoved;
    }

    /// <summary>
    /// Pays every completion that has no grant row yet (spec 13.1): the reward that was owed but never given, because the server stopped, the payment
    /// failed, or the game was not up to eat it. Called at startup.
    /// </summary>
    /// <remarks>
    /// No grant row means never paid: the row is the ledger (spec 13.4), so paying a row again that was already paid gives nothing twice.
    /// </remarks>
    public int PayOutstanding()
    {
        // Every completed row is visited, 1000 per page, each page the next older one after the
        // smallest id of the last. The count returned is rows visited, including those whose
        // payment found everything already paid.
        const int page = 1000;
        var visited = 0;
        long? before = null;
        while (true)
        {
            var rows = _store.SearchQuestInstances(new QuestInstanceQuery { States = new[] { QuestState.Completed }, BeforeId = before, Limit = page });
            foreach (var row in rows) Pay(row);
            visited += rows.Count;
            if (rows.Count < page) return visited;
            before = rows[rows.Count - 1].InstanceId;
        }
    }

    /// <summary>
    /// Adjusts what a job pays, given the quest's configuration (spec 53). Ordinary quests have nothing to adjust.
    ///
    /// Answered per row, deliberately: a server that changes its setting later changes what the NEXT completion pays, not work already paid.
    /// </summary>
    public Func<QuestDefinition, QuestInstanceRecord, QuestRewards, QuestRewards>? Adjust { get; set; }

    /// <summary>
    /// Whether Path of Valheiman experience can be granted to a player (spec 53.7), given their platform id. When it cannot, the grant is left
    /// out, said in the log, and never retried, because a missing mod does not become present.
    /// </summary>
    public Func<string, bool>? PovXpTo { get; set; }

    /// <summary>
    /// Tells one player something they would not otherwise know (spec 48.33): what a quest paid them. Best effort.
    ///
    /// Said only when the payment goes through, so a quest nobody was paid for says nothing.
    /// </summary>
    public Action<string, string>? Tell { get; set; }

    /// <summary>
    /// The display name of a game item prefab, to word what was paid; without one the prefab name itself is what is said (spec 45.3).
    /// </summary>
    public Func<string, string>? ItemName { get; set; }

    /// <summary>
    /// Whether what a job paid is said elsewhere for this completion, so this class says nothing (spec 48.30). Asked with what the quest owed
    /// before any adjustment.
    /// </summary>
    public Func<QuestDefinition, QuestInstanceRecord, QuestRewards, bool>? PaySaidElsewhere { get; set; }

    /// <summary>
    /// Pays one completed quest or job, without saying what was paid (spec 48.18, 48.29).
    /// </summary>
    public void Pay(QuestInstanceRecord instance) => Pay(instance, false);

    /// <param name="handedInNow">
    /// Whether this payment is the live completion <see cref="OnMoved"/> sees: only then is a job's paid line said. False for the public
    /// <see cref="Pay(QuestInstanceRecord)"/> and the sweep in <see cref="PayOutstanding"/>.
    /// </param>
    private void Pay(QuestInstanceRecord instance, bool handedInNow)
    {
        if (instance == null) throw new ArgumentNullException(nameof(instance));

        var content = _content.Current;
        var loaded = _catalog.Find(instance.QuestId);
        // The job's own view of the quest, as its instance was given it: a catalogue changed later does not change what a completed quest pays
        // (spec 47.7).
        var quest = content == null || loaded == null ? null : JobViews.ForJob(loaded, instance);
        // Missing content, or a quest id the catalogue no longer holds, both end here without
        // writing anything.
        if (content == null || quest == null)
        {
            // The instance is still there and the next retry will find content again: refusing now is what keeps the payment from being written
            // against a catalogue that no longer says what it pays (spec 13.1).
            _log.Warning("ALIVE rewards: " + instance.QuestId + " (#" + instance.InstanceId + ") is complete, but it is not in the loaded content, so its rewards cannot be worked out. They will be paid once it is loaded again.");
            return;
        }

        var owed = QuestFlow.RewardsOf(quest, instance);
        var paid = owed;
        // What was owed is kept apart from what is paid, so the paid line can be declined on what the quest owed; the adjust hook applies to
        // jobs only (spec 48.24).
        if (instance.Job != null && Adjust != null) paid = Adjust(quest, instance, paid);

        var id = instance.InstanceId.ToString(CultureInfo.InvariantCulture);
        // A missing or sub-1 quality becomes 1, and a missing variant becomes 0.
        var items = paid.Items
            .Select(i => new GrantItem { Prefab = i.Prefab, Count = i.Count, Quality = Math.Max(1, i.Quality ?? 1), Variant = i.Variant ?? 0 })
            .ToList();

        // Currency is not an item (spec 13.4): it becomes one balanced ledger write per currency, in the same group, sourced to the quest.
        var postings = new List<LedgerPosting>();
        // The group must be the same on every retry: ApplyState and CoinSettles both key on it.
        var group = string.IsNullOrEmpty(instance.RewardGroupId) ? "reward-" + id : instance.RewardGroupId;
        foreach (var kv in paid.Currency)
        {
            // The pattern also refuses a loaded entry whose definition is not a currency.
            if (!content.Published.TryGetValue(kv.Key, out var loadedCurrency) || loadedCurrency.Definition is not CurrencyDefinition currency)
            {
                // An unresolved currency id has to be written rather than silently swallowed (spec 13.4).
                _log.Warning("ALIVE rewards: " + quest.Envelope.Id + " pays " + kv.Key + ", which is not loaded; that part is skipped.");
                continue;
            }

            // An item-settled currency IS its numeraire item: the payment is a grant of that item for the same count, never a ledger movement
            // (spec 12.5, 25.2).
            if (currency.Settlement == Settlement.Item && !string.IsNullOrEmpty(currency.NumeraireItem))
            {
                // The count is clamped to [1, int.MaxValue], so an amount of 0 or less still
                // grants one item.
                items.Add(new GrantItem { Prefab = currency.NumeraireItem!, Count = (int)Math.Min(int.MaxValue, Math.Max(1L, kv.Value)) });
                continue;
            }

            // A job's coin may be paid as bag items instead of a ledger credit (see CoinSettles); what is left over after whole items goes to
            // the ledger.
            var minor = kv.Value;
            if (instance.Job != null && kv.Key == JobRoll.Coin && kv.Value > 0)
            {
                var settled = CoinSettles(instance, kv.Key, group, id);
                if (settled != CoinSettled.InTheBank)
                {
                    // The amount is authored; whole coins (100 minor units each) become items and the
                    // rest stays authored for the ledger. With no decimals 250 gives 250 items; with
                    // two decimals 250 (2.50) gives 2 items and 50 left for the ledger.
                    var unit = CurrencyUnits.MinorPerAuthoredUnit(currency.Decimals);
                    var authored = kv.Value * unit / 100;
                    if (settled == CoinSettled.AsItems && authored > 0)
                    {
                        // The "#coin" suffix is the key CoinSettles counts, which is how a later
                        // pass sees the bagged coin.
                        _grants.Give(instance.PlatformId, GrantReason.Reward, SourceKind, id + CoinSource,
                            quest.Envelope.DisplayName,
                            new[] { new GrantItem { Prefab = CoinItem!.Trim(), Count = (int)Math.Min(int.MaxValue, authored) } });
                    }

                    // Only what went the other way, so a carried part and a bagged part ADD rather than being the same number twice, and "paid
                    // already" is the one row the credit is keyed on (CoinSettles).
                    minor = kv.Value - authored * 100 / unit;
                    // With no remainder there is nothing for the ledger for this currency.
                    if (minor <= 0) continue;
                }
            }

            // A minor amount TryToMoney does not accept posts nothing for this currency.
            if (!CurrencyUnits.TryToMoney(minor, currency.Decimals, out var amount))
                continue;
            postings.Add(new LedgerPosting
            {
                GroupId = group,
                PlatformId = instance.PlatformId,
                CurrencyId = kv.Key.ToString(),
                DeltaMinor = amount.Minor,        // authored decimals -> minor units, so the balance matches what LootFamily reads
                Reason = LedgerReason.QuestReward,
                SourceKind = LedgerSourceKind.Quest,
                SourceId = instance.QuestId,
                Note = quest.Envelope.DisplayName
            });
        }
        if (postings.Count > 0)
        {
            // Posted under "reward-" + id. Unchanged is treated like Posted, because a repeat of
            // an earlier posting reports it.
            var posted = _ledger.Post(postings, "reward-" + id);
            // A refused posting is logged; the rest of the reward is still paid.
            if (posted.Outcome != PostOutcome.Posted && posted.Outcome != PostOutcome.Unchanged)
                _log.Warning("ALIVE rewards: the currency for " + quest.Envelope.Id + " (#" + id + ") was refused: " + posted.Detail + ".");
        }

        // The chosen reward is paid with this completion, like everything else, defaulting to the first choice.
        if (paid.ChoiceItems.Count > 0)
        {
            // A stored choice is clamped into range: index 7 with three choices takes the last, a
            // negative index takes the first, and none stored takes the first. PaidLine repeats
            // this so it names what was given.
            var index = _store.RewardChoice(instance.InstanceId) ?? 0;
            var pick = paid.ChoiceItems[Math.Max(0, Math.Min(paid.ChoiceItems.Count - 1, index))];
            items.Add(new GrantItem { Prefab = pick.Prefab, Count = pick.Count, Quality = Math.Max(1, pick.Quality ?? 1), Variant = pick.Variant ?? 0 });
        }

        // Skill experience goes through the game's own additem command like anything else: the carry-through the inventory rules need (spec 45.2), and an
        // offline player's grant waiting in the game's save until they log in (spec 48.9).
        foreach (var xp in paid.Xp)
            if (xp.Value > 0)
                items.Add(new GrantItem { Prefab = "@skill:" + xp.Key, Count = (int)Math.Min(int.MaxValue, xp.Value) });

        // Rolled items go after the fixed items, coin-as-currency items, the choice and skill
        // experience, so they fill the later pages.
        items.AddRange(ApplyState(instance, quest, paid, group));

        // Granted in pages of 16 items, each page its own source row, so a retry finds every page that was already paid.
        for (var i = 0; i < items.Count; i += 16)
        {
            // Pages are keyed by position: 40 items give pages at 0, 16 and 32 with source ids id,
            // id#2 and id#3. The order items are added in decides which page holds what, so a
            // retry must build the same list.
            var sourceId = i == 0 ? id : id + "#" + ((i / 16) + 1).ToString(CultureInfo.InvariantCulture);
            var grant = _grants.Give(instance.PlatformId, GrantReason.Reward, SourceKind, sourceId, quest.Envelope.DisplayName,
                items.Skip(i).Take(16).ToList());
            // With no OfferedMs the threshold is 0, and this warning is never raised.
            if (grant.CreatedMs < (instance.OfferedMs ?? 0))
            {
                // A row dated before the acceptance was handed back by an earlier payment with the same numbers, so nothing new was granted. The
                // dedup is what keeps a reward from being paid twice (spec 13.4), so it is not weakened to paper this over.
                _log.Warning("ALIVE rewards: " + instance.QuestId + " (#" + instance.InstanceId + ") for " + instance.PlatformId +
                    " pays nothing: an earlier quest with the same number was paid already (a quest wiped from their history before 0.49.2). Wipe this quest from their history and let them do it again.");
            }
        }

        // POV experience for POV content (spec 45.4, 53.7): a direct grant into its own source row, and left out when PoV is not available,
        // said in the log.
        if (paid.PovXp.Count > 0)
        {
            // A missing PovXpTo counts as "cannot be given".
            if (PovXpTo?.Invoke(instance.PlatformId) == true)
            {
                // A separate source id, so this part never shifts the item pages above and is
                // deduplicated on its own.
                _grants.Give(instance.PlatformId, GrantReason.Reward, SourceKind, id + "#pov", quest.Envelope.DisplayName,
                    paid.PovXp.Select(x => new GrantItem { Prefab = x.GrantPrefab, Count = x.Amount }).ToList());
            }
            else _log.Info("ALIVE rewards: " + instance.QuestId + " (#" + instance.InstanceId + ") pays Path of Valheiman experience, which " + instance.PlatformId +
                " cannot be given (PoV is not on this server, or not in their game, or their ALIVE is older than 0.59); that part is not paid.");
        }

        // Only a job's live completion says what was paid; a payment from the sweep (PayOutstanding) says nothing.
        if (handedInNow && instance.Job != null) SayPaid(instance, quest, owed, paid);
    }

    /// <summary>How a job's coin is to be settled, given what this quest has already been credited (spec 48.52).</summary>
    private enum CoinSettled
    {
        /// <summary>The ledger path 0.48.51 wrote: the coin is a number in the wallet.</summary>
        InTheBank,
        /// <summary>This completion pays it as bagged items, once, and only while items are what is offered (48.52).</summary>
        AsItems,
        /// <summary>Already settled that one way by an earlier row (retry or a second pass over the group), and not paid twice.</summary>
        ItemsGiven
    }

    /// <summary>
    /// ItemsGiven is checked before the setting, so coin already bagged is never credited to the
    /// ledger too, even after PayCoinAsItems is switched off.
    /// </summary>
    private CoinSettled CoinSettles(QuestInstanceRecord instance, AliveId currency, string group, string instanceId)
    {
        // A grant row whose source is this quest and this row's coin key is the row every other "already paid" question is asked of, on the same
        // SourceKind the ledger group stamps.
        if (_store.CountGrantsFrom(SourceKind, instanceId + CoinSource) > 0) return CoinSettled.ItemsGiven;
        if (!PayCoinAsItems || string.IsNullOrWhiteSpace(CoinItem)) return CoinSettled.InTheBank;

        // A ledger group that already holds this player's part of the coin is a retry over the group, or the same payment seen twice: paying the
        // items as well would double what the quest is worth.
        var id = currency.ToString();
        // Ordinal match on both currency and player: another player's rows in the same group do
        // not count.
        var wallet = _store.LedgerGroup(group).Any(row =>
            string.Equals(row.Posting.CurrencyId, id, StringComparison.Ordinal) && string.Equals(row.Posting.PlatformId, instance.PlatformId, StringComparison.Ordinal));
        return wallet ? CoinSettled.InTheBank : CoinSettled.AsItems;
    }

    /// <summary>
    /// Tells the player what was paid (spec 48.33): one line, and raising nothing if the message cannot be sent. <paramref name="paid"/> is what was
    /// actually given, which the adjust hook can have changed from <paramref name="own"/>.
    /// </summary>
    private void SayPaid(QuestInstanceRecord instance, QuestDefinition quest, QuestRewards own, QuestRewards paid)
    {
        // With no Tell, the check against PaySaidElsewhere is never made.
        if (Tell == null) return;
        try
        {
            // Declined by the caller when the line is said elsewhere (spec 48.30), never duplicated here.
            if (PaySaidElsewhere?.Invoke(quest, instance, own) == true) return;
            var line = PaidLine(instance, paid);
            // An empty line, meaning nothing positive was paid, sends nothing.
            if (line.Length > 0) Tell(instance.PlatformId, line);
        }
        catch (Exception ex)
        {
            _log.Warning("ALIVE rewards: could not tell " + instance.PlatformId + " what " + instance.QuestId + " paid: " + ex.Message);
        }
    }

    /// <summary>
    /// The one sentence that says what was paid (spec 48.33): currencies, items and the chosen reward, named. "" when nothing was paid. Exposed so
    /// the line is testable on its own.
    /// </summary>
    public string PaidLine(QuestInstanceRecord instance, QuestRewards paid)
    {
        if (instance == null) throw new ArgumentNullException(nameof(instance));
        if (paid == null) throw new ArgumentNullException(nameof(paid));

        // A currency is named by its display name for one and its plural otherwise; a currency that is not loaded is named by its id's name.
        var published = _content.Current?.Published;
        string NameOfCurrency(AliveId id, long amount)
        {
            var def = published != null && published.TryGetValue(id, out var loaded) ? loaded.Definition as CurrencyDefinition : null;
            // The display name is used only for exactly one; any other positive amount uses the
            // plural.
            return def == null ? (id.Name ?? string.Empty) : (amount == 1 ? def.Envelope.DisplayName : def.PluralName);
        }

        var parts = new List<string>();
        foreach (var kv in paid.Currency)
            if (0 < kv.Value) parts.Add(kv.Value.ToString(CultureInfo.InvariantCulture) + " " + NameOfCurrency(kv.Key, kv.Value));
        foreach (var item in paid.Items)
            if (0 < item.Count) parts.Add(item.Count.ToString(CultureInfo.InvariantCulture) + " " + NameOfItem(item.Prefab));

        // One chosen reward is paid here exactly because the quest will not need a second click for it (spec 48.16), so the reward is what arrives,
        // named the way the choice named it.
        if (0 < paid.ChoiceItems.Count)
        {
            var index = _store.RewardChoice(instance.InstanceId) ?? 0;
            var pick = paid.ChoiceItems[Math.Max(0, Math.Min(paid.ChoiceItems.Count - 1, index))];
            if (0 < pick.Count) parts.Add(pick.Count.ToString(CultureInfo.InvariantCulture) + " " + NameOfItem(pick.Prefab));
        }

        if (parts.Count == 0) return "";
        // Example with six parts: "Paid 5 a, 2 b, 1 c, 3 d and more."
        const int mostParts = 4;
        if (mostParts < parts.Count) { parts.RemoveRange(mostParts, parts.Count - mostParts); parts.Add("more"); }
        // One part stands alone. Otherwise the parts are comma-joined with " and " before the
        // last: "Paid 5 a and 2 b."
        var said = parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1];
        return "Paid " + said + ".";
    }

    private string NameOfItem(string prefab)
    {
        var named = ItemName?.Invoke(prefab);
        // A blank display name falls back to the prefab name.
        return string.IsNullOrWhiteSpace(named) ? prefab : named!;
    }

    /// <summary>
    /// Writes what the quest's completion changes about the player, once (spec 48.24): the flags, counters, unlocks, relationships and the rolled
    /// part, and returns what the rolled part grants.
    ///
    /// Keyed on the reward group: a second pass over the group reads back the rolls stored with it rather than rolling again (spec 17.5, 48.25).
    /// </summary>
    private List<GrantItem> ApplyState(QuestInstanceRecord instance, QuestDefinition quest, QuestRewards r, string group)
    {
        // A quest that changes nothing pays nothing here and leaves the group alone (spec 17.5).
        var any = 0 < r.FlagsSet.Count || 0 < r.FlagsCleared.Count || 0 < r.Counters.Count || 0 < r.Relationship.Count ||
            0 < r.UnlockQuests.Count || 0 < r.UnlockShopEntries.Count || 0 < r.Tables.Count;
        // Nothing in the group is read or written, so no rolls row exists for such a quest.
        if (!any) return new List<GrantItem>();

        // Recorded already: the group's stored rolls are what it paid (spec 48.25), and nothing is written again.
        var existing = _store.RewardRolls(group);
        // A non-null stored roll string means the group was already recorded. Its items are
        // returned and no flags, counters or unlocks are written again.
        if (existing != null) return Rolled(existing);

        var counters = new Dictionary<string, long>(StringComparer.Ordinal);
        // Counters are keyed by the id's string form, so two ids that print the same are summed
        // into one entry.
        foreach (var c in r.Counters) counters[c.Key.ToString()] = (counters.TryGetValue(c.Key.ToString(), out var have) ? have : 0) + c.Value;

        // The tables are rolled before the state is written, and their pity counters go into the same write (48.28).
        var rolled = new List<GrantItem>();
        foreach (var table in r.Tables)
        {
            rolled.AddRange(Roll(instance.PlatformId, quest, table, group, counters));
        }

        // Compact JSON with "p" and "c" keys, the exact shape Rolled reads back.
        var rolls = new Newtonsoft.Json.Linq.JArray(rolled.Select(g => new Newtonsoft.Json.Linq.JObject { ["p"] = g.Prefab, ["c"] = g.Count })).ToString(Newtonsoft.Json.Formatting.None);

        var unlocks = r.UnlockQuests.Select(q => new KeyValuePair<byte, string>((byte)ChangeUnlock.Quests, q.ToString()))
            .Concat(r.UnlockShopEntries.Select(e => new KeyValuePair<byte, string>((byte)ChangeUnlock.Shop, RewardLocks.EntryRef(e.Key.ToString(), e.Value)))).ToList();
        // True means this call wrote the group. False means another payment got there first, and
        // its stored rolls replace the ones just made.
        if (Reputation.Apply(new PlayerStateChange
            {
                GroupId = group,
                PlatformId = instance.PlatformId,
                Flags = r.FlagsSet.Select(f => f.ToString()).ToList(),
                ClearFlags = r.FlagsCleared.Select(f => f.ToString()).ToList(),
                Counters = counters,
                Unlocks = unlocks,
                Rolls = rolls,
                AtMs = NowMs()
            }, r.Relationship.Select(rel => new KeyValuePair<string, long>(rel.Key.ToString(), rel.Value)),
            (instance.Job != null ? "The job '" : "The quest '") + quest.Envelope.DisplayName + "'")) return rolled;

        // Not written by this call, so another payment recorded the group first: what it rolled is what counts (48.26).
        return Rolled(_store.RewardRolls(group) ?? "");
    }

    private List<GrantItem> Roll(string platformId, QuestDefinition quest, RewardTable table, string group, Dictionary<string, long> counters)
    {
        var rolled = new List<GrantItem>();
        // Seeded from the group and the table, so a retry of the same payment rolls the same (spec 19.5); pity is counted per quest and table, so
        // one table rolled by several quests does not pool its counters.
        var random = new Random(Seed(group + "|" + table.TableId));
        var taken = new HashSet<int>();
        var pityRoot = "pity:" + quest.Envelope.Id.Name + ":" + table.TableId + ":";
        var pity = new Dictionary<int, long>();
        // Only entries with a positive PityAfter are tracked; the rest are never forced.
        for (var i = 0; i < table.Entries.Count; i++)
            if (0 < (table.Entries[i].PityAfter ?? 0))
                pity[i] = _store.Counter(platformId, pityRoot + i.ToString(CultureInfo.InvariantCulture));

        for (var roll = 0; roll < table.Rolls; roll++)
        {
            // Without replacement an entry can be picked once, so a table whose Rolls exceeds its
            // entry count yields fewer items than Rolls.
            var candidates = Enumerable.Range(0, table.Entries.Count).Where(i => table.Replacement || !taken.Contains(i)).ToList();
            if (0 == candidates.Count) break;
            var pick = -1;
            foreach (var i in candidates)
                if (pity.TryGetValue(i, out var n) && n >= table.Entries[i].PityAfter!.Value) { pick = i; break; }
            if (pick < 0)
            {
                // Negative weights count as zero. If every remaining weight is zero, rolling stops
                // rather than picking arbitrarily.
                var total = candidates.Sum(i => (long)Math.Max(0, table.Entries[i].Weight));
                if (total <= 0) break;
                // NextDouble is in [0,1), so draw is in [0,total). With weights 3 and 1, values 0
                // to 2 fall on the first entry and 3 falls on the second, which is 3 in 4 against
                // 1 in 4.
                var draw = (long)(random.NextDouble() * total);
                foreach (var i in candidates)
                {
                    draw -= Math.Max(0, table.Entries[i].Weight);
                    if (draw < 0) { pick = i; break; }
                }
                // Only reached if the subtraction never went below zero; it keeps the roll from
                // ending without a pick.
                if (0 > pick) pick = candidates[candidates.Count - 1];
            }
            taken.Add(pick);
            // Every pity-tracked entry that was not picked advances by one per roll, and the
            // picked one drops to zero. Counts therefore climb within one payment, not only across
            // payments.
            foreach (var i in pity.Keys.ToList()) pity[i] = i == pick ? 0 : pity[i] + 1;

            var entry = table.Entries[pick];
            if (!string.IsNullOrEmpty(entry.Prefab))
            {
                // Random.Next excludes its upper bound, hence the +1: CountMin 1 and CountMax 3
                // give 1, 2 or 3.
                var count = entry.CountMax > entry.CountMin ? random.Next(entry.CountMin, entry.CountMax + 1) : entry.CountMin;
                if (0 < count)
                {
                    rolled.Add(new GrantItem { Prefab = entry.Prefab, Count = count });
                }
            }
        }
        // Written back at the end of the roll, in one place, rather than after each step: an attempt that throws partway leaves the stored counters as
        // they were, and the same group is re-rolled from them (spec 48.25), rather than half-advanced.
        foreach (var n in pity.Keys)
        {
            var key = pityRoot + n.ToString(CultureInfo.InvariantCulture);
            var existing = _store.Counter(platformId, key);
            // Pity is stored as a delta added to whatever the quest's own counters already hold
            // for this key. With 5 stored and two misses, the value is 7, so +2 is added; if the
            // entry was picked, 0 − 5 = −5 brings the stored counter back to zero.
            counters[key] = (counters.TryGetValue(key, out var have) ? have : 0) + (pity[n] - existing);
        }
        return rolled;
    }

    /// <summary>The roll-up a group's rolls came to, read back from the store (spec 48.25).</summary>
    private static List<GrantItem> Rolled(string rolls)
    {
        var items = new List<GrantItem>();
        // Null or empty text means no items. Text that does not parse also yields none, and
        // entries with no prefab or a count below one are dropped.
        if (string.IsNullOrEmpty(rolls)) return items;
        try
        {
            foreach (var token in Newtonsoft.Json.Linq.JArray.Parse(rolls).OfType<Newtonsoft.Json.Linq.JObject>())
            {
                var prefab = (string?)token["p"] ?? string.Empty;
                var count = ((int?)token["c"]) ?? 0;
                if (0 < prefab.Length && 0 < count) items.Add(new GrantItem { Prefab = prefab, Count = count });
            }
        }
        catch (Newtonsoft.Json.JsonException) { }
        return items;
    }

    private static int Seed(string text)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
        // The first four hash bytes, with the sign bit cleared so the seed is never negative.
        // string.GetHashCode is randomised per process, so it could not give a retry the same
        // rolls.
        return BitConverter.ToInt32(hash, 0) & int.MaxValue;
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private void OnMoved(object? sender, QuestMovedEventArgs e)
    {
        // Any exception is caught, so the engine's raise is not broken; the completion stays
        // unpaid until PayOutstanding.
        if (!e.BecameComplete) return;   // the reward is paid when a quest becomes complete, exactly once (spec 13.1)
        try { Pay(e.Instance, true); }
        catch (Exception ex) { _log.Failure("ALIVE rewards: paying " + e.Instance.QuestId + " (#" + e.Instance.InstanceId + ") failed; it will be retried when the server starts.", ex); }
    }
}
