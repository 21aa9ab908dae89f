/*
 * Turns one spawner file's JSON into a SpawnerDefinition, or into null when the file must not
 * load. It also tells whether a condition tree asks about players. Read parses the text, then
 * reads the envelope, the mode, the creatures list, the timing fields, the conditions, the
 * offering and the altar's own fields. Each goes through one FieldReader that records problems in
 * the caller's report. The mode then decides further checks: an altar needs an offering and a
 * look, and each mode notes the other mode's fields as unused. A definition comes back only when
 * the error count did not rise during the call and no required section failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Creatures
{
    /// <summary>Reads spawners/*.alive.json: a spawn point keeps creatures present, an altar brings
    /// one against what a player offers. It reads a file and refuses a bad one, and loads nothing.</summary>
    public static class SpawnerReader
    {
        /// <summary>The most separate things a spawner can produce.</summary>
        public const int MaxCreatures = 8;

        /// <summary>The most separate kinds of offering an altar accepts.</summary>
        public const int MaxOffering = 4;

        /// <summary>
        /// One impact sentence is shared by the range and section checks for every spawner field.
        /// </summary>
        private const string Impact = "The spawner would not work as written, so it would not load until this is fixed.";

        /// <summary>The tests that are about the world rather than about any player.</summary>
        public static readonly IReadOnlyList<string> WorldTests = new[]
        {
            "world_key", "server_switch",
            "time_of_day", "real_time_window", "random"
        };

        /// <summary>True when a condition tree holds at least one test that is not one of
        /// <see cref="WorldTests"/>, that is, one that asks about players.</summary>
        public static bool AsksAboutPlayers(Condition condition)
        {
            // Walks every test type in the tree through Tests. A null condition, or a tree of
            // world tests only, gives false. A tree holding time_of_day and any test type not
            // listed gives true.
            return condition != null && Tests(condition).Any(t => !WorldTests.Contains(t, StringComparer.Ordinal));
        }

        /// <summary>
        /// Reading carries on past problems so one pass reports them all. The method returns null
        /// if parsing gives no root or the final gate fails.
        /// </summary>
        public static SpawnerDefinition Read(string pack, string file, string json, ValidationReport report)
        {
            if (pack == null) throw new ArgumentNullException("pack");
            if (file == null) throw new ArgumentNullException("file");
            if (json == null) throw new ArgumentNullException("json");
            if (report == null) throw new ArgumentNullException("report");

            // Takes the error count before reading so the final gate counts only errors from this
            // file, even when the report is shared.
            int before = report.ErrorCount;
            JObject root = ContentJson.Parse(json, pack, file, report);
            if (root == null) return null;

            FieldReader r = new FieldReader(pack, file, "spawner", report,
                "nothing would appear there", "This spawner would not load: its placements would stand empty until it is fixed.");

            ContentEnvelope envelope = EnvelopeReader.Read(r, root, AliveIdKind.Spawner, KindFields, null);

            // The mode is required and has no default, so it is null when missing or invalid. That
            // skips both mode branches below and blocks the result.
            string mode = r.Enum(root, "mode", Modes, null, true, Impact, "whether it is a spawn point or an altar");

            List<SpawnerCreature> creatures = Creatures(r, root, Impact);

            // max_alive must lie between 1 and 12 (default 3), every_seconds between 10 and 86400
            // (default 300), and player_within between 5 and 200 (default 60).
            int maxAlive = r.OptionalIntInRange(root, "max_alive", 1, 12, 3, Impact);
            int every = r.OptionalIntInRange(root, "every_seconds", 10, 86400, 300, Impact);
            int playerWithin = r.OptionalIntInRange(root, "player_within", 5, 200, 60, Impact);
            // Spread must lie between 0 and 30. An absent or invalid spread becomes 5.
            double spread = root["spread"] != null && root["spread"].Type != JTokenType.Null
                ? r.NumberInRange(root["spread"], "spread", 0, 30, false, Impact, null, null) ?? 5 : 5;
            string when = r.Enum(root, "when", Whens, "always", false, Impact, "when it spawns") ?? "always";
            Condition conditions = ConditionReader.ReadOptional(r, root, "conditions", Impact);

            List<SpawnerOffering> offering = Offering(r, root, Impact);
            int cooldown = r.OptionalIntInRange(root, "cooldown_seconds", 0, 604800, 600, Impact);
            bool oneAtATime = r.OptionalBool(root, "one_at_a_time", true);

            // A look that GameName rejects becomes an empty string, which the altar check below
            // treats as missing.
            string look = root["look"] != null && root["look"].Type != JTokenType.Null
                ? r.GameName(root["look"], "look", "a prefab's name", "piece_offerbowl", false, null) ?? string.Empty
                : string.Empty;
            string prompt = r.OptionalText(root, "prompt", 32, false) ?? SpawnerDefinition.DefaultPrompt;
            string message = r.OptionalText(root, "summoned_message", 160, false) ?? SpawnerDefinition.DefaultSummoned;

            // Modes[1] is the altar mode and Modes[0] the spawn point.
            if (mode == Modes[1])
            {
                // The test for offering != null skips an offering that already failed to read, so
                // it is not reported a second time as empty.
                if (offering != null && offering.Count == 0)
                {
                    r.Add("VE_S1-001", root["offering"] ?? root,
                        "This altar asks for nothing: it needs at least one item in \"offering\".",
                        "Players could not call anything from it.",
                        "Add what players offer, for example \"offering\": [ { \"item\": \"TrophyBoar\", \"count\": 3 } ].",
                        null, "/offering");
                }

                if (look.Length == 0)
                {
                    r.Add("VE_S1-001", root,
                        "This altar has nothing standing there: it needs a \"look\".",
                        "Players would have nothing to find and offer at.",
                        "Set \"look\" to what stands there, for example \"look\": \"piece_offerbowl\".",
                        null, "/look");
                }

                // Fields that only a spawn point uses are noted as unused on an altar.
                Ignored(r, root, PointOnly, "an altar");
            }
            else if (mode == Modes[0])
            {
                // Fields that only an altar uses are noted as unused on a spawn point.
                Ignored(r, root, AltarOnly, "a spawn point");
            }

            // The final gate covers errors this call added, plus sections that returned null.
            if (report.ErrorCount > before || envelope == null || mode == null || creatures == null || offering == null)
            {
                return null;
            }

            return new SpawnerDefinition(envelope, mode, creatures)
            {
                MaxAlive = maxAlive,
                EverySeconds = every,
                PlayerWithin = playerWithin,
                Spread = spread,
                When = when,
                Conditions = conditions,
                Offering = offering,
                CooldownSeconds = cooldown,
                OneAtATime = oneAtATime,
                Look = look,
                Prompt = prompt,
                SummonedMessage = message
            };
        }

        // ---------------------------------------------------------------- sections

        /// <summary>What "creatures" holds: an ALIVE creature's id, or the name of a creature's
        /// prefab, with a weight that says how often it comes out. Null is for "it does
        /// not load".</summary>
        private static List<SpawnerCreature> Creatures(FieldReader r, JObject root, string impact)
        {
            // "creatures" is required and holds from 1 to MaxCreatures rows.
            JArray array = r.Array(root, "creatures", 1, MaxCreatures, true, "what it spawns",
                "\"creatures\": [ { \"creature\": \"alive:creature/boar_king\" } ]", impact);
            if (array == null) return null;

            List<SpawnerCreature> creatures = new List<SpawnerCreature>();
            bool ok = true;
            foreach (var token in array)
            {
                JObject o = token as JObject;
                if (o == null)
                {
                    r.WrongType(token, "creatures", "a list of objects with a creature and a weight",
                        "{ \"creature\": \"Boar\", \"weight\": 1 }");
                    ok = false;
                    continue;
                }

                r.UnknownFields(o, CreatureFields, "a spawner's creature", null);

                JToken creature = o["creature"];
                // The weight is read before the missing-creature check, so a bad weight is still
                // reported on a row with no creature. It must lie between 1 and 100 and defaults
                // to 1.
                int weight = r.OptionalIntInRange(o, "weight", 1, 100, 1, impact);
                if (creature == null || creature.Type == JTokenType.Null)
                {
                    r.Missing(o, "creature", "which creature it spawns");
                    ok = false;
                    continue;
                }

                // A token that is not a string becomes empty text, so it goes to GameName, which
                // handles the wrong type.
                string text = creature.Type == JTokenType.String ? (string)creature ?? string.Empty : string.Empty;
                // An "alive:" prefix marks a reference to an ALIVE creature. The text is kept as
                // written next to the parsed id.
                if (text.StartsWith("alive:", StringComparison.Ordinal))
                {
                    AliveId? id = r.Ref(creature, "creature", AliveIdKind.Creature, impact, null, null);
                    if (!id.HasValue) { ok = false; continue; }
                    creatures.Add(new SpawnerCreature(text, id, weight));
                }
                else
                {
                    // Anything else is taken as a prefab name and kept with no id.
                    string name = r.GameName(creature, "creature", "an ALIVE creature's id or a creature's prefab name",
                        "Boar", true, o);
                    if (name == null) { ok = false; continue; }
                    creatures.Add(new SpawnerCreature(name, null, weight));
                }
            }

            // One bad row fails the whole list.
            return ok ? creatures : null;
        }

        /// <summary>What "offering" asks of a player. Null is for "it does not load".</summary>
        private static List<SpawnerOffering> Offering(FieldReader r, JObject root, string impact)
        {
            // An absent offering gives an empty list, not null. For an altar, the check in Read
            // then reports it as empty.
            List<SpawnerOffering> offering = new List<SpawnerOffering>();
            if (root["offering"] == null || root["offering"].Type == JTokenType.Null) return offering;

            JArray array = r.Array(root, "offering", 0, MaxOffering, false, "what players offer",
                "\"offering\": [ { \"item\": \"TrophyBoar\", \"count\": 3 } ]", impact);
            if (array == null) return null;

            bool ok = true;
            foreach (var token in array)
            {
                JObject o = token as JObject;
                if (o == null)
                {
                    r.WrongType(token, "offering", "a list of objects with an item and a count",
                        "{ \"item\": \"TrophyBoar\", \"count\": 3 }");
                    ok = false;
                    continue;
                }

                r.UnknownFields(o, OfferingFields, "an offering", null);
                string item = r.GameName(o["item"], "item", "an item's prefab name",
                    "TrophyBoar", true, o);
                // Each count must lie between 1 and 999 and defaults to 1.
                int count = r.OptionalIntInRange(o, "count", 1, 999, 1, impact);

                if (item == null) { ok = false; continue; }
                // Duplicates are matched by exact name. For example, a second TrophyBoar row is
                // refused even when its count differs.
                if (offering.Any(x => string.Equals(x.Item, item, StringComparison.Ordinal)))
                {
                    r.Add("VE_S1-009", o,
                        "\"offering\" names \"" + item + "\" twice.",
                        "Players would be asked for it in two lines, which reads as a mistake.",
                        "Put the whole count on one line.",
                        null, null);
                    ok = false;
                    continue;
                }

                offering.Add(new SpawnerOffering(item, count));
            }

            return ok ? offering : null;
        }

        /// <summary>
        /// Depth-first: each node's own test comes before its children's. Repeated test types are
        /// yielded again.
        /// </summary>
        private static IEnumerable<string> Tests(Condition c)
        {
            if (c.TestType != null) yield return c.TestType;
            foreach (Condition child in c.Children) foreach (string t in Tests(child)) yield return t;
        }

        /// <summary>Notes the fields this mode does not use, so a pack is never silently
        /// doing nothing.</summary>
        private static void Ignored(FieldReader r, JObject root, IEnumerable<string> fields, string what)
        {
            // Only fields that are present and not null are noted.
            foreach (string field in fields)
            {
                JToken t = root[field];
                if (t == null || t.Type == JTokenType.Null) continue;
                r.Add("VE_S1-014", t,
                    "\"" + field + "\" is not used by " + what + ".",
                    "It changes nothing.",
                    "Remove \"" + field + "\".",
                    null, null);
            }
        }

        private static readonly string[] KindFields =
        {
            "mode", "creatures", "max_alive", "every_seconds", "player_within",
            "spread", "when", "conditions", "offering", "cooldown_seconds", "one_at_a_time",
            "look", "prompt", "summoned_message"
        };

        private static readonly string[] Modes = { SpawnerDefinition.PointMode, SpawnerDefinition.AltarMode };
        private static readonly string[] Whens = { "always", "day", "night" };
        private static readonly string[] CreatureFields = { "creature", "weight" };
        private static readonly string[] OfferingFields = { "item", "count" };
        private static readonly string[] PointOnly = { "every_seconds", "conditions", "when" };
        private static readonly string[] AltarOnly =
        {
            "offering", "cooldown_seconds", "one_at_a_time", "prompt", "summoned_message"
        };
    }
}
