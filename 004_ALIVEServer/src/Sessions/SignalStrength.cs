namespace ALIVE.Server.Sessions;

/// <summary>How much a security signal counts against a peer.</summary>
public enum SignalStrength
{
    Soft,
    Hard,
}
