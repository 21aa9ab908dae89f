namespace ALIVE.Core.Client
{
    /// <summary>
    /// A quest moving forward, as the player should first notice it: what is new and what is now wanted,
    /// full stop (ALIVE.md, "Text for the player"). No step numbers, no phase names, no story rules.
    /// Shared by every client so a quest alert means the same thing in every game; the front end draws it.
    /// </summary>
    public sealed class QuestNotice
    {
        /// <summary>
        /// Only this assembly creates notices.
        /// </summary>
        internal QuestNotice(string kicker, string title, string detail, byte change, long shownAtMs)
        {
            Kicker = kicker;
            Title = title;
            Detail = detail;
            Change = change;
            ShownAtMs = shownAtMs;
        }

        /// <summary>A short label over the title: "New quest", "New objective", "All done!".</summary>
        public string Kicker { get; }

        /// <summary>What just happened: the new quest's title, or the objective now wanted.</summary>
        public string Title { get; }

        /// <summary>What that asks of the player; may be empty.</summary>
        public string Detail { get; }

        /// <summary>1 started, 2 updated, 3 completed (<see cref="QuestChange"/>).</summary>
        public byte Change { get; }

        public long ShownAtMs { get; }

        /// <summary>Every change but an update is a milestone.</summary>
        public bool Milestone => Change != (byte)QuestChange.Updated;
    }
}
