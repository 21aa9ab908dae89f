using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Server.Sessions;

/// <summary>Where the released client assemblies are read from, to check what a client says it runs.</summary>
public interface IAttestationStore
{
    /// <summary>The released bytes of one assembly of a version and role, or null when there are none.</summary>
    byte[]? AssemblyBytes(string modVersion, ClientRole role, string assembly);
}
