namespace ALIVE.Server.Jobs;

/// <summary>What each land can name, for the job pool to make up jobs from.</summary>
public interface ILandCatalog
{
    /// <summary>Whether the catalogue has been built at all.</summary>
    bool Ready { get; }

    LandList ListOf(string land);
}
