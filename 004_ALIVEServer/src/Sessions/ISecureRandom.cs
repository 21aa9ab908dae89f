namespace ALIVE.Server.Sessions;

/// <summary>A random source fit for nonces and keys.</summary>
public interface ISecureRandom
{
    void Fill(byte[] buffer);
}
