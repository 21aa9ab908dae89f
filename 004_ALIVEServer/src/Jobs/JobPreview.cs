using System;
using System.Collections.Generic;
using ALIVE.Core.Content.Quests;

namespace ALIVE.Server.Jobs
{
    /// <summary>
    /// A sketch of the job a board would put up now, with the entries its pool could draw.
    /// </summary>
    public sealed class JobPreview
    {
        /// <summary>The posting the board would put up.</summary>
        public JobRolled? Rolled { get; init; }

        /// <summary>A plain account of what the job asks for.</summary>
        public string Words { get; init; } = string.Empty;

        /// <summary>What the job asks for first.</summary>
        public string Step { get; init; } = string.Empty;

        /// <summary>Who signs it off.</summary>
        public string HandIn { get; init; } = string.Empty;

        /// <summary>The quest's reward, in full.</summary>
        public string Pay { get; init; } = string.Empty;

        /// <summary>The heading of the sketch.</summary>
        public string Title { get; init; } = string.Empty;

        /// <summary>A note shown with the sketch.</summary>
        public string Note { get; init; } = string.Empty;

        /// <summary>The entries the board's pool could draw.</summary>
        public IReadOnlyList<JobPreviewEntry> Entries { get; init; } = Array.Empty<JobPreviewEntry>();
    }

    /// <summary>One entry a board's pool could draw, and its chance.</summary>
    public sealed class JobPreviewEntry
    {
        /// <summary>The entry's chance of being drawn.</summary>
        public double Chance { get; init; }

        /// <summary>Why the entry has that chance.</summary>
        public string Why { get; init; } = string.Empty;

        /// <summary>The land the entry belongs to.</summary>
        public string Land { get; init; } = string.Empty;

        /// <summary>How far away it is; -1 when unknown.</summary>
        public int Distance { get; init; } = -1;
    }
}
