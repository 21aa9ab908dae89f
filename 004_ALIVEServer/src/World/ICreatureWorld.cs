namespace ALIVE.Server.World;

/// <summary>The game's creatures: spawned, found, removed, and who is near.</summary>
public interface ICreatureWorld
{
    bool Ready { get; }

    /// <summary>Whether the creature level mod is present.</summary>
    bool Cllc { get; }

    IReadOnlyList<string> CllcOff { get; }

    /// <summary>The uid of the spawned creature, or null with the refusal.</summary>
    string Spawn(CreatureSpawn spawn, out string refusal);

    IReadOnlyList<CreatureObject> Objects();

    void Remove(string uid);

    bool TryWhere(string uid, out double x, out double y, out double z);

    IReadOnlyList<PlayerAt> Players();

    bool NearbyClientsReady(double x, double y, double z, double metres);

    void SetWorldKey(string key);

    /// <summary>Null when it cannot be told.</summary>
    bool? IsDay();
}
