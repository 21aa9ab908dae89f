/*
 * Holds a fixed catalogue of the parameters each objective type takes, keyed by the type string,
 * along with a stock sentence for each type. Of and Sentence are the only public entry points.
 * Both look the type up with ordinal, case-sensitive matching, and fall back to an empty field
 * list or "Do it" for null or unlisted types. Each field is built once by a private factory that
 * fixes its Kind, its default Start value and its constraints. The arrays handed out are therefore
 * shared, and every property is read-only to callers.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client.Editing
{
    /// <summary>
    /// One parameter of one objective type: its authored name, what the
    /// editor calls it, and the constraint the schema holds it to.
    /// </summary>
    public sealed class ObjectiveField
    {
        /// <summary>
        /// Private, so only the factories below create fields. Choices, Min, Max and the flags keep
        /// their defaults unless an object initializer inside this class sets them.
        /// </summary>
        private ObjectiveField(string name, string label, string kind, JToken start)
        {
            Name = name; Label = label; Kind = kind; Start = start;
        }

        public string Name { get; }
        public string Label { get; }
        public string Kind { get; }
        /// <summary>
        /// Empty unless the field came from Choice.
        /// </summary>
        public IReadOnlyList<string> Choices { get; private set; } = System.Array.Empty<string>();
        public bool Open { get; private set; }
        public long Min { get; private set; }
        public long Max { get; private set; }
        /// <summary>
        /// Set only through Whole. When it holds and the start is 0, Start is an empty string
        /// rather than 0.
        /// </summary>
        public bool ZeroMeansNone { get; private set; }
        /// <summary>
        /// Optional is set only by Choice, when its start is empty, and Required only by Place and
        /// Id. Fields from Whole and Flag leave both false.
        /// </summary>
        public bool Optional { get; private set; }
        public bool Required { get; private set; }
        public JToken Start { get; }

        /// <summary>
        /// Returns the array stored in Types itself, so every call for the same type yields the
        /// same instances. "Enter_Biome" yields an empty list, because matching is ordinal.
        /// </summary>
        public static IReadOnlyList<ObjectiveField> Of(string? type)
        {
            return type != null && Types.TryGetValue(type, out var fields) ? fields : System.Array.Empty<ObjectiveField>();
        }

        /// <summary>
        /// "Do it" covers both null and any type missing from Sentences.
        /// </summary>
        public static string Sentence(string? type)
        {
            return type != null && Sentences.TryGetValue(type, out var s) ? s : "Do it";
        }

        /// <summary>
        /// Whole fields carry kind "whole" and a long start. With zeroMeansNone a start of 0
        /// becomes an empty string: trade_value's distinct_items (0 to 50, start 0) therefore
        /// starts as "", while its Min stays 0.
        /// </summary>
        private static ObjectiveField Whole(string name, string label, long min, long max, long start, bool zeroMeansNone = false) =>
            new ObjectiveField(name, label, "whole", (JToken)((zeroMeansNone && start == 0) ? (JToken)string.Empty : (JToken)start)) { Min = min, Max = max, ZeroMeansNone = zeroMeansNone };

        /// <summary>
        /// Flag fields hold only a boolean start, with no range or choices.
        /// </summary>
        private static ObjectiveField Flag(string name, string label, bool start) =>
            new ObjectiveField(name, label, "flag", (JToken)start);

        /// <summary>
        /// Every place field is named "area", with kind "place" and an empty start; only the label
        /// and Required differ between them.
        /// </summary>
        private static ObjectiveField Place(string label, bool required) =>
            new ObjectiveField("area", label, "place", (JToken)string.Empty) { Required = required };

        /// <summary>
        /// Optional follows from an empty start. travel_distance's biome starts at "" and so is
        /// optional, whereas enter_biome's starts at "BlackForest" and is not. Open is set only
        /// when a caller passes true.
        /// </summary>
        private static ObjectiveField Choice(string name, string label, string[] choices, string start, bool open = false) =>
            new ObjectiveField(name, label, "choice", (JToken)start) { Choices = choices, Open = open, Optional = start.Length == 0 };

        /// <summary>
        /// The kind is passed through, so Id fields carry "npc", "currency", "shop" or "item"
        /// rather than one fixed kind. They start empty and take Required from the caller.
        /// </summary>
        private static ObjectiveField Id(string name, string label, string kind, bool required) =>
            new ObjectiveField(name, label, kind, (JToken)string.Empty) { Required = required };

        /// <summary>
        /// These option lists are shared across types: Biomes serves enter_biome, travel_distance
        /// and survive_duration.
        /// </summary>
        private static readonly string[] Biomes = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };
        private static readonly string[] Bosses = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
        private static readonly string[] Weathers = { "Rain", "LightRain", "ThunderStorm", "Misty", "SwampRain", "Snow", "SnowStorm", "Twilight_Snow", "Twilight_SnowStorm", "Ashrain", "Mistlands_clear", "Mistlands_rain", "Mistlands_thunder", "DeepForest Mist", "Clear", "Heath clear" };
        private static readonly string[] Axes = { "altitude", "depth" };
        private static readonly string[] Modes = { "any", "sail", "foot" };
        private static readonly string[] Clocks = { "real", "world" };
        private static readonly string[] Scopes = { "quest", "objective" };
        private static readonly string[] Directions = { "any", "buy", "barter" };
        private static readonly string[] Raids = { "any", "army_eikthyr", "army_theelder", "army_bonemass", "army_moder", "army_goblin", "foresttrolls", "skeletons", "blobs", "wolves", "surtlings", "bats" };
        // World prefabs a quest can be asked to find.
        private static readonly string[] Places = { "Crypt", "SunkenCrypt", "TrollCave", "FulingVillage", "FulingCamp", "StoneCircle", "Runestone", "WoodHouse", "Ruin", "Mistlands_DvergrTownEntrance", "InfestedTree", "CharredFortress", "MorgenHole" };
        private static readonly string[] Tameables = { "Boar", "Wolf", "Lox", "Hen", "Asksvin" };
        // Cooking/smelting stations and what they make.
        private static readonly string[] Refiners = { "smelter", "blastfurnace", "charcoal_kiln", "windmill", "piece_spinningwheel", "eitrrefinery" };
        private static readonly string[] Refined = { "Copper", "Tin", "Iron", "Silver", "BlackMetal", "Coal", "BarleyFlour", "LinenThread", "Eitr", "Flametal" };
        private static readonly string[] Cookers = { "piece_cookingstation", "piece_cookingstation_iron", "piece_oven" };
        private static readonly string[] Cooked = { "CookedMeat", "NeckTailGrilled", "FishCooked", "CookedDeerMeat", "CookedWolfMeat", "CookedLoxMeat", "SerpentMeatCooked", "CookedHareMeat", "CookedChickenMeat", "CookedEgg", "Bread", "LoxPie", "FishAndBread" };

        /// <summary>
        /// Maps each type to its fields in order. The "pieces" and "percent" fields are built with
        /// the constructor directly, since no factory makes those kinds. The percent start is
        /// fractional, unlike the long starts of whole fields. Ranges may go negative, as
        /// reach_altitude's threshold_m does, down to -1000.
        /// </summary>
        private static readonly Dictionary<string, ObjectiveField[]> Types = new Dictionary<string, ObjectiveField[]>(StringComparer.Ordinal)
        {
            ["enter_biome"] = new[] { Choice("biome", "Biome", Biomes, "BlackForest"), Whole("dwell_seconds", "for (seconds)", 0, 600, 3) },
            ["reach_altitude"] = new[] { Choice("axis", "Up or down", Axes, "altitude"), Whole("threshold_m", "height (m)", -1000, 10000, 150), Whole("dwell_seconds", "for (seconds)", 0, 600, 3) },
            ["discover_location"] = new[] { Choice("location", "Place (name starts with)", Places, "Crypt", true), Whole("count", "how many", 1, 50, 1) },
            ["travel_distance"] = new[] { Whole("distance_m", "metres", 10, 100000, 1000), Choice("mode", "how", Modes, "any"), Choice("biome", "only in (optional)", Biomes, string.Empty), Flag("contiguous", "in one go", false) },
            ["survive_duration"] = new[] { Whole("duration_seconds", "seconds", 10, 2592000, 600), Choice("domain", "clock", Clocks, "real"), Flag("no_death", "a death starts it again", false), Flag("require_activity", "only while active", true), Choice("biome", "only in (optional)", Biomes, string.Empty) },
            ["no_death"] = new[] { Whole("grace_deaths", "deaths forgiven", 0, 3, 1), Choice("scope", "counting", Scopes, "quest") },
            ["survive_event"] = new[] { Choice("event", "Raid", Raids, "any", true), Whole("participation_radius", "within (m)", 10, 500, 80), Flag("must_survive", "must stay alive", true) },
            ["endure_weather"] = new[] { Choice("weather", "Weather", Weathers, "Rain", true), Whole("duration_seconds", "seconds", 10, 86400, 120) },
            ["defeat_boss"] = new[] { Choice("boss", "Boss", Bosses, "defeated_eikthyr") },
            ["reach_relationship"] = new[] { Id("npc", "NPC", "npc", true), Whole("value", "reputation at least", -100, 100, 25) },
            ["spend_currency"] = new[] { Id("currency", "Currency", "currency", true), Whole("amount", "amount", 1, 1000000, 50), Id("at_shop", "at shop (optional)", "shop", false) },
            ["earn_currency"] = new[] { Id("currency", "Currency", "currency", true), Whole("amount", "amount", 1, 1000000, 50) },
            ["harvest_node"] = new[] { Id("item", "Resource", "item", true), Whole("count", "how many", 1, 9999, 20), Place("where (optional)", false), Id("hand_in_to", "hand in to (optional)", "npc", false) },
            ["build_structure"] = new[] { new ObjectiveField("pieces", "Pieces", "pieces", string.Empty), Place("where", false), Whole("must_persist_seconds", "standing for (seconds)", 0, 86400, 300) },
            ["protect_structure"] = new[] { Place("what is built within", true), Whole("duration_seconds", "for (seconds)", 10, 86400, 300), new ObjectiveField("max_damage_pct", "damage allowed (%)", "percent", 0.25) { Min = 0, Max = 100 } },
            ["tame"] = new[] { Choice("creature", "Creature", Tameables, "Boar", true), Whole("count", "how many", 1, 20, 1), Whole("must_persist_seconds", "tame for (seconds)", 0, 86400, 600) },
            ["refine"] = new[] { Choice("station", "Station", Refiners, "smelter", true), Choice("output", "makes", Refined, "Copper", true), Whole("count", "how many", 1, 999, 10) },
            ["cook"] = new[] { Choice("station", "Station", Cookers, "piece_cookingstation", true), Choice("output", "makes", Cooked, "CookedMeat", true), Whole("count", "how many", 1, 999, 5) },
            ["trade_value"] = new[] { Whole("value_units", "worth", 1, 1000000, 50), Choice("direction", "buying or selling", Directions, "any"), Id("shop", "at shop (optional)", "shop", false), Whole("distinct_items", "different items (0 = any)", 0, 50, 0, true) },
        };

        /// <summary>
        /// Lists the same nineteen types as Types. Several sentences describe a type's default
        /// choice, such as enter_biome starting at BlackForest and defeat_boss at defeated_eikthyr.
        /// </summary>
        private static readonly Dictionary<string, string> Sentences = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["enter_biome"] = "Set foot in the Black Forest",
            ["reach_altitude"] = "Climb high",
            ["discover_location"] = "Find a burial chamber",
            ["travel_distance"] = "Travel a long way",
            ["survive_duration"] = "Stay alive",
            ["no_death"] = "Don't die",
            ["survive_event"] = "Live through a raid",
            ["endure_weather"] = "Stand out in the rain",
            ["defeat_boss"] = "Defeat Eikthyr",
            ["reach_relationship"] = "Earn their trust",
            ["spend_currency"] = "Spend some money",
            ["earn_currency"] = "Earn some money",
            ["trade_value"] = "Do business at a shop",
            ["harvest_node"] = "Gather resources",
            ["build_structure"] = "Build it",
            ["protect_structure"] = "Keep it standing",
            ["tame"] = "Tame a boar",
            ["refine"] = "Smelt some copper",
            ["cook"] = "Cook some meat",
        };
    }
}
