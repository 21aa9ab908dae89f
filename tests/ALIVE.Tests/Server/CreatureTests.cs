using System.Collections.Concurrent;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Server;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ALIVE.Tests.Server;

/// <summary>
/// An admin's hand spawns and clears, from the console's back end over the game's connection to the server as the
/// plug-ins join them; the world the creatures stand in is the game's part, played here by a list.
/// </summary>
public class CreatureTests : IDisposable
{
    private const string RedBoar = """
        { "kind": "creature", "id": "alive:creature/red_boar", "schema_version": 1, "display_name": "Red boar",
          "base": "Boar", "level": 2, "health": 20, "scale": 1.5, "colors": { "hue": 30 } }
        """;

    private readonly string _root = Directory.CreateTempSubdirectory("alive-creatures").FullName;
    private readonly TestLog _log = new();
    private readonly ConcurrentQueue<(bool ToServer, byte[] Frame)> _wire = new();
    private readonly Game _game = new();
    private ServerHost _host = null!;
    private SessionGateway _gateway = null!;
    private ClientSession _session = null!;
    private AdminClient _admin = null!;

    public void Dispose()
    {
        _host?.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    private static long Now() => Environment.TickCount64;

    /// <summary>The server with a pack holding one creature, the game's world under it, and Steam_2's admin game joined.</summary>
    private void Start()
    {
        string pack = Path.Combine(_root, "content", "trials");
        Directory.CreateDirectory(Path.Combine(pack, "creatures"));
        File.WriteAllText(Path.Combine(pack, "pack.json"), """
            { "kind": "pack", "id": "trials", "pack_version": "1.0.0", "alive_schema_version": 1, "name": "Trials",
              "author": "tests", "description": "A creature.", "license": "CC0-1.0", "content": { "creatures": ["creatures/*.json"] } }
            """);
        File.WriteAllText(Path.Combine(pack, "creatures", "red_boar.json"), RedBoar);
        _host = ServerHost.Start(_root, _log, SystemClock.Instance);
        _host.Creatures!.World = _game;
        _host.Placements.World = _game;
        _gateway = _host.CreateGateway(new Link(_wire), new SecurityOptions
        {
            SameReleaseOnly = true, Attestation = AttestationMode.Audit, RequireAliveClient = true, HelloTimeoutMs = 15_000,
            Plugins = new PluginPolicy { Mode = PluginPolicyMode.Audit }
        }, _log, SystemClock.Instance, new CryptoRandom());
        _host.Roster.Update(new[] { "Steam_2" }, "adminlist.txt");

        _session = new ClientSession(new ClientIdentity { Role = ClientRole.AdminClient, ModVersion = "0.61.0" }, new Link(_wire), _log);
        _admin = new AdminClient((message, mutation) => _session.Request(message, mutation), () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _session.OnResult = (type, payload) => _admin.Handle(type, payload);
        _session.OnError = e => _admin.HandleError(e);
        _session.OnDenyReply = d => _admin.HandleDeny(d);
        _gateway.PeerConnected(2, "Steam_2", Now());
        _session.Start(Now());
        Frames(() => _session.State == ClientState.Ready);
    }

    /// <summary>Runs both sides and hands the frames across until done or 30 s have passed.</summary>
    private void Frames(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < until)
        {
            _session.Tick(Now());
            while (_wire.TryDequeue(out var sent))
            {
                if (!sent.ToServer) _session.Receive(sent.Frame, true, Now());
                else _gateway.Receive(new InboundRpc { SocketPeerId = 2, ClaimedSenderId = 2, TargetsServer = true, Channel = _session.Channel, Payload = sent.Frame }, Now());
            }
            _gateway.Tick(Now());
            Thread.Sleep(2);
        }
    }

    /// <summary>A tool request sent, and its answer as the console's tool is told it.</summary>
    private string Answer(Action ask)
    {
        string? told = null;
        _admin.ToolAnswered = (ok, text) => told = text;
        ask();
        Frames(() => told != null);
        return told ?? "no answer";
    }

    [Fact]
    public void An_admin_spawns_creatures_by_hand_sees_them_listed_and_clears_them_and_an_unknown_one_is_refused_with_its_reason()
    {
        Start();

        string spawned = Answer(() => _admin.SpawnCreatureAt("alive:creature/red_boar", 2, 10, 40, 12, 90));
        // The tool's answer asks for the list again, as the console's does.
        Frames(() => _admin.CreaturesKnown);

        Assert.StartsWith("Spawned 2.", spawned);
        Assert.Equal(2, _game.Made.Count);
        Assert.All(_game.Made.Values, s => Assert.Equal(("Red boar", "alive:creature/red_boar", "Boar", "hand:Steam_2"), (s.Creature.Envelope.DisplayName, s.Tag, s.Prefab, s.Source)));
        Assert.Equal((2u, 2u), (_admin.CreaturesAlive, _admin.CreaturesMine));
        Assert.Equal(2, Assert.Single(_admin.CreatureRows).Alive);

        _admin.ClearCreatures(CreatureClearScope.MineOnly);
        Frames(() => _admin.Status.Contains("Removed", StringComparison.Ordinal));
        string cleared = _admin.Status;
        string unknown = Answer(() => _admin.SpawnCreatureAt("alive:creature/stone_troll", 1, 10, 40, 12, 90));

        Assert.Contains("Removed 2 (the ones you spawned)", cleared);
        Assert.Empty(_game.Made);
        Assert.Equal(0, _host.Creatures!.AliveCount());
        Assert.Equal("There is no published creature 'alive:creature/stone_troll'.", unknown);
        Assert.Empty(_game.Made);
    }

    /// <summary>The game's world as the server sees it: Steam_2 standing at 10, 40, 10 and the creatures made.</summary>
    private sealed class Game : ICreatureWorld, IWorldView
    {
        private int _next;

        public Dictionary<string, CreatureSpawn> Made { get; } = new();

        public bool Ready => true;
        public bool Cllc => false;
        public IReadOnlyList<string> CllcOff => Array.Empty<string>();

        public string Spawn(CreatureSpawn spawn, out string refusal)
        {
            refusal = string.Empty;
            string uid = "1:" + ++_next;
            Made[uid] = spawn;
            return uid;
        }

        public IReadOnlyList<CreatureObject> Objects() => Made.Select(m => new CreatureObject { Uid = m.Key, FirstUid = m.Key, Tag = m.Value.Tag, X = m.Value.X, Y = m.Value.Y, Z = m.Value.Z }).ToList();
        public void Remove(string uid) => Made.Remove(uid);

        public bool TryWhere(string uid, out double x, out double y, out double z)
        {
            Made.TryGetValue(uid, out var s);
            (x, y, z) = s is null ? (0, 0, 0) : (s.X, s.Y, s.Z);
            return s is not null;
        }

        public IReadOnlyList<PlayerAt> Players() => new[] { new PlayerAt("Steam_2", 10, 40, 10) };
        public bool NearbyClientsReady(double x, double y, double z, double metres) => true;
        public void SetWorldKey(string key) { }
        public bool? IsDay() => true;

        public bool TryGetPlayer(string platformId, out double x, out double y, out double z, out double facing)
        {
            (x, y, z, facing) = (10, 40, 10, 0);
            return platformId == "Steam_2";
        }

        public bool TryGroundHeight(double x, double z, out double y)
        {
            y = 40;
            return true;
        }

        public string BiomeAt(double x, double z) => "Meadows";
        public string WeatherAt(double x, double z) => "Clear";
        public bool? OverWater(double x, double z) => false;
        public WorldPlace PlaceAt(double x, double z) => null!;
        public WorldRaid Raid() => null!;
    }

    /// <summary>The game's connection, in memory: a game's frames to the server, and the server's to the game.</summary>
    private sealed class Link(ConcurrentQueue<(bool ToServer, byte[] Frame)> wire) : IClientTransport, IPeerTransport
    {
        public void SendToServer(byte[] frame) => wire.Enqueue((true, frame));

        public void Send(long peer, byte[] frame) => wire.Enqueue((false, frame));

        public void Disconnect(long peer) => throw new InvalidOperationException("The server sent peer " + peer + " away.");
    }
}
