/*
 * Holds the tuning options and data shapes for tracking creatures and players in the world.
 * KillOptions carries thresholds with defaults, which init setters can override. CreatureSighting
 * records one observation of a creature: its position, health, revision and traits. PlayerAt
 * records one player's position. CreatureTraits.Then folds a later traits reading into an earlier
 * one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ALIVE.Server.World
{
    public sealed class KillOptions
    {
        public double MinObservedLifetimeSec { get; init; } = 20.0;
        public double SpawnedBesideMetres { get; init; } = 12.0;
        public int MinSnapshots { get; init; } = 2;
        public double CreditRadius { get; init; } = 60.0;
        public int KillsPerMinute { get; init; } = 20;
        public int PopulationCeiling { get; init; } = 30;
        /// <summary>
        /// 10 * 60000L is 600000 ms, which is ten minutes; the L suffix makes the product a long.
        /// </summary>
        public long HitKeepMs { get; init; } = 10 * 60000L;

        public double MinObservedLifetimeFarSec { get; init; } = 0.0;
        public bool RequireHit { get; init; } = false;
        public bool TamesCountForJobs { get; init; } = false;
    }

    public sealed class CreatureTraits
    {
        public int Level { get; init; }
        public bool PovRead { get; init; }
        public int Rarity { get; init; }
        public IReadOnlyList<string> Modifiers { get; init; } = Array.Empty<string>();
        public bool PovBoss { get; init; }

        /// <summary>
        /// Level comes from the later reading only when it is positive, so a later 0 keeps the
        /// earlier level. The PovRead, Rarity, Modifiers and PovBoss fields move together from the
        /// later reading only if it has PovRead set. For example, earlier (Level 5, PovRead true,
        /// Rarity 2) then later (Level 7, PovRead false) gives Level 7, PovRead true, Rarity 2.
        /// </summary>
        public CreatureTraits Then(CreatureTraits later)
        {
            // A null or identical argument returns this unchanged, without allocating.
            if (later == null || ReferenceEquals(later, this)) return this;
            var pov = later.PovRead ? later : this;
            return new CreatureTraits
            {
                Level = later.Level > 0 ? later.Level : Level,
                PovRead = pov.PovRead,
                Rarity = pov.Rarity,
                Modifiers = pov.Modifiers,
                PovBoss = pov.PovBoss,
            };
        }

        /// <summary>
        /// This is a single shared default instance with Level 0, PovRead false and no modifiers.
        /// </summary>
        public static CreatureTraits Unknown { get; } = new CreatureTraits();
    }

    public readonly struct CreatureSighting
    {
        public CreatureSighting(string uid, string prefab, float x, float y, float z,
            float health, uint revision, CreatureTraits traits = null)
        {
            Uid = uid;
            Prefab = prefab;
            X = x;
            Y = y;
            Z = z;
            Health = health;
            Revision = revision;
            // A null traits argument falls back to Unknown, so Traits is never null.
            Traits = traits ?? CreatureTraits.Unknown;
        }
        public string Uid { get; }
        public string Prefab { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float Health { get; }
        public uint Revision { get; }
        public CreatureTraits Traits { get; }
    }

    public readonly struct PlayerAt
    {
        public PlayerAt(string platformId, float x, float y, float z)
        {
            PlatformId = platformId;
            X = x;
            Y = y;
            Z = z;
        }
        public string PlatformId { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }
}
