using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Ids;

namespace ALIVE.Core.Content.Trades
{
    /// <summary>
    /// One side of a barter: <c>1 x DeerHide</c> or <c>1,000 x stone coin</c>.
    /// </summary>
    public sealed class TradeComponent
    {
        /// <summary>
        /// Private: the two factories are the only way in. So a component is either an item (Item
        /// set, Currency null, Amount 0) or a currency (Item null, Count 0, Consume true).
        /// </summary>
        private TradeComponent(string item, int count, int? qualityMin, double? durabilityMin,
            bool consume, AliveId? currency, long amount)
        {
            Item = item;
            Count = count;
            QualityMin = qualityMin;
            DurabilityMin = durabilityMin;
            Consume = consume;
            Currency = currency;
            Amount = amount;
        }

        /// <summary>
        /// Relies on Item being non-null for every item component. The reader returns no component
        /// when the item name failed to read.
        /// </summary>
        public bool IsItem { get { return Item != null; } }

        public string Item { get; }
        public int Count { get; }
        public int? QualityMin { get; }
        public double? DurabilityMin { get; }

        /// <summary>
        /// Always true for currency components and for outputs built by the reader; only an input
        /// item can be false.
        /// </summary>
        public bool Consume { get; }

        public AliveId? Currency { get; }
        public long Amount { get; }

        internal static TradeComponent ForItem(
            string item, int count, int? qualityMin, double? durabilityMin, bool consume)
        {
            // default for AliveId? is null, so an item component carries no currency.
            return new TradeComponent(item, count, qualityMin, durabilityMin, consume,
                default, 0L);
        }

        internal static TradeComponent ForCurrency(AliveId currency, long amount)
        {
            // Currency is always consumed: there is no "give me stone coin and I might not
            // take it" in a transaction that has to be exact.
            return new TradeComponent(null, 0, null, null, consume: true, currency, amount);
        }
    }

    /// <summary>
    /// How often a barter may happen, and when the count starts again: a count, a window
    /// and the clock that window follows.
    /// </summary>
    public sealed class TradeLimit
    {
        internal TradeLimit(int count, TradeLimitWindow window, Shops.LimitClock clock)
        {
            Count = count;
            Window = window;
            Clock = clock;
        }

        public int Count { get; }
        public TradeLimitWindow Window { get; }
        public Shops.LimitClock Clock { get; }
    }

    /// <summary>
    /// One merchant-window barter: items or a named currency in, items or a currency out.
    /// </summary>
    public sealed class TradeRecipe : ContentDefinition
    {
        internal TradeRecipe(ContentEnvelope envelope, string description,
            IReadOnlyList<TradeComponent> inputs, IReadOnlyList<TradeComponent> outputs,
            Condition requirements, string requirementHint,
            TradeLimit limit, int cooldownSeconds,
            IReadOnlyList<AliveId> availableAt, int displayOrder)
            : base(envelope)
        {
            Description = description;
            Inputs = inputs;
            Outputs = outputs;
            Requirements = requirements;
            RequirementHint = requirementHint;
            Limit = limit;
            CooldownSeconds = cooldownSeconds;
            AvailableAt = availableAt;
            DisplayOrder = displayOrder;
        }

        public string Description { get; }

        /// <summary>
        /// What is removed. Never empty, and never consumed by nothing: a recipe may not
        /// give items away for ever.
        /// </summary>
        public IReadOnlyList<TradeComponent> Inputs { get; }

        /// <summary>What the player receives.</summary>
        public IReadOnlyList<TradeComponent> Outputs { get; }

        public Condition Requirements { get; }
        public string RequirementHint { get; }

        /// <summary>
        /// Null when the file sets no limit.
        /// </summary>
        public TradeLimit Limit { get; }

        /// <summary>
        /// Seconds between uses. Separate from the daily count rather than a mode of it,
        /// because "four times a day" and "once every eight hours" are both reasonable and
        /// choosing between them should not be a validation error.
        /// </summary>
        public int CooldownSeconds { get; }

        /// <summary>
        /// The merchants that offer this barter.
        ///
        /// Kind-checked at load: a recipe pointed at a dialogue is a dangling reference.
        /// </summary>
        public IReadOnlyList<AliveId> AvailableAt { get; }

        /// <summary>
        /// Between -100,000 and 100,000 as read, and 0 when absent.
        /// </summary>
        public int DisplayOrder { get; }
    }
}
