/*
 * Runs trading with shopkeepers for connected players: opening a keeper's shop window, buying
 * listed entries, making barter recipes and selling items to the keeper, and rebuilding the window
 * state for each reply. Buy, Barter and Sell each check the player's open visit, reach, the shop's
 * revision tag, gates, hours and the quoted price, then pack the exchange into a Deal and hand it
 * to Pay. Pay either finishes at once or asks the player's till and finishes later in Settled,
 * when the till answers. Finish posts ledger groups, commits the trade record with its stock take,
 * delivers the items as one grant and pays out currency. Per-player state lives in three in-memory
 * collections: open visits, the pay-from-bank choice and warnings already logged. The host hooks
 * (game hour, game day, push, item types, biome drops, reward locks) are assigned after
 * construction, and each of them may be null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content;
using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Content.Dialogue;
using ALIVE.Core.Content.Economy;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Content.Pricing;
using ALIVE.Core.Content.Shops;
using ALIVE.Core.Content.Trades;
using ALIVE.Core.Economy;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.Economy;
using ALIVE.Server.Rewards;
using ALIVE.Server.Runtime;
using ALIVE.Server.Tills;
using ALIVE.Server.World;

namespace ALIVE.Server.Shops;

/// <summary>
/// Shops kept by shopkeepers. A player who has opened a shop is visiting
/// it until the menu is closed or the session ends. Every exchange is one
/// accountable unit: a ledger group, a committed trade record, and one grant
/// carrying every item the player is owed - so a trade left undelivered at
/// start is delivered in full, not in part.
/// </summary>
public sealed class ShopService
{
    /// <summary>The grant source name of shop trades.</summary>
    public const string GrantSource = "shop";

    /// <summary>
    /// Shown when a ledger debit is refused as insufficient and at least one charged currency has
    /// an item form in whole units, so turning off bank payment would let the player pay with
    /// carried items. ShortBank is the plain form for every other insufficient debit.
    /// </summary>
    public const string ShortBankCarried = "You don't have enough in your bank. Turn off \"Pay from my bank\" to pay with what you carry.";
    public const string ShortBank = "You don't have enough in your bank.";

    /// <summary>
    /// Both are one day in milliseconds. DayMs cuts Unix time into UTC days for daily restocks,
    /// daily limits and ISO weeks. RollingDayMs is the length of the rolling 24-hour sell window
    /// used when no game day is known.
    /// </summary>
    private const long DayMs = 86_400_000L;
    private const long RollingDayMs = 86_400_000L;

    /// <summary>
    /// Kinds of a ShopCost part. Items are taken from or given to the pack, and currency goes
    /// through the ledger. Shown parts are displayed, but Goods leaves them out, so the till never
    /// asks for them. Credit is the player's standing credit with one shop, in value units.
    /// </summary>
    private const byte CostItem = 1;
    private const byte CostCurrency = 2;
    private const byte CostShown = 3;
    private const byte CostCredit = 4;

    /// <summary>
    /// Source codes passed to GrantService.Give, chosen in Deliver by the trade's kind. Barter is
    /// the fallback for any kind that is neither a buy nor a sale.
    /// </summary>
    private const byte GrantFromShop = 3;
    private const byte GrantFromBarter = 4;
    private const byte GrantFromSale = 7;

    private readonly IAliveStore _store;
    private readonly ContentService _content;
    private readonly ConditionEvaluator _conditions;
    private readonly LedgerService _ledger;
    private readonly GrantService _grants;
    private readonly NpcPlacements _placements;
    private readonly TillPayments _payments;
    private readonly IAliveLog _log;
    private readonly IClock _clock;
    /// <summary>
    /// Open windows keyed by platform id, holding the shop and keeper ids. Every exchange needs a
    /// matching entry here. An entry is dropped on close, on walking out of reach, when the shop is
    /// found closed, or when a reload removes the shop or keeper.
    /// </summary>
    private readonly Dictionary<string, Visit> _visits = new(StringComparer.Ordinal);
    /// <summary>
    /// Players who chose to pay from the bank. Membership changes whether whole-unit currencies
    /// with an item form are priced as that item from the pack, both in buy lines and in barter
    /// inputs.
    /// </summary>
    private readonly HashSet<string> _payFromBank = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys of content warnings already logged. Each bad rule, recipe or sell policy is reported
    /// once for the life of this service, not on every window build.
    /// </summary>
    private readonly HashSet<string> _warned = new(StringComparer.Ordinal);

    public ShopService(
        IAliveStore store,
        ContentService content,
        ConditionEvaluator conditions,
        LedgerService ledger,
        GrantService grants,
        NpcPlacements placements,
        TillPayments payments,
        IAliveLog log,
        IClock clock)
    {
        // Every dependency is required and checked here. The host hooks declared below are
        // optional properties that are set after construction.
        _payments = payments ?? throw new ArgumentNullException(nameof(payments));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _conditions = conditions ?? throw new ArgumentNullException(nameof(conditions));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _grants = grants ?? throw new ArgumentNullException(nameof(grants));
        _placements = placements ?? throw new ArgumentNullException(nameof(placements));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>The host clock's game time of day (docs/SHOP_AUTHORING.md §11.3).</summary>
    public Func<double?>? GameHour { get; set; }

    /// <summary>The game day, where the host's clock is the adapter's (§11.4): null where ALIVE keeps its own.</summary>
    public Func<long?>? GameDay { get; set; }

    /// <summary>Push to one platform id. Null = disconnected; consequences keep.</summary>
    public Func<string, IWireMessage, int>? Push { get; set; }

    /// <summary>Told of every committed trade, for the quests that count them.</summary>
    public Action<ShopTradeRecord>? Traded { get; set; }

    /// <summary>An item id's type key, resolved by the host (docs/SHOP_AUTHORING.md §2.4).</summary>
    public Func<string, string?>? ItemTypeOf { get; set; }

    /// <summary>The number of players with a shop open.</summary>
    public int OpenShops => _visits.Count;

    /// <summary>
    /// Handles talk:<c>npc.shop</c> (docs/SHOP_AUTHORING.md §7.3). Returns
    /// the window, or null with a reason; the caller turns the reason into
    /// the dialogue's own error line.
    /// </summary>
    public ShopState? Open(
        string platformId, string npcId, string shopId, string correlationId, out string refusal)
    {
        // Checks run in order: shop and keeper loaded and the keeper sells that shop, then reach,
        // then gates and hours. Only when all of them pass is the visit stored and the opening
        // logged, before the window is built.
        refusal = string.Empty;
        var shop = Shop(shopId);
        var npc = _placements.Npc(npcId ?? string.Empty);
        if (shop is null || npc is null || !Sells(npc, shop))
        {
            refusal = "They have nothing to sell.";
            return null;
        }
        if (!_placements.InReach(platformId, npcId!))
        {
            refusal = "You are too far away to trade.";
            return null;
        }
        if (Closed(shop, platformId, out var why))
        {
            refusal = why;
            return null;
        }
        // Later Buy, Barter and Sell calls check this stored visit through Visiting. A second Open
        // by the same player, at any keeper, overwrites it.
        _visits[platformId] = new Visit(shop.Envelope.Id.ToString(), npcId!);
        Record(platformId, "shop.open", shop.Envelope.Id.ToString(), npcId!, string.Empty, correlationId, 0);
        return Build(platformId, shop, npc);
    }

    /// <summary>The shop a shopkeeper serves, where it still is (docs/STATE.md §22.6).</summary>
    public string? ShopOf(string npcId)
    {
        // Returns the keeper's shop id only while that shop definition is still published. A
        // keeper pointing at an unloaded shop yields null.
        var npc = _placements.Npc(npcId ?? string.Empty);
        if (npc?.Shop is null)
        {
            return null;
        }
        return Shop(npc.Shop.Value.ToString()) is not null ? npc.Shop.Value.ToString() : null;
    }

    /// <summary>Closes the menu (UIHide / disconnect).</summary>
    public void Close(string platformId) => _visits.Remove(platformId ?? string.Empty);

    /// <summary>Whether a shop is unopenable at the hour its hours name (docs/SHOP_AUTHORING.md §11.3).</summary>
    public bool ShutByHours(string shopId)
    {
        // Unlike Closed, this ignores gates and treats an unknown hour as open. A throwing clock
        // or a null hour returns false, so a keeper is not reported away when the time cannot be
        // read.
        var shop = Shop(shopId ?? string.Empty);
        if (shop?.OpenHours is null)
        {
            return false;
        }
        double? hour = null;
        try { hour = GameHour?.Invoke(); }
        catch (Exception) { /* the host's clock failed to read: no hours are known */ }
        if (hour is null)
        {
            return false;
        }
        var from = shop.OpenHours.From;
        var to = shop.OpenHours.To;
        // Hours may wrap past midnight. With From 8 and To 18, hour 12 is open and hour 20 is
        // shut. With From 20 and To 6, hours 22 and 3 are open and hour 12 is shut. Equal From and
        // To makes every hour open.
        var open = from < to
            ? hour >= from && hour < to
            : hour >= from || hour < to;
        return !open;
    }

    /// <summary>The house line a keeper calls by where the player came from (docs/SHOP_AUTHORING.md §11.6).</summary>
    public string? PlayerLine(string shopId, bool shut)
    {
        var shop = Shop(shopId ?? string.Empty);
        if (shop is null)
        {
            return null;
        }
        // The shut flag picks the closed-hours line. An empty authored line is returned as null.
        var text = shut ? shop.PlayerLineClosed : shop.PlayerLine;
        return text.Length > 0 ? text : null;
    }

    /// <summary>Whether a keeper is away: no errand of his own, and his shop is shut (docs/SHOP_AUTHORING.md §11.5).</summary>
    public bool AwayWhileShut(string npcId)
    {
        var npc = _placements.Npc(npcId ?? string.Empty);
        if (npc?.Shop is null)
        {
            return false;
        }
        // Banking, mail, quests offered or turned in, or any dialogue effect beyond opening this
        // shop keeps the keeper present. Only a keeper whose sole errand is the shop is reported
        // away, and then exactly when ShutByHours says the shop is shut.
        if (npc.Banker || npc.Mailbox || npc.QuestsOffered.Count > 0 || npc.QuestsTurnedIn.Count > 0 || !OnlyTheShop(npc))
        {
            // He serves another errand that may still need him.
            return false;
        }
        return ShutByHours(npc.Shop.Value.ToString());
    }

    /// <summary>Whether a keeper's dialogue does nothing but open his own shop, emotes aside (docs/SHOP_AUTHORING.md §11.5).</summary>
    private bool OnlyTheShop(NpcDefinition npc)
    {
        // A keeper with no dialogue at all counts as shop-only.
        if (npc.DialogueRoot is null)
        {
            return true;
        }
        var tree = Definition<DialogueTree>(npc.DialogueRoot.Value.ToString());
        if (tree is null)
        {
            // He cannot be shown to have nothing to say.
            return false;
        }
        var opens = false;
        // Scans every on-enter effect and every option effect of every node. Emotes are skipped,
        // an open_shop of the keeper's own shop marks success, and any other effect ends the scan
        // with false. A tree with no effects at all returns false, because opens stays unset.
        foreach (var effect in tree.Nodes.SelectMany(n => n.OnEnter.Concat(n.Options.SelectMany(o => o.Effects))))
        {
            if (string.Equals(effect.Type, "play_emote", StringComparison.Ordinal))
            {
                continue;
            }
            // The effect's argument is looked up under the key "shop", which is the value of
            // GrantSource. It must be an AliveId equal to the keeper's assigned shop.
            if (string.Equals(effect.Type, "open_shop", StringComparison.Ordinal)
                && effect.Args.TryGetValue(GrantSource, out var arg) && arg is AliveId id && id == npc.Shop.GetValueOrDefault())
            {
                opens = true;
                continue;
            }
            return false;
        }
        return opens;
    }

    /// <summary>Called when content is reloaded: a reload may have removed what is open (docs/SHOP_AUTHORING.md §5.3, §18.2).</summary>
    public void ContentChanged()
    {
        // Iterates over a copy because visits are removed inside the loop. A visit whose shop or
        // keeper vanished, or whose keeper no longer sells that shop, is dropped and sent the
        // closed notice. Every other visit gets a freshly built window, carrying the etag computed
        // from the current content hash.
        foreach (var pair in _visits.ToList())
        {
            var shop = Shop(pair.Value.ShopId);
            var npc = _placements.Npc(pair.Value.NpcId);
            if (shop is null || npc is null || !Sells(npc, shop))
            {
                _visits.Remove(pair.Key);
                Push?.Invoke(pair.Key, new Notice
                {
                    Severity = 0,
                    MessageKey = "alive.shop.closed",
                    Params = ShutParams
                });
                continue;
            }
            Push?.Invoke(pair.Key, Build(pair.Key, shop, npc));
        }
    }

    /// <summary>
    /// One purchase (docs/STATE.md §22.7). Refusals come back as a result,
    /// with the refreshed window in <paramref name="state"/> where it was built.
    /// </summary>
    public IWireMessage Buy(
        string platformId, ShopBuyRequest request, string correlationId, uint seq, out ShopState? state)
    {
        // A null request throws, before any state is touched.
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }
        state = null;
        // Visiting throws when the player has no matching open visit or the shop is gone. This
        // throw, the quantity check and the entry lookup all raise exceptions, while the checks
        // after them return a refused result.
        var (shop, npc) = Visiting(platformId, request.ShopId, request.NpcId);
        // Quantity counts buys of the entry, 1 to 99. Each buy delivers entry.Count items, so the
        // number of items delivered can exceed 99.
        if (request.Qty < 1 || request.Qty > 99)
        {
            throw new ShopRefusedException(ErrorCode.ShopTradeInvalid, "buy between 1 and " + 99);
        }
        var entry = shop.BuyEntries.FirstOrDefault(
            e => string.Equals(e.EntryId, request.EntryId, StringComparison.Ordinal))
            ?? throw new ShopRefusedException(
                ErrorCode.ShopRevisionStale, "that shop has no line '" + request.EntryId + "'");
        var shopId = shop.Envelope.Id.ToString();
        // Walking out of reach ends the visit, so later requests fail in Visiting until the shop
        // is opened again.
        if (!_placements.InReach(platformId, npc.Envelope.Id.ToString()))
        {
            _visits.Remove(platformId);
            return Refuse("You walked away from " + npc.Envelope.DisplayName + ".");
        }
        // The refreshed window is built before the remaining checks, so every refusal below
        // carries the player's current view. A shop found closed clears it, because the visit ends
        // too.
        state = Build(platformId, shop, npc, seq);
        // The client sends back the etag of the window it priced from. A new shop version or a
        // changed content hash refuses the buy before any price is compared.
        if (request.Etag != Etag(shop))
        {
            return Refuse(npc.Envelope.DisplayName + "'s wares have changed. Have another look.");
        }
        if (Closed(shop, platformId, out var closing))
        {
            _visits.Remove(platformId);
            state = null;
            return Refuse(closing);
        }
        var now = NowMs();
        var gate = _conditions.Evaluate(entry.Gates, platformId, string.Empty, null);
        if (!gate.Met)
        {
            return Refuse(entry.GateHint ?? (gate.Reason.Length > 0 ? gate.Reason : "That is not for sale to you."));
        }
        // This order decides which refusal the player sees when several apply: gates, then reward
        // locks, then external stock, then capped stock, then the per-player limit, then the
        // price.
        if (NotYetEarned(platformId, shop, entry))
        {
            return Refuse(EarnedHint);
        }
        if (entry.Stock.Mode == StockMode.External)
        {
            return Refuse("That is not for sale yet.");
        }
        // Stock is null for entries that are not capped, so they never sell out. For capped
        // entries the read may first restock the row. With 2 left, a request for 3 answers "Only 2
        // left."; with 0 left it answers "Sold out.".
        var stock = Stock(shop, entry, now);
        if (stock is not null && stock.Qty < request.Qty)
        {
            return Refuse(stock.Qty != 0 ? "Only " + stock.Qty.ToString(CultureInfo.InvariantCulture) + " left." : "Sold out.");
        }
        // A limit of 5 with 3 already bought in the window leaves 2. A request for 3 then gives
        // "You may buy only 2 more for now.".
        var limitLeft = LimitLeft(platformId, shop, entry, stock, now);
        if (limitLeft is not null && limitLeft.Value < request.Qty)
        {
            return Refuse(limitLeft.Value > 0
                ? "You may buy only " + limitLeft.Value.ToString(CultureInfo.InvariantCulture) + " more for now."
                : "You have bought all of that you may for now.");
        }
        // Credit is read once. The Deal carries it as the credit expected at commit and as the
        // before figure in the trade record.
        var credit = _store.ShopCredit(platformId, shopId);
        var price = Price(platformId, shop, entry, request.Qty, credit);
        if (!price.Ok)
        {
            return Refuse(price.Why);
        }
        var cost = price.Cost;
        var creditAfter = price.CreditAfter;
        var lost = 0L;
        // A barter price is not compared to the quote directly. The quote names the ladder items
        // the player offers, and Basket checks that their points cover what is owed after credit.
        // Currency and item prices must match the quote part for part.
        if (price.Barter)
        {
            var adjusted = Basket(shop, price, credit, request.Quoted, out cost, out creditAfter, out lost);
            if (adjusted.Length > 0)
            {
                return Refuse(adjusted);
            }
        }
        else if (!ShopCost.Same(price.Cost, request.Quoted))
        {
            return Refuse("The price has changed. Have another look.");
        }
        // CapValue is the whole owed value for barter, and for prices in the shop's primary
        // currency or in a shop that names none. It is zero for any other currency, so such buys
        // never reach the cap. A MaxTransactionValue of 0 disables the check.
        if (shop.MaxTransactionValue > 0 && price.CapValue > shop.MaxTransactionValue)
        {
            return Refuse("That is more than " + npc.Envelope.DisplayName + " will sell in one go.");
        }
        // Items delivered are entry.Count times the quantity: with Count 5 and Qty 3, the grant
        // carries 15.
        var count = checked(entry.Count * request.Qty);
        // TradeRef joins the shop and entry ids, the same key LimitLeft counts purchases by, so
        // limits see this buy once it is committed. StockEntry is set only for capped stock, so
        // the commit takes stock only then.
        return Pay(
            new Deal
            {
                PlatformId = platformId,
                Shop = shop,
                Npc = npc,
                Kind = ShopTradeKind.Buy,
                ResultType = MessageTypes.ShopBuyResult,
                RefId = entry.EntryId,
                TradeRef = ShopService.RefOf(shopId, entry.EntryId),
                Qty = request.Qty,
                Cost = cost,
                Gets = new List<ShopCost>
                {
                    new() { Kind = CostItem, Id = entry.Item, Amount = count }
                },
                Credit = credit,
                CreditAfter = creditAfter,
                StockEntry = stock is null ? null : entry.EntryId,
                Quality = entry.Quality,
                Variant = entry.Variant,
                Reason = LedgerReason.Purchase,
                Label = "Bought from " + npc.Envelope.DisplayName,
                Done = "Bought " + count.ToString(CultureInfo.InvariantCulture) + " × " + entry.Item + "."
                    + (lost > 0 ? " " + npc.Envelope.DisplayName + " kept the " + lost.ToString(CultureInfo.InvariantCulture)
                        + " barter point(s) over your credit limit here." : string.Empty),
                Event = "shop.buy",
                Correlation = correlationId,
                Recheck = () =>
                {
                    // Runs when the till reports the payment arrived, which may be long after this
                    // call. Only the per-player limit is checked again, so purchases committed
                    // while the payment was pending can still refuse this one. Running out of
                    // stock is left to the commit, which can answer SoldOut.
                    var limitNow = LimitLeft(platformId, shop, entry, Stock(shop, entry, NowMs()), NowMs());
                    return limitNow is null || limitNow.Value >= request.Qty
                        ? string.Empty
                        : "You have bought all of that you may for now.";
                }
            },
            seq,
            text => Refuse(text),
            out state);

        // Every refusal is logged with severity 1 under the entry id. The result echoes the
        // request's seq so the client can match it.
        ShopResult Refuse(string text)
        {
            Record(platformId, "shop.buy.refused", shopId, entry.EntryId, text, correlationId, 1);
            return Result(MessageTypes.ShopBuyResult, seq, false, shopId, entry.EntryId, request.Qty, text);
        }
    }

    /// <summary>One barter exchange (docs/STATE.md §22.14): the recipe's gives are the cost, its gets the grant.</summary>
    public IWireMessage Barter(
        string platformId, ShopBarterRequest request, string correlationId, uint seq, out ShopState? state)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }
        state = null;
        var (shop, npc) = Visiting(platformId, request.ShopId, request.NpcId);
        // The multiplier, 1 to 20, repeats the whole recipe; Times scales every give and get by
        // it.
        if (request.Multiplier < 1 || request.Multiplier > 20)
        {
            throw new ShopRefusedException(
                ErrorCode.ShopTradeInvalid, "trade between 1 and " + 20 + " times");
        }
        // Only recipes that Recipes lists for this shop are accepted, so a recipe id from another
        // shop throws RecipeNotFound.
        var recipe = Recipes(shop).FirstOrDefault(
            r => string.Equals(r.Envelope.Id.ToString(), request.RecipeId, StringComparison.Ordinal))
            ?? throw new ShopRefusedException(
                ErrorCode.RecipeNotFound, "that shop does not make the trade '" + request.RecipeId + "'");
        var shopId = shop.Envelope.Id.ToString();
        var recipeId = recipe.Envelope.Id.ToString();
        if (!_placements.InReach(platformId, npc.Envelope.Id.ToString()))
        {
            _visits.Remove(platformId);
            return Refuse("You walked away from " + npc.Envelope.DisplayName + ".");
        }
        state = Build(platformId, shop, npc, seq);
        if (request.Etag != Etag(shop))
        {
            return Refuse(npc.Envelope.DisplayName + "'s wares have changed. Have another look.");
        }
        if (Closed(shop, platformId, out var closing))
        {
            _visits.Remove(platformId);
            state = null;
            return Refuse(closing);
        }
        var now = NowMs();
        // Trade prices the recipe for this player and returns its refusal reason and limit. The
        // gives and gets come back through the out parameters for a single trade, before any
        // multiplier.
        var trade = Trade(platformId, shop, recipe, now, out var gives, out var gets);
        if (!trade.Enabled)
        {
            return Refuse(trade.Reason);
        }
        // LimitLeft is -1 for a recipe without a limit, which skips this check. With 2 uses left
        // and a multiplier of 3, the trade is refused naming 2.
        if (trade.LimitLeft >= 0 && trade.LimitLeft < request.Multiplier)
        {
            return Refuse("You may make this trade only " + trade.LimitLeft.ToString(CultureInfo.InvariantCulture) + " more time(s) for now.");
        }
        // The multiplied gives must equal the client's quote. A change in how a currency is asked,
        // such as the bank setting toggled since the window was drawn, therefore refuses the
        // trade.
        var cost = Times(gives, request.Multiplier);
        if (!ShopCost.Same(cost, request.Quoted))
        {
            return Refuse("The terms have changed. Have another look.");
        }
        // Barter does not move credit. Credit before and after are the same value, recorded so the
        // trade record is complete.
        var credit = _store.ShopCredit(platformId, shopId);
        return Pay(
            new Deal
            {
                PlatformId = platformId,
                Shop = shop,
                Npc = npc,
                Kind = ShopTradeKind.Barter,
                ResultType = MessageTypes.ShopBarterResult,
                RefId = recipeId,
                TradeRef = recipeId,
                Qty = request.Multiplier,
                Cost = cost,
                Gets = Times(gets, request.Multiplier),
                Credit = credit,
                CreditAfter = credit,
                Quality = 1,
                Reason = LedgerReason.Transaction,
                Label = "Traded with " + npc.Envelope.DisplayName,
                Done = "Traded: " + recipe.Envelope.DisplayName
                    + (request.Multiplier > 1 ? " × " + request.Multiplier.ToString(CultureInfo.InvariantCulture) : string.Empty) + ".",
                Event = "shop.barter",
                Correlation = correlationId,
                Recheck = () =>
                {
                    // At settlement the recipe is priced again, so requirements, cooldown and
                    // limits are checked against trades committed in the meantime.
                    var again = Trade(platformId, shop, recipe, NowMs(), out _, out _);
                    if (!again.Enabled)
                    {
                        return again.Reason;
                    }
                    return again.LimitLeft < 0 || again.LimitLeft >= request.Multiplier
                        ? string.Empty
                        : "You have made this trade as often as you may for now.";
                }
            },
            seq,
            text => Refuse(text),
            out state);

        ShopResult Refuse(string text)
        {
            Record(platformId, "shop.barter.refused", shopId, recipeId, text, correlationId, 1);
            return Result(MessageTypes.ShopBarterResult, seq, false, shopId, recipeId, request.Multiplier, text);
        }
    }

    /// <summary>
    /// Asks the player's till, settles and delivers on the answer: the
    /// ledger group, the grant, the result window and a refreshed state
    /// (docs/SHOP_AUTHORING.md §17.2, docs/STATE.md §1.4.32).
    /// </summary>
    private IWireMessage Pay(Deal deal, uint seq, Func<string, ShopResult> no, out ShopState? state)
    {
        // Any window built by the caller is discarded here. A deal finished at once returns a
        // window built after the commit. A deal sent to the till gets its window later, through
        // Push in Settled.
        state = null;
        var goods = Goods(deal.Cost);
        var npcId = deal.Npc.Envelope.Id.ToString();
        // Exchanges whose cost holds no item parts skip the till and finish with the request's
        // seq. These are pure currency or credit costs, and barters whose gives are all shown
        // items.
        if (goods.Count == 0)
        {
            // No items are handed over, so no till is asked.
            var done = Finish(deal, seq);
            state = Build(deal.PlatformId, deal.Shop, deal.Npc, seq);
            return done;
        }
        // The till is reached through the keeper's placement near the player. When no placement is
        // in reach, the exchange is refused as walking away.
        var placed = _placements.PlacementInReach(deal.PlatformId, npcId);
        if (placed is null)
        {
            return no("You walked away from " + deal.Npc.Envelope.DisplayName + ".");
        }
        // The callback captures this deal, so Settled finishes exactly this exchange when the till
        // answers. The returned request message goes to the player in place of a result. A null
        // request refuses with the till's reason.
        var request = _payments.Ask(
            deal.PlatformId, placed.PlacementId, goods, deal.Done, seq,
            (arrived, marked) => Settled(deal, arrived, marked), out var why);
        if (request is null)
        {
            return no(why);
        }
        Record(deal.PlatformId, deal.Event + ".asked", deal.Shop.Envelope.Id.ToString(), deal.RefId,
            "payment " + request.PaymentId, deal.Correlation, 0);
        return request;
    }

    /// <summary>What to do with the player's payment (docs/STATE.md §22.15).</summary>
    private bool Settled(Deal deal, bool arrived, IReadOnlyDictionary<string, int>? marked)
    {
        var shopId = deal.Shop.Envelope.Id.ToString();
        var sale = deal.Kind == ShopTradeKind.Sell;
        ShopResult outcome;
        // When nothing arrived, nothing is charged or committed; the refusal is logged and becomes
        // the outcome.
        if (!arrived)
        {
            var missed = Result(deal.ResultType, 0, false, shopId, deal.RefId, deal.Qty,
                sale
                    ? "Your goods never reached " + deal.Npc.Envelope.DisplayName + ". Anything of them that left your pack is on its way back to you."
                    : "The payment never arrived. Anything of it that was taken from your pack is on its way back to you.");
            Record(deal.PlatformId, deal.Event + ".unpaid", shopId, deal.RefId, missed.Text, deal.Correlation, 1);
            outcome = missed;
        }
        else
        {
            var soFar = string.Empty;
            // Sales carry Reprice, while buys and barters carry Recheck, so exactly one of them is
            // used. A repriced sale replaces the deal, and Finish then pays the repriced value. A
            // missing marked map is passed as empty, which counts every sold item as unmarked.
            if (deal.Reprice is not null)
            {
                // A sale is priced again for what was actually handed over (docs/SHOP_AUTHORING.md §17.3).
                var (fresh, why) = deal.Reprice(marked ?? new Dictionary<string, int>());
                if (fresh is null)
                {
                    soFar = why;
                }
                else
                {
                    deal = fresh;
                }
            }
            else
            {
                soFar = deal.Recheck?.Invoke() ?? string.Empty;
            }
            // A failed recheck or reprice is reported with seq 0, since this runs outside the
            // original request. It tells the player that what was handed over comes back.
            outcome = soFar.Length > 0
                ? Result(deal.ResultType, 0, false, shopId, deal.RefId, deal.Qty,
                    soFar + (sale ? " Your goods are on their way back to you." : " Your payment is on its way back to you."))
                : Finish(deal, 0);
        }
        // The window is pushed only while the visit is still open, and before the outcome, so the
        // client holds current stock and balances when the result arrives.
        if (_visits.ContainsKey(deal.PlatformId))
        {
            Push?.Invoke(deal.PlatformId, Build(deal.PlatformId, deal.Shop, deal.Npc, 0));
        }
        Push?.Invoke(deal.PlatformId, outcome);
        // The till's callback learns true only when the payment arrived and the trade finished.
        // Any refusal, including one from Finish, gives false.
        return arrived && outcome.Ok;
    }

    /// <summary>The ledger group, the grant and the commit (docs/STATE.md §22.7 steps 10-12).</summary>
    private ShopResult Finish(Deal deal, uint seq)
    {
        var shopId = deal.Shop.Envelope.Id.ToString();
        // The trade id is a new GUID in its 36-character form. It names the debit group directly,
        // and the payout, refund and sale groups through GroupOf, so every ledger group of one
        // trade can be found from it.
        var tradeId = Guid.NewGuid().ToString("D");
        var now = NowMs();
        // A sale pays before anything is taken, so a payment the purse cannot hold refuses the sale while the goods are still in the player's hand (docs/SHOP_AUTHORING.md §14.8).
        if (deal.Kind == ShopTradeKind.Sell
            && !PaySale(deal, tradeId, out var refusal))
        {
            return Refused(deal, seq, refusal);
        }
        // Debits are posted before the commit. For a buy the ledger source is the shop with the
        // entry as sub; for barter and sale it is the recipe or item, with the shop as sub. A
        // sale's cost holds only items, so no debit is posted for it.
        if (!TakeLedger(deal.PlatformId, deal.Cost, tradeId, deal.Reason,
            deal.Kind == ShopTradeKind.Buy ? shopId : deal.RefId,
            deal.Kind == ShopTradeKind.Buy ? deal.RefId : shopId, deal.Correlation, out var why))
        {
            return Refused(deal, seq, why);
        }
        // GameDay is -1 when the host reports no game day. Paid and Got keep the parts exactly as
        // priced, including credit and shown parts.
        var trade = new ShopTradeRecord
        {
            TradeId = tradeId,
            PlatformId = deal.PlatformId,
            ShopId = shopId,
            NpcId = deal.Npc.Envelope.Id.ToString(),
            Kind = deal.Kind,
            RefId = deal.TradeRef,
            Qty = deal.Qty,
            Paid = Parts(deal.Cost),
            Got = Parts(deal.Gets),
            CreditBefore = deal.Credit,
            CreditAfter = deal.CreditAfter,
            AtMs = now,
            GameDay = Today() ?? -1,
            ValueVu = deal.ValueVu
        };
        // One store call commits the trade, the stock to take (Qty only for capped entries), the
        // credit the player had when priced, and the activity row. Any outcome other than
        // Committed means the trade was not written.
        var commit = _store.CommitShopTrade(new ShopCommit
        {
            Trade = trade,
            StockTake = deal.StockEntry is null ? 0 : deal.Qty,
            StockEntryId = deal.StockEntry ?? string.Empty,
            CreditExpected = deal.Credit,
            Activity = new[] { Row(deal.PlatformId, deal.Event, shopId, deal.RefId,
                Describe(trade), deal.Correlation, now) },
        });
        if (commit != ShopCommitOutcome.Committed)
        {
            // Nothing was committed (docs/STATE.md §22.7 step 11), so what was taken is repaid.
            RefundLedger(deal.PlatformId, deal.Cost, tradeId, shopId, deal.RefId, deal.Correlation);
            if (deal.Kind == ShopTradeKind.Sell)
            {
                // The goods were never accepted, so what was paid for them is taken back (docs/SHOP_AUTHORING.md §14.8).
                TakeSaleBack(deal, tradeId);
            }
            // A SoldOut outcome from the store gets its own message; every other outcome that did
            // not commit asks the player to try again.
            return Refused(deal, seq, commit == ShopCommitOutcome.SoldOut
                ? "Someone else bought the last of it."
                : "Something changed while you were trading. Try again.");
        }
        // Delivery follows the commit, so a trade that is committed but not yet granted is exactly
        // what PayOutstanding later delivers.
        var grant = Deliver(trade, deal.Quality, deal.Variant, deal.Label);
        // Currency a trade hands over is paid into the purse; a sale was paid before the commit.
        if (deal.Kind != ShopTradeKind.Sell)
        {
            // Buys and barters pay their currency gets only after the grant. A failure there is
            // logged, not undone, so the trade stands either way.
            PayLedger(deal, tradeId);
        }
        // The quests are told; a failure there does not undo the trade.
        try
        {
            Traded?.Invoke(trade);
        }
        catch (Exception e)
        {
            _log.Failure("ALIVE shops: telling the quests about trade " + tradeId
                + " failed; the trade stands.", e);
        }
        // The success result echoes what was paid and the grant id, which is empty when no items
        // were due.
        return new ShopResult(deal.ResultType)
        {
            InReplyToSeq = seq,
            Ok = true,
            ShopId = shopId,
            RefId = deal.RefId,
            Qty = deal.Qty,
            Paid = deal.Cost,
            GrantId = grant,
            Text = deal.Done
        };
    }

    /// <summary>A refused exchange, recorded; where goods were handed over the player is told they come back.</summary>
    private ShopResult Refused(Deal deal, uint seq, string text)
    {
        var shopId = deal.Shop.Envelope.Id.ToString();
        // Whether goods were handed over is judged from the cost's item parts, the same parts Pay
        // asked the till for. A deal with none gets the bare reason.
        var handedOver = Goods(deal.Cost).Count > 0;
        Record(deal.PlatformId, deal.Event + ".refused", shopId, deal.RefId, text, deal.Correlation, 1);
        var back = deal.Kind == ShopTradeKind.Sell
            ? " Your goods are on their way back to you."
            : " Your payment is on its way back to you.";
        return Result(deal.ResultType, seq, false, shopId, deal.RefId, deal.Qty, handedOver ? text + back : text);
    }

    /// <summary>Pays the currency a committed trade hands over into the player's purse.</summary>
    private void PayLedger(Deal deal, string tradeId)
    {
        // Only positive currency gets are paid, as one group tagged "-p" under the trade id. A
        // deal paying no currency posts nothing.
        var postings = deal.Gets.Where(g => g.Kind == CostCurrency && g.Amount > 0).Select(g => new LedgerPosting
        {
            GroupId = GroupOf(tradeId, "p"),
            PlatformId = deal.PlatformId,
            CurrencyId = g.Id,
            DeltaMinor = g.Amount,
            Reason = deal.Reason,
            SourceKind = LedgerSourceKind.Trade,
            SourceId = deal.RefId,
            SourceSub = deal.Shop.Envelope.Id.ToString()
        }).ToList();
        if (postings.Count == 0)
        {
            return;
        }
        var result = _ledger.Post(postings, deal.Correlation);
        if (!result.Accepted)
        {
            _log.Failure("ALIVE shops: trade " + tradeId + " could not pay " + deal.PlatformId
                + " into their purse (" + result.Detail + "). Check the ledger.", null);
        }
    }

    /// <summary>The items a cost asks of the player's pack, by item id.</summary>
    private static Dictionary<string, int> Goods(IReadOnlyList<ShopCost> cost)
        => cost.Where(c => c.Kind == CostItem && c.Amount > 0)
            .GroupBy(c => c.Id, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => checked((int)Math.Min(int.MaxValue, g.Sum(c => c.Amount))),
                StringComparer.Ordinal);

    /// <summary>Delivers the trades committed but not yet granted, such as those made just before a stop.</summary>
    public int PayOutstanding()
    {
        var delivered = 0;
        // Handles at most 500 trades per call. Items are delivered at quality 1 and variant 0,
        // with a label naming only the kind of trade.
        foreach (var trade in _store.UngrantedShopTrades(500))
        {
            Deliver(trade, 1, 0, trade.Kind == ShopTradeKind.Buy
                ? "Bought earlier"
                : trade.Kind == ShopTradeKind.Sell ? "Sold earlier" : "Traded earlier");
            delivered = checked(delivered + 1);
        }
        if (delivered > 0)
        {
            _log.Info("ALIVE shops: " + delivered + " purchase(s) made just before the server stopped have been delivered.");
        }
        return delivered;
    }

    /// <summary>The shop's revision tag: an FNV-1a hash of its id, its version and the content hash.</summary>
    public ulong Etag(ShopDefinition shop)
    {
        if (shop is null)
        {
            throw new ArgumentNullException(nameof(shop));
        }
        // FNV-1a 64-bit over the UTF-8 bytes of "id|version|content hash": the standard offset
        // basis and prime, with the multiply unchecked so it wraps. A change to the shop's version
        // or to the content hash changes the tag.
        var hash = 14695981039346656037UL;
        foreach (var b in Encoding.UTF8.GetBytes(shop.Envelope.Id + "|"
            + shop.Envelope.ContentVersion.ToString(CultureInfo.InvariantCulture) + "|" + _content.ContentHash))
        {
            hash ^= b;
            hash = unchecked(hash * 1099511628211UL);
        }
        return hash;
    }

    /// <summary>
    /// Looks up a published shop by id. A malformed id, or no loaded content, gives null.
    /// </summary>
    public ShopDefinition? Shop(string shopId) => Definition<ShopDefinition>(shopId);

    /// <summary>The shop window for one player: lines, trades, balances, the sell view and the barter ladder.</summary>
    public ShopState Build(string platformId, ShopDefinition shop, NpcDefinition npc, uint inReplyTo = 0)
    {
        if (shop is null)
        {
            throw new ArgumentNullException(nameof(shop));
        }
        if (npc is null)
        {
            throw new ArgumentNullException(nameof(npc));
        }
        // One timestamp serves every stock and limit read in this window, so all lines agree.
        var now = NowMs();
        var shopId = shop.Envelope.Id.ToString();
        var credit = _store.ShopCredit(platformId, shopId);
        // Featured entries come first, then display order, then entry id for a stable order. Only
        // the first 48 are shown, each priced for one unit at the player's current credit.
        var lines = shop.BuyEntries
            .OrderByDescending(e => e.Featured)
            .ThenBy(e => e.DisplayOrder)
            .ThenBy(e => e.EntryId, StringComparer.Ordinal)
            .Take(48)
            .Select(e => Line(platformId, shop, e, credit, now))
            .ToList();
        // At most 32 recipes are shown, in the order Recipes returns.
        var trades = Recipes(shop)
            .Take(32)
            .Select(r => Trade(platformId, shop, r, now, out _, out _))
            .ToList();
        var balances = new List<ShopCost>();
        // Accepted currencies are listed only when defined and settled through the ledger, since
        // item-settled ones have no ledger balance.
        var accepted = shop.AcceptedCurrencies
            .Select(a => a.ToString())
            .Where(id => Definition<CurrencyDefinition>(id) is { } known && known.Settlement == Settlement.Ledger);
        // Balances cover every currency a shown line or recipe asks for, plus the accepted ones.
        // Each appears once, with at most 16 in all. A currency missing from content still gets a
        // balance, labelled with the bare number.
        var currencies = lines.SelectMany(l => l.Cost)
            .Concat(trades.SelectMany(t => t.Gives))
            .Where(c => c.Kind == CostCurrency)
            .Select(c => c.Id)
            .Concat(accepted)
            .Distinct(StringComparer.Ordinal)
            .Take(16);
        foreach (var currencyId in currencies)
        {
            var currency = Definition<CurrencyDefinition>(currencyId);
            var balance = _ledger.Balance(platformId, currencyId);
            balances.Add(new ShopCost
            {
                Kind = CostCurrency,
                Id = currencyId,
                Amount = balance,
                Label = currency is null
                    ? balance.ToString(CultureInfo.InvariantCulture)
                    : ShopPricing.Show(balance, currency.Decimals, currency.Envelope.DisplayName, currency.PluralName)
            });
        }
        // PayFromBank is the effective choice, so it is false whenever the shop disables bank
        // payment. CreditLimit is -1 when the shop has no denomination.
        return new ShopState
        {
            InReplyToSeq = inReplyTo,
            ShopId = shopId,
            NpcId = npc.Envelope.Id.ToString(),
            Title = shop.WindowTitle.Length > 0 ? shop.WindowTitle : shop.Envelope.DisplayName,
            Greeting = shop.Greeting,
            Etag = Etag(shop),
            CreditVu = credit,
            Balances = balances,
            Lines = lines,
            Trades = trades,
            Sell = SellView(platformId, shop, npc, now),
            PayFromBank = FromBank(platformId, shop),
            BankOff = shop.DisableBankPayment,
            Barter = BarterList(shop).Select(s => new ShopBarterItem { Item = s.Item, Points = s.Vu }).ToList(),
            CreditLimit = shop.Denomination?.CreditLimit ?? -1
        };
    }

    /// <summary>The items a shop takes in barter and their points, highest first.</summary>
    private static List<(string Item, long Vu)> BarterList(ShopDefinition shop)
        => (shop.Denomination?.Ladder ?? Array.Empty<LadderStep>())
            .Where(s => s.Vu > 0)
            .OrderByDescending(s => s.Vu)
            .ThenBy(s => s.Item, StringComparer.Ordinal)
            .Take(12)
            .Select(s => (s.Item, s.Vu))
            .ToList();

    /// <summary>
    /// A credit part has an empty id; its amount is the credit used, in the same value units as
    /// barter points.
    /// </summary>
    private static ShopCost CreditPart(long used)
        => new()
        {
            Kind = CostCredit,
            Id = string.Empty,
            Amount = used,
            Label = used.ToString(CultureInfo.InvariantCulture) + " credit"
        };

    /// <summary>
    /// Checks the barter basket the player quoted against what is owed; an
    /// empty answer means it fits, and the cost and credit after are filled in.
    /// </summary>
    private static string Basket(
        ShopDefinition shop, Priced price, long credit, IReadOnlyList<ShopCost>? quoted,
        out List<ShopCost> cost, out long creditAfter, out long lost)
    {
        // One refusal covers every mismatch with the quote, telling the player only to look again.
        const string changed = "The price has changed. Have another look.";
        cost = new List<ShopCost>();
        creditAfter = credit;
        lost = 0;
        // A barter buy always needs a quote, even when credit covers the whole price.
        if (quoted is null)
        {
            return changed;
        }
        // Credit parts are summed and item parts collected; any other part kind in a barter quote
        // refuses. The summed credit must equal what Price decided to use, so a changed credit
        // balance also refuses.
        long quotedCredit = 0;
        var offered = new List<(string Item, long Count)>();
        foreach (var part in quoted)
        {
            if (part.Kind == CostCredit)
            {
                quotedCredit = checked(quotedCredit + part.Amount);
            }
            else if (part.Kind == CostItem)
            {
                offered.Add((part.Id, part.Amount));
            }
            else
            {
                return changed;
            }
        }
        if (quotedCredit != price.CreditUsed)
        {
            return changed;
        }
        var ladder = BarterList(shop);
        // BarterMath.Check compares the offered items' ladder points with what is still owed. It
        // reports the total points and, for some outcomes, the item concerned.
        var fit = BarterMath.Check(price.Owed, ladder, offered, out var points, out var item);
        switch (fit)
        {
            case BarterFit.Empty:
                return "Choose what to pay with.";
            // With 30 owed and offered items worth 24, the player reads "That makes 24 of the 30
            // barter points.".
            case BarterFit.TooLittle:
                return "That makes " + points.ToString(CultureInfo.InvariantCulture) + " of the "
                    + price.Owed.ToString(CultureInfo.InvariantCulture) + " barter points.";
            case BarterFit.TooMuch:
                // When credit covered the whole price, Owed is 0, so any offered item is more than
                // needed.
                return price.Owed > 0
                    ? "That is more than the price needs: take out one " + item + "."
                    : "Your credit here covers it; nothing more is needed.";
            case BarterFit.NotOnList:
                return "This merchant does not take " + item + " in barter.";
            case BarterFit.Covers:
                // Offered items are copied into the cost in ladder order, highest points first,
                // followed by the credit part when any credit was used.
                foreach (var (ladderItem, _) in ladder)
                {
                    foreach (var (offeredItem, count) in offered)
                    {
                        if (string.Equals(ladderItem, offeredItem, StringComparison.Ordinal))
                        {
                            cost.Add(new ShopCost { Kind = CostItem, Id = ladderItem, Amount = count });
                        }
                    }
                }
                if (price.CreditUsed > 0)
                {
                    cost.Add(CreditPart(price.CreditUsed));
                }
                // The credit left after use and the surplus points go to BarterMath.CreditAfter
                // with the shop's credit limit. It returns the new credit and, through lost, the
                // points the buy's message names as kept. Example: credit 20, price 50, items
                // worth 36 gives CreditAfter(0, 6, limit).
                creditAfter = BarterMath.CreditAfter(
                    checked(credit - price.CreditUsed), checked(points - price.Owed), shop.Denomination?.CreditLimit, out lost);
                return string.Empty;
            default:
                return changed;
        }
    }

    /// <summary>
    /// The shop and keeper the player is visiting (STATE.md §22.7), or a
    /// refusal where they are not the ones asked about.
    /// </summary>
    private (ShopDefinition Shop, NpcDefinition Npc) Visiting(string platformId, string shopId, string npcId)
    {
        // The request must name the same shop and keeper the player opened. A mismatch or a
        // missing visit throws rather than returning a result.
        if (!_visits.TryGetValue(platformId, out var visit)
            || !string.Equals(visit.ShopId, shopId, StringComparison.Ordinal)
            || !string.Equals(visit.NpcId, npcId, StringComparison.Ordinal))
        {
            throw new ShopRefusedException(ErrorCode.RecipeNotFound, "that shop is not open for this player");
        }
        var shop = Shop(shopId);
        var npc = _placements.Npc(npcId);
        // A reload that removed either definition ends the visit here, as well as throwing a
        // stale-revision error.
        if (shop is null || npc is null)
        {
            _visits.Remove(platformId);
            throw new ShopRefusedException(ErrorCode.ShopRevisionStale, "that shop is no longer loaded");
        }
        return (shop, npc);
    }

    private bool Sells(NpcDefinition npc, ShopDefinition shop)
    {
        var shopId = shop.Envelope.Id;
        // A keeper sells a shop when it is his assigned shop, when the shop names him as owner, or
        // when any effect in his dialogue opens that shop by id. The dialogue is scanned only when
        // the first two checks fail.
        if (npc.Shop == shopId || shop.OwnerNpc == npc.Envelope.Id)
        {
            return true;
        }
        var root = npc.DialogueRoot;
        var tree = root is null ? null : Definition<DialogueTree>(root.Value.ToString());
        return tree is not null && tree.Nodes
            .SelectMany(n => n.OnEnter.Concat(n.Options.SelectMany(o => o.Effects)))
            .Any(e => string.Equals(e.Type, "open_shop", StringComparison.Ordinal)
                && e.Args.TryGetValue(GrantSource, out var a) && a is AliveId id && id == shopId);
    }

    private bool Closed(ShopDefinition shop, string platformId, out string why)
    {
        why = string.Empty;
        // Gates are checked before hours, so a gated player sees the gate message even during
        // closed hours.
        var gate = _conditions.Evaluate(shop.Gates, platformId, string.Empty, null);
        if (!gate.Met)
        {
            why = shop.GateDeniedMessage;
            return true;
        }
        if (shop.OpenHours is null)
        {
            return false;
        }
        // Unlike ShutByHours, an unknown hour here keeps the shop closed. A failing clock is
        // logged as a warning, and trading is refused with the closed message.
        double? hour = null;
        try
        {
            hour = GameHour?.Invoke();
        }
        catch (Exception e)
        {
            _log.Warning("ALIVE shops: could not read the time of day: " + e.Message);
        }
        if (hour is null)
        {
            why = shop.ClosedMessage;
            return true;
        }
        var from = shop.OpenHours.From;
        var to = shop.OpenHours.To;
        var open = from < to
            ? hour >= from && hour < to
            : hour >= from || hour < to;
        if (!open)
        {
            why = shop.ClosedMessage;
        }
        return !open;
    }

    /// <summary>
    /// A line shows the first reason that applies, in the order Buy checks them: gate, reward lock,
    /// external stock, sold out, used-up limit, then price. An empty reason enables the line.
    /// </summary>
    private ShopLine Line(string platformId, ShopDefinition shop, ShopEntry entry, long credit, long now)
    {
        var gate = _conditions.Evaluate(entry.Gates, platformId, string.Empty, null);
        var stock = entry.Stock.Mode == StockMode.Capped ? Stock(shop, entry, now) : null;
        var limitLeft = LimitLeft(platformId, shop, entry, stock, now);
        var price = Price(platformId, shop, entry, 1, credit);
        var reason = gate.Met
            ? NotYetEarned(platformId, shop, entry)
                ? EarnedHint
                : entry.Stock.Mode == StockMode.External
                    ? "Not for sale yet."
                    : stock is not null && stock.Qty == 0
                        ? "Sold out."
                        : limitLeft is 0
                            ? "You have bought all you may for now."
                            : !price.Ok ? price.Why : string.Empty
            : entry.GateHint ?? (gate.Reason.Length > 0 ? gate.Reason : "Not for sale to you.");
        // Quality is clamped into 1..255 so it fits a byte. Stock is -1 unless the entry is capped
        // and shows what remains, and LimitLeft is -1 without a limit. The cost is emptied when
        // pricing fails, and PriceVu is set only for barter lines.
        return new ShopLine
        {
            EntryId = entry.EntryId,
            ItemId = entry.Item,
            Count = entry.Count,
            Quality = checked((byte)Math.Max(1, Math.Min(255, entry.Quality))),
            Cost = price.Ok ? price.Cost : Array.Empty<ShopCost>(),
            Stock = stock is not null && entry.Stock.ShowRemaining ? stock.Qty : -1,
            LimitLeft = limitLeft ?? -1,
            Enabled = reason.Length == 0,
            Reason = reason,
            Featured = entry.Featured,
            Note = price.Note,
            PriceVu = price.Ok && price.Barter ? price.CapValue : 0
        };
    }

    /// <summary>Lazy replenishment on a read (docs/SHOP_AUTHORING.md §12.2).</summary>
    private ShopStockRecord? Stock(ShopDefinition shop, ShopEntry entry, long now)
    {
        if (entry.Stock.Mode != StockMode.Capped)
        {
            return null;
        }
        var shopId = shop.Envelope.Id.ToString();
        var row = _store.ShopStock(shopId, entry.EntryId);
        if (row is null)
        {
            // First read: the stock appears, it does not start empty.
            _store.SetShopStock(new ShopStockRecord
            {
                ShopId = shopId,
                EntryId = entry.EntryId,
                Qty = entry.Stock.Initial,
                RestockedMs = now
            }, null);
            // The new row is read back, so the caller gets what the store holds.
            return _store.ShopStock(shopId, entry.EntryId);
        }
        long periods;
        long next;
        // A per-entry interval overrides the shop's restock mode. Otherwise the shop's interval or
        // daily mode applies, and any other mode never restocks. A non-positive interval leaves
        // the row untouched.
        var interval = entry.Stock.RestockIntervalSeconds;
        if (interval is not null || shop.RestockMode == RestockMode.Interval)
        {
            var span = checked((interval ?? shop.RestockIntervalSeconds) * 1000L);
            if (span <= 0)
            {
                return row;
            }
            // Example: restocked at 0 with a 600-second interval and now at 1,500,000 ms gives a
            // span of 600,000, 2 periods and a next time of 1,200,000. The partial third period
            // keeps counting from 1,200,000, not from now.
            periods = checked((now - row.RestockedMs) / span);
            next = checked(row.RestockedMs + (periods * span));
        }
        else if (shop.RestockMode == RestockMode.Daily)
        {
            // Once at each turn of the day, never partially.
            periods = checked(now / DayMs - (row.RestockedMs / DayMs));
            // Daily periods count the UTC day boundaries crossed since the last restock, and the
            // restock time moves to the start of today. Stock bought down just before midnight
            // refills on the first read after UTC midnight.
            next = checked((now / DayMs) * DayMs);
        }
        else
        {
            return row;
        }
        if (periods <= 0)
        {
            return row;
        }
        // Each period adds RestockAmount, up to Max, and a row already above Max is kept rather
        // than cut. With 3 left, an amount of 5, a max of 10 and 2 periods: min(10, 13) = 10.
        var grown = Math.Min(entry.Stock.Max, checked(row.Qty + (periods * entry.Stock.RestockAmount)));
        var fresh = new ShopStockRecord
        {
            ShopId = shopId,
            EntryId = entry.EntryId,
            Qty = checked((int)Math.Max(row.Qty, grown)),
            RestockedMs = next
        };
        // The write passes the row's previous restock time along with the new row, and the store
        // is read again, so the returned row reflects what was stored.
        _store.SetShopStock(fresh, row.RestockedMs);
        return _store.ShopStock(shopId, entry.EntryId);
    }

    /// <summary>What is left of a rolling limit; null where the entry has none (docs/SHOP_AUTHORING.md §11.4).</summary>
    private int? LimitLeft(string platformId, ShopDefinition shop, ShopEntry entry, ShopStockRecord? stock, long now)
    {
        var limit = entry.LimitPerPlayer;
        if (limit is null)
        {
            return null;
        }
        // Purchases are counted under the shop/entry reference that Buy records, so two shops with
        // the same entry id keep separate counts.
        var refId = ShopService.RefOf(shop.Envelope.Id.ToString(), entry.EntryId);
        // A daily limit on the game-day clock counts trades since the host's game day. When the
        // host reports no game day, it falls back to the UTC-day window below.
        var day = limit.Window == EntryLimitWindow.Daily && limit.Clock == LimitClock.GameDay ? Today() : null;
        if (day is not null)
        {
            return Math.Max(0, limit.Count - _store.ShopTradeCountSinceGameDay(platformId, ShopTradeKind.Buy, refId, day.Value));
        }
        long since;
        switch (limit.Window)
        {
            case EntryLimitWindow.Daily:
                // Start of the current UTC day in Unix milliseconds: with now at 90,000,000,
                // counting starts at 86,400,000.
                since = checked((now / DayMs) * DayMs);
                break;
            case EntryLimitWindow.ResetWindow:
                // One reset window: the buys since the replenishment that
                // added this stock (docs/SHOP_AUTHORING.md §12.3).
                since = stock?.RestockedMs ?? 0L;
                break;
            // Any other window counts every purchase ever made, so the limit is a lifetime one.
            default:
                since = 0L;
                break;
        }
        var made = _store.ShopTradeCount(platformId, ShopTradeKind.Buy, refId, since);
        // Never negative: 5 allowed with 7 already bought answers 0.
        return Math.Max(0, limit.Count - made);
    }

    /// <summary>
    /// Prices one entry for a quantity at the player's credit: in currency,
    /// in an item, or in barter points. An entry nobody can pay for refuses
    /// with the reason its line shows (docs/SHOP_AUTHORING.md §11.1).
    /// </summary>
    private Priced Price(
        string platformId, ShopDefinition shop, ShopEntry entry, int qty, long credit)
    {
        // Rules are those that match this entry and player. ShopPricing.ApplyRules turns the base
        // unit price into the adjusted unit price and a note. The base is the barter value when
        // set, otherwise the currency amount.
        var rules = Rules(platformId, shop, entry);
        var outcome = entry.Price.Vu ?? entry.Price.Amount;
        var perUnit = ShopPricing.ApplyRules(outcome, rules, true, out var note);
        long owed;
        try
        {
            // Overflow of unit price times quantity, or a total above one trillion, refuses with
            // the same message.
            owed = checked(perUnit * qty);
        }
        catch (OverflowException)
        {
            return Priced.No("That is more than anyone can pay.");
        }
        if (owed > 1_000_000_000_000L)
        {
            return Priced.No("That is more than anyone can pay.");
        }
        if (entry.Price.Vu is not null)
        {
            // Barter: the player's credit here is used first, the rest is owed in barter points (§11.1).
            var den = shop.Denomination;
            if (den is null || den.Ladder.Count == 0)
            {
                return Priced.No("This merchant has no way to price that.");
            }
            // Example: owed 50 with credit 20 uses all 20, so the cost shows a 20-credit part,
            // Owed is 30 and credit after is 0. With credit 80, 50 is used, nothing is owed and 30
            // remains.
            var used = Math.Min(credit, owed);
            var barter = new List<ShopCost>();
            if (used > 0)
            {
                barter.Add(CreditPart(used));
            }
            // CapValue for barter is the full owed value before credit, so paying with credit does
            // not get round the shop's single-sale cap.
            return new Priced(barter, checked(credit - used), note, owed)
            {
                Barter = true,
                Owed = checked(owed - used),
                CreditUsed = used
            };
        }
        // A zero price is free: no cost parts, so Pay finishes without a till and the credit stays
        // as it was.
        if (owed == 0)
        {
            return new Priced(new List<ShopCost>(), credit, note, 0);
        }
        var currencyId = entry.Price.Currency?.ToString() ?? string.Empty;
        var currency = Definition<CurrencyDefinition>(currencyId);
        if (currency is null)
        {
            return Priced.No("This merchant's prices are in a currency this server does not use.");
        }
        // Only a price in the shop's primary currency counts against its largest single sale.
        var capValue = shop.PrimaryCurrency is null || shop.PrimaryCurrency.Value.ToString() == currencyId ? owed : 0L;
        if (currency.Settlement == Settlement.Item)
        {
            // Numeraire-item currencies never touch the ledger (docs/SHOP_AUTHORING.md §1.4.5).
            if (string.IsNullOrEmpty(currency.NumeraireItem))
            {
                return Priced.No("This merchant's prices are in a currency this server does not use.");
            }
            return new Priced(
                new List<ShopCost>
                {
                    new() { Kind = CostItem, Id = currency.NumeraireItem, Amount = owed }
                },
                credit, note, capValue);
        }
        // Not paying from the bank: a whole-unit currency with an item form is paid with that item from the pack (docs/SHOP_AUTHORING.md §11.1).
        if (!FromBank(platformId, shop))
        {
            var bank = currency.BankItem;
            if (!string.IsNullOrEmpty(bank) && currency.Decimals == 0)
            {
                return new Priced(
                    new List<ShopCost>
                    {
                        new() { Kind = CostItem, Id = bank!, Amount = owed }
                    },
                    credit, note, capValue);
            }
        }
        // Ledger currencies are converted to minor units by the currency's decimals. An amount
        // that cannot be represented refuses as unpayable.
        Money money = default;
        if (!CurrencyUnits.TryToMoney(owed, currency.Decimals, out money))
        {
            return Priced.No("That is more than anyone can pay.");
        }
        return new Priced(
            new List<ShopCost>
            {
                new()
                {
                    Kind = CostCurrency,
                    Id = currencyId,
                    Amount = money.Minor,
                    Label = ShopPricing.Show(
                        money.Minor, currency.Decimals, currency.Envelope.DisplayName, currency.PluralName)
                }
            },
            credit, note, capValue);
    }

    /// <summary>
    /// Whether the player pays this shop from the bank (docs/SHOP_AUTHORING.md §11.1):
    /// only where the player chose it and the shop has not turned it off.
    /// </summary>
    public bool FromBank(string platformId, ShopDefinition? shop)
        => shop is not null && !shop.DisableBankPayment && platformId is not null && _payFromBank.Contains(platformId);

    /// <summary>Whether the player tells a merchant to pay from the bank next to him (`shop.settings`).</summary>
    public void SetPayFromBank(string platformId, bool on)
    {
        // An empty or null id is ignored.
        if (string.IsNullOrEmpty(platformId))
        {
            return;
        }
        // Only an actual change leads to a rebuild; setting the same value again does nothing.
        var changed = on ? _payFromBank.Add(platformId) : _payFromBank.Remove(platformId);
        if (!changed || !_visits.TryGetValue(platformId, out var visit))
        {
            return;
        }
        // The menu's price line is built against this, so the standing window is told to rebuild what it shows.
        var shop = Shop(visit.ShopId);
        var npc = _placements.Npc(visit.NpcId);
        if (shop is not null && npc is not null)
        {
            Push?.Invoke(platformId, Build(platformId, shop, npc));
        }
    }

    /// <summary>Forgets the player's choice to pay from the bank.</summary>
    public void ForgetPayFromBank(string platformId)
    {
        // A null id is ignored. Nothing is pushed, even while a window is open.
        if (platformId is not null)
        {
            _payFromBank.Remove(platformId);
        }
    }

    /// <summary>
    /// The price rules that apply to this exchange (docs/SHOP_AUTHORING.md §8):
    /// the entry's own rules first, then the shop's, each once, in the
    /// order their owners listed them.
    /// </summary>
    private List<PriceRule> Rules(string platformId, ShopDefinition shop, ShopEntry entry)
    {
        var rules = new List<PriceRule>();
        string? type = null;
        var typeChecked = false;
        // Distinct removes an id listed by both the entry and the shop, keeping its first place.
        // Rules that are unloaded, or that apply to selling, are skipped.
        foreach (var id in entry.Price.Rules.Concat(shop.PriceRules).Distinct())
        {
            var rule = Definition<PriceRule>(id.ToString());
            if (rule is null || rule.Direction == PriceDirection.Sell)
            {
                continue;
            }
            // The item type is asked of the host at most once per call, and only when some rule
            // targets a type. A missing or throwing hook leaves the type null.
            if (rule.Target.Kind == ItemSelectorKind.Type && !typeChecked)
            {
                typeChecked = true;
                try { type = ItemTypeOf?.Invoke(entry.Item); }
                catch (Exception) { type = null; }
            }
            if (rule.Target.Kind == ItemSelectorKind.Tag)
            {
                WarnOnce("tag:" + id, "ALIVE shops: " + id + " targets a tag; tags are not supported yet, so it applies to nothing.");
            }
            // A rule applies when its target matches the item and its conditions hold for this
            // player. The list keeps the order the owners gave.
            if (ShopPricing.Matches(rule.Target, entry.Item, type)
                && _conditions.Evaluate(rule.Conditions, platformId, string.Empty, null).Met)
            {
                rules.Add(rule);
            }
        }
        return rules;
    }

    /// <summary>Every recipe a shop lists, asked of it or listed by it (STATE.md §22.14).</summary>
    private List<TradeRecipe> Recipes(ShopDefinition shop)
    {
        var content = _content.Current;
        // Without loaded content there are no recipes.
        if (content is null)
        {
            return new List<TradeRecipe>();
        }
        var shopId = shop.Envelope.Id;
        // A recipe appears when the shop lists it or when the recipe names this shop among its
        // places; it appears once even when both hold. The order is display order, then id, which
        // Build also caps at 32.
        var listed = new HashSet<AliveId>(shop.BarterRecipes);
        return content.Published.Values.Select(l => l.Definition).OfType<TradeRecipe>()
            .Where(r => listed.Contains(r.Envelope.Id) || r.AvailableAt.Contains(shopId))
            .OrderBy(r => r.DisplayOrder)
            .ThenBy(r => r.Envelope.Id.ToString(), StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>A recipe priced for this player now (docs/SHOP_AUTHORING.md §7.6).</summary>
    private ShopTradeView Trade(
        string platformId, ShopDefinition shop, TradeRecipe recipe, long now,
        out List<ShopCost> gives, out List<ShopCost> gets)
    {
        var recipeId = recipe.Envelope.Id.ToString();
        gives = new List<ShopCost>();
        gets = new List<ShopCost>();
        var why = string.Empty;
        // The bank choice is read once, so every input of the recipe is priced the same way.
        var bank = FromBank(platformId, shop);
        foreach (var component in recipe.Inputs)
        {
            var part = Part(component, out var reason);
            if (part is not null && part.Kind == CostCurrency && !bank)
            {
                // Not paying from the bank: a whole-unit currency with an item form is asked as that item from the pack (docs/SHOP_AUTHORING.md §7.4).
                var currency = Definition<CurrencyDefinition>(part.Id);
                if (currency is not null && !string.IsNullOrEmpty(currency.BankItem) && currency.Decimals == 0)
                {
                    // The item form takes the component's raw amount, which equals the minor
                    // amount because only currencies with zero decimals are converted.
                    part = new ShopCost { Kind = CostItem, Id = currency.BankItem!, Amount = component.Amount };
                }
            }
            if (part is null)
            {
                why = reason;
                continue;
            }
            // Item inputs that are not consumed become shown parts. They are listed in the window
            // and the trade record, but not in Goods, so the till never takes them.
            gives.Add(component.IsItem && !component.Consume
                ? new ShopCost { Kind = CostShown, Id = part.Id, Amount = part.Amount }
                : part);
        }
        foreach (var component in recipe.Outputs)
        {
            if (Part(component, out var reason) is not { } part)
            {
                why = reason;
                continue;
            }
            gets.Add(part);
        }
        // Any unusable component disables the recipe for every player and is warned once per
        // recipe. The parts that did resolve are still listed.
        if (why.Length > 0)
        {
            WarnOnce("recipe:" + recipeId, "ALIVE shops: " + recipeId + " cannot be made on this server yet: " + why);
        }
        var gate = _conditions.Evaluate(recipe.Requirements, platformId, string.Empty, null);
        var limit = -1;
        if (recipe.Limit is not null)
        {
            // Game-day counting applies to daily and weekly limits on the game-day clock when the
            // host reports a day. Lifetime limits always count from time zero.
            var day = recipe.Limit.Window == TradeLimitWindow.Lifetime || recipe.Limit.Clock != LimitClock.GameDay
                ? null
                : Today();
            // Weekly windows start at multiples of 7: day 15 and day 20 both count from day 14,
            // and day 21 starts a new week.
            if (day is not null)
            {
                // A weekly limit counts from the first game day of its week (docs/SHOP_AUTHORING.md §11.5).
                var window = recipe.Limit.Window == TradeLimitWindow.Weekly ? checked(day.Value - day.Value % 7) : day.Value;
                limit = Math.Max(0, recipe.Limit.Count - _store.ShopTradeCountSinceGameDay(platformId, ShopTradeKind.Barter, recipeId, window));
            }
            else
            {
                long since;
                switch (recipe.Limit.Window)
                {
                    case TradeLimitWindow.Daily:
                        since = checked((now / DayMs) * DayMs);
                        break;
                    case TradeLimitWindow.Weekly:
                        // Weekly limits on real time count from the start of the ISO week, Monday
                        // 00:00 UTC.
                        since = WeekStart(now);
                        break;
                    default:
                        since = 0;
                        break;
                }
                limit = Math.Max(0, recipe.Limit.Count
                    - _store.ShopTradeCount(platformId, ShopTradeKind.Barter, recipeId, since));
            }
        }
        // The cooldown runs from this player's last barter of this recipe; a last-trade time of 0
        // means never traded. Example: done at 1,000,000 with a 300-second cooldown and now at
        // 1,120,000 leaves 180,000 ms, shown as "3 minutes".
        long cooldown = 0;
        if (recipe.CooldownSeconds > 0)
        {
            var doneAt = _store.LastShopTradeMs(platformId, ShopTradeKind.Barter, recipeId);
            if (doneAt > 0)
            {
                cooldown = Math.Max(0, checked(doneAt + (recipe.CooldownSeconds * 1000L) - now));
            }
        }
        // Refusals in priority order: an unmakeable recipe, then unmet requirements, then an
        // exhausted limit, then a running cooldown.
        var refusal = why.Length > 0
            ? "This trade is not open yet."
            : gate.Met
                ? limit == 0
                    ? "You have made this trade as often as you may for now."
                    : cooldown > 0 ? "Come back in " + Minutes(cooldown) + "." : string.Empty
                : recipe.RequirementHint ?? (gate.Reason.Length > 0 ? gate.Reason : "Not for you, not yet.");
        return new ShopTradeView
        {
            RecipeId = recipeId,
            Title = recipe.Envelope.DisplayName,
            Description = recipe.Description,
            Gives = gives,
            Gets = gets,
            LimitLeft = limit,
            Enabled = refusal.Length == 0,
            Reason = refusal
        };
    }

    /// <summary>One component as one cost part, or why it cannot be one here.</summary>
    private ShopCost? Part(TradeComponent component, out string why)
    {
        why = string.Empty;
        // Item components pass their count straight through; currency components need a loaded
        // currency definition.
        if (component.IsItem)
        {
            return new ShopCost { Kind = CostItem, Id = component.Item!, Amount = component.Count };
        }
        var currencyId = component.Currency?.ToString() ?? string.Empty;
        var currency = Definition<CurrencyDefinition>(currencyId);
        if (currency is null)
        {
            why = "it uses the currency " + currencyId + ", which is not loaded";
            return null;
        }
        // Item-settled currencies become their numeraire item at the same amount; one without an
        // item cannot be used.
        if (currency.Settlement == Settlement.Item)
        {
            if (string.IsNullOrEmpty(currency.NumeraireItem))
            {
                why = currencyId + " has no item";
                return null;
            }
            return new ShopCost
            {
                Kind = CostItem,
                Id = currency.NumeraireItem,
                Amount = component.Amount
            };
        }
        Money money = default;
        // Amounts that CurrencyUnits cannot convert disable the recipe, with this reason in the
        // warning.
        if (!CurrencyUnits.TryToMoney(component.Amount, currency.Decimals, out money))
        {
            why = "the amount of " + currencyId + " is out of range";
            return null;
        }
        return new ShopCost
        {
            Kind = CostCurrency,
            Id = currencyId,
            Amount = money.Minor,
            Label = ShopPricing.Show(money.Minor, currency.Decimals, currency.Envelope.DisplayName, currency.PluralName)
        };
    }

    /// <summary>Multiplies a recipe's parts by the quantity asked for.</summary>
    private static List<ShopCost> Times(IReadOnlyList<ShopCost> parts, int times)
        => parts.Select(p => new ShopCost
        {
            Kind = p.Kind,
            Id = p.Id,
            Amount = checked(p.Amount * times),
            Label = times == 1 ? p.Label : string.Empty
        }).ToList();

    /// <summary>
    /// Debits what the player pays in currency as one ledger group named for
    /// the trade (docs/SHOP_AUTHORING.md §11.1).
    /// </summary>
    private bool TakeLedger(
        string platformId, IReadOnlyList<ShopCost> cost, string tradeId,
        LedgerReason reason, string sourceId, string sub, string correlationId, out string why)
    {
        why = string.Empty;
        // All currency parts become negative postings in one group whose id is the trade id
        // itself, posted in one call with one result. Barters, whose reason is Transaction, post
        // as trade sources, and buys post as shop sources. Credit and item parts are not posted.
        var postings = cost.Where(c => c.Kind == CostCurrency).Select(c => new LedgerPosting
        {
            GroupId = tradeId,
            PlatformId = platformId,
            CurrencyId = c.Id,
            DeltaMinor = checked(0 - c.Amount),
            Reason = reason,
            SourceKind = reason == LedgerReason.Transaction ? LedgerSourceKind.Trade : LedgerSourceKind.Shop,
            SourceId = sourceId,
            SourceSub = sub
        }).ToList();
        if (postings.Count == 0)
        {
            return true;
        }
        var result = _ledger.Post(postings, correlationId);
        if (result.Accepted)
        {
            return true;
        }
        // On insufficient funds, the longer hint is chosen when any charged currency has an item
        // form in whole units, because that currency could then be paid from the pack. Other
        // ledger refusals get a generic message.
        why = result.Outcome == PostOutcome.Insufficient
            ? (cost.Any(c => c.Kind == CostCurrency
                && Definition<CurrencyDefinition>(c.Id) is { BankItem.Length: > 0 } currency
                && currency.Decimals == 0)
                ? ShortBankCarried
                : ShortBank)
            : "Your bank could not be charged.";
        return false;
    }

    /// <summary>
    /// The compensating group for a trade whose commit then refused
    /// (docs/STATE.md §22.7 step 11): what the trade took is credited back.
    /// </summary>
    private void RefundLedger(
        string platformId, IReadOnlyList<ShopCost> cost, string tradeId,
        string sourceId, string sub, string correlationId)
    {
        // Credits each currency part back under a group tagged "-r" with the Refund reason. A
        // failed refund is only logged, since the trade is already being refused.
        var postings = cost.Where(c => c.Kind == CostCurrency).Select(c => new LedgerPosting
        {
            GroupId = GroupOf(tradeId, "r"),
            PlatformId = platformId,
            CurrencyId = c.Id,
            DeltaMinor = c.Amount,
            Reason = LedgerReason.Refund,
            SourceKind = LedgerSourceKind.Shop,
            SourceId = sourceId,
            SourceSub = sub
        }).ToList();
        if (postings.Count == 0)
        {
            return;
        }
        var result = _ledger.Post(postings, correlationId);
        if (!result.Accepted)
        {
            _log.Failure("ALIVE shops: could not refund " + platformId + " for transaction " + tradeId
                + " (" + result.Detail + "). Check the ledger.", null);
        }
    }

    /// <summary>
    /// Delivers a committed trade's items as one grant (docs/SHOP_AUTHORING.md §10.2)
    /// and records the grant on the trade.
    /// </summary>
    private string Deliver(ShopTradeRecord trade, int quality, int variant, string label)
    {
        // Only positive item parts are granted, at most 16, with each count capped at
        // int.MaxValue. Credit, currency and shown parts are not items. Quality is raised to at
        // least 1 and variant to at least 0.
        var items = trade.Got.Where(p => p.Kind == CostItem && p.Amount > 0)
            .Take(16)
            .Select(p => new GrantItem
            {
                Prefab = p.Id,
                Count = checked((int)Math.Min(int.MaxValue, p.Amount)),
                Quality = Math.Max(1, quality),
                Variant = Math.Max(0, variant)
            })
            .ToList();
        if (items.Count == 0)
        {
            // With no items, the trade is still marked, with "-" as its grant, and an empty grant
            // id is returned.
            _store.SetShopTradeGrant(trade.TradeId, "-");
            return string.Empty;
        }
        var source = trade.Kind switch
        {
            ShopTradeKind.Buy => GrantFromShop,
            ShopTradeKind.Sell => GrantFromSale,
            _ => GrantFromBarter
        };
        // The trade id is passed with the grant source name, tying the grant to the trade before
        // the grant id is stored on the record.
        var grant = _grants.Give(
            trade.PlatformId, source, ShopService.GrantSource, trade.TradeId, label, items);
        _store.SetShopTradeGrant(trade.TradeId, grant.GrantId);
        return grant.GrantId;
    }

    /// <summary>
    /// Copies cost parts into the stored form, without their labels.
    /// </summary>
    private static List<ShopTradePart> Parts(IReadOnlyList<ShopCost> cost)
        => cost.Select(c => new ShopTradePart { Kind = c.Kind, Id = c.Id, Amount = c.Amount }).ToList();

    /// <summary>
    /// Example result: "gave 20 credit, 3 stone; got 1 axe; credit 20-&gt;0; trade ", followed by
    /// the trade id. The credit step is added only when credit changed.
    /// </summary>
    private static string Describe(ShopTradeRecord trade)
    {
        var parts = "gave " + ShopService.Words(trade.Paid) + "; got " + ShopService.Words(trade.Got);
        if (trade.CreditAfter != trade.CreditBefore)
        {
            parts += "; credit " + trade.CreditBefore.ToString(CultureInfo.InvariantCulture)
                + "->" + trade.CreditAfter.ToString(CultureInfo.InvariantCulture);
        }
        return parts + "; trade " + trade.TradeId;
    }

    /// <summary>
    /// Credit parts read "credit" in place of an id, and shown parts get " (shown)" after their id.
    /// An empty list reads "nothing".
    /// </summary>
    private static string Words(IReadOnlyList<ShopTradePart> parts)
        => parts.Count == 0
            ? "nothing"
            : string.Join(", ", parts.Select(p => p.Amount.ToString(CultureInfo.InvariantCulture) + " "
                + (p.Kind == CostCredit ? "credit" : p.Id)
                + (p.Kind == CostShown ? " (shown)" : string.Empty)));

    /// <summary>
    /// Builds a bare result with no payment or grant, used for every refusal.
    /// </summary>
    private static ShopResult Result(ushort type, uint seq, bool ok, string shopId, string refId, int qty, string text)
        => new(type)
        {
            InReplyToSeq = seq,
            Ok = ok,
            ShopId = shopId,
            RefId = refId,
            Qty = qty,
            Text = text
        };

    /// <summary>The trade reference of a shop line: the shop id and the entry id.</summary>
    internal static string RefOf(string shopId, string entryId) => shopId + "/" + entryId;

    /// <summary>A ledger group id with its tag, cut so it fits its column (docs/STATE.md §1.5.5).</summary>
    internal static string GroupOf(string tradeId, string tag)
    {
        // Keeps the result within 36 characters by cutting the trade id, never the tag. A
        // 36-character GUID with "-p" becomes its first 34 characters plus "-p"; with "-sr", its
        // first 33 characters plus "-sr".
        var id = tradeId ?? string.Empty;
        var suffix = "-" + tag;
        return (checked(id.Length + suffix.Length) <= 36 ? id : id.Substring(0, checked(36 - suffix.Length))) + suffix;
    }

    /// <summary>The first moment of the current ISO week: Monday, in Unix milliseconds (docs/SHOP_AUTHORING.md §11.3).</summary>
    private static long WeekStart(long nowMs)
    {
        var day = nowMs / DayMs;
        // Day zero was a Thursday; ISO weeks begin on Monday.
        var into = checked(day + 3L) % 7L;
        // Example: day 4, a Monday, gives (4 + 3) % 7 = 0, so the week starts that day. Day 6
        // gives 2, so its week also starts on day 4.
        return checked((day - into) * DayMs);
    }

    /// <summary>"a minute", "3 minutes": whole minutes, never zero (docs/SHOP_AUTHORING.md §10.2 worked example).</summary>
    private static string Minutes(long ms)
    {
        // Rounds up: 61,000 ms is (61,000 + 59,999) / 60,000 = 2 minutes, while 1 ms and 0 ms both
        // read "a minute".
        var minutes = Math.Max(1, checked(ms + 59_999) / 60_000);
        return minutes == 1 ? "a minute" : minutes.ToString(CultureInfo.InvariantCulture) + " minutes";
    }

    /// <summary>
    /// The id is parsed first. An unparsable id, no loaded content, or a published definition of
    /// another type all give null.
    /// </summary>
    private T? Definition<T>(string id) where T : class
    {
        var content = _content.Current;
        AliveId parsed = default;
        string? error = null;
        if (content is null || !AliveId.TryParse(id ?? string.Empty, out parsed, out error))
        {
            return null;
        }
        return content.Published.TryGetValue(parsed, out var loaded) ? loaded.Definition as T : null;
    }

    private void WarnOnce(string key, string message)
    {
        if (_warned.Add(key))
        {
            _log.Warning(message);
        }
    }

    /// <summary>
    /// Builds one activity row; a null correlation is stored as empty.
    /// </summary>
    private static ActivityEntry Row(
        string platformId, string eventName, string shopId, string sub, string detail, string correlationId, long now, int severity = 0)
        => new()
        {
            AtUnixMs = now,
            PlatformId = platformId,
            Category = ActivityCategory.Shop,
            Event = eventName,
            SubjectId = shopId,
            SubjectSub = sub,
            Detail = detail,
            Correlation = correlationId ?? string.Empty,
            Severity = severity
        };

    /// <summary>
    /// Activity logging is best effort: a store failure is logged and swallowed, so it cannot
    /// change the outcome of a trade.
    /// </summary>
    private void Record(string platformId, string eventName, string shopId, string sub, string detail, string correlationId, int severity = 0)
    {
        try
        {
            _store.AppendActivity(Row(platformId, eventName, shopId, sub, detail, correlationId, NowMs(), severity));
        }
        catch (Exception e)
        {
            _log.Failure("ALIVE shops: an event could not be recorded in the activity log.", e);
        }
    }

    /// <summary>The host's game day, or null where it has none or cannot say.</summary>
    private long? Today()
    {
        // Negative days count as unknown. Only InvalidOperationException from the hook is caught;
        // other exceptions reach the caller.
        try
        {
            var day = GameDay?.Invoke();
            return day is null || day.Value < 0 ? null : day;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Treats the clock's value as UTC whatever its Kind, then converts it to Unix milliseconds.
    /// </summary>
    private long NowMs()
        => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>The server's economy settings, or the defaults where none are loaded.</summary>
    public EconomySettings Economy
        => Definition<EconomyDefinition>("alive:economy/server")?.Settings ?? EconomySettings.Default;

    /// <summary>The refusal for an entry the player has not yet earned (docs/SHOP_AUTHORING.md §11.8).</summary>
    private const string EarnedHint = "Earned by helping out around here.";

    /// <summary>Whether an entry is still out of reach because of what the player has not yet earned (docs/SHOP_AUTHORING.md §11.8).</summary>
    private bool NotYetEarned(string platformId, ShopDefinition shop, ShopEntry entry)
        => Locks?.EntryLocked(platformId, shop.Envelope.Id.ToString(), entry.EntryId) ?? false;

    /// <summary>Decides which entries are still locked behind what the player has earned (docs/SHOP_AUTHORING.md §11.8).</summary>
    public ALIVE.Server.Rewards.RewardLocks? Locks { get; set; }

    /// <summary>
    /// Sells some of an item to this shopkeeper (docs/SHOP_AUTHORING.md
    /// §17.2, docs/STATE.md §22.16). The value the player was quoted must
    /// still hold.
    /// </summary>
    public IWireMessage Sell(
        string platformId, ShopSellRequest request, string correlationId, uint seq, out ShopState? state)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }
        state = null;
        var (shop, npc) = Visiting(platformId, request.ShopId, request.NpcId);
        // A sale is 1 to 999 units of one item id; an empty id throws.
        if (request.Qty < 1 || request.Qty > 999)
        {
            throw new ShopRefusedException(ErrorCode.ShopTradeInvalid, "sell between 1 and " + 999);
        }
        if (request.ItemId.Length == 0)
        {
            throw new ShopRefusedException(ErrorCode.InvalidItem, "that is not an item");
        }
        var shopId = shop.Envelope.Id.ToString();
        if (!_placements.InReach(platformId, npc.Envelope.Id.ToString()))
        {
            _visits.Remove(platformId);
            return Refuse("You walked away from " + npc.Envelope.DisplayName + ".");
        }
        // As in Buy, the window is built before the remaining checks so refusals carry it; a
        // closed shop clears it and ends the visit.
        state = Build(platformId, shop, npc, seq);
        if (request.Etag != Etag(shop))
        {
            return Refuse(npc.Envelope.DisplayName + "'s wares have changed. Have another look.");
        }
        if (Closed(shop, platformId, out var closing))
        {
            _visits.Remove(platformId);
            state = null;
            return Refuse(closing);
        }
        // This quote has no marked counts, so it is the full value before provenance. It must
        // equal exactly the value the player saw.
        var quote = Quote(platformId, shop, npc, request.ItemId, request.Qty);
        if (quote.Why.Length > 0)
        {
            return Refuse(quote.Why);
        }
        if (quote.Vu != request.QuotedVu)
        {
            // The quote the player saw is refused (docs/SHOP_AUTHORING.md
            // §12.10): the keeper's offer or the clock moved since.
            return Refuse("The price has changed. Have another look.");
        }
        var credit = _store.ShopCredit(platformId, shopId);
        // Credit is read fresh for the deal; a sale paid in credit raises it by the payout.
        var deal = SaleDeal(platformId, shop, npc, request.ItemId, request.Qty, quote, credit, correlationId);
        return Pay(deal, seq, text => Refuse(text), out state);

        ShopResult Refuse(string text)
        {
            Record(platformId, "shop.sell.refused", shopId, request.ItemId, text, correlationId, 1);
            return Result(MessageTypes.ShopSellResult, seq, false, shopId, request.ItemId, request.Qty, text);
        }
    }

    /// <summary>What the keeper will pay today (docs/SHOP_AUTHORING.md §12.5-§12.10); null where nothing is bought.</summary>
    private ShopSellView? SellView(string platformId, ShopDefinition shop, NpcDefinition npc, long now)
    {
        // Null terms mean the shop buys nothing, and the window has no sell view.
        var terms = Terms(shop);
        if (terms is null)
        {
            return null;
        }
        var economy = Economy;
        // This window serves the player's per-item caps, the daily value cap and the keeper's
        // budget. The keeper's own per-item limits use GameDayWindow instead, which takes the game
        // day whenever one is known.
        var window = Window(economy, now);
        var soldToday = _store.SoldByItem(platformId, window);
        var soldHere = _store.SoldByItemAt(platformId, shop.Envelope.Id.ToString(), GameDayWindow(now));
        long dayLeft = Math.Max(0L, checked(economy.DailySellCap - _store.SoldValue(platformId, window)));
        long budgetLeft = Math.Max(0L,
            checked(terms.Budget - _store.MerchantPaid(shop.Envelope.Id.ToString(), window)));
        var offers = new List<ShopSellOffer>();
        // At most 160 offers are listed. Left is the smaller of what the economy's per-item cap
        // and the keeper's own daily limit still allow: a cap of 50 with 40 sold leaves 10, and a
        // keeper limit of 5 with 2 sold here cuts that to 3.
        foreach (var item in Buys(shop, terms, economy).Take(160))
        {
            var sold = soldToday.TryGetValue(item.Item, out var have) ? have : 0;
            var left = Math.Max(0, checked(economy.ItemCap(item.Item) - sold));
            if (item.DailyLimit is { } cap)
            {
                var heldToday = soldHere.TryGetValue(item.Item, out var here) ? here : 0;
                left = Math.Min(left, Math.Max(0, checked(cap - heldToday)));
            }
            // Offers paid in the shop's default currency leave Unit and Units empty; the view
            // itself carries the default names.
            var custom = !ReferenceEquals(item.Currency, terms.Currency);
            offers.Add(new ShopSellOffer
            {
                ItemId = item.Item,
                UnitVu = item.UnitVu,
                RateBps = item.RateBps,
                Sold = sold,
                Left = left,
                Unit = custom ? item.Unit : string.Empty,
                Units = custom ? item.Units : string.Empty
            });
        }
        // Refused only where the keeper has no budget left today.
        var refusal = budgetLeft == 0
            ? npc.Envelope.DisplayName + " has nothing left to buy with today."
            : string.Empty;
        return new ShopSellView
        {
            Unit = terms.Unit,
            Units = terms.Units,
            CapLeft = dayLeft,
            BudgetLeft = budgetLeft,
            DecayRateBps = economy.Decay.RateBps,
            DecayFloorBps = economy.Decay.FloorBps,
            DecayBucket = economy.Decay.Bucket,
            ProvenanceBps = economy.ProvenanceRateBps,
            Refusal = refusal,
            Offers = offers
        };
    }

    /// <summary>
    /// The offer for selling some of an item to this shop, or the reason
    /// there is none (docs/SHOP_AUTHORING.md §12.6-§12.10). <paramref
    /// name="marked"/> is how many of each item the player marked as handed
    /// over (§12.7); where it is given, the value is reduced for the rest.
    /// </summary>
    private SaleQuote Quote(
        string platformId, ShopDefinition shop, NpcDefinition npc, string item, int qty,
        IReadOnlyDictionary<string, int>? marked = null)
    {
        var terms = Terms(shop);
        var name = npc.Envelope.DisplayName;
        if (terms is null)
        {
            return SaleQuote.No(name + " does not buy anything.");
        }
        var economy = Economy;
        // An item the shop does not buy is refused with the shop's own message (docs/SHOP_AUTHORING.md §12.8).
        var offer = Buys(shop, terms, economy).FirstOrDefault(
            o => string.Equals(o.Item, item, StringComparison.Ordinal));
        if (offer is null)
        {
            // SellPolicy is set here, because Terms returns non-null only for an enabled policy.
            return SaleQuote.No(shop.SellPolicy!.RefuseMessage);
        }
        var now = NowMs();
        var window = Window(economy, now);
        var soldToday = _store.SoldByItem(platformId, window);
        var taken = soldToday.TryGetValue(item, out var already) ? already : 0;
        // The economy's per-item cap counts sales at every shop in the window. Selling 4 when 48
        // of a cap of 50 are already sold is refused with "only 2 more".
        var left = Math.Max(0, checked(economy.ItemCap(item) - taken));
        if (qty > left)
        {
            return SaleQuote.No(left == 0
                ? "You have sold all of that you may for today."
                : "You may sell only " + left.ToString(CultureInfo.InvariantCulture) + " more of that today.");
        }
        // A keeper's per-item daily limit counts only sales at this shop, within the game-day
        // window.
        if (offer.DailyLimit is { } heldDaily)
        {
            var heldHere = _store.SoldByItemAt(platformId, shop.Envelope.Id.ToString(), GameDayWindow(now));
            var sold = heldHere.TryGetValue(item, out var there) ? there : 0;
            var room = Math.Max(0, checked(heldDaily - sold));
            if (qty > room)
            {
                return SaleQuote.No(room == 0
                    ? name + " will not take any more of that from you today."
                    : name + " will take only " + room.ToString(CultureInfo.InvariantCulture) + " more of that from you today.");
            }
        }
        // Decay counts what the player has already sold of this item in the window (docs/SHOP_AUTHORING.md §12.6).
        var vu = SellMath.Value(offer.UnitVu, offer.RateBps, economy.Decay, taken, qty);
        // Provenance applies only when marked counts are given, which happens at settlement. With
        // 10 sold and 7 marked, 3 are unmarked and get the reduced rate.
        var unmarked = 0;
        if (marked is not null)
        {
            unmarked = checked(qty - Math.Min(qty, marked.TryGetValue(item, out var have) ? have : 0));
        }
        var worth = marked is null
            ? vu
            : SellMath.WithProvenance(vu, qty, unmarked, economy.ProvenanceRateBps);
        // Decay or provenance can bring a small sale down to zero, which is refused rather than
        // paid with nothing.
        if (worth <= 0)
        {
            return SaleQuote.No("That is not worth anything to " + name + " in that number. Bring more of it.");
        }
        // The player's daily cap and the keeper's daily budget, both in value units (docs/SHOP_AUTHORING.md §12.8).
        long dayLeft = Math.Max(0L, checked(economy.DailySellCap - _store.SoldValue(platformId, window)));
        if (worth > dayLeft)
        {
            return SaleQuote.No(dayLeft == 0L
                ? "You have sold all you may for today."
                : "You may be paid only " + Show(offer.Unit, offer.Units, dayLeft) + " more for selling today.");
        }
        // The keeper's budget counts everything this shop paid, to any player, in the window.
        var paid = _store.MerchantPaid(shop.Envelope.Id.ToString(), window);
        long budgetLeft = Math.Max(0L, checked(terms.Budget - paid));
        if (worth > budgetLeft)
        {
            return SaleQuote.No(budgetLeft == 0L
                ? name + " has nothing left to buy with today."
                : name + " can pay only " + Show(offer.Unit, offer.Units, budgetLeft) + " more today.");
        }
        // The worth is paid in the offer's own currency: credit when it has none, otherwise its
        // numeraire item or minor units. An amount the currency cannot hold refuses.
        var pay = Payout(offer.Currency, worth);
        return pay is null
            ? SaleQuote.No("That is more than " + name + " can pay.")
            : new SaleQuote(worth, vu, unmarked, terms, pay) { Unit = offer.Unit, Units = offer.Units };
    }

    /// <summary>One sale as one deal: the player hands over the goods and receives the payout (docs/SHOP_AUTHORING.md §17.3).</summary>
    private Deal SaleDeal(
        string platformId, ShopDefinition shop, NpcDefinition npc, string item, int qty,
        SaleQuote quote, long credit, string correlationId)
    {
        long fromShop = 0;
        // Only credit in the payout raises the player's credit after the sale; currency and item
        // payouts leave it unchanged.
        foreach (var pay in quote.Pay)
        {
            if (pay.Kind == CostCredit)
            {
                fromShop = checked(fromShop + pay.Amount);
            }
        }
        var count = qty.ToString(CultureInfo.InvariantCulture);
        // The done message names the paid worth. It adds the provenance note only when marking
        // reduced the value below the full figure, which can happen only after Reprice.
        var done = "Sold " + count + " × " + item + " for "
            + Show(quote.Unit, quote.Units, quote.Vu) + "."
            + (quote.Vu < quote.Full ? " Items ALIVE did not give you fetch less." : string.Empty);
        // The sold item is the cost and the payout is the gets, so Pay asks the till for the
        // items, and Finish pays any currency before committing.
        return new Deal
        {
            PlatformId = platformId,
            Shop = shop,
            Npc = npc,
            Kind = ShopTradeKind.Sell,
            ResultType = MessageTypes.ShopSellResult,
            RefId = item,
            TradeRef = item,
            Qty = qty,
            Cost = new List<ShopCost>
            {
                new() { Kind = CostItem, Id = item, Amount = qty }
            },
            Gets = quote.Pay,
            Credit = credit,
            CreditAfter = checked(credit + fromShop),
            Quality = 1,
            Reason = LedgerReason.Sale,
            Label = "Sold to " + npc.Envelope.DisplayName,
            Done = done,
            Event = "shop.sell",
            Correlation = correlationId,
            ValueVu = quote.Vu,
            Reprice = marked =>
            {
                // Settled calls this with the marked counts. It re-runs every check in Quote with
                // the clock and counts as they are then, and either builds a new deal at the
                // player's current credit or returns the reason.
                var fresh = Quote(platformId, shop, npc, item, qty, marked);
                return fresh.Why.Length > 0
                    ? (null, fresh.Why)
                    : (SaleDeal(platformId, shop, npc, item, qty, fresh,
                        _store.ShopCredit(platformId, shop.Envelope.Id.ToString()), correlationId), string.Empty);
            }
        };
    }

    /// <summary>
    /// Pays a sale's currency into the player's purse (docs/SHOP_AUTHORING.md
    /// §17.3). False where the money cannot be added, which refuses the sale
    /// while the goods are still in the player's hand.
    /// </summary>
    private bool PaySale(Deal deal, string tradeId, out string why)
    {
        why = string.Empty;
        // Payouts are posted as positive currency legs in a group tagged "-s". A payout only in
        // credit or items posts nothing here.
        var legs = SaleLegs(deal, GroupOf(tradeId, "s"), +1, LedgerReason.Sale);
        if (legs.Count == 0)
        {
            return true;
        }
        var result = _ledger.Post(legs, deal.Correlation);
        if (result.Accepted)
        {
            return true;
        }
        // Overflow means the purse would exceed what it can hold; any other ledger refusal gets a
        // generic message.
        why = result.Outcome == PostOutcome.Overflow
            ? "Your purse cannot hold that much."
            : "Your purse could not be paid.";
        return false;
    }

    /// <summary>
    /// Takes a paid-for sale's money back out of the player's purse when the
    /// sale was not written (docs/SHOP_AUTHORING.md §14.8, §17.3). A refusal
    /// here is logged for an operator.
    /// </summary>
    private void TakeSaleBack(Deal deal, string tradeId)
    {
        // Reverses PaySale with the same legs, negated, under a group tagged "-sr". A refusal here
        // leaves the player holding the payout and is only logged.
        var legs = SaleLegs(deal, GroupOf(tradeId, "sr"), -1, LedgerReason.Refund);
        if (legs.Count == 0)
        {
            return;
        }
        var result = _ledger.Post(legs, deal.Correlation);
        if (!result.Accepted)
        {
            _log.Failure("ALIVE shops: sale " + tradeId + " was not written, and " + deal.PlatformId
                + "'s payment for it could not be taken back (" + result.Detail + "). Check the ledger.", null);
        }
    }

    /// <summary>The ledger legs a sale's payout is made of (docs/SHOP_AUTHORING.md §17.3), signed by <paramref name="sign"/>.</summary>
    private static List<LedgerPosting> SaleLegs(Deal deal, string groupId, int sign, LedgerReason reason)
        => deal.Gets.Where(g => g.Kind == CostCurrency && g.Amount > 0).Select(g => new LedgerPosting
        {
            GroupId = groupId,
            PlatformId = deal.PlatformId,
            CurrencyId = g.Id,
            DeltaMinor = checked(sign * g.Amount),
            Reason = reason,
            SourceKind = LedgerSourceKind.Shop,
            SourceId = deal.Shop.Envelope.Id.ToString(),
            SourceSub = deal.RefId
        }).ToList();

    /// <summary>What this shop buys with (docs/SHOP_AUTHORING.md §12.5): null for a shop that buys nothing.</summary>
    private SellTerms? Terms(ShopDefinition shop)
    {
        var policy = shop.SellPolicy;
        if (policy is null || !policy.Enabled)
        {
            return null;
        }
        var economy = Economy;
        // The policy's own rate, converted by SellMath.Bps, overrides the economy's sell rate, and
        // its own daily budget overrides the economy's merchant budget.
        var rate = policy.Rate is { } own ? SellMath.Bps(own) : economy.SellRateBps;
        var budget = policy.DailyBudget ?? economy.MerchantDailyBudget;
        if (policy.Currency is null)
        {
            // No currency: the shop pays in credit, where it keeps any (docs/SHOP_AUTHORING.md §14.1).
            return shop.Denomination is null
                ? null
                : new SellTerms(policy, rate, budget, null, "credit", "credit");
        }
        var currency = Definition<CurrencyDefinition>(policy.Currency.Value.ToString());
        // A currency that is not loaded, or that is item-settled without an item, makes the whole
        // shop buy nothing; this is warned once per shop.
        if (currency is null || currency.Settlement == Settlement.Item && string.IsNullOrEmpty(currency.NumeraireItem))
        {
            WarnOnce("sellcurrency:" + shop.Envelope.Id, "ALIVE shops: " + shop.Envelope.Id
                + " buys in " + policy.Currency + ", which this server cannot pay in, so it buys nothing.");
            return null;
        }
        // Units are the plural name when one is set, otherwise the display name.
        var unit = currency.PluralName.Length > 0 ? currency.PluralName : currency.Envelope.DisplayName;
        return new SellTerms(policy, rate, budget, currency, currency.Envelope.DisplayName, unit);
    }

    /// <summary>
    /// What this shop buys, at what unit value and rate, by its sell mode;
    /// deny selectors can only take items away (docs/SHOP_AUTHORING.md
    /// §12.9). Each offer answers in its own currency.
    /// </summary>
    private List<SellItem> Buys(ShopDefinition shop, SellTerms terms, EconomySettings economy)
    {
        var policy = terms.Policy;
        var offers = new List<SellItem>();
        // Item types are asked of the host only when some allow or deny selector targets a type;
        // otherwise the selectors see a null type.
        var typed = policy.Allow.Concat(policy.Deny).Any(s => s.Kind == ItemSelectorKind.Type);
        // Deny selectors remove items in every mode, while allow selectors are consulted only in
        // the price-sheet mode.
        var denied = (string item) => policy.Deny.Any(s => ShopPricing.Matches(s, item, typed ? TypeOf(item) : null));
        if (policy.Allow.Concat(policy.Deny).Any(s => s.Kind == ItemSelectorKind.Tag))
        {
            WarnOnce("selltag:" + shop.Envelope.Id, "ALIVE shops: " + shop.Envelope.Id
                + "'s sell policy names a tag; tags are not supported yet, so that selector matches nothing.");
        }
        switch (policy.Mode)
        {
            case SellMode.None:
                return offers;
            case SellMode.BiomeItems:
                {
                    // The host says what drops in each biome (docs/SHOP_AUTHORING.md §1.4.8); a biome it cannot answer for buys nothing.
                    var sea = new SortedSet<string>(StringComparer.Ordinal);
                    // Drops of every listed biome are merged into one ordinally sorted set, so an
                    // item that drops in two biomes is offered once, in a stable order.
                    foreach (var name in policy.Biomes)
                    {
                        IReadOnlyCollection<string>? drops = null;
                        try { drops = BiomeItems?.Invoke(name); }
                        catch (Exception e) { WarnOnce("biome:" + name, "ALIVE shops: could not work out what drops in " + name + ": " + e.Message); }
                        if (drops is null)
                        {
                            WarnOnce("biome-unknown:" + shop.Envelope.Id + ":" + name, "ALIVE shops: " + shop.Envelope.Id
                                + " buys what drops in " + name + ", but the server cannot tell yet what that is, so it buys nothing from there for now.");
                            continue;
                        }
                        sea.UnionWith(drops);
                    }
                    foreach (var item in sea)
                    {
                        if (denied(item))
                        {
                            continue;
                        }
                        var unit = economy.ValueOf(item);
                        // An item needs a positive economy value and a positive shop rate to be
                        // offered; unit values are capped at 1,000,000.
                        if (unit is not null && unit > 0 && terms.RateBps > 0)
                        {
                            offers.Add(new SellItem(item, Math.Min(1_000_000L, unit.Value), terms.RateBps, terms.Currency, terms.Unit, terms.Units, policy.DailyLimit));
                        }
                    }
                    break;
                }
            case SellMode.SpecificItems:
                // The listed items are the whole market (§12.9).
                foreach (var rule in policy.Items)
                {
                    if (denied(rule.Item))
                    {
                        continue;
                    }
                    var currency = terms.Currency;
                    var unit = terms.Unit;
                    var units = terms.Units;
                    // An item priced in a currency other than the shop's is looked up on its own.
                    // One this server cannot pay in drops only that item.
                    if (rule.Currency is not null && rule.Currency.Value.ToString() != terms.Currency?.Envelope.Id.ToString())
                    {
                        currency = Definition<CurrencyDefinition>(rule.Currency.Value.ToString());
                        if (currency is null || currency.Settlement == Settlement.Item && string.IsNullOrEmpty(currency.NumeraireItem))
                        {
                            WarnOnce("sellitemcurrency:" + shop.Envelope.Id + ":" + rule.Item, "ALIVE shops: " + shop.Envelope.Id
                                + " pays for " + rule.Item + " in " + rule.Currency + ", which this server cannot pay in, so it does not buy it.");
                            continue;
                        }
                        unit = currency.Envelope.DisplayName;
                        units = currency.PluralName.Length > 0 ? currency.PluralName : currency.Envelope.DisplayName;
                    }
                    // A fixed Amount is the price, paid at 10,000 basis points, which is in full;
                    // otherwise the economy value is paid at the shop's rate. The item's own daily
                    // limit overrides the policy's.
                    var unitVu = rule.Amount ?? economy.ValueOf(rule.Item) ?? 0;
                    var rateBps = rule.Amount is null ? terms.RateBps : 10_000;
                    if (unitVu > 0 && rateBps > 0)
                    {
                        offers.Add(new SellItem(rule.Item, Math.Min(1_000_000L, unitVu), rateBps, currency, unit, units, rule.DailyLimit ?? policy.DailyLimit));
                    }
                }
                break;
            default:
                // PriceSheet (§12.9): declared prices, overrides, allowances.
                var names = new SortedSet<string>(PriceSheet.Default.Keys, StringComparer.Ordinal);
                names.UnionWith(economy.Prices.Keys);
                names.UnionWith(policy.PerItemOverrides.Keys);
                foreach (var item in names)
                {
                    var type = typed ? TypeOf(item) : null;
                    if (!policy.Allow.Any(s => ShopPricing.Matches(s, item, type))
                        || policy.Deny.Any(s => ShopPricing.Matches(s, item, type)))
                    {
                        continue;
                    }
                    var bps = terms.RateBps;
                    long unit;
                    if (policy.PerItemOverrides.TryGetValue(item, out var over) && over.Amount is not null)
                    {
                        // A fixed amount is the price itself.
                        unit = over.Amount.Value;
                        bps = 10_000;
                    }
                    else
                    {
                        unit = economy.ValueOf(item) ?? 0;
                        // A rate override changes only the basis points, keeping the economy
                        // value.
                        if (over?.Rate is { } rate)
                        {
                            bps = SellMath.Bps(rate);
                        }
                    }
                    if (unit > 0 && bps > 0)
                    {
                        offers.Add(new SellItem(item, Math.Min(1_000_000L, unit), bps, terms.Currency, terms.Unit, terms.Units, policy.DailyLimit));
                    }
                }
                break;
        }
        return offers;
    }

    /// <summary>What drops in a biome, as the host knows it; null where it cannot tell.</summary>
    public Func<string, IReadOnlyCollection<string>?>? BiomeItems { get; set; }

    /// <summary>The day a keeper's per-item daily limits count against (docs/SHOP_AUTHORING.md §11.3).</summary>
    private SellWindow GameDayWindow(long now)
    {
        var day = Today();
        // Without a game day, the last 24 hours count.
        return day is null ? new SellWindow { SinceMs = checked(now - RollingDayMs) } : new SellWindow { FromGameDay = day.Value };
    }

    private string? TypeOf(string item)
    {
        // A throwing host hook counts as no type.
        try
        {
            return ItemTypeOf?.Invoke(item);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>What a sale's value is paid in: credit, a numeraire item, or currency in minor units (docs/SHOP_AUTHORING.md §14.5).</summary>
    private static List<ShopCost>? Payout(CurrencyDefinition? currency, long vu)
    {
        // Without a currency, the value is paid as credit, one for one.
        if (currency is null)
        {
            return new List<ShopCost>
            {
                new()
                {
                    Kind = CostCredit,
                    Amount = vu,
                    Label = vu.ToString(CultureInfo.InvariantCulture) + " credit"
                }
            };
        }
        // Item-settled currencies pay the value as that many numeraire items. Terms and Buys have
        // already dropped those without an item.
        if (currency.Settlement == Settlement.Item)
        {
            return new List<ShopCost>
            {
                new() { Kind = CostItem, Id = currency.NumeraireItem!, Amount = vu }
            };
        }
        Money money = default;
        if (!CurrencyUnits.TryToMoney(vu, currency.Decimals, out money))
        {
            return null;
        }
        return new List<ShopCost>
        {
            new()
            {
                Kind = CostCurrency,
                Id = currency.Envelope.Id.ToString(),
                Amount = money.Minor,
                Label = ShopPricing.Show(
                    money.Minor, currency.Decimals, currency.Envelope.DisplayName, currency.PluralName)
            }
        };
    }

    /// <summary>An amount with its unit where it is one, its units otherwise.</summary>
    private static string Show(string unit, string units, long vu)
        => vu.ToString("N0", CultureInfo.InvariantCulture) + " " + (vu == 1 ? unit : units);

    /// <summary>The window sales count in (docs/SHOP_AUTHORING.md §11.4): the game day where the economy runs on it and one is known, otherwise the last 24 hours.</summary>
    private SellWindow Window(EconomySettings economy, long now)
    {
        // Unlike GameDayWindow, the game day is used only when the economy runs on the game-day
        // clock.
        if (economy.Clock == SellClock.GameDay && Today() is { } day)
        {
            return new SellWindow { FromGameDay = day };
        }
        return new SellWindow { SinceMs = checked(now - RollingDayMs) };
    }

    /// <summary>
    /// Parameters of the closed notice that ContentChanged pushes.
    /// </summary>
    private static readonly string[] ShutParams = { "The shop has closed." };

    /// <summary>At one shopkeeper (docs/STATE.md §22.7).</summary>
    private sealed class Visit
    {
        /// <summary>
        /// Holds which shop and keeper a visit is at; Visiting compares both ids ordinally against
        /// each request.
        /// </summary>
        public Visit(string shopId, string npcId)
        {
            ShopId = shopId;
            NpcId = npcId;
        }

        public string ShopId { get; }
        public string NpcId { get; }
    }

    /// <summary>
    /// One exchange: what the player gives, what she gets, how the player
    /// is asked, and everything the settlement and its result repeat. The
    /// shops' exchanges (buys, barters, and sales with §17.2-§17.3) share
    /// this, so what differs is inputs, not machinery.
    /// </summary>
    private sealed class Deal
    {
        public string PlatformId { get; init; } = string.Empty;
        public ShopDefinition Shop { get; init; } = null!;
        public NpcDefinition Npc { get; init; } = null!;
        public ShopTradeKind Kind { get; init; }
        public ushort ResultType { get; init; }
        /// <summary>
        /// RefId names the entry, recipe or item in results and activity. TradeRef is the key
        /// trades are counted and stored by, which for buys also includes the shop id.
        /// </summary>
        public string RefId { get; init; } = string.Empty;
        public string TradeRef { get; init; } = string.Empty;
        public int Qty { get; init; }
        public IReadOnlyList<ShopCost> Cost { get; init; } = Array.Empty<ShopCost>();
        public IReadOnlyList<ShopCost> Gets { get; init; } = Array.Empty<ShopCost>();
        /// <summary>
        /// Credit before the trade, also handed to the commit as the expected value.
        /// </summary>
        public long Credit { get; init; }
        public long CreditAfter { get; init; }
        /// <summary>
        /// Non-null only for capped stock; the commit takes Qty from that entry.
        /// </summary>
        public string? StockEntry { get; init; }
        public int Quality { get; init; } = 1;
        public int Variant { get; init; }
        public LedgerReason Reason { get; init; }
        public string Label { get; init; } = string.Empty;
        public string Done { get; init; } = string.Empty;
        public string Event { get; init; } = string.Empty;
        public string Correlation { get; init; } = string.Empty;
        /// <summary>
        /// Recheck is set for buys and barters and returns an empty string when the deal still
        /// holds. Reprice is set only for sales and replaces the whole deal.
        /// </summary>
        public Func<string>? Recheck { get; init; }
        /// <summary>
        /// The sale's worth in value units, stored on the trade; it stays zero for buys and
        /// barters.
        /// </summary>
        public long ValueVu { get; init; }
        public Func<IReadOnlyDictionary<string, int>, (Deal? Fresh, string Why)>? Reprice { get; init; }
    }

    /// <summary>
    /// A priced exchange, or why there is none. Credit and currency are the
    /// buy's terms; barter adds what is still owed in points and the credit
    /// used (docs/SHOP_AUTHORING.md §8.4, §14.5).
    /// </summary>
    private sealed class Priced
    {
        public Priced(List<ShopCost> cost, long creditAfter, string note, long capValue)
        {
            Ok = true;
            Cost = cost;
            CreditAfter = creditAfter;
            Note = note;
            CapValue = capValue;
            Why = string.Empty;
        }

        /// <summary>
        /// The failure form leaves Ok false and every amount at zero.
        /// </summary>
        private Priced(string why)
        {
            Why = why;
            Cost = new List<ShopCost>();
            Note = string.Empty;
        }

        public bool Ok { get; }
        public string Why { get; }
        public List<ShopCost> Cost { get; }
        public long CreditAfter { get; }
        public string Note { get; }
        public long CapValue { get; }
        /// <summary>
        /// Set only for barter prices: Owed is the points left after credit, and CreditUsed is the
        /// credit applied.
        /// </summary>
        public bool Barter { get; init; }
        public long Owed { get; init; }
        public long CreditUsed { get; init; }
        public static Priced No(string why) => new(why);
    }

    /// <summary>One shop's terms for buying from players (docs/SHOP_AUTHORING.md §12.5).</summary>
    private sealed class SellTerms
    {
        public SellTerms(SellPolicy policy, int rateBps, long budget, CurrencyDefinition? currency, string unit, string units)
        {
            Policy = policy;
            RateBps = rateBps;
            Budget = budget;
            Currency = currency;
            Unit = unit;
            Units = units;
        }

        public SellPolicy Policy { get; }
        /// <summary>
        /// RateBps is the share of an item's value that is paid, in basis points, where 10,000 pays
        /// it in full. Budget is the keeper's daily spending limit in value units.
        /// </summary>
        public int RateBps { get; }
        public long Budget { get; }
        /// <summary>The currency this shop buys with; null where it pays in credit (docs/SHOP_AUTHORING.md §12.10).</summary>
        public CurrencyDefinition? Currency { get; }
        public string Unit { get; }
        public string Units { get; }
    }

    /// <summary>One buy offer, with the terms it is offered on (docs/SHOP_AUTHORING.md §12.9).</summary>
    private sealed class SellItem
    {
        public SellItem(string item, long unitVu, int rateBps, CurrencyDefinition? currency, string unit, string units, int? dailyLimit)
        {
            Item = item;
            UnitVu = unitVu;
            RateBps = rateBps;
            Currency = currency;
            Unit = unit;
            Units = units;
            DailyLimit = dailyLimit;
        }

        public string Item { get; }
        public long UnitVu { get; }
        public int RateBps { get; }
        public CurrencyDefinition? Currency { get; }
        public string Unit { get; }
        public string Units { get; }
        /// <summary>
        /// The keeper's per-item daily limit, or null for none.
        /// </summary>
        public int? DailyLimit { get; }
    }

    /// <summary>What one sale is worth, what it would be worth before provenance, and what the shop pays with (docs/SHOP_AUTHORING.md §12.7, §17.3).</summary>
    private sealed class SaleQuote
    {
        public string Unit { get; init; } = string.Empty;
        public string Units { get; init; } = string.Empty;

        public SaleQuote(long vu, long full, int unmarked, SellTerms terms, List<ShopCost> pay)
        {
            Vu = vu;
            Full = full;
            Unmarked = unmarked;
            Terms = terms;
            Pay = pay;
            Why = string.Empty;
        }

        /// <summary>
        /// The refusal form carries only a reason: Terms is null and Pay is empty.
        /// </summary>
        private SaleQuote(string why)
        {
            Why = why;
            Terms = null;
            Pay = new List<ShopCost>();
        }

        public long Vu { get; }
        /// <summary>
        /// Full is the value before provenance, and Vu is what is paid. Unmarked counts the items
        /// that got the reduced rate.
        /// </summary>
        public long Full { get; }
        public int Unmarked { get; }
        public SellTerms? Terms { get; }
        public List<ShopCost> Pay { get; }
        public string Why { get; }
        public static SaleQuote No(string why) => new(why);
    }
}
