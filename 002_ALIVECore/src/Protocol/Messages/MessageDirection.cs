namespace ALIVE.Core.Protocol.Messages
{
    /// <summary>Which way a message type travels (<see cref="MessageTypes.DirectionOf"/>).</summary>
    public enum MessageDirection
    {
        Unknown,
        ClientToServer,
        ServerToClient,
        Both,
    }
}
