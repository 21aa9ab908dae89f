using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client;

/// <summary>A till the player pays into: its revision, what the player carries, and the payment.</summary>
public interface ITillSlot
{
    /// <summary>The till's data revision; null when this client does not know the till.</summary>
    uint? RevisionOf(long tillUser, uint tillId);

    int Carried(string itemId);

    bool PayInto(long tillUser, uint tillId, IReadOnlyList<ShopCost> items,
        out string detail, out IReadOnlyList<ShopCost> marked);
}
