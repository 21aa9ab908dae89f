namespace ALIVE.Core.Content.Shops;

/// <summary>What a merchant buys from players.</summary>
public enum SellMode
{
    /// <summary>Not chosen: nothing.</summary>
    Unset,
    /// <summary>By allow and deny selectors alone.</summary>
    Selectors,
    /// <summary>What drops in a biome.</summary>
    Biome,
    /// <summary>The items listed.</summary>
    Items,

    None = Unset,
    BiomeItems = Biome,
    SpecificItems = Items,
}

/// <summary>Where a shop entry's stock comes from.</summary>
public enum StockMode
{
    Infinite,
    /// <summary>A count that runs down and restocks.</summary>
    Limited,
    /// <summary>Whatever a container in the world holds.</summary>
    Container,

    Capped = Limited,
    External = Container,
}

/// <summary>When a shop's limited stock comes back.</summary>
public enum RestockMode
{
    Interval,
    Daily,
    Never,
    Manual,
}

/// <summary>The window a per-player entry limit counts over.</summary>
public enum EntryLimitWindow
{
    Day,
    Ever,
    /// <summary>Until the entry next restocks.</summary>
    Restock,

    Daily = Day,
    ResetWindow = Restock,
}

/// <summary>Which clock a limit's days are counted on.</summary>
public enum LimitClock
{
    Game,
    Real,

    GameDay = Game,
}

/// <summary>What an item selector matches on.</summary>
public enum ItemSelectorKind
{
    Prefab,
    PrefabPrefix,
    Tag,
    ItemType,
    AnyItem,

    Exact = Prefab,
    Prefix = PrefabPrefix,
    Type = ItemType,
    All = AnyItem,
}
