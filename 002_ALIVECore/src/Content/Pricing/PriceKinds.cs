namespace ALIVE.Core.Content.Pricing
{
    /// <summary>What a price rule does to a price.</summary>
    public enum PriceOp
    {
        Multiply,
        Add,
        Set,
        /// <summary>At most the value.</summary>
        Min,
        /// <summary>At least the value.</summary>
        Max,

        Markup = Multiply,
        Flat = Add,
        Cap = Min,
        Floor = Max,
    }

    /// <summary>Which prices a rule touches: what players buy, what they sell, or both.</summary>
    public enum PriceDirection
    {
        Buy,
        Sell,
        Both,
    }

    /// <summary>How a rule combines with others of its group.</summary>
    public enum PriceStacking
    {
        /// <summary>Always applies.</summary>
        Stack,
        /// <summary>Only the highest-priority rule of the group.</summary>
        HighestOnly,
        /// <summary>Only the rule of the group best for the customer.</summary>
        ExclusiveGroup,

        Specific = Stack,
        Best = HighestOnly,
        Exclusive = ExclusiveGroup,
    }
}
