namespace ALIVE.Core.Client;

/// <summary>
/// Where a <see cref="ClientSession"/> is in its life. The game client's names for the same
/// states are aliases.
/// </summary>
public enum ClientState
{
    /// <summary>Not started, or stopped.</summary>
    Idle,
    /// <summary>Hello sent; waiting for the server's challenge.</summary>
    AwaitChallenge,
    /// <summary>Attestation sent; waiting for the session to be ready.</summary>
    AwaitReady,
    Ready,
    /// <summary>The server refused this client.</summary>
    Denied,
    Closed,
    /// <summary>The server never answered the handshake: it runs no ALIVE.</summary>
    NoServerMod,

    New = Idle,
    Connecting = AwaitChallenge,
    Handshake = AwaitReady,
    Failed = Denied,
    TimedOut = NoServerMod,
}

/// <summary>The admin console's tabs, in the order its bar shows them.</summary>
public enum AdminTab
{
    Players,
    Quests,
    Log,
    Npcs,
    Creatures,
    Shops,
    Stories,
    Creator,
    Pictures,
    Test,
    Preferences,
    Debug,
}

/// <summary>Where a <see cref="PictureRun"/> is; zero is a run not yet started.</summary>
public enum PictureStage
{
    Asking = 1,
    Taking,
    Sending,
    Finished,
    Failed,

    Done = Finished,
    Refused = Failed,
}

/// <summary>
/// What a QuestUpdated says changed; travels as its byte. 1 is started and 2 updated, and the
/// notices take the same numbers.
/// </summary>
public enum QuestChange : byte
{
    Accepted = 1,
    Updated,
    StepComplete,
    Completed,
    Failed,
    Abandoned,
    Paused,
    Resumed,
    Removed,
}
