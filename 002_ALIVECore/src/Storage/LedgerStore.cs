using System;

namespace ALIVE.Core.Storage
{
    /// <summary>One posting: an intent to move a signed amount of one currency for one player.
    /// A posting group is several of these, sharing one <see cref="SourceKind"/>
    /// and <see cref="SourceId"/>.</summary>
    public sealed class LedgerPosting
    {
        public string GroupId { get; init; } = string.Empty;
        public string PlatformId { get; init; } = string.Empty;
        public string CurrencyId { get; init; } = string.Empty;
        /// <summary>
        /// Signed; a zero delta is not rejected here.
        /// </summary>
        public long DeltaMinor { get; init; }
        public LedgerReason Reason { get; init; }
        public LedgerSourceKind SourceKind { get; init; }
        /// <summary>Receipt id, recipe id, prefab name, admin note. Empty where there is none.</summary>
        public string SourceId { get; init; } = string.Empty;
        /// <summary>Second segment of the source key.</summary>
        public string SourceSub { get; init; } = string.Empty;
        public string Actor { get; init; } = string.Empty;
        public string Note { get; init; } = string.Empty;
        public string Correlation { get; init; } = string.Empty;
    }

    /// <summary>
    /// One stored posting with its transaction id, the balance after it, and its time in Unix
    /// milliseconds.
    /// </summary>
    public sealed class LedgerRecord
    {
        /// <summary>
        /// Only the posting is null-checked; the id, balance and time are stored as given.
        /// </summary>
        public LedgerRecord(long txnId, LedgerPosting posting, long balanceAfterMinor, long atUnixMs)
        { TxnId = txnId; Posting = posting ?? throw new ArgumentNullException(nameof(posting)); BalanceAfterMinor = balanceAfterMinor; AtUnixMs = atUnixMs; }

        public long TxnId { get; }
        public LedgerPosting Posting { get; }
        public long BalanceAfterMinor { get; }
        public long AtUnixMs { get; }
    }
}
