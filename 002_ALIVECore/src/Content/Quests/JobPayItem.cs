using System;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Quests;

/// <summary>
/// One rolled story-pay item: an amount of one registered SB item, at a bounded quality.
/// </summary>
public sealed class JobPayItem
{
    public const int MaxCount = 9999;
    public const int MaxQuality = 4;

    /// <summary>Item prefab id.</summary>
    public string Prefab { get; init; } = string.Empty;

    /// <summary>Item amount.</summary>
    public int Count { get; init; } = 1;

    /// <summary>Zero means ordinary quality.</summary>
    public int Quality { get; init; }

    /// <summary>Wire form: <c>{p,n}</c>, plus <c>{q}</c> only above quality zero.</summary>
    public JObject ToJson()
    {
        var o = new JObject { ["p"] = Prefab, ["n"] = Count };
        if (Quality > 0) o["q"] = Quality;
        return o;
    }

    /// <summary>
    /// Returns null unless this is an object with a non-empty string "p". Count is clamped to
    /// 1..9999 and quality to 0..4.
    /// </summary>
    public static JobPayItem FromJson(JToken token)
    {
        if (!(token is JObject o)) return null;
        if (!(o["p"] is JValue prefab) || prefab.Type != JTokenType.String) return null;
        var id = (string)prefab ?? string.Empty;
        if (id.Length == 0) return null;
        return new JobPayItem
        {
            Prefab = id,
            Count = Math.Max(1, Math.Min(MaxCount, Whole(o["n"], 1))),
            Quality = Math.Max(0, Math.Min(MaxQuality, Whole(o["q"], 0))),
        };
    }

    /// <summary>
    /// Only integer tokens count, so 3.0 or "3" gives the fallback. A value outside int range also
    /// gives the fallback rather than being clamped: a count of 10000000000 reads as 1, not 9999.
    /// </summary>
    private static int Whole(JToken token, int fallback)
    {
        if (token is JValue v && v.Type == JTokenType.Integer)
        {
            long? number = v.Value is long l ? l : v.Value is int i ? i : (long?)null;
            if (number is long n && n >= int.MinValue && n <= int.MaxValue)
                return (int)n;
        }
        return fallback;
    }
}
