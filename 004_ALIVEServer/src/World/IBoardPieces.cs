namespace ALIVE.Server.World;

/// <summary>The job-board pieces put up in the world.</summary>
public interface IBoardPieces
{
    /// <summary>The uid of the piece put up, or null with the refusal.</summary>
    string? PutUp(double x, double y, double z, double facing, out string refusal);

    bool TakeDown(string uid);
}
