/*
 * An immutable summary of one completed content load: it is built once through its constructor and
 * then only read through get-only properties, so nothing in it changes after construction.
 */
using System;
using System.Collections.Generic;

namespace ALIVE.Core.Storage
{
    /// <summary>One completed content load.</summary>
    public sealed class ContentLoadRecord
    {
        public ContentLoadRecord(DateTime atUtc, IReadOnlyList<string> packs, IReadOnlyList<string> failedPacks,
                                 int published, int quarantined, int errors, int warnings, string contentHash)
        {
            AtUtc = atUtc;
            // The two pack lists and the content hash must be non-null but may be empty; the
            // timestamp and the four counts are stored as given, with no range check and no
            // cross-check against the pack lists.
            Packs = packs ?? throw new ArgumentNullException(nameof(packs));
            FailedPacks = failedPacks ?? throw new ArgumentNullException(nameof(failedPacks));
            Published = published;
            Quarantined = quarantined;
            Errors = errors;
            Warnings = warnings;
            ContentHash = contentHash ?? throw new ArgumentNullException(nameof(contentHash));
        }

        public DateTime AtUtc { get; }
        public IReadOnlyList<string> Packs { get; }

        /// <summary>Named packs that failed before publication.</summary>
        public IReadOnlyList<string> FailedPacks { get; }
        public int Published { get; }
        public int Quarantined { get; }
        public int Errors { get; }
        public int Warnings { get; }
        public string ContentHash { get; }
    }
}
