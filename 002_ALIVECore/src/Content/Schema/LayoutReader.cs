using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Schema
{
    /// <summary>
    /// Reads and checks the editor's card layout. The layout is a convenience for the visual
    /// editor and never required, so a layout that cannot be read is set aside and reported,
    /// not failed against.
    /// </summary>
    internal static class LayoutReader
    {
        /// <summary>The most cards a layout may place.</summary>
        internal const int MaxCards = 512;

        /// <summary>The largest magnitude a card coordinate may have.</summary>
        internal const double MaxDistance = 1e6;

        private const string Impact = "The editor would put the cards back where it chooses; nothing changes for players.";

        /// <summary>
        /// Every problem here is reported as VE_S1-005, and at most one is reported per file,
        /// because each branch stops checking once it reports.
        /// </summary>
        internal static void Check(FieldReader r, JObject root)
        {
            JToken t = root["layout"];
            if (t == null || t.Type == JTokenType.Null)
                return;

            JObject layout = t as JObject;
            if (layout == null)
            {
                r.Add("VE_S1-005", t,
                    "\"layout\" says where the editor draws each card, as { \"card\": [x, y] }, but the file has " +
                    FieldReader.Describe(t) + "; it is being ignored.",
                    Impact, "Remove \"layout\"; the editor writes it again when you save.");
                return;
            }
            // Over 512 cards, the layout is dropped without looking at its entries.
            if (layout.Count > MaxCards)
            {
                r.Add("VE_S1-005", t,
                    "\"layout\" places " + layout.Count + " cards; at most " + MaxCards + " are kept.",
                    Impact, "Remove \"layout\"; the editor writes it again when you save.");
                return;
            }

            foreach (JProperty p in layout.Properties())
            {
                // A card name must be 1 to 80 characters long.
                if (p.Name.Length == 0 || p.Name.Length > 80 || !IsPoint(p.Value))
                {
                    r.Add("VE_S1-005", p,
                        "\"layout\" has \"" + FieldReader.Clip(p.Name) + "\" as " + FieldReader.Describe(p.Value) +
                        "; a card's place is two numbers, [x, y]. It is being ignored.",
                        Impact, "Remove \"layout\"; the editor writes it again when you save.");
                    // The first bad card sets the whole layout aside, so later cards are neither
                    // checked nor reported.
                    break;
                }
            }
        }

        private static bool IsPoint(JToken t)
        {
            JArray p = t as JArray;
            return p != null && p.Count == 2 && FixedPoint(p[0]) && FixedPoint(p[1]);
        }

        private static bool FixedPoint(JToken t)
        {
            // A coordinate may be whole or decimal, and must lie within plus or minus 1e6,
            // inclusive.
            return (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) &&
                   Math.Abs((double)t) <= MaxDistance && !double.IsNaN((double)t);
        }
    }
}
