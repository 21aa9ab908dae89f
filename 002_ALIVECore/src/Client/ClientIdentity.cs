using System;
using System.Collections.Generic;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client;

/// <summary>
/// Who this client is, as reported in the login.
/// </summary>
public sealed class ClientIdentity
{
    /// <summary>
    /// This defaults to Player, so an identity built without a role reports as a player.
    /// </summary>
    public ClientRole Role { get; init; } = ClientRole.Player;

    /// <summary>The plugin's version and the game's, as reported in the login.</summary>
    public String ModVersion { get; init; } = string.Empty;
    /// <summary>
    /// Every string defaults to empty, not null, and AssemblyBytes defaults to giving null for
    /// every name, so a bare identity can be reported as is.
    /// </summary>
    public String GameVersion { get; init; } = string.Empty;

    /// <summary>This client's build identity.</summary>
    public String BuildId { get; init; } = string.Empty;

    /// <summary>The plugins this client reports.</summary>
    public IReadOnlyList<PluginReport> Plugins { get; init; } = Array.Empty<PluginReport>();

    /// <summary>Returns the file of a named plugin, or null if this client cannot produce one.</summary>
    public Func<String, Byte[]> AssemblyBytes { get; init; } = _ => null;
}
