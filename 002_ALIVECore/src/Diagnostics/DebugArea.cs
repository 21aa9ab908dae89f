namespace ALIVE.Core.Diagnostics;

/// <summary>
/// The debug log's areas, one bit each, so a set of them is a mask (it travels as a u16).
/// The other names are the ones the server, plug-in and client give the same areas.
/// </summary>
[Flags]
public enum DebugArea
{
    None = 0,
    Npcs = 1,
    Quests = 2,
    Creatures = 4,
    Places = 8,
    Shops = 16,
    Publishing = 32,
    Messages = 64,
    /// <summary>Every area; a line written under it passes whenever anything is on.</summary>
    All = Npcs | Quests | Creatures | Places | Shops | Publishing | Messages,

    Nothing = None,
    Everything = All,
    Debug = All,
    Npc = Npcs,
    Life = Npcs,
    DayClock = Npcs,
    Personality = Npcs,
    Effects = Quests,
    Reputation = Quests,
    Fight = Creatures,
    Sentries = Creatures,
    LevelObject = Creatures,
    World = Places,
    Worlds = Places,
    Agree = Places,
    Economy = Shops,
    Content = Publishing,
    Web = Publishing,
    Network = Messages,
    Audit = Messages,
}
