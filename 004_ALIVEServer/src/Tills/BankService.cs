/*
 * Runs a banker NPC's counter, moving bankable currency between a player's ledger balance and
 * their pack. Handle checks the banker, the player's reach, the currency and the amount. A
 * withdrawal posts a negative ledger leg and then grants the item through GrantService. A deposit
 * asks TillPayments for the items and hands it the Deposited callback, which posts the credit only
 * once they arrive and sends the outcome through Push. Every reply is built by State, which reads
 * each currency's balance from the ledger again, and successful moves are written to the activity
 * store by Record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Economy;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Economy;
using ALIVE.Server.Rewards;
using ALIVE.Server.Shops;
using ALIVE.Server.World;

namespace ALIVE.Server.Tills
{
    /// <summary>
    /// What a banker offers. Deposits and withdrawals move a bankable
    /// currency item for item, to the unit, between the ledger and the
    /// player's own pack; each currency names its <c>bankItem</c>.
    /// </summary>
    public sealed class BankService
    {
        /// <summary>
        /// Given to GrantService.Give as the source of every withdrawal grant.
        /// </summary>
        public const string GrantSource = "bank";

        /// <summary>
        /// The user value passed to GrantService.Give for every withdrawal grant.
        /// </summary>
        private const byte BankGrantUser = 5;

        /// <summary>
        /// Inclusive upper bound on units per request; it also keeps the later (int) cast of the
        /// amount in range.
        /// </summary>
        private const long MaxAmount = 9999L;

        /// <summary>
        /// Used only from Deposited, whose result comes after Handle has returned; when it is
        /// unset, deposit outcomes are not sent to anyone.
        /// </summary>
        public Func<string, IWireMessage, int> Push { get; set; }

        private readonly LedgerService _ledger;
        private readonly GrantService _grants;
        private readonly NpcPlacements _placements;
        private readonly TillPayments _payments;
        private readonly IAliveStore _store;
        private readonly IAliveLog _log;
        private readonly IClock _clock;

        public BankService(LedgerService ledger, GrantService grants,
            NpcPlacements placements, TillPayments payments, IAliveStore store,
            IAliveLog log, IClock clock)
        {
            _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
            _grants = grants ?? throw new ArgumentNullException(nameof(grants));
            _placements = placements ?? throw new ArgumentNullException(nameof(placements));
            _payments = payments ?? throw new ArgumentNullException(nameof(payments));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>
        /// The currencies this service is willing to bank: those carrying the
        /// item that stands for them, ordered by id, at most sixteen.
        /// </summary>
        public IReadOnlyList<CurrencyDefinition> Currencies() =>
            _ledger.LedgerCurrencies()
                .Where(c => !string.IsNullOrEmpty(c.BankItem))
                .OrderBy(c => c.Envelope.Id.ToString(), StringComparer.Ordinal)
                .Take(16)
                .ToList();

        /// <summary>
        /// A null id is looked up as empty, and an unknown NPC counts as not a banker.
        /// </summary>
        public bool IsBanker(string npcId) => _placements.Npc(npcId ?? string.Empty)?.Banker == true;

        /// <summary>The banker's ledger, or a refusal.</summary>
        public BankState Open(string platformId, string npcId, out string refusal)
        {
            // Assigned first so the out value is empty on success.
            refusal = string.Empty;
            NpcDefinition npc = _placements.Npc(npcId ?? string.Empty);
            if (npc == null || !npc.Banker)
            {
                refusal = "They do not keep purses.";
                return null;
            }
            // Open only needs a yes or no, while Handle uses PlacementInReach because deposits
            // need the placement id.
            if (!_placements.InReach(platformId, npcId))
            {
                refusal = "You are too far away.";
                return null;
            }
            // Sequence 0, since opening answers no numbered request.
            return State(platformId, npc, seq: 0, ok: true, text: string.Empty);
        }

        /// <summary>
        /// Deposit or withdraw. A deposit asks for the item first and credits
        /// only on arrival. A withdrawal debits the ledger and then grants the
        /// item.
        /// </summary>
        public IWireMessage Handle(string platformId, BankRequest request, uint seq, string correlationId)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            NpcDefinition npc = _placements.Npc(request.NpcId);
            // A non-banker is a protocol error and throws, but being too far only returns a
            // refusal state below.
            if (npc == null || !npc.Banker)
            {
                throw new ShopRefusedException(ErrorCode.SHOP_CLOSED, "that NPC is not a banker");
            }
            NpcPlacementRecord at = _placements.PlacementInReach(platformId, request.NpcId);
            if (at == null)
            {
                return State(platformId, npc, seq, ok: false, text: "You are too far away.");
            }
            // Look re-sends the current balances without moving anything.
            if (request.Kind == BankRequestKind.Look)
            {
                return State(platformId, npc, seq, ok: true, text: string.Empty);
            }

            // Matching against Currencies() means a currency without a bank item, or one beyond
            // the first sixteen by id, is refused even if the ledger knows it.
            CurrencyDefinition currency = Currencies().FirstOrDefault(c =>
                string.Equals(c.Envelope.Id.ToString(), request.CurrencyId, StringComparison.Ordinal))
                ?? throw new ShopRefusedException(ErrorCode.QUOTE_STALE, "no bankable currency '" + request.CurrencyId + "'");
            // The range is checked before conversion, so 0, negatives and anything over 9999 never
            // reach the ledger.
            if (request.Amount < 1L || request.Amount > MaxAmount)
            {
                throw new ShopRefusedException(ErrorCode.CART_ERROR,
                    "move 1 to " + MaxAmount.ToString(CultureInfo.InvariantCulture));
            }
            // The unit count is scaled by the currency's decimals into Money, whose Minor value is
            // what both branches post; a failed conversion is refused.
            if (!CurrencyUnits.TryToMoney(request.Amount, currency.Decimals, out Money coin))
            {
                throw new ShopRefusedException(ErrorCode.CART_ERROR, "amount out of range");
            }
            string itemId = currency.BankItem;
            // Cannot overflow, because Amount was held to 1..9999 above.
            int n = (int)request.Amount;
            // For example, 1 gives "1 " plus the display name and 3 gives "3 " plus the plural
            // name.
            string what = n.ToString(CultureInfo.InvariantCulture) + " "
                + (n == 1 ? currency.Envelope.DisplayName : currency.PluralName);

            if (request.Kind == BankRequestKind.Withdraw)
            {
                // A fresh group id ties the debit to the grant, which receives the same id as its
                // reference.
                string group = Guid.NewGuid().ToString("D");
                PostResult posted = _ledger.Post(new[]
                {
                    Leg(group, platformId, currency, -coin.Minor, LedgerReason.BankWithdraw, npc),
                }, correlationId);
                // Any ledger refusal is reported as lacking the funds, and nothing is granted.
                if (!posted.Accepted)
                {
                    return State(platformId, npc, seq, ok: false, text: "You do not have " + what + " to take out.");
                }
                // The item is granted only after the debit was accepted.
                GrantRecord grant = _grants.Give(platformId, BankGrantUser, GrantSource, group,
                    "From your purse",
                    new[] { new GrantItem { Prefab = itemId, Count = n } });
                Record(platformId, "bank.withdraw", npc, currency, n, grant.GrantId, correlationId);
                return State(platformId, npc, seq, ok: true, text: "Here are " + what + ".");
            }

            // A single entry mapping the currency's bank item to the number of units asked for.
            var one = new Dictionary<string, int>(StringComparer.Ordinal) { [itemId] = n };
            // Ask returns either a pending request, with the callback to run later with whether
            // the items arrived, or null with a reason in failure.
            PaymentRequest later = _payments.Ask(platformId, at.PlacementId, one,
                "Deposit " + what,
                seq, arrived =>
                {
                    return Deposited(platformId, npc, currency, coin, n, what, arrived, correlationId);
                }, out string failure);
            // The cast gives both sides of ?? a common type, so a null request falls back to a
            // refusal state carrying the failure text.
            return (IWireMessage)later ?? State(platformId, npc, seq, ok: false, text: failure);
        }

        private bool Deposited(string platformId, NpcDefinition npc, CurrencyDefinition currency,
            Money coin, int amount, string what, bool arrived, string correlationId)
        {
            // Items that never arrived credit nothing; the player is told and false is returned to
            // the payment flow.
            if (!arrived)
            {
                Push?.Invoke(platformId, State(platformId, npc, 0,
                    ok: false, text: "The deposit never arrived. Anything of it that was taken from your pack is on its way back to you."));
                return false;
            }
            // The group id also serves as the activity reference, since a deposit has no grant id.
            string group = Guid.NewGuid().ToString("D");
            PostResult posted = _ledger.Post(new[] { Leg(group, platformId, currency, coin.Minor, LedgerReason.BankDeposit, npc) }, correlationId);
            // A refused credit, for example one past what the purse may hold, returns false, and
            // the message tells the player the items are coming back.
            if (!posted.Accepted)
            {
                Push?.Invoke(platformId, State(platformId, npc, 0,
                    ok: false, text: "Your purse cannot hold that much. The " + currency.PluralName
                        + " are on their way back to you."));
                return false;
            }
            Record(platformId, "bank.deposit", npc, currency, amount, group, correlationId);
            Push?.Invoke(platformId, State(platformId, npc, 0, ok: true, text: "Deposited " + what + "."));
            // True tells the payment flow that the deposit was credited.
            return true;
        }

        /// <summary>
        /// Builds a reply listing every bankable currency with its current balance, plus the
        /// outcome flag and message.
        /// </summary>
        private BankState State(string platformId, NpcDefinition npc, uint seq, bool ok, string text)
        {
            var state = new BankState
            {
                InReplyToSeq = seq,
                NpcId = npc.Envelope.Id.ToString(),
                Title = npc.Envelope.DisplayName + " — your purse",
                Accounts = Currencies().Select(c =>
                {
                    // Read from the ledger on each call, so every reply shows balances after the
                    // latest posting.
                    long balance = _ledger.Balance(platformId, c.Envelope.Id.ToString());
                    return new BankAccount
                    {
                        CurrencyId = c.Envelope.Id.ToString(),
                        Name = c.PluralName,
                        Item = c.BankItem ?? string.Empty,
                        Units = balance / 100L,
                        Label = ShopPricing.Show(balance, c.Decimals, c.Envelope.DisplayName, c.PluralName),
                    };
                }).ToList(),
                Ok = ok,
                Text = text,
            };
            // InReplyToSeq lets the client match the reply to its request; pushed deposit results
            // use 0.
            return state;
        }

        /// <summary>
        /// Builds one ledger posting whose source is the banker NPC; the sign of delta separates
        /// deposit from withdrawal.
        /// </summary>
        private static LedgerPosting Leg(string group, string platformId, CurrencyDefinition currency,
            long delta, LedgerReason reason, NpcDefinition npc) =>
            new LedgerPosting
            {
                GroupId = group,
                PlatformId = platformId,
                CurrencyId = currency.Envelope.Id.ToString(),
                DeltaMinor = delta,
                Reason = reason,
                SourceKind = LedgerSourceKind.Npc,
                SourceId = npc.Envelope.Id.ToString(),
            };

        private void Record(string platformId, string eventName, NpcDefinition npc,
            CurrencyDefinition currency, int amount, string reference, string correlationId)
        {
            // A failure to record is logged and swallowed, so a move already posted to the ledger
            // is not undone or reported as failed.
            try
            {
                // Detail holds the count, the bank item and the grant id or group id.
                _store.AppendActivity(new ActivityEntry
                {
                    AtUnixMs = new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
                    PlatformId = platformId,
                    Category = ActivityCategory.Ledger,
                    Event = eventName,
                    SubjectId = npc.Envelope.Id.ToString(),
                    SubjectSub = currency.Envelope.Id.ToString(),
                    Detail = amount.ToString(CultureInfo.InvariantCulture) + " " + currency.BankItem + "; " + reference,
                    Correlation = correlationId ?? string.Empty,
                });
            }
            catch (Exception exception)
            {
                _log.Failure("ALIVE bank: an event could not be recorded in the activity log.", exception);
            }
        }
    }
}
