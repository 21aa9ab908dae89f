namespace ALIVE.Server.Jobs
{
    /// <summary>
    /// One entry a board's pool can draw: a hunt or a gather, the numbers it is rolled with, and
    /// its weight in the draw.
    /// </summary>
    public sealed class JobPoolEntry
    {
        /// <summary>How much the entry weighs in the draw.</summary>
        public int Weight { get; init; } = 3;

        /// <summary>How the job is done — a hunt or a gather.</summary>
        public string Kind { get; init; } = "hunt";

        /// <summary>The creature a hunt kills — a prefab name.</summary>
        public string Target { get; init; } = string.Empty;

        /// <summary>How many a hunt asks for.</summary>
        public int From { get; init; } = 1;

        /// <summary>The most a hunt may ask for.</summary>
        public int To { get; init; } = 1;

        /// <summary>The health the entry is rolled against.</summary>
        public double Health { get; init; }

        /// <summary>What a gather wants — an item type.</summary>
        public string Item { get; init; } = string.Empty;

        /// <summary>How much of it a gather asks for.</summary>
        public int ItemFrom { get; init; }

        /// <summary>The most of it a gather may ask for.</summary>
        public int ItemTo { get; init; }

        /// <summary>How many items a gather counts per kill.</summary>
        public double ItemsPerKill { get; init; }

        /// <summary>Where the items come from.</summary>
        public string Source { get; init; } = string.Empty;

        /// <summary>The key of the requirement the entry asks for.</summary>
        public string RequiredKey { get; init; } = string.Empty;
    }
}
