using System;
using System.Collections.Generic;
using System.Linq;

namespace ALIVE.Core.Diagnostics
{
    /// <summary>
    /// The key names, the words the menu shows for them, and which area each log line belongs to.
    ///
    /// <para>
    /// Log lines come through <see cref="ALIVE.Core.Abstractions.IAliveLog"/>; the debug log
    /// keeps them, chosen by area and dated. Classifying them here, by their own prefix,
    /// means no existing line had to be re-worded to take part.
    /// </para>
    /// </summary>
    public static class DebugAreas
    {
        /// <summary>Every area, in the order the page lists them.</summary>
        public static IReadOnlyList<DebugArea> Each { get; } = new[]
        {
            DebugArea.Npcs, DebugArea.Quests, DebugArea.Creatures, DebugArea.Places,
            DebugArea.Shops, DebugArea.Publishing, DebugArea.Messages,
        };

        /// <summary>The name a setup file or an endpoint uses for one area.</summary>
        public static string Key(DebugArea area) => area switch
        {
            DebugArea.Npcs => "npcs",
            DebugArea.Quests => "quests",
            DebugArea.Creatures => "creatures",
            DebugArea.Places => "places",
            DebugArea.Shops => "shops",
            DebugArea.Publishing => "publishing",
            DebugArea.Messages => "messages",
            _ => "all",
        };

        /// <summary>The words the menu shows next to an area.</summary>
        public static string Words(DebugArea area) => area switch
        {
            DebugArea.Npcs => "NPCs and talks",
            DebugArea.Quests => "Quests and the story",
            DebugArea.Creatures => "Creatures",
            DebugArea.Places => "Places and locks",
            DebugArea.Shops => "Shops and money",
            DebugArea.Publishing => "Publishing",
            DebugArea.Messages => "Messages",
            _ => "Everything",
        };

        /// <summary>The mask for a set of key names; unknown names are ignored, and nothing adds <see cref="DebugArea.All"/>.</summary>
        public static DebugArea Parse(IEnumerable<string> keys)
        {
            // A key is trimmed and matched without case. A null key matches nothing. "all" is not
            // in Each, so it adds nothing; UseFolder turns an empty result into All itself.
            var mask = DebugArea.None;
            if (keys == null) return mask;
            foreach (var key in keys)
                foreach (var area in Each)
                    if (string.Equals(Key(area), (key ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                        mask |= area;
            return mask;
        }

        /// <summary>The key names in a mask, in the fixed order.</summary>
        public static IReadOnlyList<string> Keys(DebugArea areas)
        {
            // The order comes from Each, whatever order the bits sit in the mask.
            return Each.Where(a => (areas & a) != 0).Select(a => Key(a)).ToList();
        }

        /// <summary>
        /// Which area a full log line belongs to, from its "ALIVE &lt;area&gt;:" prefix.
        /// A line with no known prefix is <see cref="DebugArea.Messages"/>.
        /// </summary>
        public static DebugArea OfLogLine(string line)
        {
            var text = line ?? string.Empty;
            // The prefix is case-sensitive: a line starting "alive " or without the space counts
            // as Messages.
            if (!text.StartsWith("ALIVE ", StringComparison.Ordinal)) return DebugArea.Messages;
            // This is the first colon anywhere in the line. With no colon, or an empty name
            // ("ALIVE :"), the whole rest becomes the name, which rarely matches and so falls to
            // Messages.
            var colon = text.IndexOf(':');
            var area = (colon > 6 ? text.Substring(6, colon - 6) : text.Substring(6)).Trim().ToLowerInvariant();
            // Names are compared after trimming and lower-casing. Only "npc" is a prefix match, so
            // "NPC brain" and "npcs" both count as Npcs.
            if (area.StartsWith("npc", StringComparison.Ordinal) || area == "talks" || area == "dialogue" || area == "life") return DebugArea.Npcs;
            if (area == "quests" || area == "story" || area == "effects" || area == "rewards" || area == "grants") return DebugArea.Quests;
            if (area == "creatures" || area == "kills") return DebugArea.Creatures;
            if (area == "places" || area == "world map" || area == "locks" || area == "spots" || area == "objects") return DebugArea.Places;
            if (area == "tills" || area == "shops" || area == "ledger" || area == "bank" || area == "money" || area == "economy") return DebugArea.Shops;
            if (area == "content" || area == "web editor" || area == "pictures" || area == "drafts") return DebugArea.Publishing;
            return DebugArea.Messages;
        }
    }
}
