namespace ALIVE.Core.Storage
{
    /// <summary>
    /// Why a posting moved money. Stored by name at the value's index (1 shop_buy ... 13 effect);
    /// 0 is no reason and is refused. The other names are the ones the server's callers use.
    /// </summary>
    public enum LedgerReason
    {
        ShopBuy = 1,
        ShopSell,
        Barter,
        QuestReward,
        AdminGrant,
        Decay,
        Refund,
        Reconcile,
        StartingBalance,
        Deposit,
        Withdrawal,
        Penalty,
        Effect,

        Purchase = ShopBuy,
        Sale = ShopSell,
        SaleToShop = ShopSell,
        TradeRecipe = Barter,
        Transaction = Barter,
        Adjustment = Refund,
        StorageReconcile = Reconcile,
        BankDeposit = Deposit,
        BankWithdraw = Withdrawal,
        QuestFailure = Penalty,
        Fee = Penalty,
        CurrencyTransfer = Effect,
    }

    /// <summary>
    /// Where a posting came from. Stored by name at the value's index (1 shop, 2 quest,
    /// 3 trade_recipe, 4 admin, 5 system, 6 bank); 0 is stored empty.
    /// </summary>
    public enum LedgerSourceKind
    {
        /// <summary>An NPC's conversation, which has no source name of its own.</summary>
        NpcDialogue = 0,
        Shop,
        Quest,
        Trade,
        System = 5,
        /// <summary>An NPC's bank; stored as "bank".</summary>
        Npc = 6,
    }

    /// <summary>How a post ended.</summary>
    public enum PostOutcome
    {
        Posted,
        /// <summary>The same group was posted before; nothing changed.</summary>
        AlreadyPosted,
        UnknownCurrency,
        UnknownPlayer,
        InsufficientFunds,
        /// <summary>A balance would leave its bounds or overflow.</summary>
        BoundExceeded,

        Ok = Posted,
        Committed = Posted,
        Duplicate = AlreadyPosted,
        Unchanged = AlreadyPosted,
        Insufficient = InsufficientFunds,
        Overflow = BoundExceeded,
    }

    /// <summary>Where a grant is on its way to the player; stored as its number.</summary>
    public enum GrantState
    {
        Queued,
        Delivering,
        Delivered,
        Stalled,
        Expired,
        Mailbox,
    }

    /// <summary>What a shop trade was; stored as its number.</summary>
    public enum ShopTradeKind
    {
        Buy,
        Sell,
        Barter,
        Withdrawal,
    }

    /// <summary>How a committed shop trade ended.</summary>
    public enum ShopCommitOutcome
    {
        Applied,
        OutOfStock,
        CreditChanged,

        Committed = Applied,
        SoldOut = OutOfStock,
    }

    /// <summary>How a <see cref="PlayerQuery"/>'s text is matched.</summary>
    public enum PlayerQueryKind
    {
        NamePrefix,
        /// <summary>The platform id itself, or its alternate spelling.</summary>
        ExactId,
        /// <summary>No text: the players the server knows.</summary>
        Recent,

        Name = NamePrefix,
        PlatformId = ExactId,
    }

    /// <summary>
    /// An activity row's category. Stored by name at the value's index (session, shop, quest,
    /// dialogue, economy, admin, anticheat, npc), and searched as bit (1 &lt;&lt; value).
    /// </summary>
    public enum ActivityCategory
    {
        Session,
        Shop,
        Quest,
        Dialogue,
        Ledger,
        Admin,
        Security,
        SocialEmote,

        Quests = Quest,
    }

    /// <summary>How an activity search matches its text; travels as the request's filter mode 0-3.</summary>
    public enum TextMatch
    {
        None,
        ExactEvent,
        EventPrefix,
        Contains,
    }

    /// <summary>Who or what wrote an audit row; stored by its name in lower case.</summary>
    public enum AuditTier
    {
        Server,
        Admin,
        SuperAdmin,
        ServerAdmin,
        Administrative,
        Consequential,
        Attempt,

        AdminSuper = SuperAdmin,
    }

    /// <summary>Where a held operation stands; stored by name (pending, approved, rejected, expired, applied).</summary>
    public enum PendingOpState
    {
        Pending,
        Approved,
        Denied,
        Expired,
        Applied,
    }

    /// <summary>How deciding a held operation ended.</summary>
    public enum DecideOutcome
    {
        Decided,
        NotFound,
        AlreadyDecided,
        SelfApproval,
        Expired,

        Missing = NotFound,
        Denied = SelfApproval,
    }
}
