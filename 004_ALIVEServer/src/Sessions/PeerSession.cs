/*
 * Holds the state the server keeps for one connected peer as plain mutable properties, with no
 * logic of its own. Only the peer id, platform id, frame receiver, replay window and collections
 * are fixed at construction; timings, verdicts, budgets and recovery counters are written later by
 * the code driving the session. Its collections are ordinary non-concurrent .NET types.
 * IdempotentAnswer is an immutable record of one stored reply: the request type and payload hash
 * it answered, the reply's type and bytes, and when it expires.
 */
using System;
using System.Collections.Generic;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Server.Sessions
{
    internal sealed class PeerSession
    {
        /// <summary>
        /// Starts LastSeenMs at the connect time, so a new peer counts as just seen, and sizes the
        /// receiver with the client-to-server frame limits.
        /// </summary>
        public PeerSession(long peerId, string platformId, long connectedMs)
        {
            PeerId = peerId;
            PlatformId = platformId;
            ConnectedMs = connectedMs;
            LastSeenMs = connectedMs;
            Receiver = new FrameReceiver(FrameLimits.ClientToServer);
        }

        public long PeerId { get; }
        public string PlatformId { get; }

        public long ConnectedMs { get; set; }
        public long? InWorldMs { get; set; }
        public SessionState State { get; set; }

        public FrameReceiver Receiver { get; }
        public uint OutboundSeq { get; set; }
        public uint NextChunkId { get; set; }
        public ReplayWindow Inbound { get; } = new ReplayWindow();
        public ulong SessionId { get; set; }
        public ByteString ServerNonce { get; set; }
        /// <summary>
        /// Nullable, so a role not yet known stays apart from the enum's zero member.
        /// </summary>
        public ClientRole? Role { get; set; }
        public Hello Hello { get; set; }
        public long AttestDeadlineMs { get; set; }
        public int ChallengesResent { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null, so it can be enumerated before any challenge
        /// is issued.
        /// </summary>
        public IReadOnlyList<string> Challenged { get; set; } = System.Array.Empty<string>();
        public long DisconnectAtMs { get; set; }
        public long LastSeenMs { get; set; }
        public bool SawPlayerChannel { get; set; }
        public bool SawAdminChannel { get; set; }
        public int PreAuthMessages { get; set; }
        public long PreAuthBytes { get; set; }
        public int LoggedRejects { get; set; }
        public long ReadyAtUnixMs { get; set; }
        public long ReadyAtMs { get; set; }

        public bool Ended { get; set; }
        public bool ToldSuperAdmin { get; set; }
        public List<Notice> PendingNotices { get; } = new List<Notice>();
        public HashSet<ushort> RateLimitLogged { get; } = new HashSet<ushort>();

        public bool Recovering { get; set; }
        public int Recoveries { get; set; }
        public long RecoverUntilMs { get; set; }

        public byte AttestVerdict { get; set; }
        public byte PluginVerdict { get; set; }
        public TokenBucket RequestBudget { get; set; }
        /// <summary>
        /// Keys compare ordinally, so keys differing only in case are separate entries; nothing in
        /// this class ties AnswerOrder to these entries, so whoever adds or removes one must update
        /// the other.
        /// </summary>
        public Dictionary<string, IdempotentAnswer> Answers { get; } =
            new Dictionary<string, IdempotentAnswer>(StringComparer.Ordinal);
        public Queue<string> AnswerOrder { get; } = new Queue<string>();
        public Dictionary<ushort, TokenBucket> TypeBudgets { get; } = new Dictionary<ushort, TokenBucket>();
    }

    internal sealed class IdempotentAnswer
    {
        public IdempotentAnswer(ushort requestType, string payloadHash, ushort replyType, ByteString reply, long expiresMs)
        {
            RequestType = requestType;
            PayloadHash = payloadHash;
            ReplyType = replyType;
            Reply = reply;
            ExpiresMs = expiresMs;
        }

        public ushort RequestType { get; }
        public string PayloadHash { get; }
        public ushort ReplyType { get; }
        public ByteString Reply { get; }
        public long ExpiresMs { get; }
    }
}
