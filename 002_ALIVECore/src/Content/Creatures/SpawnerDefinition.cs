using System.Collections.Generic;

using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Ids;

namespace ALIVE.Core.Content.Creatures
{
    /// <summary>
    /// One thing that appears where a spawner or an altar is, and how: a spawn point keeps a few
    /// things present, an altar brings one when someone makes an offering. Data only.
    /// </summary>
    public sealed class SpawnerDefinition : ContentDefinition
    {
        /// <summary>
        /// The mode strings as written in files. SpawnerReader's Modes keeps them in this order.
        /// </summary>
        public const string PointMode = "point";
        public const string AltarMode = "altar";
        public const string DefaultPrompt = "Make an offering";
        public const string DefaultSummoned = "Something stirs.";

        /// <summary>
        /// The reader passes only creatures it has already checked: one to MaxCreatures entries.
        /// </summary>
        internal SpawnerDefinition(ContentEnvelope envelope, string mode, IReadOnlyList<SpawnerCreature> creatures)
            : base(envelope)
        {
            Mode = mode;
            Creatures = creatures;
        }

        public string Mode { get; private set; }
        /// <summary>
        /// The comparison is exact, so only the "altar" mode counts as an altar.
        /// </summary>
        public bool IsAltar { get { return Mode == AltarMode; } }

        public IReadOnlyList<SpawnerCreature> Creatures { get; private set; }
        public Condition Conditions { get; internal set; }

        /// <summary>
        /// These defaults match the defaults SpawnerReader uses for fields that are not written.
        /// </summary>
        public int MaxAlive { get; internal set; } = 3;
        public int EverySeconds { get; internal set; } = 300;
        public int PlayerWithin { get; internal set; } = 60;
        public double Spread { get; internal set; } = 5;
        public string When { get; internal set; } = "always";

        public IReadOnlyList<SpawnerOffering> Offering { get; internal set; } = new List<SpawnerOffering>();
        public int CooldownSeconds { get; internal set; } = 600;
        public bool OneAtATime { get; internal set; } = true;

        /// <summary>
        /// An empty string means nothing is set. The reader refuses an altar without a look.
        /// </summary>
        public string Look { get; internal set; } = string.Empty;
        public string Prompt { get; internal set; } = DefaultPrompt;
        public string SummonedMessage { get; internal set; } = DefaultSummoned;
    }

    /// <summary>One thing a spawner can produce, in proportion to how often it should come out.</summary>
    public sealed class SpawnerCreature
    {
        internal SpawnerCreature(string creature, AliveId? id, int weight)
        {
            Creature = creature;
            // Null when Creature is a prefab name rather than an "alive:" id.
            Id = id;
            // Weights are relative: with weights 1 and 3, the second comes out three times as
            // often.
            Weight = weight;
        }

        public string Creature { get; private set; }
        public AliveId? Id { get; private set; }
        public int Weight { get; private set; }
    }

    /// <summary>What an altar asks for: as many as <see cref="Count"/> of <see cref="Item"/>.</summary>
    public sealed class SpawnerOffering
    {
        internal SpawnerOffering(string item, int count)
        {
            Item = item;
            // The reader keeps this between 1 and 999, and each item appears at most once per
            // altar.
            Count = count;
        }

        public string Item { get; private set; }
        public int Count { get; private set; }
    }
}
