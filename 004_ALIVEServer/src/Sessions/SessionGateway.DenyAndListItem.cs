using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;

namespace ALIVE.Server.Sessions;

public sealed partial class SessionGateway
{
    /// <summary>
    /// Refuses the peer: records the signal, tells the player why (the title and body are keys
    /// made from <paramref name="key"/>, the text is <paramref name="playerText"/>), ends any
    /// services a ready session had, and keeps the connection open for DenyFlushMs so the denial
    /// reaches the game before Tick drops it.
    /// </summary>
    private void Deny(PeerSession s, long nowMs, ErrorCode code, SignalStrength strength, string key, string detail,
        string playerText, string[] parameters, bool canRetry)
    {
        AddSignal(s, s.PeerId, strength, code, detail);
        string correlation = Guid.NewGuid().ToString("D");
        Emit(s, ActivityCategory.Session, "session.denied", key, detail, (int)code, correlation,
            strength == SignalStrength.Hard ? 2 : 1);
        // A session that was ready (a player on both channels) ends its services here, once.
        Ended(s, "session.closed", "denied: " + detail);
        Send(s, new SessionDeny
        {
            Code = (ushort)code,
            TitleKey = Clip("alive.deny." + key + ".title", 64),
            BodyKey = Clip("alive.deny." + key + ".body", 64),
            // The wire takes at most 16 parameters of 128 bytes each.
            Params = (parameters ?? Array.Empty<string>()).Take(16).Select(p => Clip(p ?? string.Empty, 128)).ToArray(),
            Detail = Clip(playerText ?? string.Empty, 512),
            CorrelationId = correlation,
            CanRetry = canRetry,
        }, s.SessionId);
        s.State = SessionState.Denied;
        s.DisconnectAtMs = nowMs + _options.DenyFlushMs;
        _log.Info("ALIVE session: " + s.PlatformId + " (peer " + s.PeerId + ") denied: " + detail
            + ". Reference " + correlation + ".");
    }

    /// <summary>One session as the admin's list shows it. The attestation outcome only when asked for.</summary>
    private SessionListItem ListItemOf(PeerSession s, bool includeAttestation)
    {
        IReadOnlyList<PluginReport> plugins = s.Hello?.Plugins ?? Array.Empty<PluginReport>();
        return new SessionListItem
        {
            PlatformId = Clip(s.PlatformId, 64),
            Name = Clip(NameOf(s.PeerId), 64),
            State = (byte)s.State,
            ReadyAtUnixMs = s.ReadyAtUnixMs > 0 ? (ulong)s.ReadyAtUnixMs : 0UL,
            ClientRole = s.Role.HasValue ? (byte)s.Role.Value : (byte)0,
            ModVersion = s.Hello != null ? SafeVersion(s.Hello.ModVersion) : string.Empty,
            PluginCount = (ushort)Math.Min(plugins.Count, ushort.MaxValue),
            PluginVerdict = s.PluginVerdict,
            AttestVerdict = includeAttestation ? s.AttestVerdict : (byte)0,
        };
    }
}
