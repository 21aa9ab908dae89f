namespace ALIVE.Server.Sessions;

/// <summary>What the server does with a client whose files are not a release: read from the config by name.</summary>
public enum AttestationMode
{
    Off,
    Audit,
    Enforce,
}
