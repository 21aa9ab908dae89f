using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Server.Sessions
{
    public sealed class SecurityOptions
    {
        /// <summary>
        /// When true, a client that cannot prove it runs the exact published build is refused outright.
        /// Off by default.
        /// </summary>
        public bool StrictBuilds { get; init; }

        /// <summary>
        /// When true, a client must announce the exact game release and mod version the server expects.
        /// Off by default.
        /// </summary>
        public bool SameReleaseOnly { get; init; }

        /// <summary>
        /// Attestation defaults to Audit, while StrictBuilds and SameReleaseOnly default to false.
        /// </summary>
        public AttestationMode Attestation { get; init; } = AttestationMode.Audit;
        public PluginPolicy Plugins { get; init; } = PluginPolicy.Default;
        public bool RequireAliveClient { get; init; } = true;
        public int PreAuthMessageBudget { get; init; } = 8;
        /// <summary>
        /// 64 * 1024 = 65,536 bytes before authentication.
        /// </summary>
        public int PreAuthByteBudget { get; init; } = 64 * 1024;
        /// <summary>
        /// 15 s to say hello, then 30 s to attest, and 45 s of heartbeat grace. LoadingAllowanceMs
        /// is 300,000 ms, or 5 minutes.
        /// </summary>
        public long HelloTimeoutMs { get; init; } = 15_000;

        /// <summary>Time a peer is allowed for loading.</summary>
        public long LoadingAllowanceMs { get; init; } = 300_000;

        public long AttestTimeoutMs { get; init; } = 30_000;
        public long DenyFlushMs { get; init; } = 2_000;
        public long HeartbeatGraceMs { get; init; } = 45_000;
        public long StallAfterMs { get; init; } = 5_000;
        public long RecoverWindowMs { get; init; } = 60_000;
        public int MaxRecoveries { get; init; } = 3;
        /// <summary>
        /// 600,000 ms = 10 minutes.
        /// </summary>
        public long RecoveryForgetMs { get; init; } = 600_000;
        public int RecoverExtraMessages { get; init; } = 64;
        /// <summary>
        /// 524,288 bytes.
        /// </summary>
        public int RecoverExtraBytes { get; init; } = 512 * 1024;
        /// <summary>
        /// A ushort caps this at 65,535 a minute. The default of 240 works out to 4 a second.
        /// </summary>
        public ushort MaxReqPerMin { get; init; } = 240;
        public uint QuoteTtlMs { get; init; } = 60_000;
        public int MaxLoggedRejectsPerPeer { get; init; } = 20;
        public long DualControlThresholdMinor { get; init; } = 10_000;

        /// <summary>
        /// 900,000 ms = 15 minutes.
        /// </summary>
        public long ApprovalTtlMs { get; init; } = 900_000;
        public bool DualControl { get; init; } = true;

        public SecurityOptions() { }
    }
}
