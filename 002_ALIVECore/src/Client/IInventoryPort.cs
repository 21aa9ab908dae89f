using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client;

/// <summary>The player's pack as granted items arrive: is there room, and put them in.</summary>
public interface IInventoryPort
{
    bool Fits(IReadOnlyList<GrantItemView> items);

    bool Add(IReadOnlyList<GrantItemView> items, out string detail);

    string NameOf(string itemId);
}
