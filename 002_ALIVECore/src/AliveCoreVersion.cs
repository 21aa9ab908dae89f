namespace ALIVE.Core;

/// <summary>The core's release, which the client, server and plug-in compare.</summary>
public static class AliveCoreVersion
{
    /// <summary>Read at run time from this assembly, so a plug-in built against another release sees the difference.</summary>
    public static string Value => "0.61.0";
}
