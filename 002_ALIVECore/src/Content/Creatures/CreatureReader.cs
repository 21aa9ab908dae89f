/*
 * Turns one creature file's JSON text into a CreatureDefinition, or into null when the file must
 * not load. Read parses the text and reads the shared envelope. It then reads each creature field
 * through one FieldReader that records problems in the caller's ValidationReport. The private
 * helpers Colors, Number, Resistances, DropTable and Cllc each read one section, and a section
 * that failed returns null or false. Once every field is read, cross-field checks compare "drops"
 * with the drop table, and the CLLC settings with boss and level. A definition is built only when
 * the report's error count did not grow during the call and no section failed.
 */
using System;
using System.Collections.Generic;

using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Creatures
{
    /// <summary>Reads creatures/*.alive.json: it reads a file and refuses a bad one, and loads nothing.</summary>
    public static class CreatureReader
    {
        /// <summary>Most things an enemy can drop.</summary>
        public const int MaxDrops = 32;

        /// <summary>The highest level a creature can have.</summary>
        public const int MaxLevel = 10;

        /// <summary>Most health a creature can have.</summary>
        public const int MaxHealth = 1000000;

        /// <summary>
        /// One impact sentence is shared by every range, enum and section check, so each problem in
        /// a creature field states the same consequence.
        /// </summary>
        private const string Impact = "The creature would not be what you wrote, so it would not load until this is fixed.";

        /// <summary>
        /// Reading carries on past the first problem, so one pass reports every fault in the file.
        /// The method returns null when parsing gives no root, when this call added errors to the
        /// report, or when any section failed.
        /// </summary>
        public static CreatureDefinition Read(string pack, string file, string json, ValidationReport report)
        {
            if (pack == null) throw new ArgumentNullException("pack");
            if (file == null) throw new ArgumentNullException("file");
            if (json == null) throw new ArgumentNullException("json");
            if (report == null) throw new ArgumentNullException("report");

            // Takes the error count before reading so the final gate counts only errors raised by
            // this file, even when the report is shared with other files.
            int before = report.ErrorCount;
            JObject root = ContentJson.Parse(json, pack, file, report);
            // Without a root object nothing else can be read, so the call ends here and none of
            // the field checks run.
            if (root == null) return null;

            FieldReader r = new FieldReader(pack, file, "creature", report,
                "nothing could spawn it", "This creature would not load: no spawner, quest or conversation could make it appear.");

            // The envelope is read with the creature kind and KindFields, the keys a creature file
            // may add. A null envelope blocks the result at the final gate.
            ContentEnvelope envelope = EnvelopeReader.Read(r, root, AliveIdKind.Creature, KindFields, null);

            string baseName = r.GameName(root["base"], "base", "a creature's prefab name",
                "Troll", true, root);

            // Level defaults to 1 and must lie between 1 and MaxLevel. The extra-effect check
            // below treats level 1 as a creature with no stars.
            int level = r.OptionalIntInRange(root, "level", 1, MaxLevel, 1, Impact);

            // Health stays null when it is not written, so an absent health can be told apart from
            // any real value. The other stats fall back to fixed defaults instead.
            double? health = null;
            JToken healthToken = root["health"];
            if (healthToken != null && healthToken.Type != JTokenType.Null)
            {
                long? h = r.LongInRange(healthToken, "health", 1, MaxHealth, Impact);
                // The long from LongInRange is stored as a double. A failed read leaves health
                // null.
                if (h.HasValue) health = h.Value;
            }

            // Damage must lie between 0.1 and 20 and scale between 0.25 and 4, and both default to
            // 1. Number also returns 1 for a bad value, so the bad value does not show up here as
            // a failure.
            double damage = Number(r, root, "damage", 0.1, 20, 1, Impact);
            double scale = Number(r, root, "scale", 0.25, 4, 1, Impact);
            Dictionary<string, string> resistances = Resistances(r, root, Impact);

            // Faction is checked against CreatureDefinition.Factions only when it is written;
            // otherwise it stays null.
            JToken factionToken = root["faction"];
            string faction = factionToken != null && factionToken.Type != JTokenType.Null
                ? r.EnumValue(factionToken, "faction", CreatureDefinition.Factions, Impact) : null;

            // The ?? keeps "as_base" even when Enum gives null for a bad value, so later
            // comparisons never see a null temper.
            string temper = r.Enum(root, "temper", Tempers, "as_base", false, Impact, "its temper") ?? "as_base";
            bool boss = r.OptionalBool(root, "boss", false);

            // defeat_key is optional and is read as a game name only when present, with no example
            // object passed.
            JToken defeatToken = root["defeat_key"];
            string defeatKey = defeatToken != null && defeatToken.Type != JTokenType.Null
                ? r.GameName(defeatToken, "defeat_key", "a world key",
                    "defeated_troll_king", false, null) : null;

            // As with temper, a null from Enum falls back to "as_base". The drop checks below
            // compare against that string.
            string drops = r.Enum(root, "drops", DropModes, "as_base", false, Impact, "what it drops") ?? "as_base";
            List<CreatureDrop> dropTable = DropTable(r, root, Impact);

            bool keeps = r.OptionalBool(root, "counts_as_base", false);
            CreatureCllc cllc = Cllc(r, root, Impact);
            // The despawn delay must lie between 60 and 86400 seconds and defaults to 1800.
            int despawn = r.OptionalIntInRange(root, "despawn_after_seconds", 60, 86400, 1800, Impact);

            bool eliteMayChange = r.OptionalBool(root, "elite_may_change", true);
            CreatureColors colors;
            // Colors returns false only on an error. On success colors can still be null, because
            // an empty or neutral colours object changes nothing.
            bool colorsParsed = Colors(r, root, Impact, out colors);

            // A drop table with rows is written, but drops is left as "as_base", so the rows would
            // never be used. The definition below stores an empty table in that case.
            if (dropTable != null && dropTable.Count > 0 && drops == "as_base")
            {
                r.Add("VE_S1-014", root["drop_table"],
                    "This creature keeps the base's own drops (\"drops\": \"as_base\"), so its \"drop_table\" is not used.",
                    "Players get only what the base drops.",
                    "Set \"drops\" to \"instead\" or \"as_well\" to use the table, or remove \"drop_table\".",
                    null, null);
            }
            else if (drops != "as_base" && (dropTable == null || dropTable.Count == 0) && report.ErrorCount == before)
            {
                // Here drops is "instead" or "as_well" but there are no rows. The check against
                // before skips this note once the file has raised errors, so a table that failed
                // to read is not also reported as empty.
                r.Add("VE_S1-014", root["drops"] ?? root,
                    "\"drops\" is \"" + drops + "\" but the drop table is empty.",
                    drops == "instead" ? "It drops nothing at all." : "It drops only what the base drops.",
                    "Add rows to \"drop_table\", or set \"drops\" back to \"as_base\".",
                    null, null);
            }

            // A boss affix is set on a creature that is not a boss.
            if (cllc != null && cllc.BossAffix != null && !boss)
            {
                r.Add("VE_S1-014", root["cllc"],
                    "A boss affix is set, but this creature is not a boss.",
                    "Creature Level & Loot Control gives affixes only to bosses, so it has none.",
                    "Tick \"boss\", or remove \"boss_affix\".",
                    null, null);
            }

            // An extra effect is set on a boss, which gets an affix in its place.
            if (cllc != null && cllc.ExtraEffect != null && boss)
            {
                r.Add("VE_S1-014", root["cllc"],
                    "An extra effect is set, but this creature is a boss.",
                    "Creature Level & Loot Control gives bosses an affix instead of an extra effect, so the effect is not used.",
                    "Use \"boss_affix\" for a boss, or untick \"boss\".",
                    null, null);
            }

            // An infusion is set on a boss.
            if (cllc != null && cllc.Infusion != null && boss)
            {
                r.Add("VE_S1-014", root["cllc"],
                    "An infusion is set, but this creature is a boss.",
                    "Creature Level & Loot Control gives bosses no infusion, so it has none.",
                    "Remove \"infusion\" and give it a \"boss_affix\", or untick \"boss\".",
                    null, null);
            }

            // Because level is at least 1, level < 2 means exactly level 1, the level with no
            // stars.
            if (cllc != null && cllc.ExtraEffect != null && !boss && level < 2)
            {
                r.Add("VE_S1-014", root["cllc"],
                    "An extra effect is set, but this creature has no stars (level 1).",
                    "Creature Level & Loot Control gives extra effects only to creatures with at least one star, so it has none.",
                    "Set \"level\" to 2 or more, or remove \"extra_effect\".",
                    null, null);
            }

            // The final gate covers errors this call added, plus any section that signalled
            // failure without necessarily raising the count, such as a null envelope or a false
            // from Colors.
            if (report.ErrorCount > before || envelope == null || baseName == null || resistances == null ||
                dropTable == null || !colorsParsed)
            {
                return null;
            }

            // When drops is "as_base" the table is replaced by an empty list, so consumers never
            // see rows that would be ignored.
            return new CreatureDefinition(envelope, baseName)
            {
                Level = level,
                Health = health,
                Damage = damage,
                Scale = scale,
                Resistances = resistances,
                Faction = faction,
                Temper = temper,
                Boss = boss,
                DefeatKey = defeatKey,
                Drops = drops,
                DropTable = drops == "as_base" ? new List<CreatureDrop>() : dropTable,
                CountsAsBase = keeps,
                Cllc = cllc,
                DespawnAfterSeconds = despawn,
                Colors = colors,
                EliteMayChange = eliteMayChange
            };
        }

        // ---------------------------------------------------------------- colours

        private static readonly string[] ColorFields =
        {
            "hue", "saturation", "brightness", "glow", "glow_strength"
        };

        /// <summary>Reads "colors", returning a CreatureColors, or null when the object changes
        /// nothing. False means it had an error: the whole file is then not loaded.</summary>
        private static bool Colors(FieldReader r, JObject root, string impact, out CreatureColors colors)
        {
            // The out parameter has to be assigned before any return, so it starts as null.
            colors = null;
            JObject obj = r.OptionalObject(root, "colors", "\"colors\": { \"hue\": 120, \"saturation\": 0.3 }");
            // Presence is judged on the raw token, not on obj. An absent or null "colors" is fine,
            // while a present one that OptionalObject did not return as an object fails.
            if (root["colors"] == null || root["colors"].Type == JTokenType.Null) return true;
            if (obj == null) return false;

            // Unknown keys are reported but do not set ok to false, so they alone do not stop the
            // file loading.
            r.UnknownFields(obj, ColorFields, "\"colors\"", null);

            bool ok = true;
            // The local function captures ok. An unwritten field gives its fallback. A bad value
            // clears ok but still returns the fallback, so the remaining fields are checked too.
            double Num(string field, double min, double max, double fallback)
            {
                JToken t = obj[field];
                if (t == null || t.Type == JTokenType.Null) return fallback;
                double? v = r.NumberInRange(t, field, min, max, false, impact, null, null);
                if (!v.HasValue) ok = false;
                return v ?? fallback;
            }

            double hue = Num("hue", -180, 180, 0);
            double saturation = Num("saturation", -1, 1, 0);
            double brightness = Num("brightness", -1, 1, 0);
            // Glow strength must lie between 0.1 and 4 and defaults to 1. Hue runs from -180 to
            // 180, while saturation and brightness run from -1 to 1.
            double strength = Num("glow_strength", 0.1, 4, 1);

            double[] glow = null;
            // Array asks for exactly three elements. g is null both when "glow" is absent and when
            // it is wrong, so the raw token is checked next to tell the two cases apart.
            JArray g = r.Array(obj, "glow", 3, 3, false, "the glow's colour", "\"glow\": [0.2, 0.9, 1.0]", impact);
            JToken glowToken = obj["glow"];
            if (glowToken != null && glowToken.Type != JTokenType.Null)
            {
                if (g == null) ok = false;
                else
                {
                    glow = new double[3];
                    for (int i = 0; i < 3; i++)
                    {
                        // Each channel must lie between 0 and 1. For example [0.2, 0.9, 1.0]
                        // passes, while [0.2, 1.5, 1.0] clears ok at the second channel.
                        double? v = r.NumberInRange(g[i], "glow", 0, 1, false, impact, null, null);
                        if (!v.HasValue) ok = false; else glow[i] = v.Value;
                    }
                }
            }
            else
            {
                // A strength written with no glow colour has no effect, so it is noted rather than
                // silently dropped.
                JToken s = obj["glow_strength"];
                if (s != null && s.Type != JTokenType.Null)
                {
                    r.Add("VE_S1-014", s,
                        "\"glow_strength\" is set, but there is no \"glow\" colour.",
                        "It does not glow.", "Add \"glow\": [red, green, blue], each 0 to 1, or remove \"glow_strength\".",
                        null, null);
                }
            }

            // Any failed number or glow channel fails the whole section here, after every field
            // has been checked.
            if (!ok) return false;

            // GlowStrength is forced back to 1 when there is no glow, so a strength written on its
            // own leaves nothing behind.
            CreatureColors c = new CreatureColors
            {
                Hue = hue,
                Saturation = saturation,
                Brightness = brightness,
                Glow = glow,
                GlowStrength = glow == null ? 1 : strength
            };
            // When c.Any is false, colors stays null even though the section counts as read.
            colors = c.Any ? c : null;
            return true;
        }

        /// <summary>A number between two limits, the field's own default when it is not written.</summary>
        private static double Number(FieldReader r, JObject root, string field, double min, double max, double fallback, string impact)
        {
            // An absent or null field gives its default. An invalid value also gives the default,
            // and the report carries the problem.
            JToken t = root[field];
            if (t == null || t.Type == JTokenType.Null) return fallback;
            double? v = r.NumberInRange(t, field, min, max, false, impact, null, null);
            return v ?? fallback;
        }

        /// <summary>The resistances the pack writes, each damage type with its modifier. An unknown
        /// modifier is an error. Null is for "it does not load".</summary>
        private static Dictionary<string, string> Resistances(FieldReader r, JObject root, string impact)
        {
            // Keys are compared with Ordinal, so damage type names are case-sensitive.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            JObject obj = r.OptionalObject(root, "resistances", "\"resistances\": { \"fire\": \"weak\" }");
            // An absent "resistances" gives an empty dictionary rather than null, because null
            // means the file must not load.
            if (root["resistances"] == null || root["resistances"].Type == JTokenType.Null) return result;
            if (obj == null) return null;

            // Unknown damage types are reported here. The loop then skips them with Contains, so
            // they do not also get a modifier error.
            r.UnknownFields(obj, CreatureDefinition.DamageTypes, "\"resistances\"", null);

            bool bad = false;
            foreach (var pair in obj.Properties())
            {
                if (!Contains(CreatureDefinition.DamageTypes, pair.Name)) continue;
                // Every bad modifier is reported before the method gives up, so one pass lists
                // them all.
                string value = r.EnumValue(pair.Value, pair.Name, CreatureDefinition.Modifiers, impact);
                if (value == null) bad = true;
                else result[pair.Name] = value;
            }

            return bad ? null : result;
        }

        /// <summary>The drop table the pack writes. A drop is an item and how many: its count is a
        /// number, or the fewest and the most as a pair, and its chance is between 0 and 1.
        /// Null is for "it does not load".</summary>
        private static List<CreatureDrop> DropTable(FieldReader r, JObject root, string impact)
        {
            // An absent table gives an empty list. Null is kept for failure, which the final gate
            // in Read checks.
            List<CreatureDrop> drops = new List<CreatureDrop>();
            JArray array = r.Array(root, "drop_table", 0, MaxDrops, false, "what it drops",
                "\"drop_table\": [ { \"item\": \"TrophyBoar\", \"count\": [1, 1] } ]", impact);
            // Array allows from 0 to MaxDrops rows. A present table that it rejected returns null
            // on the next line.
            if (root["drop_table"] == null || root["drop_table"].Type == JTokenType.Null) return drops;
            if (array == null) return null;

            bool ok = true;
            foreach (var token in array)
            {
                JObject o = token as JObject;
                // A row that is not an object is reported and skipped. It still makes the whole
                // table fail.
                if (o == null)
                {
                    r.WrongType(token, "drop_table", "a list of objects with an item and a count",
                        "{ \"item\": \"TrophyBoar\", \"count\": [1, 1] }");
                    ok = false;
                    continue;
                }

                r.UnknownFields(o, DropFields, "a drop", null);

                string item = r.GameName(o["item"], "item", "an item's prefab name",
                    "TrophyBoar", true, o);

                // When "count" is absent, the row drops exactly one.
                int first = 1, last = 1;
                JToken count = o["count"];
                JArray range = count as JArray;
                // Only a two-element array counts as a range. Any other array, or a fractional
                // number, falls through to WrongType below; for example [1, 2, 3] is refused.
                if (range != null && range.Count == 2)
                {
                    // Each end of the range must lie between 1 and 999.
                    long? a = r.LongInRange(range[0], "count", 1, 999, impact, 1);
                    long? b = r.LongInRange(range[1], "count", 1, 999, impact, 1);
                    if (!a.HasValue || !b.HasValue) { ok = false; }
                    else if (b.Value < a.Value)
                    {
                        // For example [3, 1] is refused, because its most (1) is below its fewest
                        // (3).
                        r.Add("VE_S1-003", range,
                            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "\"count\" is [{0}, {1}]: the most is less than the fewest.", a.Value, b.Value),
                            impact, "Write the fewest first, for example [1, 3].", null, null);
                        ok = false;
                    }
                    else { first = (int)a.Value; last = (int)b.Value; }
                }
                else if (count != null && count.Type == JTokenType.Integer)
                {
                    // A single integer sets both ends, so "count": 2 becomes the range 2 to 2.
                    long? v = r.LongInRange(count, "count", 1, 999, impact, 1);
                    if (!v.HasValue) ok = false; else first = last = (int)v.Value;
                }
                else if (count != null && count.Type != JTokenType.Null)
                {
                    r.WrongType(count, "count", "a number, or the fewest and the most as [1, 3]", "\"count\": [1, 3]");
                    ok = false;
                }

                // When "chance" is absent, the drop always happens (chance 1).
                double chance = 1;
                JToken chanceToken = o["chance"];
                if (chanceToken != null && chanceToken.Type != JTokenType.Null)
                {
                    double? v = r.NumberInRange(chanceToken, "chance", 0, 1, false, impact, null, null);
                    if (!v.HasValue) ok = false; else chance = v.Value;
                }

                // The item is checked only after count and chance have been read, so their
                // problems are still reported for a row with a bad item.
                if (item == null) { ok = false; continue; }
                drops.Add(new CreatureDrop(item, first, last, chance));
            }

            // One bad row fails the whole table instead of loading only part of it.
            return ok ? drops : null;
        }

        /// <summary>The Creature Level & Loot Control settings the pack changes. Every one is optional.</summary>
        private static CreatureCllc Cllc(FieldReader r, JObject root, string impact)
        {
            // Unlike the other sections, a "cllc" that OptionalObject does not return gives a
            // plain null with no failure signal, so this section never blocks the final gate by
            // itself.
            JObject c = r.OptionalObject(root, "cllc", "\"cllc\": { \"infusion\": \"fire\" }");
            if (c == null) return null;
            r.UnknownFields(c, CllcFields, "\"cllc\"", null);

            string infusion = c["infusion"] != null && c["infusion"].Type != JTokenType.Null
                ? r.EnumValue(c["infusion"], "infusion", CreatureDefinition.Infusions, impact) : null;
            string extra = c["extra_effect"] != null && c["extra_effect"].Type != JTokenType.Null
                ? r.EnumValue(c["extra_effect"], "extra_effect", CreatureDefinition.ExtraEffects, impact) : null;
            string affix = c["boss_affix"] != null && c["boss_affix"].Type != JTokenType.Null
                ? r.EnumValue(c["boss_affix"], "boss_affix", CreatureDefinition.BossAffixes, impact) : null;
            // let_cllc_add defaults to false.
            bool rest = r.OptionalBool(c, "let_cllc_add", false);

            // A present but invalid enum gives null for that setting, so the object is still built
            // with the valid ones.
            return new CreatureCllc(infusion, extra, affix, rest);
        }

        /// <summary>
        /// A linear, case-sensitive search over a short list.
        /// </summary>
        private static bool Contains(IReadOnlyList<string> list, string value)
        {
            foreach (string item in list) if (string.Equals(item, value, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>What every creatures/*.alive.json can have here, and nothing else.</summary>
        private static readonly string[] KindFields =
        {
            "base", "level", "health", "damage", "scale", "resistances", "faction", "temper",
            "boss", "defeat_key", "drops", "drop_table", "counts_as_base", "cllc",
            "despawn_after_seconds", "colors", "elite_may_change"
        };

        /// <summary>What each drop of "drop_table" can have here.</summary>
        private static readonly string[] DropFields = { "item", "count", "chance" };

        /// <summary>What every "cllc" object can have.</summary>
        private static readonly string[] CllcFields = { "infusion", "extra_effect", "boss_affix", "let_cllc_add" };

        /// <summary>
        /// Tempers[0] and DropModes[0] are the defaults Read falls back to.
        /// </summary>
        private static readonly string[] Tempers = { "as_base", "passive" };
        private static readonly string[] DropModes = { "as_base", "instead", "as_well" };
    }
}
