namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// Which creatures an <see cref="AdminCreatureClearRequest"/> takes out. Travels as one byte, and
/// CurrentMap must stay the highest value.
/// </summary>
public enum CreatureClearScope : byte
{
    /// <summary>The ones this admin spawned by hand.</summary>
    MineOnly,
    /// <summary>The ones one spawner placement made.</summary>
    SpawnerPlacement,
    /// <summary>Every ALIVE creature.</summary>
    Everything,
    CurrentMap,

    Mine = MineOnly,
    OneSpawner = SpawnerPlacement,
    Place = SpawnerPlacement,
    EveryAlive = Everything,
}
