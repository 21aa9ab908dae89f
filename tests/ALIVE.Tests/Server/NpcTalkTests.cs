/*
 * Drives a server and two in-memory games through one scripted test: an admin places the example
 * pack's NPCs, and a player talks, shops and takes a quest. The placements are then moved and
 * removed, and checked again after a server restart. Frames written by either side queue on the
 * shared _wire and cross only inside Frames, which ticks every game's session, the wire and the
 * gateway until a condition holds. Each helper sends one request and then calls Frames, so the
 * test reads as a sequence of waits. StartServer must run before Join.
 */
using System.Collections.Concurrent;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Server;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;
using ALIVE.Tests.Plugin;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ALIVE.Tests.Server;

/// <summary>
/// Talking to the example pack's NPCs: an admin's game places them through the console's client, a player's game
/// talks to them through its own, both joined to the server as ClientHost and the plug-in join them, in memory.
/// Where each one stands is the world's to say: here a list of spots stands in for the game.
/// </summary>
[Collection("server plug-in")]
public class NpcTalkTests : IDisposable
{
    /// <summary>
    /// A fresh temporary folder per test instance holds the content pack and the server's database,
    /// and Dispose deletes it with everything in it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("alive-npc-talk").FullName;
    private readonly TestLog _log = new();
    /// <summary>
    /// The in-memory wire shared by every Link; each entry carries its peer and whether the frame
    /// goes to the server.
    /// </summary>
    private readonly ConcurrentQueue<(long Peer, bool ToServer, byte[] Frame)> _wire = new();
    /// <summary>
    /// Games by peer id: Frames ticks each of them and routes delivered frames to a session by this
    /// key, so a game must be registered before its first frame arrives.
    /// </summary>
    private readonly Dictionary<long, Game> _games = new();
    /// <summary>
    /// Handed to the server as its world; the test sets each platform id's spot before the games
    /// join.
    /// </summary>
    private readonly Spots _world = new();
    private ServerHost _host = null!;
    private SessionGateway _gateway = null!;

    public void Dispose()
    {
        _host?.Dispose();
        // Drops pooled SQLite connections so none keeps the database file open while the folder is
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Milliseconds since system start, a monotonic clock passed to every Start and Tick.
    /// </summary>
    private static long Now() => Environment.TickCount64;

    /// <summary>The server as the plug-in starts it, Steam_2 in adminlist.txt; the example pack copied in the first time.</summary>
    private void StartServer()
    {
        // The pack is copied only when the content folder is missing, so a restart in the same
        // folder keeps whatever the first run stored and edited.
        if (!Directory.Exists(Path.Combine(_root, "content"))) TestLog.CopyExamplePack(Path.Combine(_root, "content"));
        _host = ServerHost.Start(_root, _log, SystemClock.Instance);
        _gateway = _host.CreateGateway(new Link(_wire), new SecurityOptions { SameReleaseOnly = true, RequireAliveClient = true }, _log,
            SystemClock.Instance, new CryptoRandom());
        // The admin's spot set in this world is where PlaceNpc puts an NPC, as the Hilda assertion
        // shows.
        _host.World = _world;
        _host.Roster.Update(new[] { "Steam_2" }, "adminlist.txt");
        // Games from a previous run are dropped, so Frames ticks only sessions joined to this
        // host.
        _games.Clear();
    }

    /// <summary>A game joins as peer peerId, its clients fed as ClientHost feeds them.</summary>
    private Game Join(long peerId, string platformId, ClientRole role)
    {
        var game = new Game();
        // Reads game.Session when called rather than when built, because the session is created
        // below, after the clients that hold this delegate.
        Func<IWireMessage, bool, uint> send = (message, mutation) => game.Session.Request(message, mutation);
        // Teleports are recorded in SentTo instead of moving anything, so a test can wait for one
        // and check its target.
        game.Player = new PlayerClient(send) { TeleportTo = (x, y, z, _) => game.SentTo = (x, y, z) };
        game.Shop = new ShopClient(send);
        game.Quests = new QuestLog(send);
        // Only an admin game gets an AdminClient; on a player game Admin stays null and every ?.
        // call on it does nothing.
        game.Admin = role == ClientRole.Admin ? new AdminClient(send, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            { TeleportTo = (x, y, z, _) => game.SentTo = (x, y, z) } : null;
        game.Session = new ClientSession(new ClientIdentity { Role = role, ModVersion = "0.61.0" }, new Link(_wire, peerId), _log)
        {
            OnReady = ready =>
            {
                game.Admin?.SessionReady();
                // Bit 0 of the ready message's feature flags decides whether the console treats
                // this admin as a super admin.
                if (game.Admin != null) game.Admin.SuperAdmin = (ready.FeatureFlags & 1u) != 0u;
            },
            OnResult = (type, payload) =>
            {
                // Every result is offered to every client in this fixed order.
                game.Player.Handle(type, payload);
                game.Quests.Handle(type, payload, Now());
                game.Shop.Handle(type, payload);
                game.Admin?.Handle(type, payload);
            },
            OnError = e =>
            {
                // An error goes to exactly one client: the shop while it waits or is open, else
                // the conversation while one is going or waiting, else the quest log, and the
                // admin console only when the quest log reports it did not take it.
                if (game.Shop.Waiting || game.Shop.IsOpen) game.Shop.HandleError(e);
                else if (game.Player.InConversation || game.Player.Waiting) game.Player.HandleError(e);
                else if (!game.Quests.HandleError(e, Now())) game.Admin?.HandleError(e);
            },
            OnDenyReply = d => game.Admin?.HandleDeny(d),
        };
        // Registered before the gateway hears of the peer, so the first frames can be routed to
        // this session.
        _games[peerId] = game;
        _gateway.PeerConnected(peerId, platformId, Now());
        game.Session.Start(Now());
        // Returns once the handshake reaches Ready, or after Frames' 30 s limit; a join that never
        // gets there fails at the first assertion that needs it.
        Frames(() => game.Session.State == ClientState.Ready);
        return game;
    }

    /// <summary>Runs both programs' frames, and hands the frames across, until done or 30 s have passed.</summary>
    private void Frames(Func<bool> done)
    {
        // If done never becomes true the loop just stops at this deadline, and the caller's next
        // assertion reports the failure.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < until)
        {
            foreach (var game in _games.Values)
            {
                game.Session.Tick(Now());
                game.Player.Tick(Now());
            }
            // The only place frames cross: games' output reaches the gateway and the gateway's
            // output reaches the session of its tagged peer; a frame for a peer missing from
            // _games makes the indexer throw.
            Link.Deliver(_wire, _gateway, peer => _games[peer].Session, Now());
            _gateway.Tick(Now());
            Thread.Sleep(2);
        }
    }

    /// <summary>The player uses an NPC, as ClientHost.TalkTo does, and waits for the answer.</summary>
    private void Talk(Game player, string npcId)
    {
        // The shop client is told to expect a shop before the NPC is used, since a conversation
        // can end by opening one.
        player.Shop.Expect();
        player.Player.Talk(npcId, 0);
        Frames(() => !player.Player.Waiting);
    }

    /// <summary>The player clicks the answer whose words start so, and waits for what follows.</summary>
    private void Choose(Game player, string words)
    {
        // First throws if no option starts with these words; the ordinal comparison needs the
        // characters to match exactly.
        var option = player.Player.Options.First(o => o.Label.StartsWith(words, StringComparison.Ordinal));
        player.Player.Choose(option.OptionId);
        Frames(() => !player.Player.Waiting);
    }

    /// <summary>
    /// Single throws unless exactly one enabled placement of this NPC exists, so a duplicate
    /// placement fails the test here.
    /// </summary>
    private static NpcPlacementRow Placed(Game admin, string npcId) => admin.Admin!.Placements.Single(p => p.NpcId == npcId && p.Enabled);

    /// <summary>The admin's console sends one request and waits for its answer and the list after it.</summary>
    private void Console(Game admin, Action ask)
    {
        // The first wait needs the status to change from this text, so a request that leaves the
        // status as it was waits out the full 30 s.
        string before = admin.Admin!.Status;
        ask();
        // A status ending in an ellipsis is taken as still in progress.
        Frames(() => admin.Admin.Status != before && !admin.Admin.Status.EndsWith("…", StringComparison.Ordinal));
        // Asks for the placements again so the list read after Console reflects this request; its
        // status ends in "placement(s)." once loaded.
        admin.Admin.RefreshNpcs();
        Frames(() => admin.Admin.Status.EndsWith("placement(s).", StringComparison.Ordinal));
    }

    [Fact]
    public void An_admin_places_the_example_NPCs_a_player_talks_to_them_and_the_placements_outlive_a_restart()
    {
        StartServer();
        // Spots are set before the games join: the admin's is where PlaceNpc puts Hilda, the
        // player's is a metre off on each axis.
        _world.At["Steam_2"] = (100, 30, 200, 90);
        _world.At["Steam_1"] = (101, 30, 201, 0);
        var admin = Join(2, "Steam_2", ClientRole.Admin);
        var player = Join(1, "Steam_1", ClientRole.Player);

        Console(admin, () => admin.Admin!.RefreshNpcs());
        Assert.Equal(new[] { "alive:npc/arne", "alive:npc/hilda", "alive:npc/sigrid" }, admin.Admin!.Placeable);
        Assert.Equal(new[] { "Arne", "Hilda", "Sigrid" }, admin.Admin.Placeable.Select(admin.Admin.NameOf));
        // PlaceNpc takes the admin's own spot and a label; PlaceNpcAt below takes explicit metres
        // and a facing, with an empty label.
        Console(admin, () => admin.Admin.PlaceNpc("alive:npc/hilda", "market"));
        Console(admin, () => admin.Admin.PlaceNpcAt("alive:npc/arne", string.Empty, 103, 30, 202, 180));
        Console(admin, () => admin.Admin.PlaceNpcAt("alive:npc/sigrid", string.Empty, 99, 30, 199, 0));
        var hilda = Placed(admin, "alive:npc/hilda");
        // Worked: the admin's (100, 30, 200) metres are stored as (10000, 3000, 20000)
        // centimetres; the facing reads 27000 and the label is the one given.
        Assert.Equal((10000L, 3000L, 20000L, 27000u, "market"), (hilda.XCm, hilda.YCm, hilda.ZCm, hilda.FacingCentiDeg, hilda.Label));

        Talk(player, "alive:npc/hilda");
        Assert.Equal("Hilda", player.Player.Speaker);
        Assert.StartsWith("Welcome, traveller.", player.Player.Text);
        Assert.Equal(new[] { "Show me your goods.", "Any news?", "Farewell." }, player.Player.Answers.Select(o => o.Label));
        Choose(player, "Any news?");
        Assert.StartsWith("Arne pays in marks", player.Player.Text);
        // This answer brings Hilda's opening answers back, which the next Choose relies on to find
        // "Show me your goods.".
        Choose(player, "Something else, then.");
        Choose(player, "Show me your goods.");
        Frames(() => player.Shop.IsOpen);
        Assert.False(player.Player.InConversation);
        Assert.Equal(new[] { "ArrowWood", "CookedMeat" }, player.Shop.State.Lines.Select(e => e.ItemId));
        player.Shop.Close();
        Frames(() => !player.Shop.IsOpen);
        Talk(player, "alive:npc/hilda");
        Choose(player, "Farewell.");
        Assert.False(player.Player.InConversation);

        Talk(player, "alive:npc/arne");
        Assert.Equal("The boars are at the turnips again.", player.Player.Text);
        // Arne's quest option and its acceptance end the talk; the journal, refreshed on request,
        // then holds exactly that quest.
        Choose(player, "◆ Boar trouble");
        Choose(player, "I will do it.");
        Assert.False(player.Player.InConversation);
        player.Quests.Refresh();
        Frames(() => player.Quests.Journal.Any());
        Assert.Equal("Boar trouble", Assert.Single(player.Quests.Journal).Title);
        Talk(player, "alive:npc/sigrid");
        Assert.StartsWith("The boars? They root by the birches", player.Player.Text);
        player.Player.Done();

        Console(admin, () => admin.Admin.MoveNpcTo(hilda.PlacementId, 110, 31, 205, 45));
        // Worked: moving to (110, 31, 205) metres reads back as (11000, 3100, 20500) centimetres.
        Assert.Equal((11000L, 3100L, 20500L), (Placed(admin, "alive:npc/hilda").XCm, Placed(admin, "alive:npc/hilda").YCm, Placed(admin, "alive:npc/hilda").ZCm));
        admin.Admin.GoToNpc(hilda.PlacementId);
        // GoToNpc answers through the admin's TeleportTo, which sets SentTo; the wait ends once it
        // is set.
        Frames(() => admin.SentTo.HasValue);
        Assert.Equal((110d, 31d, 205d), admin.SentTo);
        Console(admin, () => admin.Admin.RemoveNpc(hilda.PlacementId));
        Assert.DoesNotContain(admin.Admin.Placements, p => p.NpcId == "alive:npc/hilda" && p.Enabled);
        // With her placement removed, using Hilda closes at once with the far-away line instead of
        // opening a conversation.
        Talk(player, "alive:npc/hilda");
        Assert.False(player.Player.InConversation);
        Assert.Equal("You are too far away to talk to them.", player.Player.Closing);

        // Restart in the same folder: StartServer skips the copy and clears _games, so only what
        // the server stored survives and the admin must join again.
        _host.Dispose();
        StartServer();
        admin = Join(2, "Steam_2", ClientRole.Admin);
        Console(admin, () => admin.Admin!.RefreshNpcs());
        // Only Arne and Sigrid come back, at the centimetres they were placed at, so Hilda's
        // removal survived; ordering by id keeps the comparison free of the list's order.
        Assert.Equal(new[] { ("alive:npc/arne", 10300L, 20200L), ("alive:npc/sigrid", 9900L, 19900L) },
            admin.Admin!.Placements.Where(p => p.Enabled).Select(p => (p.NpcId, p.XCm, p.ZCm)).OrderBy(p => p.NpcId));

        // Hilda back in the world, then her definition deleted from the console's NPC list: using her is refused.
        player = Join(1, "Steam_1", ClientRole.Player);
        Console(admin, () => admin.Admin.PlaceNpc("alive:npc/hilda", string.Empty));
        admin.Admin.Editor.RefreshLists();
        // Waits until the editor lists the three NPC definitions, so the version read on the next
        // line is there.
        Frames(() => admin.Admin.Editor.Listed(AliveIdKind.Npc).Count == 3);
        // The delete names the listed version of Hilda's definition; Delete with its reason is
        // only sent once the editor is confirming.
        admin.Admin.Editor.AskDelete("alive:npc/hilda", admin.Admin.Editor.Listed(AliveIdKind.Npc).Single(n => n.Id == "alive:npc/hilda").Version, "Hilda");
        Frames(() => admin.Admin.Editor.ConfirmingDelete);
        admin.Admin.Editor.Delete("a test");
        Frames(() => admin.Admin.Editor.Status.StartsWith("Deleted", StringComparison.Ordinal));
        Talk(player, "alive:npc/hilda");
        Assert.False(player.Player.InConversation);
        // Unlike the removed placement above, a placed NPC whose definition is gone is refused
        // with this line.
        Assert.Equal("There is nobody here to talk to.", player.Player.Closing);
    }

    /// <summary>One game's clients, as ClientHost holds them.</summary>
    private sealed class Game
    {
        public ClientSession Session = null!;
        public PlayerClient Player = null!;
        public ShopClient Shop = null!;
        public QuestLog Quests = null!;
        public AdminClient? Admin;
        /// <summary>
        /// Target of the last teleport either client asked for; null until one arrives.
        /// </summary>
        public (double X, double Y, double Z)? SentTo;
    }
}
