using System;

namespace ALIVE.Core.Economy;

/// <summary>
/// A sell-back curve; <see cref="RateBps"/> and <see cref="FloorBps"/> are parts of
/// 10 000. Values are clamped on construction.
/// </summary>
public sealed class SellDecay
{
    /// <summary>The whole price, in parts of 10 000.</summary>
    public const int MostBps = 10000;

    public SellDecay(int rateBps, int floorBps, int bucket)
    {
        // The rate is kept at least 1, so one decay step never takes the whole price. 20000
        // becomes 10000, and 0 becomes 1.
        RateBps = Math.Max(1, Math.Min(10000, rateBps));
        FloorBps = Math.Max(0, Math.Min(10000, floorBps));
        // A bucket of 0 or less becomes 1, so Bucket is never zero.
        Bucket = Math.Max(1, bucket);
    }

    /// <summary>How much of the price is kept per decay step, 1 to 10 000; 10 000 is no decay.</summary>
    public int RateBps { get; }

    /// <summary>The least that decay leaves of the price, 0 to 10 000.</summary>
    public int FloorBps { get; }

    /// <summary>How many of an item one decay step is worth, at least 1.</summary>
    public int Bucket { get; }

    /// <summary>Full price back, every time.</summary>
    public static SellDecay None { get; } = new(10000, 10000, 1);
}
