namespace ALIVE.Core.Client;

/// <summary>The grant ids already delivered, so a grant sent again is not given twice.</summary>
public interface IDeliveredSet
{
    bool Contains(string grantId);

    void Add(string grantId);
}
