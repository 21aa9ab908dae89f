using System.Collections.Generic;

namespace ALIVE.Server.Tills
{
    /// <summary>
    /// The game's tills: the pouch an NPC, lock, altar or board takes payment in.
    /// </summary>
    public interface ITillPort
    {
        TillRef TillOf(long placementId);

        IReadOnlyDictionary<string, int> Contents(TillRef till);

        uint Revision(TillRef till);

        /// <summary>Takes the items out of the till, all or none.</summary>
        bool Take(TillRef till, IReadOnlyDictionary<string, int> items);

        string Describe(TillRef till);
    }
}
