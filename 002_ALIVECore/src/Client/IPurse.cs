namespace ALIVE.Core.Client;

/// <summary>The items a player carries, as a shop, bank or board counts and takes them.</summary>
public interface IPurse
{
    int Count(string itemId);

    bool Remove(string itemId, int count, out string detail);

    string NameOf(string itemId);
}
