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
}
