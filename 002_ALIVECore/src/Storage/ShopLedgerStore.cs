using System;
using System.Collections.Generic;

namespace ALIVE.Core.Storage
{
    /// <summary>One shop's durable stock for one entry, and when it was last restocked.</summary>
    public sealed class ShopStockRecord
    {
        public string ShopId { get; init; } = string.Empty;
        public string EntryId { get; init; } = string.Empty;
        public int Qty { get; init; }
        public long RestockedMs { get; init; }
    }

    /// <summary>One settled shop trade.</summary>
    public sealed class ShopTradeRecord
    {
        /// <summary>The grant id a trade carries when none was minted for it.</summary>
        public const string NoGrant = "-";

        public string TradeId { get; init; } = string.Empty;
        public string PlatformId { get; init; } = string.Empty;
        public string ShopId { get; init; } = string.Empty;
        public string NpcId { get; init; } = string.Empty;
        public ShopTradeKind Kind { get; init; }
        public string RefId { get; init; } = string.Empty;
        public int Qty { get; init; }
        public IReadOnlyList<ShopTradePart> Paid { get; init; } = Array.Empty<ShopTradePart>();
        public IReadOnlyList<ShopTradePart> Got { get; init; } = Array.Empty<ShopTradePart>();
        public long CreditBefore { get; init; }
        public long CreditAfter { get; init; }
        public long ValueVu { get; init; }
        /// <summary>
        /// Defaults to empty, not NoGrant, so an unset GrantId and "-" are different values.
        /// </summary>
        public string GrantId { get; init; } = string.Empty;
        public long AtMs { get; init; }
        /// <summary>
        /// Defaults to -1 rather than 0.
        /// </summary>
        public long GameDay { get; init; } = -1L;
    }

    /// <summary>One settled trade as it is to be committed: how many to take off a stock
    /// entry and what the player's credit should then read.</summary>
    public sealed class ShopCommit
    {
        /// <summary>
        /// Trade defaults to an empty record, so it is not null unless a caller sets it to null.
        /// </summary>
        public ShopTradeRecord Trade { get; init; } = new ShopTradeRecord();
        /// <summary>
        /// Neither StockTake nor CreditExpected is checked here; a zero or negative take is not
        /// rejected.
        /// </summary>
        public int StockTake { get; init; }
        public string StockEntryId { get; init; } = string.Empty;
        public long CreditExpected { get; init; }
        /// <summary>Activity entries produced by this commit.</summary>
        public IReadOnlyList<ActivityEntry> Activity { get; init; } = Array.Empty<ActivityEntry>();
    }

    /// <summary>Admin scan window for shop sold lines.</summary>
    public sealed class SellWindow
    {
        public long SinceMs { get; init; }
        /// <summary>
        /// Same -1 default as ShopTradeRecord.GameDay.
        /// </summary>
        public long FromGameDay { get; init; } = -1L;
    }

    /// <summary>One settled trade part: what it was and how much.</summary>
    public sealed class ShopTradePart
    {
        public byte Kind { get; init; }
        public string Id { get; init; } = string.Empty;
        /// <summary>
        /// A long, so one part's amount can exceed the int range used by trade and stock Qty.
        /// </summary>
        public long Amount { get; init; }
    }
}
