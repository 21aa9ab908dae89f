/*
 * Starts a server host that enforces attestation with strict builds, checked against the
 * attestation folder shipped beside the plug-in's assembly. It then joins two player sessions over
 * an in-memory queue. One presents the player files exactly as they sit in the test output; the
 * other has the last byte of ALIVE.Client.Player.dll flipped. Join pumps frames between the
 * session and the gateway until the handshake ends in Ready or Denied, or until 30 s pass.
 */
using System.Collections.Concurrent;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Server;
using ALIVE.Server.Adapter;
using ALIVE.Server.Sessions;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ALIVE.Tests.Server;

/// <summary>
/// Games attesting their ALIVE files to a server that enforces attestation, with strict builds, against the copies
/// its release ships in the server plug-in's attestation folder, as AliveServerPlugin points the server at them.
/// </summary>
public class AttestationTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary root for the host; Dispose deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("alive-attestation").FullName;
    private readonly TestLog _log = new();
    /// <summary>
    /// The only channel between the two sides. Both directions enqueue (peer, direction, frame),
    /// and Join drains the queue, routing server-bound frames to the gateway and the rest to the
    /// session stored for that peer.
    /// </summary>
    private readonly ConcurrentQueue<(long Peer, bool ToServer, byte[] Frame)> _wire = new();
    private readonly Dictionary<long, ClientSession> _games = new();
    private ServerHost _host = null!;
    private SessionGateway _gateway = null!;

    public void Dispose()
    {
        _host?.Dispose();
        // Pooled SQLite connections can hold the database file open; clearing them first lets the
        // folder be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Monotonic milliseconds for the session and gateway timers.
    /// </summary>
    private static long Now() => Environment.TickCount64;

    /// <summary>A player's file as its game reads it: the plug-in's own and the core beside it.</summary>
    private static byte[] PlayerFile(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, name));

    [Fact]
    public void An_unchanged_player_is_admitted_against_its_releases_shipped_copies_and_one_changed_by_a_byte_is_refused()
    {
        _host = ServerHost.Start(_root, _log, SystemClock.Instance);
        // Points the host at the attestation folder next to the assembly holding
        // AliveServerPlugin.
        _host.ShippedAttestation = Path.Combine(Path.GetDirectoryName(typeof(AliveServerPlugin).Assembly.Location)!, "attestation");
        _gateway = _host.CreateGateway(new Link(_wire), new SecurityOptions
        {
            SameReleaseOnly = true,
            Attestation = AttestationMode.Enforce,
            StrictBuilds = true,
            RequireAliveClient = true,
            Plugins = new PluginPolicy { Mode = PluginPolicyMode.Audit }
        }, _log, SystemClock.Instance, new CryptoRandom());

        // Each Join runs its whole handshake before returning, so the two players join one after
        // the other.
        var unchanged = Join(1, "Steam_1", PlayerFile);
        var changed = Join(3, "Steam_3", name =>
        {
            byte[] bytes = PlayerFile(name);
            // XOR with 1 flips the lowest bit of the final byte. That one-bit change is enough for
            // the file not to match the shipped copy.
            if (name == "ALIVE.Client.Player.dll") bytes[^1] ^= 1;
            return bytes;
        });

        Assert.Equal(ClientState.Ready, unchanged.State);
        Assert.Equal(ClientState.Denied, changed.State);
        Assert.Contains(_log.Lines, l => l.Contains("Steam_1 ready (ALIVE Player 0.61.0; attestation enforce: ok)"));
        Assert.Contains(_log.Lines, l => l.Contains("ALIVE.Client.Player.dll does not match the released build 0.61.0"));
    }

    /// <summary>A player's game joins as peer peerId, attesting the files that files gives, until its handshake ends.</summary>
    private ClientSession Join(long peerId, string platformId, Func<string, byte[]> files)
    {
        // AssemblyBytes is the callback the session calls with a file name to get the bytes it
        // attests.
        var session = new ClientSession(new ClientIdentity { Role = ClientRole.Player, ModVersion = "0.61.0", AssemblyBytes = files }, new Link(_wire, peerId), _log);
        _games[peerId] = session;
        _gateway.PeerConnected(peerId, platformId, Now());
        session.Start(Now());
        var until = DateTime.UtcNow.AddSeconds(30);
        while (session.State != ClientState.Ready && session.State != ClientState.Denied && DateTime.UtcNow < until)
        {
            while (_wire.TryDequeue(out var sent))
            {
                // Frames bound for the game go to the session of their peer. Server-bound frames
                // are wrapped as an inbound RPC whose socket id and claimed sender are both that
                // peer.
                if (!sent.ToServer) _games[sent.Peer].Receive(sent.Frame, true, Now());
                else _gateway.Receive(new InboundRpc
                {
                    SocketPeerId = sent.Peer, ClaimedSenderId = sent.Peer, TargetsServer = true, Channel = session.Channel, Payload = sent.Frame
                }, Now());
            }
            // Ticking the gateway each pass lets its timers run while the test waits.
            _gateway.Tick(Now());
            Thread.Sleep(2);
        }
        return session;
    }

    /// <summary>The game's connection, in memory.</summary>
    private sealed class Link(ConcurrentQueue<(long Peer, bool ToServer, byte[] Frame)> wire, long peerId = 0) : IClientTransport, IPeerTransport
    {
        /// <summary>
        /// The same type serves as each game's transport (peerId set) and as the gateway's peer
        /// transport, where Send names the peer itself.
        /// </summary>
        public void SendToServer(byte[] frame) => wire.Enqueue((peerId, true, frame));

        public void Send(long peer, byte[] frame) => wire.Enqueue((peer, false, frame));

        /// <summary>
        /// Disconnects have no effect here; a denied session simply stops being pumped.
        /// </summary>
        public void Disconnect(long peer) { }
    }
}
