using System.Collections.Generic;

namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// 0xC8. The character's build as the client reports it: whether there is a
/// POV, the level, the path and ascendancy names, and the chosen nodes.
/// </summary>
public sealed class PovBuildReport : IWireMessage
{
    public ushort MessageType => 200;

    /// <summary>
    /// Written ahead of the level. The path and ascendancy strings are written regardless of this
    /// flag.
    /// </summary>
    public bool HasPov { get; init; }
    /// <summary>The character's level.</summary>
    public ushort Level { get; init; }
    /// <summary>POV path name. Empty when there is no POV.</summary>
    public string Path { get; init; } = string.Empty;
    /// <summary>POV ascendancy name. Empty when none.</summary>
    public string Ascendancy { get; init; } = string.Empty;

    public const int MaxNodes = 512;
    /// <summary>
    /// The cap for each node string, separate from the 32 for the path and the 64 for the
    /// ascendancy. Up to 512 nodes may follow the count.
    /// </summary>
    public const int MaxNodeBytes = 48;
    public IReadOnlyList<string> Nodes { get; init; } = System.Array.Empty<string>();

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new System.ArgumentNullException(nameof(writer));
        writer.WriteBool(HasPov);
        writer.WriteU16(Level);
        writer.WriteString(Path, 32);
        writer.WriteString(Ascendancy, 64);
        writer.WriteCount(Nodes.Count, MaxNodes);
        foreach (string n in Nodes) writer.WriteString(n, MaxNodeBytes);
    }

    public static PovBuildReport Read(WireReader r)
    {
        if (r is null) throw new System.ArgumentNullException(nameof(r));
        bool hasPov = r.ReadBool();
        ushort level = r.ReadU16();
        string path = r.ReadString(32);
        string asc = r.ReadString(64);
        int n = r.ReadCount(MaxNodes);
        var nodes = new string[n];
        for (int i = 0; i < n; i++) nodes[i] = r.ReadString(MaxNodeBytes);
        return new PovBuildReport
        {
            HasPov = hasPov, Level = level, Path = path, Ascendancy = asc, Nodes = nodes,
        };
    }
}
