/*
 * Serializes the list of wanted pickups as a count of at most 64, followed by each item's uid,
 * prefab and quantity, and Read takes them back in that order.
 */
using System.Collections.Generic;

namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// 0xB3. Every pickup a character's open quests want: one entry per uid,
/// with its prefab and quantity.
/// </summary>
public sealed class QuestPickups : IWireMessage
{
    public ushort MessageType => 179;
    public const int MaxItems = 64;

    public IReadOnlyList<PickupItem> Items { get; init; } = System.Array.Empty<PickupItem>();

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new System.ArgumentNullException(nameof(writer));
        writer.WriteCount(Items.Count, MaxItems);
        foreach (PickupItem item in Items) item.Write(writer);
    }

    public static QuestPickups Read(WireReader r)
    {
        if (r is null) throw new System.ArgumentNullException(nameof(r));
        int n = r.ReadCount(MaxItems);
        var items = new PickupItem[n];
        for (int i = 0; i < n; i++) items[i] = PickupItem.Read(r);
        return new QuestPickups { Items = items };
    }
}

/// <summary>One wanted pickup: the prefab of its entry and how many.</summary>
public sealed class PickupItem
{
    /// <summary>
    /// The cap applies only when writing; Read accepts any u16 back, so a received Stack can be as
    /// high as 65535.
    /// </summary>
    public const int MaxStack = 9999;
    public string Uid { get; init; } = string.Empty;
    public string Prefab { get; init; } = string.Empty;
    public int Stack { get; init; }

    internal void Write(WireWriter w)
    {
        w.WriteString(Uid, 48);
        w.WriteString(Prefab, 64);
        // Clamping before the narrowing cast stops the value from wrapping: 12000 is sent as 9999
        // and -5 as 0, whereas 70000 cast directly to ushort would become 4464.
        w.WriteU16((ushort)System.Math.Max(0, System.Math.Min(MaxStack, Stack)));
    }

    internal static PickupItem Read(WireReader r) => new()
    {
        Uid = r.ReadString(48), Prefab = r.ReadString(64), Stack = r.ReadU16(),
    };
}
