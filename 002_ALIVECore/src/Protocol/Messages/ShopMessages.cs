/*
 * Defines the shop's wire messages: buy, barter and sell requests, one result type shared by all
 * three trades, leaving a shop, choosing a payment source, and the sell offers and terms a
 * merchant shows. Each message's Write puts its fields in a fixed order and its static Read takes
 * them back in that same order, so the two must always change together. Integer counts are clamped
 * to the wire's unsigned width when written, and reads reject negative money or out-of-range basis
 * points with a WireException carrying FieldInvalid. ShopSellOffer and ShopSellView have no
 * message type of their own and only internal Write and Read methods.
 */
using System;
using System.Collections.Generic;
using ALIVE.Core.Economy;
using static System.Math;

namespace ALIVE.Core.Protocol.Messages;

/// <summary>Buy an item of a shop's stock.</summary>
public sealed class ShopBuyRequest : IWireMessage
{
    public const int MaxQty = 99;

    public string ShopId { get; init; } = string.Empty;
    public string NpcId { get; init; } = string.Empty;
    public string EntryId { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to one; Write sends it as a 16-bit value, so the wire carries only 0 to 65,535.
    /// </summary>
    public int Qty { get; init; } = 1;

    /// <summary>The Villars the buyer was shown, per stack.</summary>
    public IReadOnlyList<ShopCost> Quoted { get; init; } = Array.Empty<ShopCost>();

    /// <summary>The stock version the buyer was shown.</summary>
    public ulong Etag { get; init; }

    public ushort MessageType => MessageTypes.ShopBuyReq;

    /// <summary>
    /// Writes ShopId, NpcId, EntryId, Qty, Etag, then the quoted costs, in the order Read expects.
    /// EntryId is bounded by MaxLabel, while the two ids use MaxName.
    /// </summary>
    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteString(ShopId, WireText.MaxName);
        writer.WriteString(NpcId, WireText.MaxName);
        writer.WriteString(EntryId, WireText.MaxLabel);
        // Clamps before the cast so an out-of-range value cannot wrap: -5 goes out as 0, and
        // 70,000 goes out as 65,535.
        writer.WriteU16((ushort)Max(0, Min(ushort.MaxValue, Qty)));
        writer.WriteU64(Etag);
        ShopCost.WriteList(writer, Quoted);
    }

    /// <summary>
    /// Reads in exactly the order Write used. Qty comes from a 16-bit field, so a decoded request
    /// always has 0 to 65,535.
    /// </summary>
    public static ShopBuyRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new ShopBuyRequest
        {
            ShopId = r.ReadString(WireText.MaxName),
            NpcId = r.ReadString(WireText.MaxName),
            EntryId = r.ReadString(WireText.MaxLabel),
            Qty = r.ReadU16(),
            Etag = r.ReadU64(),
            Quoted = ShopCost.ReadList(r),
        };
    }
}

/// <summary>The outcome of a buy, a barter or a sale.  Which one is the wire type.</summary>
public sealed class ShopResult : IWireMessage
{
    /// <summary>
    /// Which of the three result opcodes this instance reports, fixed at construction.
    /// </summary>
    private readonly ushort _type;

    public ShopResult(ushort type)
    {
        // Any type other than the sell, barter or buy result throws, so a ShopResult can never
        // report an unrelated opcode.
        if (type != MessageTypes.ShopSellResult && type != MessageTypes.ShopBarterResult && type != MessageTypes.ShopBuyResult)
            throw new ArgumentOutOfRangeException(nameof(type));
        _type = type;
    }

    public uint InReplyToSeq { get; init; }
    public bool Ok { get; init; }
    public string ShopId { get; init; } = string.Empty;

    /// <summary>The entry that was bought, or the item that was sold.</summary>
    public string RefId { get; init; } = string.Empty;

    public int Qty { get; init; }

    /// <summary>What was handed over, for the buyer's banner.</summary>
    public IReadOnlyList<ShopCost> Paid { get; init; } = Array.Empty<ShopCost>();

    /// <summary>The bag the goods were granted into, empty when they spilled.</summary>
    public string GrantId { get; init; } = string.Empty;

    /// <summary>Why it failed, when it did.</summary>
    public string Text { get; init; } = string.Empty;

    public ushort MessageType => _type;

    /// <summary>
    /// Unlike the requests, each string here goes through WireText.Clip with the same limit that
    /// WriteString then enforces.
    /// </summary>
    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteU32(InReplyToSeq);
        writer.WriteBool(Ok);
        writer.WriteString(WireText.Clip(ShopId, WireText.MaxName), WireText.MaxName);
        writer.WriteString(WireText.Clip(RefId, WireText.MaxName), WireText.MaxName);
        // Same clamp as the requests: a negative Qty is sent as 0, and anything above 65,535 is
        // sent as 65,535.
        writer.WriteU16((ushort)Max(0, Min(ushort.MaxValue, Qty)));
        ShopCost.WriteList(writer, Paid);
        writer.WriteString(WireText.Clip(GrantId, WireText.MaxId), WireText.MaxId);
        writer.WriteString(WireText.Clip(Text, WireText.MaxText), WireText.MaxText);
    }

    /// <summary>
    /// Each reader pins the type, so a decoded result reports the opcode it was parsed under.
    /// </summary>
    public static ShopResult ReadBuy(WireReader r) => Read(r, MessageTypes.ShopBuyResult);
    public static ShopResult ReadBarter(WireReader r) => Read(r, MessageTypes.ShopBarterResult);
    public static ShopResult ReadSell(WireReader r) => Read(r, MessageTypes.ShopSellResult);

    /// <summary>
    /// The field order must match Write: sequence, flag, shop, reference, quantity, paid list,
    /// grant bag, text. GrantId is bounded by MaxId and Text by MaxText.
    /// </summary>
    private static ShopResult Read(WireReader r, ushort type)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new ShopResult(type)
        {
            InReplyToSeq = r.ReadU32(),
            Ok = r.ReadBool(),
            ShopId = r.ReadString(WireText.MaxName),
            RefId = r.ReadString(WireText.MaxName),
            Qty = r.ReadU16(),
            Paid = ShopCost.ReadList(r),
            GrantId = r.ReadString(WireText.MaxId),
            Text = r.ReadString(WireText.MaxText),
        };
    }
}

/// <summary>Work an exchange's recipe, as wide as its terms allow.</summary>
public sealed class ShopBarterRequest : IWireMessage
{
    public const int MaxMultiplier = 20;

    public string ShopId { get; init; } = string.Empty;
    public string NpcId { get; init; } = string.Empty;
    public string RecipeId { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to one; like Qty, it is clamped to 0 to 65,535 on the wire.
    /// </summary>
    public int Multiplier { get; init; } = 1;

    public IReadOnlyList<ShopCost> Quoted { get; init; } = Array.Empty<ShopCost>();
    public ulong Etag { get; init; }

    public ushort MessageType => MessageTypes.ShopBarterReq;

    /// <summary>
    /// Same layout as the buy request, except that RecipeId is bounded by MaxName rather than
    /// MaxLabel.
    /// </summary>
    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteString(ShopId, WireText.MaxName);
        writer.WriteString(NpcId, WireText.MaxName);
        writer.WriteString(RecipeId, WireText.MaxName);
        writer.WriteU16((ushort)Max(0, Min(ushort.MaxValue, Multiplier)));
        writer.WriteU64(Etag);
        ShopCost.WriteList(writer, Quoted);
    }

    /// <summary>
    /// Mirrors Write field for field, so a change to one needs the same change to the other.
    /// </summary>
    public static ShopBarterRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new ShopBarterRequest
        {
            ShopId = r.ReadString(WireText.MaxName),
            NpcId = r.ReadString(WireText.MaxName),
            RecipeId = r.ReadString(WireText.MaxName),
            Multiplier = r.ReadU16(),
            Etag = r.ReadU64(),
            Quoted = ShopCost.ReadList(r),
        };
    }
}

/// <summary>Leave a shop.</summary>
public sealed class ShopClose : IWireMessage
{
    public string ShopId { get; init; } = string.Empty;

    public ushort MessageType => MessageTypes.ShopClose;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteString(ShopId, WireText.MaxName);
    }

    /// <summary>
    /// The body is just the shop id, so nothing beyond it may follow.
    /// </summary>
    public static ShopClose Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new ShopClose { ShopId = r.ReadString(WireText.MaxName) };
    }
}

/// <summary>Where a buyer's payments come from: carried coin, or the account.</summary>
public sealed class ShopPayPreference : IWireMessage
{
    /// <summary>
    /// True asks for payment from the account, false from carried coin; it goes over the wire as a
    /// single boolean.
    /// </summary>
    public bool FromBank { get; init; }

    public ushort MessageType => MessageTypes.ShopPayPref;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteBool(FromBank);
    }

    public static ShopPayPreference Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new ShopPayPreference { FromBank = r.ReadBool() };
    }
}

/// <summary>Sell trade-ins to a merchant.</summary>
public sealed class ShopSellRequest : IWireMessage
{
    public string ShopId { get; init; } = string.Empty;

    public string NpcId { get; init; } = string.Empty;

    public string ItemId { get; init; } = string.Empty;

    public int Qty { get; init; } = 1;

    public ulong Etag { get; init; }

    /// <summary>The whole payment the seller was shown, what the merchant pays per stack times how many would go.</summary>
    public long QuotedVu { get; init; }

    public ushort MessageType => MessageTypes.ShopSellReq;

    /// <summary>
    /// Unlike the buy and barter requests, this one carries a single total rather than a list of
    /// costs, written as a signed 64-bit value after the etag.
    /// </summary>
    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));

        writer.WriteString(ShopId, WireText.MaxName);
        writer.WriteString(NpcId, WireText.MaxName);
        writer.WriteString(ItemId, WireText.MaxName);
        writer.WriteU16((ushort)Max(0, Min(ushort.MaxValue, Qty)));
        writer.WriteU64(Etag);
        writer.WriteI64(QuotedVu);
    }

    /// <summary>
    /// Reads every field before checking any of them, so a negative total fails only after the
    /// whole body has been consumed.
    /// </summary>
    public static ShopSellRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));

        var message = new ShopSellRequest
        {
            ShopId = r.ReadString(WireText.MaxName),
            NpcId = r.ReadString(WireText.MaxName),
            ItemId = r.ReadString(WireText.MaxName),
            Qty = r.ReadU16(),
            Etag = r.ReadU64(),
            QuotedVu = r.ReadI64(),
        };
        // Rejects a negative quoted payment with FieldInvalid, since a payment can only run from
        // zero upward.
        if (message.QuotedVu < 0) throw new WireException(ErrorCode.FieldInvalid,
            "A payment cannot be negative.");
        return message;
    }
}

/// <summary>What a merchant pays for one kind of trade-in.</summary>
public sealed class ShopSellOffer
{
    public string ItemId { get; init; } = string.Empty;

    /// <summary>The value a trade-in is reckoned at, in millionths of a Villar.</summary>
    public long UnitVu { get; init; }

    /// <summary>Of that value the merchant will pay, in basis points.</summary>
    public int RateBps { get; init; }

    /// <summary>How many of this kind have already gone.</summary>
    public int Sold { get; init; }

    /// <summary>How many more would go at this rate.</summary>
    public int Left { get; init; }

    public string Unit { get; init; } = string.Empty;

    public string Units { get; init; } = string.Empty;

    /// <summary>
    /// Clamps RateBps to 0 through SellDecay.MostBps and turns negative Sold and Left into 0 before
    /// the unsigned cast. UnitVu is written as it stands.
    /// </summary>
    internal void Write(WireWriter w)
    {
        w.WriteString(WireText.Clip(ItemId, WireText.MaxName), WireText.MaxName);
        w.WriteI64(UnitVu);
        w.WriteU16((ushort)Max(0, Min(SellDecay.MostBps, RateBps)));
        w.WriteU32((uint)Max(0, Sold));
        w.WriteU32((uint)Max(0, Left));
        w.WriteString(WireText.Clip(Unit, WireText.MaxLabel), WireText.MaxLabel);
        w.WriteString(WireText.Clip(Units, WireText.MaxLabel), WireText.MaxLabel);
    }

    /// <summary>
    /// Rejects a negative value or a rate above SellDecay.MostBps. Sold and Left arrive as unsigned
    /// 32-bit numbers and are capped at int.MaxValue, so 3,000,000,000 decodes as 2,147,483,647
    /// rather than going negative.
    /// </summary>
    internal static ShopSellOffer Read(WireReader r)
    {
        string id = r.ReadString(WireText.MaxName);
        long unit = r.ReadI64();
        if (unit < 0) throw new WireException(ErrorCode.FieldInvalid, "An item's value cannot be negative.");
        int rate = r.ReadU16();
        if (rate > SellDecay.MostBps) throw new WireException(ErrorCode.FieldInvalid,
            "A merchant's share is at most the whole value.");
        uint sold = r.ReadU32();
        uint left = r.ReadU32();
        string unitName = r.ReadString(WireText.MaxLabel);
        string unitsName = r.ReadString(WireText.MaxLabel);
        return new ShopSellOffer
        {
            ItemId = id,
            UnitVu = unit,
            RateBps = rate,
            Sold = (int)Math.Min(int.MaxValue, sold),
            Left = (int)Math.Min(int.MaxValue, left),
            Unit = unitName,
            Units = unitsName,
        };
    }
}

/// <summary>What a merchant buys, and on what terms this seller may sell.</summary>
public sealed class ShopSellView
{
    /// <summary>Most offers one view carries.</summary>
    public const int MaxOffers = 160;

    public IReadOnlyList<ShopSellOffer> Offers { get; init; } = Array.Empty<ShopSellOffer>();

    /// <summary>
    /// Terms default to the full SellDecay.MostBps and a bucket of one, which is the smallest value
    /// Write and Read accept for the bucket.
    /// </summary>
    public int DecayRateBps { get; init; } = SellDecay.MostBps;
    public int DecayFloorBps { get; init; } = SellDecay.MostBps;
    public int DecayBucket { get; init; } = 1;
    public int ProvenanceBps { get; init; } = SellDecay.MostBps;

    /// <summary>
    /// Builds a new SellDecay from the three decay fields on each access.
    /// </summary>
    public SellDecay Decay => new(DecayRateBps, DecayFloorBps, DecayBucket);

    public string Refusal { get; init; } = string.Empty;

    public string Unit { get; init; } = string.Empty;

    public string Units { get; init; } = string.Empty;

    /// <summary>What a seller may yet take this day.</summary>
    public long CapLeft { get; init; }

    /// <summary>What the merchant can still afford this day.</summary>
    public long BudgetLeft { get; init; }

    /// <summary>
    /// The order is units, limits, the four terms, refusal, then the offers. The clamps here keep
    /// the rate at 1 or more and the bucket from 1 to 65,535, and they keep every basis-point term
    /// within MostBps. Refusal is bounded by MaxOffers, 160.
    /// </summary>
    internal void Write(WireWriter w)
    {
        w.WriteString(WireText.Clip(Unit, WireText.MaxLabel), WireText.MaxLabel);
        w.WriteString(WireText.Clip(Units, WireText.MaxLabel), WireText.MaxLabel);
        w.WriteI64(Max(0L, CapLeft));
        w.WriteI64(Max(0L, BudgetLeft));
        w.WriteU16((ushort)Max(1, Min(SellDecay.MostBps, DecayRateBps)));
        w.WriteU16((ushort)Max(0, Min(SellDecay.MostBps, DecayFloorBps)));
        w.WriteU16((ushort)Max(1, Min(ushort.MaxValue, DecayBucket)));
        w.WriteU16((ushort)Max(0, Min(SellDecay.MostBps, ProvenanceBps)));
        w.WriteString(WireText.Clip(Refusal, MaxOffers), MaxOffers);
        // The count is written before the offers and bounded by MaxOffers, so at most 160 follow.
        w.WriteCount(Offers.Count, MaxOffers);
        foreach (var offer in Offers) offer.Write(w);
    }

    /// <summary>
    /// The range checks here accept every term that Write's clamps can produce, so a view from
    /// Write gets past them. A negative UnitVu in an offer still fails in ShopSellOffer.Read.
    /// </summary>
    internal static ShopSellView Read(WireReader r)
    {
        string unit = r.ReadString(WireText.MaxLabel);
        string units = r.ReadString(WireText.MaxLabel);
        long cap = r.ReadI64();
        long budget = r.ReadI64();
        if (cap < 0 || budget < 0)
            throw new WireException(ErrorCode.FieldInvalid, "A selling limit cannot be negative.");
        int rate = r.ReadU16();
        int floor = r.ReadU16();
        int bucket = r.ReadU16();
        int provenance = r.ReadU16();
        if (rate < 1 || rate > SellDecay.MostBps || floor > SellDecay.MostBps || bucket < 1 ||
            provenance > SellDecay.MostBps)
            throw new WireException(ErrorCode.FieldInvalid, "The selling terms are out of range.");
        string refusal = r.ReadString(MaxOffers);
        // ReadCount bounds the count by MaxOffers before the list is allocated, so a hostile count
        // cannot force a large allocation.
        int count = r.ReadCount(MaxOffers);
        var offers = new List<ShopSellOffer>(count);
        for (int i = 0; i < count; i++) offers.Add(ShopSellOffer.Read(r));
        return new ShopSellView
        {
            Unit = unit,
            Units = units,
            CapLeft = cap,
            BudgetLeft = budget,
            DecayRateBps = rate,
            DecayFloorBps = floor,
            DecayBucket = bucket,
            ProvenanceBps = provenance,
            Refusal = refusal,
            Offers = offers,
        };
    }
}
