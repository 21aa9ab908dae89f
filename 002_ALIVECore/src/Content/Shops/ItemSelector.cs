namespace ALIVE.Core.Content.Shops
{
    /// <summary>
    /// How a stock entry says which items it means: a kind of selector and its value.
    /// </summary>
    public sealed class ItemSelector
    {
        internal ItemSelector(ItemSelectorKind kind, string value)
        {
            Kind = kind;
            Value = value;
        }

        /// <summary>
        /// One shared instance; AnyItem carries no value, so Value is null.
        /// </summary>
        public static ItemSelector Any { get; } =
            new ItemSelector(ItemSelectorKind.AnyItem, null);

        public ItemSelectorKind Kind { get; }
        public string Value { get; }
    }
}
