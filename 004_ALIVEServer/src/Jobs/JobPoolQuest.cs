using ALIVE.Core.Content.Quests;

namespace ALIVE.Server.Jobs
{
    /// <summary>
    /// One job a board put up, by the quest it names and what it was rolled as.
    /// </summary>
    public sealed class JobPoolQuest
    {
        /// <summary>
        /// The id of the quest the board posted. It stays empty unless set.
        /// </summary>
        public string QuestId { get; init; } = string.Empty;

        /// <summary>The kind of job it was and the numbers it was rolled with.</summary>
        public JobRolled? Rolled { get; init; }

        /// <summary>How much the quest weighs in the draw.</summary>
        public int Weight { get; init; } = 3;
    }
}
