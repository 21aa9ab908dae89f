namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// What an <see cref="AdminSpawnerPlaceRequest"/> does. Travels as one byte, and Remove must stay
/// the highest value.
/// </summary>
public enum SpawnerPlaceAction : byte
{
    /// <summary>Put a spawner down where the admin stands.</summary>
    PlaceHere,
    /// <summary>Put a spawner down at the request's spot.</summary>
    PlaceAt,
    Move,
    Remove,

    AddHere = PlaceHere,
    Add = PlaceAt,
}
