using System;
using System.Collections.Generic;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Storage;
using ALIVE.Server.World;

namespace ALIVE.Server.Jobs
{
    /// <summary>
    /// A board as it is shown: its posting, the placed object it stands on, and who took its jobs.
    /// </summary>
    public sealed class PlacedBoardView
    {
        /// <summary>What the board has posted.</summary>
        public JobPosting? Posting { get; init; }

        /// <summary>Whether the board is a villager's.</summary>
        public bool Villager { get; init; }

        /// <summary>A placed board with no one to hand in to.</summary>
        public bool DropBox => !Villager && Placed.HandIn.Length == 0;

        /// <summary>The placed object the board is.</summary>
        public ObjectRecord Placed { get; init; } = new ObjectRecord();

        /// <summary>The board's settings.</summary>
        public NpcBoard Board { get; init; } = NpcBoard.Default;

        /// <summary>The board's name.</summary>
        public string BoardName { get; init; } = string.Empty;

        /// <summary>Who took the board's jobs.</summary>
        public IReadOnlyList<KeyValuePair<string, string>> Takers { get; init; }
            = Array.Empty<KeyValuePair<string, string>>();

        /// <summary>Why the board shows nothing, when it does.</summary>
        public string WhyNothing { get; init; } = string.Empty;
    }
}
