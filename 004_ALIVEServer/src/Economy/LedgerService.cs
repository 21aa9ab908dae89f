using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;

/**********************************************************************************\
  ALIVE server · the money, as one way of settling.

  Every move of money is one posting to the store: all of its legs, with
  their activity rows, or none. The ledger is the truth; a wallet that
  does not add up to it is repaired by the startup reconcile.

  GUARDRAILS
  - A currency with no Ledger declaration is refused here with
    UnknownCurrency rather than invented a wallet for.
  - Posted is told only once a posting has committed, and never gates it.

\**********************************************************************************/

namespace ALIVE.Server.Economy
{
    /// <summary>The team's money: balances, postings and the reconcile.</summary>
    public sealed class LedgerService
    {
        private readonly ContentService     _content;
        private readonly IAliveStore        _store;
        private readonly IAliveLog          _log;
        private readonly IClock             _clock;

        public LedgerService(ContentService content, IAliveStore store, IAliveLog log, IClock clock)
        {
            // Every dependency is required, so a null one fails here and not on first use.
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _store   = store   ?? throw new ArgumentNullException(nameof(store));
            _log     = log     ?? throw new ArgumentNullException(nameof(log));
            _clock   = clock   ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>
        /// What a committed posting is told: the committed legs, in order,
        /// exactly as the ledger was written (so a leg Post filled in a
        /// correlation for can be recognised by a caller). Runs once, only
        /// after the posting has committed; it is only for things that want
        /// to KNOW, not to gate anything.
        /// </summary>
        public Action<IReadOnlyList<LedgerPosting>> Posted { get; set; }

        /// <summary>Every currency this content set says is a ledger one.</summary>
        public IReadOnlyList<CurrencyDefinition> LedgerCurrencies()
        {
            PackLoadResult pack = _content.Current;
            if (pack == null) return Array.Empty<CurrencyDefinition>();
            // Sorted by the id's text, ordinal, so the order is the same on every call for the
            // same content. The list is empty before any content is loaded.
            return pack.Published.Values.Select(d => d.Definition as CurrencyDefinition)
                .Where(c => c != null && c.Settlement == Settlement.Ledger && c.Ledger != null)
                .Select(c => c)
                .OrderBy(c => c.Id.ToString(), StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The bounds this content set declares for one ledger currency,
        /// and null when it declares none, or is not a ledger currency at
        /// all.
        /// </summary>
        public LedgerBounds BoundsFor(string currencyId)
        {
            PackLoadResult pack = _content.Current;
            // Null for a missing pack, an empty or unparsable id, an unknown id, a non-currency,
            // or a currency not settled by ledger. Post refuses all of these the same way.
            if (pack == null || string.IsNullOrEmpty(currencyId)) return null;
            if (!AliveId.TryParse(currencyId, out AliveId id, out string _)) return null;
            if (!pack.Published.TryGetValue(id, out LoadedDefinition loaded)) return null;
            if (!(loaded.Definition is CurrencyDefinition currency)) return null;
            if (currency.Settlement != Settlement.Ledger || currency.Ledger == null) return null;
            // Both bounds are in minor units, the same units as a leg's DeltaMinor.
            return new LedgerBounds(currency.Ledger.MinBalance.Minor, currency.Ledger.MaxBalance.Minor);
        }

        public long Balance(string platformId, string currencyId) => _store.Balance(platformId, currencyId);

        public IReadOnlyList<WalletRecord> Wallets(string platformId) => _store.Wallets(platformId);

        /// <summary>
        /// Run one atomic posting: all legs or none. On success the result
        /// is told to <see cref="Posted"/> once the rows are committed;
        /// otherwise Posted is NOT called, and nothing committed.
        /// </summary>
        public PostResult Post(IReadOnlyList<LedgerPosting> legs, string correlationId)
        {
            if (legs == null) throw new ArgumentNullException(nameof(legs));
            // An empty posting is a caller error and is thrown, not returned as a refused result.
            if (legs.Count == 0) throw new ArgumentException("A posting needs at least one leg.", nameof(legs));

            Dictionary<string, LedgerBounds> bounds = new Dictionary<string, LedgerBounds>(StringComparer.Ordinal);
            // Every currency is checked before anything is written. One unknown currency refuses
            // the whole posting, with no records.
            foreach (LedgerPosting leg in legs)
            {
                // Dedupe by currency: each currency's bounds are looked up once.
                if (bounds.ContainsKey(leg.CurrencyId)) continue;
                LedgerBounds limits = BoundsFor(leg.CurrencyId);
                if (limits == null)
                {
                    string unknown = leg.CurrencyId + " is not a ledger currency on this server";
                    _log.Warning("ALIVE ledger: refused an operation (" + PostOutcome.UnknownCurrency + "): " + unknown + ".");
                    return new PostResult(PostOutcome.UnknownCurrency, Array.Empty<LedgerRecord>(), unknown);
                }
                bounds.Add(leg.CurrencyId, limits);
            }

            // One timestamp for the whole posting, shared by every activity row and by the store
            // write.
            long now = UnixMs();
            // A null correlation becomes empty. Activity rows always carry this posting
            // correlation, even for a leg that keeps its own.
            string correlation = correlationId ?? string.Empty;
            // The correlation is one per posting, which is what lets one trade's
            // legs be told apart from every other's; a leg which brings its own
            // keeps it.
            List<LedgerPosting> filled = legs.Select(leg => leg.Correlation.Length > 0 ? leg : new LedgerPosting
            {
                GroupId = leg.GroupId, PlatformId = leg.PlatformId, CurrencyId = leg.CurrencyId, DeltaMinor = leg.DeltaMinor,
                Reason = leg.Reason, SourceKind = leg.SourceKind, SourceId = leg.SourceId, SourceSub = leg.SourceSub,
                Actor = leg.Actor, Note = leg.Note, Correlation = correlation
            }).ToList();
            // Built before the store is called, so a reason ReasonName does not know throws here
            // with nothing written. Each leg's Event reads like "ledger.shop_buy".
            List<ActivityEntry> activity = legs.Select(leg => new ActivityEntry
            {
                AtUnixMs   = now,
                PlatformId = leg.PlatformId,
                Category   = ActivityCategory.Ledger,
                Event      = "ledger." + ReasonName(leg.Reason),
                SubjectId  = leg.CurrencyId,
                SubjectSub = leg.SourceSub,
                Detail     = "delta " + leg.DeltaMinor.ToString(System.Globalization.CultureInfo.InvariantCulture)
                             + (leg.SourceId.Length == 0 ? string.Empty : "; source " + leg.SourceId)
                             + (leg.Actor.Length == 0 ? string.Empty : "; by " + leg.Actor),
                Correlation = correlation
            }).ToList();

            // The store writes all filled legs with their activity rows, checked against these
            // bounds, or none of them.
            PostResult result = _store.Post(filled, bounds, activity, now);
            // Refused postings are written here too, with their detail.
            if (ALIVE.Core.Diagnostics.DebugLog.Server.On(ALIVE.Core.Diagnostics.DebugArea.Economy))
            {
                ALIVE.Core.Diagnostics.DebugLog.Server.Write(ALIVE.Core.Diagnostics.DebugArea.Economy,
                    "money " + result.Outcome + (result.Accepted ? string.Empty : " (" + result.Detail + ")") + ": "
                    + string.Join("; ", filled.Select(l => l.PlatformId + " " + (l.DeltaMinor >= 0 ? "+" : string.Empty) + l.DeltaMinor.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " " + l.CurrencyId + " (" + ReasonName(l.Reason) + (l.SourceId.Length > 0 ? ", " + l.SourceId : string.Empty) + ")")));
            }
            // A refusal is only logged, and the result goes back to the caller either way.
            if (!result.Accepted) _log.Warning("ALIVE ledger: refused an operation (" + result.Outcome + "): " + result.Detail + ".");
            else if (result.Outcome == PostOutcome.Committed)
            {
                // Only a Committed outcome reaches Posted, so an accepted result with another
                // outcome tells nothing. A throwing listener is logged and swallowed, because the
                // money has already moved and the caller must still get the committed result.
                try { Posted?.Invoke(filled); }
                catch (Exception e) { _log.Failure("ALIVE ledger: telling the quests about a posting failed; the money moved all the same.", e); }
            }
            return result;
        }

        /// <summary>
        /// A player's wallets as they are first made: each ledger currency with a starting
        /// balance that the player holds no wallet of yet starts there, one row each.
        /// </summary>
        public void OpenWallets(string platformId)
        {
            var held = new HashSet<string>(_store.Wallets(platformId).Select(w => w.CurrencyId), StringComparer.Ordinal);
            foreach (CurrencyDefinition currency in LedgerCurrencies().Where(c => c.Ledger.StartingBalance.Minor != 0 && !held.Contains(c.Id.ToString())))
                Post(new[] { new LedgerPosting
                {
                    GroupId = Guid.NewGuid().ToString("D"), PlatformId = platformId, CurrencyId = currency.Id.ToString(),
                    DeltaMinor = currency.Ledger.StartingBalance.Minor, Reason = LedgerReason.StartingBalance, SourceKind = LedgerSourceKind.System
                } }, string.Empty);
        }

        /// <summary>
        /// The startup reconcile: every wallet that is not the sum of its
        /// ledger rows is repaired in one ledger row each, and reported.
        /// </summary>
        public ReconcileReport Reconcile()
        {
            // Any repair rows are stamped with this time.
            ReconcileReport report = _store.Reconcile(UnixMs());
            if (report.Balanced)
            {
                _log.Info("ALIVE ledger: " + report.WalletsChecked + " wallet(s), all balanced against the ledger.");
                return report;
            }
            _log.Failure("ALIVE ledger: " + report.Repaired.Count + " of " + report.WalletsChecked
                + " wallet(s) did not match the ledger and were corrected. Every correction is a ledger row; investigate before trusting the balances.", null);
            // Only the first ten discrepancies are logged, but the report holds every one.
            foreach (WalletDiscrepancy discrepancy in report.Repaired.Take(10))
                _log.Warning("ALIVE ledger: " + discrepancy.PlatformId + " held " + discrepancy.WalletMinor + " of " + discrepancy.CurrencyId
                    + " but the ledger adds up to " + discrepancy.LedgerMinor + ".");
            return report;
        }

        /// <summary>The stable name a posting's Reason is stored under.</summary>
        public static string ReasonName(LedgerReason reason) => reason switch
        {
            LedgerReason.ShopBuy        => "shop_buy",
            LedgerReason.ShopSell       => "shop_sell",
            LedgerReason.Barter         => "barter",
            LedgerReason.QuestReward    => "quest_reward",
            LedgerReason.AdminGrant     => "admin_grant",
            LedgerReason.Decay          => "decay",
            LedgerReason.Refund         => "refund",
            LedgerReason.Reconcile      => "reconcile",
            LedgerReason.StartingBalance => "starting_balance",
            LedgerReason.Deposit        => "deposit",
            LedgerReason.Withdrawal     => "withdrawal",
            LedgerReason.Penalty        => "penalty",
            LedgerReason.Effect         => "effect",
            _                           => throw new ArgumentOutOfRangeException(nameof(reason), reason, "Unknown ledger reason."),
        };

        private long UnixMs()
        {
            // SpecifyKind takes the clock's value as UTC whatever its Kind, so an unspecified time
            // is not shifted by the local offset during conversion.
            return new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        }
    }
}
