namespace ALIVE.Core.Content.Loading;

/// <summary>
/// What the game knows of prefabs, for the loader's checks. Null means the game cannot tell yet,
/// and the check is skipped.
/// </summary>
public interface IGamePrefabs
{
    bool? HasCreature(string prefab);

    bool? HasPrefab(string prefab);
}
