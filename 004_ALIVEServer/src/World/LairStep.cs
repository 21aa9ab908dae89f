/*
 * Binds a player's quest objective to a lair spawn definition and exposes a lookup key for it. The
 * lair must be given, while null ids are stored as empty strings.
 */
using System;
using System.Collections.Concurrent;
using ALIVE.Core.Content.Quests;
using Microsoft.Data.Sqlite;

namespace ALIVE.Server.World
{
    public sealed class LairStep
    {
        public LairStep(string platformId, string questId, string objectiveId, SpawnWhenNear lair)
        {
            // Nulls are coerced to empty so that Key never receives a null id.
            PlatformId = platformId ?? string.Empty;
            QuestId = questId       ?? string.Empty;
            ObjectiveId = objectiveId ?? string.Empty;
            Lair = lair ?? throw new ArgumentNullException(nameof(lair));
        }

        public string PlatformId { get; }
        public string QuestId { get; }
        public string ObjectiveId { get; }
        public SpawnWhenNear Lair { get; }

        /// <summary>
        /// The key is recomputed on each read from QuestId and ObjectiveId, so PlatformId plays no
        /// part in it.
        /// </summary>
        public string Key => CreatureService.LairKey(QuestId, ObjectiveId);
    }
}
