namespace ALIVE.Core.Protocol
{
    /// <summary>What became of the bytes a receiver was handed (see <see cref="DecodeResult"/>).</summary>
    public enum DecodeOutcome
    {
        /// <summary>A whole message, with its header and payload.</summary>
        Complete,

        /// <summary>A chunk of a message not yet whole.</summary>
        Pending,

        /// <summary>Dropped without harm to the stream, such as a replay.</summary>
        Dropped,

        /// <summary>Refused, with an error code.</summary>
        Rejected,

        Accepted = Complete,
        Partial = Pending,
        Ignored = Dropped,
    }
}
