using System.Collections.Concurrent;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ALIVE.Tests.Server;

/// <summary>
/// A job board through the server as the plug-in joins it: an admin's game puts ALIVE's board up, its morning posts
/// the board's jobs, and a player's game opens it, takes a hunt, is refused a second, kills and collects, and gives a job
/// up. The game's world (where people stand, the pieces in it) is a small stand-in, <see cref="Ground"/>.
/// </summary>
public class JobBoardTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("alive-jobs").FullName;
    private readonly TestLog _log = new();
    private readonly ConcurrentQueue<(long Peer, bool ToServer, byte[] Frame)> _wire = new();
    private readonly Dictionary<long, ClientSession> _games = new();
    private ServerHost _host = null!;
    private SessionGateway _gateway = null!;

    public void Dispose()
    {
        _host?.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    private static long Now() => Environment.TickCount64;

    /// <summary>A board whose jobs are two hunts, paid in Coin, and a server that lets a player hold one job at a time.</summary>
    private void StartServer()
    {
        string pack = Path.Combine(_root, "content", "jobs");
        TestLog.CopyExamplePack(Path.Combine(_root, "content"));
        Directory.CreateDirectory(pack);
        File.WriteAllText(Path.Combine(pack, "pack.json"), """
            { "kind": "pack", "id": "jobs", "pack_version": "1.0.0", "alive_schema_version": 1, "name": "Jobs", "author": "tests",
              "description": "A board.", "license": "CC0-1.0", "content": { "npcs": ["*.npc.json"], "quests": ["*.quest.json"],
              "currencies": ["coin.json"], "economy": ["economy.json"] } }
            """);
        File.WriteAllText(Path.Combine(pack, "notices.npc.json"), """
            { "kind": "npc", "id": "alive:npc/notices", "schema_version": 1, "display_name": "Notices", "npc_kind": "interactable",
              "use_placed_object": true, "board": { "notices": 3 } }
            """);
        foreach (var target in new[] { "Boar", "Deer" })
            File.WriteAllText(Path.Combine(pack, target + ".quest.json"), $$"""
                { "kind": "quest", "id": "alive:quest/cull_{{target.ToLowerInvariant()}}", "schema_version": 1, "display_name": "Cull", "summary": "Cull them.",
                  "job": { "boards": ["alive:npc/notices"] },
                  "roll": { "kind": "hunt", "list": [ { "target": "{{target}}", "count": [2, 2], "coin_each": 5 } ], "notices": [ "%count% %target%. %pay%." ] } }
                """);
        File.WriteAllText(Path.Combine(pack, "coin.json"), """
            { "kind": "currency", "id": "alive:currency/coin", "schema_version": 1, "display_name": "Coin", "plural_name": "Coin", "icon": "Coins", "settlement": "ledger" }
            """);
        File.WriteAllText(Path.Combine(pack, "economy.json"), """
            { "kind": "economy", "id": "alive:economy/server", "schema_version": 1, "display_name": "Economy", "jobs": { "most_open": 1 } }
            """);
        _host = ServerHost.Start(_root, _log, SystemClock.Instance);
        _gateway = _host.CreateGateway(new Link(_wire), new SecurityOptions
        {
            SameReleaseOnly = true,
            Attestation = AttestationMode.Audit,
            RequireAliveClient = true,
            HelloTimeoutMs = 15_000,
            Plugins = new PluginPolicy { Mode = PluginPolicyMode.Audit }
        }, _log, SystemClock.Instance, new CryptoRandom());
        _host.Roster.Update(new[] { "Steam_2" }, "adminlist.txt");
        var ground = new Ground();
        _host.World = ground;
        _host.Places!.Objects = ground;
        _host.Places.BoardPieces = ground;
        _host.Jobs!.Morning = () => 1;
    }

    private ClientSession Join(long peerId, string platformId, ClientRole role, Action<ushort, ByteString> results)
    {
        var session = new ClientSession(new ClientIdentity { Role = role, ModVersion = "0.61.0" }, new Link(_wire, peerId), _log)
        {
            OnResult = (type, payload) => results(type, payload),
        };
        _games[peerId] = session;
        _gateway.PeerConnected(peerId, platformId, Now());
        session.Start(Now());
        Frames(() => session.State == ClientState.Ready);
        return session;
    }

    /// <summary>Runs both programs' frames, and hands the frames across, until done or 30 s have passed.</summary>
    private void Frames(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < until)
        {
            foreach (var session in _games.Values) session.Tick(Now());
            while (_wire.TryDequeue(out var sent))
            {
                var game = _games[sent.Peer];
                if (!sent.ToServer) game.Receive(sent.Frame, true, Now());
                else _gateway.Receive(new InboundRpc
                {
                    SocketPeerId = sent.Peer, ClaimedSenderId = sent.Peer, TargetsServer = true, Channel = game.Channel, Payload = sent.Frame
                }, Now());
            }
            _gateway.Tick(Now());
            Thread.Sleep(2);
        }
    }

    [Fact]
    public void A_board_goes_up_posts_its_jobs_and_a_player_takes_one_kills_collects_and_gives_one_up()
    {
        StartServer();
        var admin = Join(2, "Steam_2", ClientRole.AdminClient, (_, _) => { });
        var tool = new AdminClient((message, mutation) => admin.Request(message, mutation), Now);
        BoardClient board = null!;
        var player = Join(1, "Steam_1", ClientRole.Player, (type, payload) => board.Handle(type, payload));
        board = new BoardClient((message, mutation) => player.Request(message, mutation)) { CanGiveUp = true };

        tool.PutUpBoard("alive:npc/notices", string.Empty, 0, 0, 0, 3, 0);
        Frames(() => _host.Jobs!.Placed().Count > 0);
        var placed = Assert.Single(_host.Jobs!.Placed());
        Assert.Equal(1, _host.Jobs.Tick());
        Assert.Equal(0, _host.Jobs.Tick());
        board.Open((uint)placed.Placed.Id);
        Frames(() => board.State != null);
        Assert.Equal(new[] { "alive:quest/cull_boar", "alive:quest/cull_deer" }, board.State!.Notices.Select(n => n.QuestId).Order());

        board.Take("alive:quest/cull_boar");
        Frames(() => board.State!.Notices.Any(n => n.InstanceId != 0));
        var taken = board.State!.Notices.Single(n => n.InstanceId != 0);
        board.Take("alive:quest/cull_deer");
        Frames(() => !board.Waiting);
        Assert.Contains("You have 1 jobs already.", board.Message + board.State!.WhyNot);

        foreach (var uid in new[] { "9:1", "9:2" })
        {
            _host.Kills.See(new CreatureSighting(uid, "Boar", 0, 0, 30, 10, 1), 30);
            _host.Kills.Died(new CreatureSighting(uid, "Boar", 0, 0, 30, 0, 2), new[] { new PlayerAt("Steam_1", 0, 0, 1) }, null, null);
        }
        board.Open((uint)placed.Placed.Id);
        Frames(() => !board.Waiting && board.State!.Notices.Any(n => n.State == BoardNoticeState.Paid));
        board.Collect(taken.InstanceId);
        Frames(() => !board.Waiting && _host.Store.QuestInstance((long)taken.InstanceId)!.State == QuestState.Completed);
        var paid = _host.Store.Grants("Steam_1", Enum.GetValues<GrantState>(), 10).SelectMany(g => g.Items);
        Assert.Contains(paid, i => i.Prefab == "Coins" && i.Count == 10);
        Assert.Contains("1 of", board.State!.Handed);

        _host.Jobs.Morning = () => 2;
        Assert.Equal(1, _host.Jobs.Tick());
        board.Open((uint)placed.Placed.Id);
        Frames(() => !board.Waiting && board.State!.Posting == 2);
        board.Take("alive:quest/cull_deer");
        Frames(() => board.State!.Notices.Any(n => n.InstanceId != 0));
        var deer = board.State!.Notices.Single(n => n.InstanceId != 0);
        board.GiveUp(deer.InstanceId);
        Frames(() => !board.Waiting && board.State!.Notices.All(n => n.InstanceId == 0));
        Assert.Equal(QuestState.Abandoned, _host.Store.QuestInstance((long)deer.InstanceId)!.State);
        Assert.Empty(_log.Failures);
    }

    /// <summary>The game's world: where the two people stand (on flat meadow), and the pieces put up in it.</summary>
    private sealed class Ground : IWorldView, IWorldObjects, IBoardPieces
    {
        private readonly Dictionary<string, LockableObject> _pieces = new();

        public bool TryGetPlayer(string platformId, out double x, out double y, out double z, out double facing)
        {
            (x, y, z, facing) = (0, 0, platformId == "Steam_1" ? 1 : 0, 0);
            return platformId is "Steam_1" or "Steam_2";
        }

        public bool TryGroundHeight(double x, double z, out double y) => (y = 0) == 0;
        public string BiomeAt(double x, double z) => "Meadows";
        public string WeatherAt(double x, double z) => "Clear";
        public bool? OverWater(double x, double z) => false;
        public WorldPlace PlaceAt(double x, double z) => null!;
        public WorldRaid Raid() => null!;

        public bool Ready => true;
        public LockableObject Find(string uid) => _pieces.GetValueOrDefault(uid)!;
        public IReadOnlyList<string> FindAt(IReadOnlyList<LockableObject> spots) => spots.Select(s => _pieces.FirstOrDefault(p => p.Value.X == s.X && p.Value.Z == s.Z).Key ?? string.Empty).ToList();

        public string? PutUp(double x, double y, double z, double facing, out string refusal)
        {
            refusal = string.Empty;
            string uid = "1:" + (_pieces.Count + 1);
            _pieces[uid] = new LockableObject { Prefab = "ALIVE_JobBoard", X = x, Y = y, Z = z, Usable = true };
            return uid;
        }

        public bool TakeDown(string uid) => _pieces.Remove(uid);
    }

    private sealed class Link(ConcurrentQueue<(long Peer, bool ToServer, byte[] Frame)> wire, long peerId = 0) : IClientTransport, IPeerTransport
    {
        public void SendToServer(byte[] frame) => wire.Enqueue((peerId, true, frame));

        public void Send(long peer, byte[] frame) => wire.Enqueue((peer, false, frame));

        public void Disconnect(long peer) => throw new InvalidOperationException("The server sent peer " + peer + " away.");
    }
}
