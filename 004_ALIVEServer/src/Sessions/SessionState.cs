namespace ALIVE.Server.Sessions;

/// <summary>Where a peer's session stands. Sent as a byte in HEARTBEAT_ACK and the session list.</summary>
public enum SessionState : byte
{
    AwaitHello = 0,
    AwaitAttest = 1,
    Ready = 2,
    Denied = 3,
    Closed = 4,
}
