namespace ALIVE.Server.Sessions;

/// <summary>How much is still waiting to go out to a peer.</summary>
public interface ISendBacklog
{
    /// <summary>The bytes queued for the peer, or -1 when the peer is unknown.</summary>
    int QueuedBytes(long peerId);
}
