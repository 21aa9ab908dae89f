using System;

namespace ALIVE.Server.Adapter;

/// <summary>
/// The locations where a boss is called up - an altar, or the lair under a dungeon's entrance - and which boss it is.
/// The boss is named the way the game names it, so the map reads "The Elder's altar" in the server's language.
/// </summary>
internal static class BossAltars
{
    /// <summary>
    /// Location prefabs by the start of their name (the game numbers some of them), with the boss's prefab and what the
    /// place is to it.
    /// </summary>
    private static readonly (string Location, string Boss, string Place)[] Altars =
    {
        ("Eikthyrnir", "Eikthyr", "altar"), ("GDKing", "gd_king", "altar"), ("Bonemass", "Bonemass", "altar"),
        ("Dragonqueen", "Dragon", "altar"), ("GoblinKing", "GoblinKing", "altar"),
        ("Mistlands_DvergrBossEntrance", "SeekerQueen", "lair"), ("FaderLocation", "Fader", "altar"),
    };

    /// <summary>The boss's prefab, or "" when the location calls up no boss.</summary>
    internal static string BossOf(string locationPrefab)
    {
        foreach (var (location, boss, _) in Altars)
            if ((locationPrefab ?? string.Empty).StartsWith(location, StringComparison.Ordinal)) return boss;
        return string.Empty;
    }

    /// <summary>
    /// "(boss)'s altar" with the boss's name in the game, or "" when the location calls up no boss or the game does not
    /// know the boss, and the map's own names are used.
    /// </summary>
    internal static string LabelOf(string locationPrefab)
    {
        foreach (var (location, boss, place) in Altars)
        {
            if (!(locationPrefab ?? string.Empty).StartsWith(location, StringComparison.Ordinal)) continue;
            // ThingName gives the prefab back when the scene has no such character.
            var name = GameCatalog.ThingName(boss);
            return name.Length == 0 || string.Equals(name, boss, StringComparison.Ordinal) ? string.Empty : name + "'s " + place;
        }
        return string.Empty;
    }
}
