/*
 * Carries the two answers to a login: SessionReady with the server's limits and the account's
 * state, and SessionDeny with keyed refusal details. Each Write puts its fields on the wire in a
 * fixed order with no tags, and the matching static Read must take them in exactly that order.
 * Adding or moving a field means changing both sides together.
 */
using System;
using System.Collections.Generic;

namespace ALIVE.Core.Protocol.Messages
{
    /// <summary>Auth accepted. Carries where the server is with this account.</summary>
    public sealed class SessionReady : IWireMessage
    {
        public ushort MessageType => MessageTypes.SessionReady;

        public ulong SessionId { get; init; }

        /// <summary>Which platform's account this is.</summary>
        public string PlatformId { get; init; } = string.Empty;
        /// <summary>
        /// A raw 32-bit set of flags passed through as is; no bit is interpreted here.
        /// </summary>
        public uint FeatureFlags { get; init; }
        public ushort MaxReqPerMin { get; init; }
        public uint MaxFrameBytes { get; init; }

        /// <summary>How long a quote stays valid. Client renews before this runs out.</summary>
        public uint QuoteTtlMs { get; init; }

        /// <summary>
        /// Signed 64-bit, so a negative balance travels unchanged.
        /// </summary>
        public long BalanceMinor { get; init; }

        /// <summary>SHA-256 of the content the client is told to run.</summary>
        public ByteString ContentManifestHash { get; init; } = ByteString.Zeros(32);

        /// <summary>Letters waiting for this account — a number, not the letters.</summary>
        public ushort MailCount { get; init; }

        public ulong ServerUnixMs { get; init; }

        /// <summary>
        /// This order is the wire layout. Read takes the same ten fields in the same sequence and
        /// with the same caps: 64 for PlatformId and a fixed 32 for the hash.
        /// </summary>
        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU64(SessionId);
            writer.WriteString(PlatformId, 64);
            writer.WriteU32(FeatureFlags);
            writer.WriteU16(MaxReqPerMin);
            writer.WriteU32(MaxFrameBytes);
            writer.WriteU32(QuoteTtlMs);
            writer.WriteI64(BalanceMinor);
            writer.WriteFixed(ContentManifestHash, 32);
            writer.WriteU16(MailCount);
            writer.WriteU64(ServerUnixMs);
        }

        public static SessionReady Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new SessionReady
            {
                SessionId = r.ReadU64(),
                PlatformId = r.ReadString(64),
                FeatureFlags = r.ReadU32(),
                MaxReqPerMin = r.ReadU16(),
                MaxFrameBytes = r.ReadU32(),
                QuoteTtlMs = r.ReadU32(),
                BalanceMinor = r.ReadI64(),
                ContentManifestHash = r.ReadFixed(32),
                MailCount = r.ReadU16(),
                ServerUnixMs = r.ReadU64(),
            };
        }
    }

    /// <summary>Auth refused. Never free-form.</summary>
    public sealed class SessionDeny : IWireMessage
    {
        public ushort MessageType => MessageTypes.SessionDeny;

        public ushort Code { get; init; }
        public ushort Subcode { get; init; }

        /// <summary>Content key, never prose.</summary>
        public string TitleKey { get; init; } = string.Empty;

        public string BodyKey { get; init; } = string.Empty;
        public IReadOnlyList<string> Params { get; init; } = Array.Empty<string>();
        public string Detail { get; init; } = string.Empty;
        public string CorrelationId { get; init; } = string.Empty;
        public bool CanRetry { get; init; }
        public uint RetryAfterMs { get; init; }

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteU16(Code);
            writer.WriteU16(Subcode);
            writer.WriteString(TitleKey, 64);
            writer.WriteString(BodyKey, 64);
            // The list goes through the shared WireMessage helper with the limits 16 and 128. Read
            // passes the same two numbers to ReadStrings, so they must stay in step.
            WireMessage.WriteStrings(writer, Params, 16, 128);
            writer.WriteString(Detail, 512);
            writer.WriteString(CorrelationId, 36);
            // CanRetry and RetryAfterMs are separate fields; nothing here ties the delay to the
            // flag.
            writer.WriteBool(CanRetry);
            writer.WriteU32(RetryAfterMs);
        }

        /// <summary>
        /// Builds the message in one object initializer, whose members C# evaluates in textual
        /// order, so the reads happen in the same sequence as Write.
        /// </summary>
        public static SessionDeny Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new SessionDeny
            {
                Code = r.ReadU16(),
                Subcode = r.ReadU16(),
                TitleKey = r.ReadString(64),
                BodyKey = r.ReadString(64),
                Params = WireMessage.ReadStrings(r, 16, 128),
                Detail = r.ReadString(512),
                CorrelationId = r.ReadString(36),
                CanRetry = r.ReadBool(),
                RetryAfterMs = r.ReadU32(),
            };
        }
    }
}
