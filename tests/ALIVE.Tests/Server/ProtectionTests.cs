/*
 * Joins an admin and a player to a server whose world puts everyone at the middle and a chest 2 m
 * east, then checks protection as each game's ProtectionView sees it. The admin creates a
 * protected place and a lock over the session; the lock's key is then changed through the places
 * JSON as the editor saves it, and the player hands that key over into a till. Results of type 180
 * are parsed into each view, while payments go through a TillPayer into the _tills map the
 * server's Till port also reads. A restart shows the lock and the player's paid hand-over both
 * persisting.
 */
using System.Collections.Concurrent;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Places;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ALIVE.Tests.Server;

/// <summary>
/// A protected place and a lock handed over through the till, with an admin's and a player's game joined as ClientHost
/// joins them: the session fed its results, the protection it is told applied to a ProtectionView as the game's patches
/// ask it. Everyone stands at the world's middle; a chest stands 2 m east of it.
/// </summary>
public class ProtectionTests : IDisposable
{
    /// <summary>
    /// The chest's uid, as ChestBeside reports it after every start.
    /// </summary>
    private const string Chest = "7:3";
    private readonly string _root = Directory.CreateTempSubdirectory("alive-protect").FullName;
    private readonly TestLog _log = new();
    private readonly ConcurrentQueue<(long Peer, bool ToServer, byte[] Frame)> _wire = new();
    private readonly Dictionary<long, Game> _games = new();
    /// <summary>
    /// Till contents by (till user, till id): games pay into these dictionaries and the server's
    /// Till port reads the same ones.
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

    private void StartServer()
    {
        if (!Directory.Exists(Path.Combine(_root, "content"))) TestLog.CopyExamplePack(Path.Combine(_root, "content"));
        _host = ServerHost.Start(_root, _log, SystemClock.Instance);
        _host.World = new Middle();
        _host.Payments.Port = new Till(_tills);
        _host.Places.Objects = new ChestBeside();
        _gateway = _host.CreateGateway(new Link(_wire), new SecurityOptions
        {
            SameReleaseOnly = true, Attestation = AttestationMode.Audit, RequireAliveClient = true, HelloTimeoutMs = 15_000,
            Plugins = new PluginPolicy { Mode = PluginPolicyMode.Audit }
        }, _log, SystemClock.Instance, new CryptoRandom());
        _host.Roster.Update(new[] { "Steam_2" }, "adminlist.txt");
    }

    private Game Join(long peer, string platformId, Game? before = null)
    {
        var game = new Game(new Link(_wire, peer), _log, _tills, before);
        _games[peer] = game;
        _gateway.PeerConnected(peer, platformId, Now());
        game.Session.Start(Now());
        // Join also waits until the view has received protection state, so no later assertion
        // reads a view that knows nothing yet.
        Frames(() => game.Session.State == ClientState.Ready && game.View.Known);
        return game;
    }

    private void Frames(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < until)
        {
            foreach (var game in _games.Values) game.Tick(Now());
            // A peer missing from _games maps to null instead of throwing, as happens once _games
            // is cleared for a restart.
            Link.Deliver(_wire, _gateway, peer => _games.TryGetValue(peer, out var game) ? game.Session : null, Now());
            _gateway.Tick(Now());
            _host.Payments.Tick();
            _host.Places.Tick();
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Zero for an item the pack has never held.
    /// </summary>
    private static int Carried(Game game, string item) => game.Pack.GetValueOrDefault(item);

    [Fact]
    public void An_admin_protects_a_place_and_locks_a_chest_a_player_is_held_back_inside_pays_the_hand_over_and_it_holds_after_a_restart()
    {
        StartServer();
        var ann = Join(2, "Steam_2");
        var bob = Join(1, "Steam_1");

        // Worked: the place is made around the middle with radius 20, so (5, 0, 5), about 7 m out,
        // is held back for building and removing, while (50, 0, 50), about 71 m out, is not;
        // chests are not held back and the admin is never held back.
        ann.Session.Request(new AdminProtectRequest { Action = 1, Name = "Village Green", Radius = 20 }, true);
        Frames(() => bob.View.Places.Count == 1);
        Assert.Equal("Village Green", bob.View.HeldBack(PlaceRules.Build, 5, 0, 5)?.Name);
        Assert.NotNull(bob.View.HeldBack(PlaceRules.Remove, 5, 0, 5));
        Assert.Null(bob.View.HeldBack(PlaceRules.Build, 50, 0, 50));
        Assert.Null(bob.View.HeldBack(PlaceRules.Chests, 5, 0, 5));
        Assert.Null(ann.View.HeldBack(PlaceRules.Build, 5, 0, 5));

        // Locks the chest by uid: afterwards the player finds it shut while the admin opens it.
        ann.Session.Request(new AdminProtectRequest { Action = 2, Uid = Chest, Name = "Strongbox" }, true);
        Frames(() => bob.View.IsLocked(Chest));
        Assert.Equal(LockAnswer.Shut, bob.View.TryOpen(Chest, i => Carried(bob, i), out _));
        Assert.Equal(LockAnswer.Open, ann.View.TryOpen(Chest, i => Carried(ann, i), out _));

        // What opens it is said on the World page, as its editor posts it.
        var json = _host.Places.Json();
        json["locks"]![0]!["key"] = new JObject { ["item"] = "Coins", ["count"] = 5, ["mode"] = "hand_over" };
        Assert.NotNull(_host.Places.Save(json, "editor", null, out var problem));
        Frames(() => bob.View.LockOn(Chest)?.KeyMode == LockItem.KeyHandOver);
        // held is the lock the answer refers to; its Id is what the hand-over request names.
        Assert.Equal(LockAnswer.HandOver, bob.View.TryOpen(Chest, i => Carried(bob, i), out var held));
        // Worked: with 8 Coins carried, handing over the key's 5 leaves 3, and the chest then
        // opens for the player.
        bob.Pack["Coins"] = 8;
        bob.Session.Request(new LockHandOverRequest { LockId = held.Id }, true);
        Frames(() => bob.View.TryOpen(Chest, i => Carried(bob, i), out _) == LockAnswer.Open);
        Assert.Equal(3, bob.Pack["Coins"]);

        _host.Dispose();
        // Old sessions are dropped before the new host starts; the games rejoin below.
        _games.Clear();
        StartServer();
        // Passing the old game makes the new one share its pack, so the Coins count carries over
        // the restart.
        bob = Join(1, "Steam_1", bob);
        var carl = Join(3, "Steam_3");
        Frames(() => carl.View.IsLocked(Chest) && bob.View.IsLocked(Chest));
        Assert.NotNull(carl.View.HeldBack(PlaceRules.Build, 5, 0, 5));
        // A player who never paid is asked for the hand-over, while the one who paid before the
        // restart still opens the chest.
        Assert.Equal(LockAnswer.HandOver, carl.View.TryOpen(Chest, i => Carried(carl, i), out _));
        Assert.Equal(LockAnswer.Open, bob.View.TryOpen(Chest, i => Carried(bob, i), out _));
    }

    /// <summary>One game: its session and till payer, the protection it is told, over a pack and tills shared with the server.</summary>
    private sealed class Game : ITillSlot
    {
        private readonly Dictionary<(long, uint), Dictionary<string, int>> _tills;

        public Game(Link link, IAliveLog log, Dictionary<(long, uint), Dictionary<string, int>> tills, Game? before)
        {
            _tills = tills;
            // A rejoining game shares its predecessor's pack object, so counts carry over.
            Pack = before?.Pack ?? new Dictionary<string, int>(StringComparer.Ordinal);
            // The delegate reads Session when it sends, by which time the constructor has set it.
            Till = new TillPayer((message, mutation) => Session.Request(message, mutation)) { Till = this };
            Session = new ClientSession(new ClientIdentity { Role = ClientRole.Player, ModVersion = "0.61.0" }, link, log)
            {
                OnResult = (type, payload) =>
                {
                    // Only results of type 180 that parse as ProtectionState reach the view; every
                    // result also goes to the till payer.
                    if (type == 180 && WireMessage.TryParse<ProtectionState>(payload, ProtectionState.Read, out var state, out _, out _)) View.Apply(state);
                    Till.Handle(type, payload);
                },
            };
        }

        public ClientSession Session { get; }
        public TillPayer Till { get; }
        public ProtectionView View { get; } = new();
        public Dictionary<string, int> Pack { get; }

        public void Tick(long now)
        {
            Session.Tick(now);
            Till.Tick(now);
        }

        /// <summary>
        /// A till's revision is the sum of its item counts, null while it has never been paid into;
        /// worked: 3 Coins and 2 Wood give 5.
        /// </summary>
        public uint? RevisionOf(long tillUser, uint tillId) =>
            _tills.TryGetValue((tillUser, tillId), out var held) ? (uint)held.Values.Sum() : null;

        public int Carried(string itemId) => Pack.GetValueOrDefault(itemId);

        /// <summary>
        /// If any item is carried short it returns false with "not carried" and moves nothing;
        /// otherwise it creates the till on first use and moves each amount from the pack into it.
        /// Nothing is ever marked.
        /// </summary>
        public bool PayInto(long tillUser, uint tillId, IReadOnlyList<ShopCost> items, out string detail, out IReadOnlyList<ShopCost> marked)
        {
            marked = Array.Empty<ShopCost>();
            detail = "not carried";
            if (items.Any(i => Carried(i.Id) < (int)i.Amount)) return false;
            var till = _tills.TryGetValue((tillUser, tillId), out var held) ? held : _tills[(tillUser, tillId)] = new(StringComparer.Ordinal);
            foreach (var i in items)
            {
                Pack[i.Id] -= (int)i.Amount;
                till[i.Id] = till.GetValueOrDefault(i.Id) + (int)i.Amount;
            }
            detail = string.Empty;
            return true;
        }
    }

    /// <summary>The world's objects: a chest 2 m east of the middle, under the same uid after every start.</summary>
    private sealed class ChestBeside : IWorldObjects
    {
        public bool Ready => true;

        /// <summary>
        /// Only the Chest uid resolves, to a usable wooden chest at X = 2; any other uid gives
        /// null.
        /// </summary>
        public LockableObject Find(string uid) => uid == Chest
            ? new LockableObject { Prefab = "piece_chest_wood", Kind = "chest", X = 2, Usable = true }
            : null!;

        /// <summary>
        /// Each spot with the wooden chest prefab maps to the Chest uid and any other to null, so
        /// the chest keeps its uid across starts.
        /// </summary>
        public IReadOnlyList<string> FindAt(IReadOnlyList<LockableObject> spots) =>
            spots.Select(s => s.Prefab == "piece_chest_wood" ? Chest : null!).ToList();
    }
}
