namespace ALIVE.Core.Content.Npcs
{
    /// <summary>
    /// A part of the day, in order from the morning; a day plan is indexed by it.
    /// </summary>
    public enum DayPart
    {
        Morning,
        Afternoon,
        Evening,
        Night,
    }

    /// <summary>
    /// What an NPC does with a part of its day, numbered from 1 in <see cref="DayParts.Activities"/>
    /// order. The client's names for them are aliases; TravelTo and Away are the server's own.
    /// </summary>
    public enum DayActivity
    {
        Stand = 1,
        Wander,
        Sit,
        Work,
        Sleep,
        Gather,
        /// <summary>Walks a route.</summary>
        Walk,
        /// <summary>On the way to somewhere else.</summary>
        TravelTo,
        /// <summary>Gone from the world for now.</summary>
        Away,

        Stands = Stand,
        Walks = Wander,
        Sits = Sit,
        Works = Work,
        Sleeps = Sleep,
        Gathers = Gather,
        Gardens = Walk,
        Route = Walk,
    }

    /// <summary>How an NPC's body behaves when it has no day plan of its own.</summary>
    public enum AiProfile
    {
        Stationary,
        LookAtPlayer,
        Wander,
        Patrol,
        Sit,

        Guard = LookAtPlayer,
    }

    /// <summary>
    /// Whether an NPC is a person or a thing that is used: a board, a hand-in, an object or a prop
    /// are all things.
    /// </summary>
    public enum NpcKind
    {
        Humanoid,
        Interactable,

        Person = Humanoid,
        Board = Interactable,
        Handin = Interactable,
        Object = Interactable,
        Prop = Interactable,
    }

    /// <summary>When a placed NPC comes back.</summary>
    public enum RespawnMode
    {
        Persistent,
        OnServerStart,
        Never,
    }

    /// <summary>How often an object's use effects run for one player.</summary>
    public enum OnUseRepeat
    {
        /// <summary>Only the first time.</summary>
        First,
        Every,
        /// <summary>Again after a cooldown.</summary>
        Wait,

        Once = First,
        Cooldown = Wait,
    }
}
