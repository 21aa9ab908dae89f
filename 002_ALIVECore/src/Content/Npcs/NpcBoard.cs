using System;
using System.Collections.Generic;
using ALIVE.Core.Content.Economy;
using ALIVE.Core.Content.Ids;

namespace ALIVE.Core.Content.Npcs
{
    /// <summary>An NPC's job board, as its "board" block reads (schema/npc.schema.md).</summary>
    public sealed class NpcBoard
    {
        /// <summary>A board with every setting at the value the file leaves it when unsaid.</summary>
        public static readonly NpcBoard Default = new NpcBoard();

        public int Notices { get; init; } = 4;

        /// <summary>"morning" or "real_day": when new notices go up.</summary>
        public string Every { get; init; } = "morning";

        public int Days { get; init; } = 1;
        public int Hour { get; init; } = 6;

        /// <summary>"off", "a_little" or "strongly": how far jobs for the newest land are favoured.</summary>
        public string Lean { get; init; } = "a_little";

        /// <summary>What a job for the newest land weighs times: 1 off, 2 a little, 3 strongly.</summary>
        public int LeanFactor => Lean switch
        {
            "off" => 1,
            "strongly" => 3,
            _ => 2,
        };

        public IReadOnlyList<KeyValuePair<AliveId, long>> AlsoRelationship { get; init; } = Array.Empty<KeyValuePair<AliveId, long>>();
        public IReadOnlyList<KeyValuePair<AliveId, long>> AlsoCounters { get; init; } = Array.Empty<KeyValuePair<AliveId, long>>();
        public IReadOnlyList<KeyValuePair<AliveId, long>> AlsoCurrency { get; init; } = Array.Empty<KeyValuePair<AliveId, long>>();

        /// <summary>Null when reputation does not raise pay.</summary>
        public NpcBoardPayRise? PayRise { get; init; }

        /// <summary>Who hand-ins go to on a newly placed board; null = the board itself.</summary>
        public AliveId? HandInDefault { get; init; }

        public NpcBoardPool? Pool { get; init; }

        public NpcBoardPay? Pay { get; init; }

        /// <summary>Whether the board draws made-up jobs from the pool.</summary>
        public bool UsesPool => Pool is { Enabled: true };
    }

    /// <summary>How a board uses the job pool: how many of its notices, which kinds, and how often a made-up job is drawn.</summary>
    public sealed class NpcBoardPool
    {
        /// <summary>Every kind of job ALIVE makes up.</summary>
        public static readonly IReadOnlyList<string> AllKinds = new[] { "hunt", "collect", "hunt_and_bring" };

        public bool Enabled { get; init; }
        public int Notices { get; init; } = 2;
        public IReadOnlyList<string> Kinds { get; init; } = AllKinds;
        public int MadeUpWeight { get; init; } = 10;
        public JobPoolWords Words { get; init; } = JobPoolWords.None;
    }

    /// <summary>A board's pay rise for reputation: <see cref="AddPercent"/> for every <see cref="Per"/>, up to <see cref="MostPercent"/>.</summary>
    public sealed class NpcBoardPayRise
    {
        /// <summary>Whose reputation counts: an NPC or a place, or the board's own.</summary>
        public AliveId With { get; init; } = Quests.JobInfo.BoardNpc;
        public int Per { get; init; } = 20;
        public int AddPercent { get; init; } = 10;
        public int MostPercent { get; init; } = 50;

        /// <summary>The percent added at a given reputation; none at zero or below.</summary>
        public int PercentAt(int reputation)
        {
            if (reputation <= 0 || Per <= 0) return 0;
            // Division comes first and truncates: per 20, add 10, reputation 45 gives 20.
            return Math.Min(MostPercent, checked(reputation / Per * AddPercent));
        }
    }
}
