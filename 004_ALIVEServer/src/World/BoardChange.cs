using ALIVE.Core.Content.Npcs;

namespace ALIVE.Server.World;

/// <summary>
/// What a board sets on an NPC.
/// </summary>
public sealed class BoardChange
{
	/// <summary>
	/// One shared instance with every property at its default, so SetPay is false.
	/// </summary>
	public static readonly BoardChange None = new();

	public string Name { get; init; }
	public string Land { get; init; }

	/// <summary>True only when the board had something to say about the rate, so an unsaid one leaves it alone.</summary>
	public bool SetPay { get; init; }

	public NpcBoardPay? Pay { get; init; }
	public string Notes { get; init; }
}
