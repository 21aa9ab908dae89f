namespace ALIVE.Core.Client;

/// <summary>Carries encoded frames from the game client to the server.</summary>
public interface IClientTransport
{
    void SendToServer(byte[] frame);
}
