using System;
using System.Collections.Generic;
using System.Linq;

namespace ALIVE.Core.Content.Mods
{
    /// <summary>
    /// What Path of Valheiman is and has: its version, its API version, the features it
    /// exports, the modifiers in effect and the players' paths.
    /// </summary>
    public sealed class PovFacts
    {
        /// <summary>
        /// Both default to empty, so ToString can test ApiVersion.Length when they are not set.
        /// </summary>
        public string ModVersion { get; init; } = string.Empty;
        public string ApiVersion { get; init; } = string.Empty;

        /// <summary>Exactly what the mod's API exports. Membership is the whole of the feature check.</summary>
        public IReadOnlyCollection<string> Features { get; init; } = Array.Empty<string>();

        /// <summary>The modifiers currently in effect, as the mod's own text.</summary>
        public IReadOnlyList<PovModifier> Modifiers { get; init; } = Array.Empty<PovModifier>();

        /// <summary>The players' current paths.</summary>
        public IReadOnlyList<string> Professions { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Ordinal and case-sensitive: a feature name differing only in case does not count.
        /// </summary>
        public bool Has(string feature)
            => Features.Contains(feature, StringComparer.Ordinal);

        /// <summary>
        /// The bracketed API part appears only when ApiVersion is non-empty.
        /// </summary>
        public override string ToString()
            => "Path of Valheiman " + ModVersion + (ApiVersion.Length > 0 ? " (API " + ApiVersion + ")" : string.Empty);
    }

    /// <summary>One current modifier. Its strings are the mod's own text, shown as they are.</summary>
    public sealed class PovModifier
    {
        public string Id { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string About { get; init; } = string.Empty;
    }
}
