namespace ALIVE.Server.World;

/// <summary>The world's lockable objects, found by uid or by spot.</summary>
public interface IWorldObjects
{
    /// <summary>Whether the world's objects are loaded to be looked in.</summary>
    bool Ready { get; }

    LockableObject Find(string uid);

    /// <summary>The uid found at each spot, in order; null where nothing lies there.</summary>
    IReadOnlyList<string> FindAt(IReadOnlyList<LockableObject> spots);
}
