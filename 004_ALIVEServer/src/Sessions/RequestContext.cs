/*
 * Gives a request handler the caller's platform id, role, sequence number, correlation id and
 * clock reading, plus the raw payload, and defines the exception used to refuse a request.
 */
using System;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Server.Sessions
{
    public sealed class RequestContext
    {
        private readonly ByteString _payload;

        internal RequestContext(string platformId, ClientRole role, uint seq, string correlationId, long nowMs,
            ByteString payload)
        {
            PlatformId = platformId;
            Role = role;
            Seq = seq;
            CorrelationId = correlationId;
            NowMs = nowMs;
            _payload = payload;
        }

        public string PlatformId { get; }
        public ClientRole Role { get; }
        public uint Seq { get; }
        public string CorrelationId { get; }
        public long NowMs { get; }

        /// <summary>
        /// Parses the stored payload with the given reader. On success the value is also kept in
        /// Parsed; on failure it throws with the parser's own code and detail and HardSignal true,
        /// marking malformed input apart from an ordinary refusal.
        /// </summary>
        public T Parse<T>(Func<WireReader, T> read) where T : class
        {
            if (WireMessage.TryParse(_payload, read, out T value, out var code, out var detail))
            {
                Parsed = value;
                return value;
            }
            throw new RequestRefusedException(code, detail, hardSignal: true);
        }

        /// <summary>
        /// Null until a Parse call succeeds; each later success overwrites it.
        /// </summary>
        public object Parsed { get; private set; }

        /// <summary>
        /// Returns rather than throws, so a handler writes throw context.Refuse(...); HardSignal is
        /// false here.
        /// </summary>
        public Exception Refuse(ErrorCode code, string detail)
        {
            return new RequestRefusedException(code, detail, hardSignal: false);
        }
    }

    public sealed class RequestRefusedException : Exception
    {
        public RequestRefusedException() { }
        /// <summary>
        /// The message-only constructors use DomainRefusal and leave HardSignal false.
        /// </summary>
        public RequestRefusedException(string message) : base(message) { Code = ErrorCode.DomainRefusal; }
        public RequestRefusedException(string message, Exception inner) : base(message, inner) { Code = ErrorCode.DomainRefusal; }
        public RequestRefusedException(ErrorCode code, string detail, bool hardSignal) : base(detail)
        {
            Code = code;
            HardSignal = hardSignal;
        }

        public ErrorCode Code { get; }
        public bool HardSignal { get; }
    }
}
