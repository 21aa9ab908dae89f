namespace ALIVE.Core.Protocol
{
    /// <summary>
    /// What the reader should do with the bytes it just received.
    ///
    /// Nothing here throws across this boundary: malformed input from an
    /// untrusted peer is the normal case, not an exceptional one. A report
    /// carries what the caller needs to decide, and the hard/soft distinction
    /// is preserved because the two demand opposite actions — a soft error
    /// means the stream is still intact and discarding a damaged message is
    /// correct, a hard one means it is not.
    /// </summary>
    public sealed class DecodeResult
    {
        /// <summary>
        /// Private: the four factories below are the only way to build one. Each keeps outcome,
        /// error, signal and payload consistent.
        /// </summary>
        private DecodeResult(
            DecodeOutcome outcome,
            ErrorCode error,
            bool hardSignal,
            string detail,
            FrameHeader? header,
            ByteString? payload)
        {
            Outcome = outcome;
            Error = error;
            HardSignal = hardSignal;
            Detail = detail;
            Header = header;
            Payload = payload;
        }

        public DecodeOutcome Outcome { get; }

        public ErrorCode Error { get; }

        public bool HardSignal { get; }

        /// <summary>Human-readable description of the outcome.</summary>
        public string Detail { get; }

        /// <summary>Set only when Outcome is Complete.</summary>
        public FrameHeader? Header { get; }

        /// <summary>Set only when Outcome is Complete.</summary>
        public ByteString? Payload { get; }

        internal static DecodeResult Complete(FrameHeader header, ByteString payload)
        {
            return new DecodeResult(DecodeOutcome.Complete, ErrorCode.None, false, string.Empty, header, payload);
        }

        internal static DecodeResult Pending()
        {
            return new DecodeResult(DecodeOutcome.Pending, ErrorCode.None, false, string.Empty, null, null);
        }

        /// <summary>
        /// Dropped carries no error code and no hard signal, so nothing about it calls for an error
        /// signal.
        /// </summary>
        internal static DecodeResult Dropped(string detail)
        {
            return new DecodeResult(DecodeOutcome.Dropped, ErrorCode.None, false, detail, null, null);
        }

        /// <summary>
        /// The only outcome with an error code. Hard means the stream can no longer be trusted;
        /// soft means only this message is lost.
        /// </summary>
        internal static DecodeResult Reject(ErrorCode error, bool hard, string detail)
        {
            return new DecodeResult(DecodeOutcome.Rejected, error, hard, detail, null, null);
        }
    }
}
