namespace ALIVE.Server.Sessions;

/// <summary>What a reported plugin calls for.</summary>
public enum PluginAction
{
    Allow,
    Warn,
    Flag,
    DenySession,
}
