/*
 * Plain data shapes for the wallet ledger: a wallet snapshot, balance bounds, the outcome of
 * posting a transaction group, ledger query filters, and the report of a reconcile pass that
 * compares each wallet's stored balance with its ledger sum. Every type here is immutable once
 * built, and amounts are long values in minor units. Constructors throw on null ids and lists
 * instead of storing them.
 */
using System;
using System.Collections.Generic;

namespace ALIVE.Core.Storage
{
    /// <summary>One wallet: its balance and lifetime totals, in minor units.</summary>
    public sealed class WalletRecord
    {
        public WalletRecord(string platformId, string currencyId, long balanceMinor, long lifetimeInMinor, long lifetimeOutMinor, long updatedMs)
        {
            PlatformId = platformId ?? throw new ArgumentNullException(nameof(platformId));
            CurrencyId = currencyId ?? throw new ArgumentNullException(nameof(currencyId));
            BalanceMinor = balanceMinor; LifetimeInMinor = lifetimeInMinor; LifetimeOutMinor = lifetimeOutMinor; UpdatedMs = updatedMs;
        }

        public string PlatformId { get; }
        public string CurrencyId { get; }
        public long BalanceMinor { get; }
        public long LifetimeInMinor { get; }
        public long LifetimeOutMinor { get; }
        public long UpdatedMs { get; }
    }

    /// <summary>A floor and a ceiling for a balance, in minor units.</summary>
    public sealed class LedgerBounds
    {
        public LedgerBounds(long minMinor, long maxMinor)
        {
            // An equal floor and ceiling is allowed and pins the balance to one value: (0, 0)
            // passes, while (10, 5) throws. Negative bounds are not rejected.
            if (maxMinor < minMinor) throw new ArgumentOutOfRangeException(nameof(maxMinor), maxMinor, "The ceiling is below the floor.");
            MinMinor = minMinor; MaxMinor = maxMinor;
        }

        public long MinMinor { get; }
        public long MaxMinor { get; }
    }

    /// <summary>Outcome of posting a transaction group.</summary>
    public sealed class PostResult
    {
        /// <summary>
        /// A null detail becomes empty, so Detail is never null; null legs throw.
        /// </summary>
        public PostResult(PostOutcome outcome, IReadOnlyList<LedgerRecord> legs, string detail)
        { Outcome = outcome; Legs = legs ?? throw new ArgumentNullException(nameof(legs)); Detail = detail ?? string.Empty; }

        public PostOutcome Outcome { get; }
        /// <summary>
        /// AlreadyPosted counts as accepted alongside Posted; every other PostOutcome value reads
        /// as not accepted.
        /// </summary>
        public bool Accepted => Outcome == PostOutcome.Posted || Outcome == PostOutcome.AlreadyPosted;
        public IReadOnlyList<LedgerRecord> Legs { get; }
        public string Detail { get; }
    }

    /// <summary>Filters for a ledger query.</summary>
    public sealed class LedgerQuery
    {
        public string PlatformId { get; init; } = string.Empty;
        public string CurrencyId { get; init; } = string.Empty;
        public long FromMs { get; init; }
        /// <summary>
        /// By default the time window is open-ended, running from FromMs 0 up to long.MaxValue.
        /// </summary>
        public long ToMs { get; init; } = long.MaxValue;
        public int Limit { get; init; } = 100;
        public long? BeforeId { get; init; }
    }

    /// <summary>A wallet whose denormalised balance disagrees with <c>SUM(ledger)</c>.</summary>
    public sealed class WalletDiscrepancy
    {
        public WalletDiscrepancy(string platformId, string currencyId, long walletMinor, long ledgerMinor)
        {
            PlatformId = platformId ?? throw new ArgumentNullException(nameof(platformId));
            CurrencyId = currencyId ?? throw new ArgumentNullException(nameof(currencyId));
            // Both balances are kept, so the size of a repair reads as LedgerMinor minus
            // WalletMinor: a ledger of 500 against a wallet of 450 gives 50.
            WalletMinor = walletMinor; LedgerMinor = ledgerMinor;
        }

        public string PlatformId { get; }
        public string CurrencyId { get; }
        public long WalletMinor { get; }
        public long LedgerMinor { get; }
    }

    /// <summary>Result of a wallet reconcile pass.</summary>
    public sealed class ReconcileReport
    {
        public ReconcileReport(int walletsChecked, IReadOnlyList<WalletDiscrepancy> repaired)
        { WalletsChecked = walletsChecked; Repaired = repaired ?? throw new ArgumentNullException(nameof(repaired)); }

        public int WalletsChecked { get; }
        public IReadOnlyList<WalletDiscrepancy> Repaired { get; }
        /// <summary>
        /// True only when the pass repaired nothing, however many wallets were checked; a pass that
        /// checked zero wallets also counts as balanced.
        /// </summary>
        public bool Balanced => Repaired.Count == 0;
    }
}
