namespace ALIVE.Server.Sessions;

/// <summary>The game's connection to each peer: frames out, and a peer sent away.</summary>
public interface IPeerTransport
{
    void Send(long peerId, byte[] frame);

    void Disconnect(long peerId);
}
