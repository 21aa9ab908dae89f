namespace ALIVE.Server.Sessions;

/// <summary>How the other plugins players report are reviewed: read from the config by name.</summary>
public enum PluginPolicyMode
{
    Off,
    Audit,
    Denylist,
    Allowlist,
}
