/*
 * Immutable record of one security event about a peer: when it happened in Unix milliseconds,
 * which peer and platform id, its strength, error code and free-text detail. Only this assembly
 * can create one.
 */
using ALIVE.Core.Protocol;

namespace ALIVE.Server.Sessions
{
    public sealed class SecuritySignal
    {
        internal SecuritySignal(long atUnixMs, long peerId, string platformId,
            SignalStrength strength, ErrorCode code, string detail)
        {
            AtUnixMs = atUnixMs;
            PeerId = peerId;
            PlatformId = platformId;
            Strength = strength;
            Code = code;
            Detail = detail;
        }

        public long AtUnixMs { get; }
        public long PeerId { get; }
        public string PlatformId { get; }
        public SignalStrength Strength { get; }
        public ErrorCode Code { get; }
        public string Detail { get; }
    }
}
