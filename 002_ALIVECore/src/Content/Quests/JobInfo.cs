using System;
using System.Collections.Generic;
using ALIVE.Core.Content.Ids;

namespace ALIVE.Core.Content.Quests
{
    // One quest's job board posting.
    public sealed class JobInfo
    {
        // The marker for PoolLands: any land in the game.
        public const string AnyLand = "any";
        public const string PostingMode = "posting";
        // The one Category every board quest is sorted under.
        public const string Category = "jobs";
        public const int MaxBoards = 16;
        public const int MaxNotice = 240;
        // How often a job turns up on the boards.
        public const int MinWeight = 1;
        public const int MaxWeight = 10;
        public const int DefaultWeight = 3;

        // The board's own NPC and the place it stands.
        public static readonly AliveId BoardNpc = AliveId.Parse("alive:npc/boards_own_npc");
        public static readonly AliveId BoardPlace = AliveId.Parse("alive:landmark/boards_own_place");

        // The lands a quest can be posted in, by the game's biome names; AnyLand stands for all of them.
        public static readonly IReadOnlyList<string> Lands = new[]
        { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };

        public JobInfo(IReadOnlyList<AliveId> boards, string notice, int weight, bool standing, AliveId? handIn)
        {
            Boards = boards ?? throw new ArgumentNullException(nameof(boards));
            // A null notice is kept as empty text.
            Notice = notice ?? string.Empty;
            // Clamps rather than rejects: a weight of 0 becomes 1, and 12 becomes 10.
            Weight = Math.Max(MinWeight, Math.Min(MaxWeight, weight));
            Standing = standing;
            HandIn = handIn;
        }
        public IReadOnlyList<AliveId> Boards { get; }
        public string Notice { get; }
        public int Weight { get; }
        public bool Standing { get; }
        public AliveId? HandIn { get; }

        // The lands whose boards pool this job; empty when it is in no pool.
        public IReadOnlyList<string> PoolLands { get; init; } = Array.Empty<string>();
        public bool InPool => PoolLands.Count > 0;
        /// <summary>
        /// Ordinal and case-sensitive, so "meadows" does not match "Meadows". An AnyLand entry
        /// matches every land.
        /// </summary>
        public bool InPoolFor(string land)
        {
            foreach (var l in PoolLands)
                if (string.Equals(l, AnyLand, StringComparison.Ordinal) || string.Equals(l, land, StringComparison.Ordinal)) return true;
            return false;
        }

        // Whether an id names the board's own NPC or place.
        public static bool IsBoardNpc(AliveId? id) => id == BoardNpc;
        /// <summary>
        /// The text must match the id's string form exactly, case included.
        /// </summary>
        public static bool IsBoardNpc(string id) => string.Equals(id, BoardNpc.ToString(), StringComparison.Ordinal);
        public static bool IsBoardPlace(AliveId? id) => id == BoardPlace;
        public static bool IsBoardPlace(string id) => string.Equals(id, BoardPlace.ToString(), StringComparison.Ordinal);
    }
}
