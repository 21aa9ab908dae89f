using System.Collections.Concurrent;
using ALIVE.Core.Client;
using ALIVE.Server.Sessions;

namespace ALIVE.Tests;

/// <summary>The game's connection, in memory: a game's frames to the server, and the server's to a game, in the order sent.</summary>
public sealed class Link(ConcurrentQueue<(long Peer, bool ToServer, byte[] Frame)> wire, long peerId = 0) : IClientTransport, IPeerTransport
{
    public void SendToServer(byte[] frame) => wire.Enqueue((peerId, true, frame));

    public void Send(long peer, byte[] frame) => wire.Enqueue((peer, false, frame));

    public void Disconnect(long peer) => throw new InvalidOperationException("The server sent peer " + peer + " away.");

    /// <summary>Hands each frame sent so far to its side: a game's to the server's gateway, the server's to that game
    /// (a peer with no game left is passed over).</summary>
    public static void Deliver(ConcurrentQueue<(long Peer, bool ToServer, byte[] Frame)> wire, SessionGateway gateway, Func<long, ClientSession?> gameOf, long now)
    {
        while (wire.TryDequeue(out var sent))
        {
            var game = gameOf(sent.Peer);
            if (game == null) continue;
            if (!sent.ToServer) game.Receive(sent.Frame, true, now);
            else gateway.Receive(new InboundRpc
            {
                SocketPeerId = sent.Peer, ClaimedSenderId = sent.Peer, TargetsServer = true, Channel = game.Channel, Payload = sent.Frame
            }, now);
        }
    }
}
