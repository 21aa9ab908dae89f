using System.Collections.Concurrent;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Life;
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
/// The NPCs' own life as the server runs it for the games joined to it: a person whose definition has a day gets a
/// day plan that puts it where its hour says, an object gets none, and a talk between two placed NPCs puts its lines
/// into their mouths for the player near them and not for one far away. The games' sessions are joined through the
/// gateway in memory; where each one stands is a list of spots, as in NpcTalkTests.
/// </summary>
[Collection("server plug-in")]
public class NpcLifeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("alive-npc-life").FullName;
    private readonly TestLog _log = new();
    private readonly ConcurrentQueue<(long Peer, bool ToServer, byte[] Frame)> _wire = new();
    private readonly Dictionary<long, ClientSession> _games = new();
    private readonly ConcurrentQueue<(long Peer, NpcSays Says)> _heard = new();
    private readonly Spots _world = new();
    private ServerHost _host = null!;
    private SessionGateway _gateway = null!;

    public void Dispose()
    {
        _host?.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    private static long Now() => Environment.TickCount64;

    private void Write(string file, string json)
    {
        string path = Path.Combine(_root, "content", "life", file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }

    /// <summary>The server as the plug-in starts it, with the example pack and a pack of a water carrier with a day, a
    /// fisher, a talk between them and a notice board (an object) with a day.</summary>
    private void StartServer()
    {
        TestLog.CopyExamplePack(Path.Combine(_root, "content"));
        Write("pack.json", """
            { "kind": "pack", "id": "life", "pack_version": "1.0.0", "alive_schema_version": 1, "name": "Life", "author": "t",
              "description": "d", "license": "CC0-1.0", "dependencies": [ { "pack_id": "example_village", "version_range": ">=1.0.0" } ] }
            """);
        Write("npcs/tove.json", """
            { "kind": "npc", "id": "alive:npc/tove", "schema_version": 1, "display_name": "Tove", "npc_kind": "humanoid",
              "appearance": { "base": "player_female" },
              "behavior": { "day": { "times": [ { "from": 0, "do": "stand" }, { "from": 8, "do": "stand", "at": "alive:spot/well" },
                { "from": 16, "do": "stand" } ] } } }
            """);
        Write("npcs/bjorn.json", """
            { "kind": "npc", "id": "alive:npc/bjorn", "schema_version": 1, "display_name": "Bjorn", "npc_kind": "humanoid",
              "appearance": { "base": "player_male" } }
            """);
        Write("npcs/notice.json", """
            { "kind": "npc", "id": "alive:npc/notice", "schema_version": 1, "display_name": "Notice", "npc_kind": "interactable",
              "prefab": "sign", "behavior": { "day": { "all": { "do": "wander" } } } }
            """);
        Write("npcs/fish.json", """
            { "kind": "npc_talk", "id": "alive:npc_talk/fish", "schema_version": 1, "display_name": "Talk of fish",
              "speakers": [ "alive:npc/bjorn", "alive:npc/tove" ], "plays": { "when_a_player_comes_near": true },
              "lines": [ { "who": "alive:npc/bjorn", "say": "The pike took my hook.", "pause": 1 },
                { "who": "alive:npc/tove", "say": "Use the bent one.", "pause": 1 } ] }
            """);
        _host = ServerHost.Start(_root, _log, SystemClock.Instance);
        _gateway = _host.CreateGateway(new Link(_wire), new SecurityOptions { SameReleaseOnly = true, RequireAliveClient = true }, _log,
            SystemClock.Instance, new CryptoRandom());
        _host.World = _world;
    }

    /// <summary>A player's game joins as peer peerId; the NPCs' lines it is sent are kept, as ClientHost hands them on.</summary>
    private void Join(long peerId, string platformId)
    {
        var session = new ClientSession(new ClientIdentity { Role = ClientRole.Player, ModVersion = "0.61.0" }, new Link(_wire, peerId), _log)
        {
            OnResult = (type, payload) =>
            {
                if (type == (ushort)MessageTypes.NpcSays && WireMessage.TryParse<NpcSays>(payload, NpcSays.Read, out var says, out _, out _))
                    _heard.Enqueue((peerId, says));
            },
        };
        _games[peerId] = session;
        _gateway.PeerConnected(peerId, platformId, Now());
        session.Start(Now());
        Frames(() => session.State == ClientState.Ready);
    }

    /// <summary>Runs the games' and the server's turns, the NPC loop's among them, until done or 30 s have passed.</summary>
    private void Frames(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < until)
        {
            foreach (var game in _games.Values) game.Tick(Now());
            Link.Deliver(_wire, _gateway, peer => _games[peer], Now());
            _gateway.Tick(Now());
            _host.Talks!.Tick();
            Thread.Sleep(2);
        }
    }

    private NpcPlacementRecord Place(string npcId, double x, double z, long objectId)
    {
        var placed = _host.Placements.PlaceAtSpot(npcId, string.Empty, "Steam_2", x, 30, z, 0, out string refusal);
        Assert.True(placed != null, refusal);
        // The object the server's game made for it, as NpcSpawner records it.
        _host.Store.SetPlacementObject(placed!.PlacementId, "1:" + objectId, 0);
        return placed;
    }

    [Fact]
    public void A_person_with_a_day_goes_where_its_hour_says_and_a_talk_is_heard_near_its_speakers_only()
    {
        StartServer();
        _world.At["Steam_2"] = (100, 30, 100, 0);
        Assert.NotNull(_host.Places.Save(JObject.Parse("""{ "spots": [ { "name": "Well", "kind": "stand", "x": 120, "y": 30, "z": 125 } ] }"""),
            "test", null, out string problem) ?? throw new InvalidOperationException(problem));
        var tove = Place("alive:npc/tove", 100, 100, 1);
        var bjorn = Place("alive:npc/bjorn", 104, 100, 2);
        var notice = Place("alive:npc/notice", 90, 90, 3);

        // What NpcSpawner writes on the body, in the newest form the games read: from 8 at the well, from 16 back home.
        var day = LifePlan.Parse(_host.Life!.PlanSidesText(tove.PlacementId));
        Assert.NotNull(day);
        var morning = day!.Timetable[day.IndexAt(9)].How;
        Assert.Equal((true, 120d, 125d), (morning.AtSpot, morning.X, morning.Z));
        Assert.False(day.Timetable[day.IndexAt(17)].How.AtSpot);
        Assert.Equal(string.Empty, _host.Life.PlanText(notice.PlacementId));
        Assert.Equal(string.Empty, _host.Life.PlanText(bjorn.PlacementId));

        // Steam_1 stands by the two, Steam_3 far off: the talk plays for Steam_1, line by line, and Steam_3 hears none of it.
        _world.At["Steam_1"] = (102, 30, 103, 0);
        _world.At["Steam_3"] = (300, 30, 300, 0);
        Join(1, "Steam_1");
        Join(3, "Steam_3");
        Frames(() => _heard.Count >= 2);
        Assert.Equal(new[] { (1L, "1:2", "The pike took my hook."), (1L, "1:1", "Use the bent one.") },
            _heard.Select(h => (h.Peer, h.Says.Uid, h.Says.Text)));
    }
}
