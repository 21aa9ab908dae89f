using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Server.World;

public sealed partial class NpcPlacements
{
    /// <summary>
    /// A placement's object id is this plus its placement id: the villagers' half of the board
    /// ids, the same base the board messages test against.
    /// </summary>
    public const long ObjectIdBase = BoardState.VillagerBase;
}
