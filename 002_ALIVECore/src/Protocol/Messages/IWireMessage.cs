namespace ALIVE.Core.Protocol.Messages;

/// <summary>One wire message: its type code and its body's writer. Each has a static Read beside it.</summary>
public interface IWireMessage
{
    ushort MessageType { get; }

    void Write(WireWriter writer);
}
