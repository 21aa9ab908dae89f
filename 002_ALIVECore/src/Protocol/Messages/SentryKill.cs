namespace ALIVE.Core.Protocol.Messages;

using System;

/// <summary>A request to remove a sentry, named by its uid and prefab.</summary>
public sealed class SentryKill : IWireMessage
{
    public ushort MessageType => (ushort)MessageTypes.SentryKill;

    /// <summary>The sentry's uid.</summary>
    public string Uid { get; init; } = string.Empty;

    /// <summary>The sentry's prefab.</summary>
    public string Prefab { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
        // Uid is capped at 48 bytes and Prefab at 64, the same ceilings AdminProtectRequest uses
        // for these fields. Read takes them in this order.
        writer.WriteString(Uid, 48);
        writer.WriteString(Prefab, 64);
    }

    public static SentryKill Read(WireReader r)
    {
        if (r == null) { throw new ArgumentNullException(nameof(r)); }
        return new SentryKill { Uid = r.ReadString(48), Prefab = r.ReadString(64) };
    }
}
