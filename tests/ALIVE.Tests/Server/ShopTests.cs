/*
 * Drives Hilda's shop, Sigrid's bank and mail, and a till payment against a server started on an
 * edited copy of the example pack. StartServer rewrites the copied files once per folder: a
 * starting balance and optional fields for the marks currency, extra fields for Sigrid, a sell
 * policy for Hilda's shop and a hides-for-arrows trade recipe. Each Game is a player's game whose
 * pack, delivered-grant set and till map are shared with the server side and carried over a
 * rejoin. Frames ticks games, wire, gateway and payments until a condition holds.
 */
using System.Collections.Concurrent;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;
using ALIVE.Server.Economy;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ALIVE.Tests.Server;

/// <summary>
/// Hilda's shop, her till and the mail, with a player's game joined as ClientHost joins it: the session and the shop,
/// grant and till clients fed its results; the server's gateway as the plug-in makes it. Everyone stands at the world's
/// middle, beside Hilda; the pack and the till are shared the way the game's world shares them.
/// </summary>
public class ShopTests : IDisposable
{
    private const string Marks = "alive:currency/marks";
    private const string Hilda = "alive:npc/hilda";
    private readonly string _root = Directory.CreateTempSubdirectory("alive-shop").FullName;
    private readonly TestLog _log = new();
    private readonly ConcurrentQueue<(long Peer, bool ToServer, byte[] Frame)> _wire = new();
    private readonly Dictionary<long, Game> _games = new();
    /// <summary>
    /// Till contents by (till user, till id), shared by the server's Till port and every game.
    /// </summary>
    private readonly Dictionary<(long, uint), Dictionary<string, int>> _tills = new();
    private ServerHost _host = null!;
    private SessionGateway _gateway = null!;

    public void Dispose()
    {
        _host?.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    private static long Now() => Environment.TickCount64;

    /// <summary>The server on the example pack, its marks given a starting balance of <paramref name="start"/>.</summary>
    private void StartServer(int start, string marksAlso = "", string sigridAlso = "")
    {
        var content = Path.Combine(_root, "content");
        // The files are edited only on the first start in this folder; a later start reuses them
        // whatever arguments it gets.
        if (!Directory.Exists(content))
        {
            TestLog.CopyExamplePack(content);
            var marks = Path.Combine(content, "example_village", "currencies", "marks.json");
            // Worked: with start 25 the marks file gains "starting_balance": 25 after its
            // settlement field, which the first test reads back as 2500 minor units; marksAlso is
            // appended right after it.
            File.WriteAllText(marks, File.ReadAllText(marks).Replace("\"settlement\": \"ledger\"", "\"settlement\": \"ledger\", \"starting_balance\": " + start + marksAlso));
            var sigrid = Path.Combine(content, "example_village", "npcs", "sigrid.json");
            // sigridAlso is inserted before Sigrid's subtitle field, so when not empty it must end
            // with a comma.
            File.WriteAllText(sigrid, File.ReadAllText(sigrid).Replace("\"subtitle\"", sigridAlso + "\"subtitle\""));
            var shop = Path.Combine(content, "example_village", "shops", "hilda_goods.json");
            // Turns on selling to Hilda's shop by adding a sell policy before its buy entries.
            File.WriteAllText(shop, File.ReadAllText(shop).Replace("\"buy_entries\"", "\"sell_policy\": { \"enabled\": true },\n  \"buy_entries\""));
            var pack = Path.Combine(content, "example_village", "pack.json");
            // Registers the trade recipe folder ahead of the pack's currencies; the recipe written
            // next trades 2 DeerHide for 10 ArrowWood at Hilda's shop.
            File.WriteAllText(pack, File.ReadAllText(pack).Replace("\"currencies\": [", "\"trade_recipes\": [\"trade_recipes/*.json\"],\n    \"currencies\": ["));
            Directory.CreateDirectory(Path.Combine(content, "example_village", "trade_recipes"));
            File.WriteAllText(Path.Combine(content, "example_village", "trade_recipes", "hides_for_arrows.json"), """
                { "kind": "trade_recipe", "id": "alive:trade_recipe/hides_for_arrows", "schema_version": 1, "display_name": "Hides for arrows",
                  "inputs": [ { "item": "DeerHide", "count": 2 } ], "outputs": [ { "item": "ArrowWood", "count": 10 } ],
                  "available_at": [ "alive:shop/hilda_goods" ] }
                """);
        }
        _host = ServerHost.Start(_root, _log, SystemClock.Instance);
        _host.World = new Middle();
        // The server's till port reads the same _tills the games pay into.
        _host.Payments.Port = new Till(_tills);
        _gateway = _host.CreateGateway(new Link(_wire), new SecurityOptions
        {
            SameReleaseOnly = true, Attestation = AttestationMode.Audit, RequireAliveClient = true, HelloTimeoutMs = 15_000,
            Plugins = new PluginPolicy { Mode = PluginPolicyMode.Audit }
        }, _log, SystemClock.Instance, new CryptoRandom());
        _host.Roster.Update(new[] { "Steam_2" }, "adminlist.txt");
    }

    /// <summary>A player's game joins as peer <paramref name="peer"/>, its clients fed as ClientHost feeds them.</summary>
    private Game Join(long peer, string platformId, Game? before = null)
    {
        // before carries the old game's pack and delivered grants over to the new one.
        var game = new Game(new Link(_wire, peer), _log, _tills, before);
        _games[peer] = game;
        _gateway.PeerConnected(peer, platformId, Now());
        game.Session.Start(Now());
        Frames(() => game.Session.State == ClientState.Ready);
        return game;
    }

    private void Leave(long peer)
    {
        // The gateway hears of the disconnect and the game is no longer ticked, so the same peer
        // id can join again.
        _gateway.PeerDisconnected(peer);
        _games.Remove(peer);
    }

    private void Frames(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < until)
        {
            foreach (var game in _games.Values) game.Tick(Now());
            // Frames for a peer no longer in _games, as after Leave, get no session.
            Link.Deliver(_wire, _gateway, peer => _games.TryGetValue(peer, out var game) ? game.Session : null, Now());
            _gateway.Tick(Now());
            _host.Payments.Tick();
            Thread.Sleep(2);
        }
    }

    /// <summary>The player talks to Hilda and picks "Show me your goods."</summary>
    private void OpenShop(Game game)
    {
        game.Shop.Expect();
        game.Player.Talk(Hilda);
        Frames(() => game.Player.InConversation && !game.Player.Waiting);
        // Here Choose takes the option id "trade" rather than a label.
        game.Player.Choose("trade");
        Frames(() => game.Shop.IsOpen);
    }

    /// <summary>
    /// Reason names of up to 50 of the player's marks ledger rows; callers sort or count them, so
    /// their order does not matter.
    /// </summary>
    private IReadOnlyList<string> Reasons(string platformId) =>
        _host.Store.SearchLedger(new LedgerQuery { PlatformId = platformId, CurrencyId = Marks, Limit = 50 }).Select(r => LedgerService.ReasonName(r.Posting.Reason)).ToList();

    [Fact]
    public void A_new_player_starts_with_the_starting_balance_buys_from_Hilda_and_the_ledger_balances_at_the_next_start()
    {
        StartServer(25);
        var ann = Join(2, "Steam_2");
        // Hilda is placed by the server directly, with the admin as placer, before the player
        // joins.
        Assert.NotNull(_host.Placements.PlaceAt(Hilda, "by the gate", "Steam_2", out _));
        var bob = Join(1, "Steam_1");

        OpenShop(bob);
        // Worked: the starting balance of 25 marks is held as 2500 minor units and shown to the
        // player as "25 Marks".
        Assert.Equal(2500, _host.Ledger.Balance("Steam_1", Marks));
        Assert.Equal(new[] { "arrows_wood", "cooked_meat" }, bob.Shop.State.Lines.Select(l => l.EntryId));
        Assert.Equal("25 Marks", bob.Shop.State.Balances.Single().Label);
        bob.Shop.Buy("cooked_meat");
        // The buy counts as done only once the 2 cooked meat are in the pack and no grant is left
        // waiting.
        Frames(() => bob.Pack.GetValueOrDefault("CookedMeat") == 2 && _host.Grants.Waiting("Steam_1") == 0 && !bob.Shop.Waiting);

        Assert.True(bob.Shop.LastOk, bob.Shop.Message);
        // Worked: 2500 less the cooked meat's price leaves 2000, so that entry costs 500 minor
        // units.
        Assert.Equal(2000, _host.Ledger.Balance("Steam_1", Marks));
        Assert.Equal(9, bob.Shop.State.Lines.Single(l => l.EntryId == "cooked_meat").Stock);
        bob.Pack["DeerHide"] = 5;
        // Selling one of five DeerHide leaves four and lifts the balance above 2000.
        bob.Shop.Sell("DeerHide", 1);
        Frames(() => !bob.Shop.Waiting);
        Assert.True(bob.Shop.LastOk, bob.Shop.Message);
        Assert.Equal(4, bob.Pack["DeerHide"]);
        Assert.True(_host.Ledger.Balance("Steam_1", Marks) > 2000);
        // The recipe takes 2 DeerHide, 4 down to 2, gives 10 ArrowWood and posts nothing to the
        // marks ledger, so the reasons stay starting_balance, shop_sell and shop_buy.
        bob.Shop.Trade("alive:trade_recipe/hides_for_arrows");
        Frames(() => bob.Pack.GetValueOrDefault("ArrowWood") == 10 && !bob.Shop.Waiting);
        Assert.True(bob.Shop.LastOk, bob.Shop.Message);
        Assert.Equal(2, bob.Pack["DeerHide"]);
        Assert.Equal(new[] { "starting_balance", "shop_sell", "shop_buy" }, Reasons("Steam_1").OrderByDescending(r => r));
        Leave(1);
        Join(1, "Steam_1", bob);
        // Rejoining does not pay the starting balance again: exactly one starting_balance row
        // remains.
        Assert.Single(Reasons("Steam_1"), "starting_balance");
        // The admin's ledger query for Steam_1, open-ended in time, answers with a result of type
        // 263.
        ann.Session.Request(new AdminLedgerRequest { PlatformId = "Steam_1", CurrencyId = Marks, ToUnixMs = long.MaxValue }, false);
        Frames(() => ann.Results.Any(r => r.Type == 263));
        Assert.True(WireMessage.TryParse(ann.Results.Single(r => r.Type == 263).Payload, AdminLedgerResult.Read, out var ledger, out _, out _));
        Assert.True(ledger.Reconciles);
        // Rows come newest first: the sale, the buy, then the starting balance; Reconciles and
        // ClosingMinor tie them to the live balance.
        Assert.Equal(new[] { LedgerReason.ShopSell, LedgerReason.ShopBuy, LedgerReason.StartingBalance }, ledger.Rows.Select(r => (LedgerReason)r.Reason));
        Assert.Equal(_host.Ledger.Balance("Steam_1", Marks), ledger.ClosingMinor);

        _host.Dispose();
        // A new host on the same folder logs a ledger check at start, which must find two wallets,
        // both balanced.
        _host = ServerHost.Start(_root, _log, SystemClock.Instance);
        Assert.Equal("ALIVE ledger: 2 wallet(s), all balanced against the ledger.", _log.Lines.Last(l => l.StartsWith("ALIVE ledger:")));
    }

    [Fact]
    public void A_withdrawal_that_finds_no_room_waits_in_the_mail_is_collected_once_and_the_bank_pays_the_shop()
    {
        // Marks get Coins as their bank item, and Sigrid becomes a banker and a mailbox.
        StartServer(25, ", \"bank_item\": \"Coins\"", "\"banker\": true, \"mailbox\": true, ");
        Join(2, "Steam_2");
        _host.Placements.PlaceAt(Hilda, "by the gate", "Steam_2", out _);
        _host.Placements.PlaceAt("alive:npc/sigrid", "in the field", "Steam_2", out _);
        var bob = Join(1, "Steam_1");
        // While Full, Fits refuses every grant, so the withdrawal cannot go into the pack.
        bob.Full = true;

        bob.Player.Talk("alive:npc/sigrid");
        Frames(() => bob.Player.InConversation && !bob.Player.Waiting);
        bob.Bank.Expect();
        bob.Player.Choose("alive_bank");
        Frames(() => bob.Bank.IsOpen);
        Assert.Equal(25, bob.Bank.State.Accounts.Single().Units);
        // Worked: withdrawing 5 of 25 marks takes 500 minor units, leaving 2000, and the 5 Coins
        // wait as one undelivered grant because the pack is full.
        bob.Bank.Withdraw(Marks, 5);
        Frames(() => !bob.Bank.Waiting && _host.Grants.Waiting("Steam_1") == 1);
        Assert.Equal("Here are 5 Marks.", bob.Bank.Message);
        Assert.Equal(2000, _host.Ledger.Balance("Steam_1", Marks));

        Leave(1);
        // After the rejoin the ready message counts one mail and the inbox loads it.
        bob = Join(1, "Steam_1", bob);
        Frames(() => bob.Grants.MailLoaded);
        Assert.Equal(1, bob.MailCount);
        Assert.Equal(1, bob.Grants.MailWaiting);
        bob.Full = false;
        bob.Player.Talk("alive:npc/sigrid");
        Frames(() => bob.Player.InConversation && !bob.Player.Waiting);
        // With room in the pack again, alive_mail collects the mail: 5 Coins arrive and nothing
        // waits.
        bob.Player.Choose("alive_mail");
        Frames(() => _host.Grants.Waiting("Steam_1") == 0 && bob.Pack.GetValueOrDefault("Coins") == 5);
        Leave(1);
        // A further rejoin still shows 5 Coins and no mail, so the grant was delivered once; the
        // delivered set travels with the game.
        bob = Join(1, "Steam_1", bob);
        Frames(() => bob.Grants.MailLoaded);
        Assert.Equal(5, bob.Pack["Coins"]);
        Assert.Equal(0, bob.Grants.MailWaiting);

        OpenShop(bob);
        bob.Shop.Buy("arrows_wood");
        // Checked without waiting: the buy is refused at once, since the pack holds 5 Coins
        // against a price of 10.
        Assert.Equal("You cannot pay for that: 10 Coins.", bob.Shop.Message);
        // Paying from the bank must be confirmed in the shop state before the next buy.
        bob.Shop.SetPayFromBank(true);
        Frames(() => bob.Shop.State.PayFromBank);
        bob.Shop.Buy("arrows_wood");
        Frames(() => bob.Pack.GetValueOrDefault("ArrowWood") == 20);
        // Worked: the bank covers the 10 Coins, taking 1000 minor units from 2000, and the entry
        // gives 20 ArrowWood.
        Assert.Equal(1000, _host.Ledger.Balance("Steam_1", Marks));
        Assert.Equal(new[] { "withdrawal", "starting_balance", "shop_buy" }, Reasons("Steam_1").OrderByDescending(r => r));
    }

    [Fact]
    public void Asking_again_at_a_till_gives_back_what_of_the_earlier_payment_arrived_and_the_new_payment_is_counted_from_the_emptied_till()
    {
        // Uses TillPayments on its own, without a server, over the same till map.
        var payments = new ALIVE.Server.Tills.TillPayments(_log, SystemClock.Instance) { Port = new Till(_tills) };
        var back = new List<int>();
        var paid = false;
        // Records the Coins count handed back by each return.
        payments.Returns = (_, items, _) => back.Add(items["Coins"]);
        var coins = new Dictionary<string, int> { ["Coins"] = 5 };
        // The first request for 5 Coins, whose callback never reports arrival; the test then puts
        // 3 Coins in the till, as if part of it had arrived.
        payments.Ask("Steam_1", 1, coins, null, 1, _ => false, out _);
        _tills[(1, 1)]["Coins"] = 3;
        // Worked: asking again hands back the 3 that arrived and counts the new 5 from an emptied
        // till; once Made reports the move, the callback reports arrival and the till reads 0.
        var again = payments.Ask("Steam_1", 1, coins, null, 2, arrived => paid = arrived, out _)!;
        _tills[(1, 1)]["Coins"] += 5;
        payments.Made("Steam_1", new PaymentMade { PaymentId = again.PaymentId, Moved = true });
        Assert.Equal(("3", true, 0), (string.Join(",", back), paid, _tills[(1, 1)]["Coins"]));
    }

    /// <summary>One player's game: its session and the clients ClientHost feeds, over a pack and a till shared with the server.</summary>
    private sealed class Game : IPurse, IInventoryPort, IDeliveredSet, ITillSlot
    {
        /// <summary>
        /// Grant ids already delivered into the pack, kept across rejoins so a grant is never added
        /// twice.
        /// </summary>
        private readonly HashSet<string> _delivered;
        private readonly Dictionary<(long, uint), Dictionary<string, int>> _tills;

        public Game(Link link, IAliveLog log, Dictionary<(long, uint), Dictionary<string, int>> tills, Game? before)
        {
            _tills = tills;
            _delivered = before?._delivered ?? new HashSet<string>(StringComparer.Ordinal);
            Pack = before?.Pack ?? new Dictionary<string, int>(StringComparer.Ordinal);
            Func<IWireMessage, bool, uint> send = (message, mutation) => Session.Request(message, mutation);
            Player = new PlayerClient(send);
            // The inbox uses this game both as its delivered set and as its inventory.
            Grants = new GrantInbox(send, this, (_, _, _, _) => { }) { Inventory = this };
            Bank = new BankClient(send) { Purse = this };
            Shop = new ShopClient(send) { Purse = this };
            Till = new TillPayer(send) { Till = this };
            Session = new ClientSession(new ClientIdentity { Role = ClientRole.Player, ModVersion = "0.61.0" }, link, log)
            {
                // On ready the mail count is kept, the shop is told the session is ready and the
                // mail is asked for.
                OnReady = ready => { MailCount = ready.MailCount; Shop.SessionReady(); Grants.RefreshMail(); },
                OnNotice = n => Grants.HandleNotice(n),
                OnResult = (type, payload) =>
                {
                    // Every result is kept in Results, in arrival order, before the clients see
                    // it; the admin's ledger check reads it from there.
                    Results.Add((type, payload));
                    Bank.Handle(type, payload);
                    Player.Handle(type, payload);
                    Grants.Handle(type, payload);
                    Shop.Handle(type, payload);
                    Till.Handle(type, payload);
                },
                OnError = e => { if (Shop.Waiting || Shop.IsOpen) Shop.HandleError(e); else Player.HandleError(e); },
            };
        }

        public ClientSession Session { get; }
        public PlayerClient Player { get; }
        public GrantInbox Grants { get; }
        public ShopClient Shop { get; }
        public TillPayer Till { get; }
        public BankClient Bank { get; }
        public bool Full { get; set; }
        public List<(ushort Type, ByteString Payload)> Results { get; } = new();
        public int MailCount { get; private set; }
        public Dictionary<string, int> Pack { get; }

        public void Tick(long now)
        {
            Session.Tick(now);
            Player.Tick(now);
            Shop.Tick(now);
            Till.Tick(now);
        }

        /// <summary>
        /// A till's revision is the sum of its item counts, or null before the till exists.
        /// </summary>
        public uint? RevisionOf(long tillUser, uint tillId) =>
            _tills.TryGetValue((tillUser, tillId), out var held) ? (uint)held.Values.Sum() : null;

        public int Carried(string itemId) => Count(itemId);

        public bool PayInto(long tillUser, uint tillId, IReadOnlyList<ShopCost> items, out string detail, out IReadOnlyList<ShopCost> marked)
        {
            marked = Array.Empty<ShopCost>();
            detail = "not carried";
            // Each item is taken from the pack in turn, and a short item stops the payment with
            // "not carried"; the till must already be in _tills, or the indexer throws.
            if (!items.All(i => Remove(i.Id, (int)i.Amount, out _))) return false;
            var till = _tills[(tillUser, tillId)];
            foreach (var i in items) till[i.Id] = till.GetValueOrDefault(i.Id) + (int)i.Amount;
            detail = string.Empty;
            return true;
        }

        public int Count(string itemId) => Pack.GetValueOrDefault(itemId);

        public bool Remove(string itemId, int count, out string detail)
        {
            detail = string.Empty;
            if (Count(itemId) < count) return false;
            Pack[itemId] -= count;
            return true;
        }

        public string NameOf(string itemId) => itemId;

        /// <summary>
        /// Room is all or nothing: while Full no grant fits, whatever it holds.
        /// </summary>
        public bool Fits(IReadOnlyList<GrantItemView> items) => !Full;

        /// <summary>
        /// Adds each grant item's quantity to the pack, starting from zero for an item not yet
        /// held.
        /// </summary>
        public bool Add(IReadOnlyList<GrantItemView> items, out string detail)
        {
            detail = string.Empty;
            foreach (var item in items) Pack[item.ItemId] = Count(item.ItemId) + item.Qty;
            return true;
        }

        public bool Contains(string grantId) => _delivered.Contains(grantId);

        /// <summary>
        /// Implemented explicitly, so it does not sit on the class beside the inventory Add.
        /// </summary>
        void IDeliveredSet.Add(string grantId) => _delivered.Add(grantId);
    }
}
