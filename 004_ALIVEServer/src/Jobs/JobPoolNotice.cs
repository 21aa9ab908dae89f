using ALIVE.Core.Content.Quests;

namespace ALIVE.Server.Jobs
{
    /// <summary>
    /// Something notable that happened while a board was rolled.
    /// </summary>
    public sealed class JobPoolNotice
    {
        /// <summary>
        /// The quest the notice is about. It stays empty unless set when the board is rolled.
        /// </summary>
        public string QuestId { get; init; } = string.Empty;

        /// <summary>
        /// The job and the numbers the notice is about.
        /// </summary>
        public JobRolled? Rolled { get; init; }

        /// <summary>
        /// False unless set when the notice is made.
        /// </summary>
        public bool MadeUp { get; init; }
    }

    /// <summary>
    /// What came off a board — the quests on offer there.
    /// </summary>
    public sealed class JobPoolPosting
    {
        /// <summary>Every quest id the board showed.</summary>
        public System.Collections.Generic.List<string> Ids { get; } = new System.Collections.Generic.List<string>();

        /// <summary>
        /// The job each quest was rolled as.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<JobPoolQuest> Assigned { get; init; }
            = System.Array.Empty<JobPoolQuest>();

        /// <summary>The creatures those jobs ask for.</summary>
        public System.Collections.Generic.HashSet<string> Targets { get; } = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
    }
}
