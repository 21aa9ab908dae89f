namespace ALIVE.Core.Places;

/// <summary>
/// Which kind of creature a place's rules are asked about. The client and plug-in name the same
/// kinds their own way: a hostile monster, a wild animal, a tamed or summoned one.
/// </summary>
public enum CreatureKind
{
    /// <summary>Not a creature the rules apply to: a player, a boss, one of ALIVE's own.</summary>
    Unknown,
    Hostile,
    Wild,
    Tame,

    None = Unknown,
    Creature = Hostile,
    Monster = Hostile,
    Animal = Wild,
}

/// <summary>What a protected lock says to someone trying to open it.</summary>
public enum LockAnswer
{
    Open,
    Shut,
    /// <summary>Opens once the asked items are handed over.</summary>
    HandOver,
}
