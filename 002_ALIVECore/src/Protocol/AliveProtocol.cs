namespace ALIVE.Core.Protocol;

/// <summary>
/// The wire protocol's home: <c>typeof(AliveProtocol).Assembly</c> is the core assembly, the one
/// file a client reports beside its plug-ins.
/// </summary>
public static class AliveProtocol
{
}
