/*
 * Defines the table of quest objective types and the immutable records that describe a loaded
 * quest's objectives, endings, groups and rewards. ObjectiveCatalog maps each type name, compared
 * case-sensitively, to a TypeInfo holding its highest verification tier, fallback, repeat flag,
 * area use and parameter list, and keeps a separate map from retired names to current ones.
 * ObjectiveSupport decides which types are counted and which are deferred, and it works out how
 * many contributions finish an objective by reading the objective's Args map by type.
 * Objective.Count calls back into ObjectiveSupport.Required, so argument names in the catalog and
 * in Required's type switches must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Schema;

namespace ALIVE.Core.Content.Quests
{
    // The objective type table: for each type its highest verification tier, its fallback, whether it is safe to repeat,
    // how it uses an area, and its parameter body.
    internal static class ObjectiveCatalog
    {
        /// <summary>
        /// Fallback policy recorded per type. Refine and cook are the only Mandatory entries, and
        /// kill, harvest_node, discover_location and endure_weather are the only Optional ones.
        /// </summary>
        internal enum Fallback
        {
            None,
            Optional,
            Mandatory,
            /// <summary>
            /// An alias with the same underlying value as None, so it compares equal to None and
            /// cannot appear as a separate case beside it in a switch.
            /// </summary>
            Unavailable = None,
        }

        /// <summary>
        /// Passed as the upper argument to both use_any's targets list and its count, keeping the
        /// two limits in step. As a const it can be read in the Types initializer regardless of
        /// declaration order.
        /// </summary>
        internal const int MaxUseTargets = 16;

        /// <summary>
        /// Immutable description of one objective type. Area holds one of the strings no, optional
        /// or required, and the Parameters array is kept by reference exactly as given.
        /// </summary>
        internal sealed class TypeInfo
        {
            internal TypeInfo(VerificationTier maxTier, Fallback fallback, bool repeatSafe, string area,
                              Param[] parameters)
            {
                MaxTier = maxTier;
                Fallback = fallback;
                RepeatSafe = repeatSafe;
                Area = area;
                Parameters = parameters;
            }

            internal VerificationTier MaxTier { get; }
            internal Fallback Fallback { get; }
            internal bool RepeatSafe { get; }
            internal string Area { get; }
            internal Param[] Parameters { get; }
        }

        /// <summary>
        /// Static field initializers run in textual order, so this array and the other choice
        /// arrays must stay above Types, whose initializer reads them. If they were moved below,
        /// they would still be null when Types is built. Skills is also the weapon_class choice
        /// list for kill.
        /// </summary>
        internal static readonly string[] Skills =
        {
            "Swords", "Knives", "Clubs", "Polearms", "Spears", "Blocking", "Axes", "Bows", "ElementalMagic", "BloodMagic",
            "Unarmed", "Pickaxes", "WoodCutting", "Crossbows", "Jump", "Sneak", "Run", "Swim", "Fishing", "Cooking",
            "Farming", "Crafting", "Dodge", "Ride",
        };

        /// <summary>
        /// Choice list for earn_currency's source_filter.
        /// </summary>
        internal static readonly string[] EarnSources = { "sell", "quest", "trade_recipe", "admin", "system" };

        /// <summary>
        /// Choice lists for single parameters: axis for reach_altitude, domain for
        /// survive_duration, scope for no_death, on_npc_death for escort_npc, direction for
        /// trade_value, mode for travel_distance, and resolution and on_timeout for custom_manual.
        /// </summary>
        private static readonly string[] Axes = { "altitude", "depth" };
        private static readonly string[] Domains = { "real", "world" };
        private static readonly string[] Scopes = { "quest", "objective" };
        private static readonly string[] OnNpcDeath = { "fail", "respawn_at_start", "continue" };
        private static readonly string[] TradeDirections = { "buy", "sell", "barter", "any" };
        private static readonly string[] TravelModes = { "any", "sail", "foot" };
        private static readonly string[] Resolutions = { "admin", "flag" };
        private static readonly string[] OnTimeout = { "pause", "fail", "auto_complete" };

        /// <summary>
        /// Shared builder for the count parameter. It passes 1 and max (9999 unless given) to
        /// Param.Int with a default of 1, and use_any passes MaxUseTargets instead.
        /// </summary>
        private static Param Count(long max = 9999) => Param.Int("count", 1, max).WithDefault(1L);

        /// <summary>
        /// Keyed by type name with ordinal comparison, so lookups are case-sensitive and
        /// culture-independent. Only defeat_boss, discover_location and reach_relationship are
        /// marked not repeat-safe, visit_area and escort_npc are the only types whose area use is
        /// required, collect and craft top out at tier C, and custom_manual tops out at Attested.
        /// </summary>
        private static readonly Dictionary<string, TypeInfo> Types = new Dictionary<string, TypeInfo>(StringComparer.Ordinal)
        {
            ["kill"] = new TypeInfo(VerificationTier.B, Fallback.Optional, true, "optional", new[] {
                Param.GameOrTag("target", "a creature's prefab name", "Greydwarf"),
                Count(),
                Param.Int("level_min", 1, 10, false),
                Param.Choice("weapon_class", Skills, false)}),
            ["defeat_boss"] = new TypeInfo(VerificationTier.A, Fallback.None, false, "no", new[] {
                Param.Game("boss", "the boss's world key", "defeated_eikthyr"),
                Param.Int("count", 1, 1).WithDefault(1L)}),
            ["collect"] = new TypeInfo(VerificationTier.C, Fallback.None, true, "no", new[] {
                Param.Game("target", "an item's prefab name", "TrophyGreydwarf"),
                Count(),
                Param.Int("quality_min", 1, 4, false),
                Param.Bool("consume_on_turn_in", true)}),
            ["deliver"] = new TypeInfo(VerificationTier.B, Fallback.None, true, "no", new[] {
                Param.Ref("target", ALIVE.Core.Content.Ids.AliveIdKind.Npc, true),
                Param.Game("target_item", "an item's prefab name", "DeerHide"),
                Count(),
                Param.Int("quality_min", 1, 4, false),
                Param.Number("durability_min", 0, 1, false),
                Param.Bool("consume_on_turn_in", true),
                Param.Bool("soulbound", false)}),
            ["harvest_node"] = new TypeInfo(VerificationTier.B, Fallback.Optional, true, "optional", new[] {
                Param.Game("item", "an item's prefab name", "Wood").AsOptional(),
                Param.GameOrTag("node", "a resource node's prefab name", "rock4_copper").AsOptional(),
                Count(),
                Param.Ref("hand_in_to", ALIVE.Core.Content.Ids.AliveIdKind.Npc, false)}),
            ["craft"] = new TypeInfo(VerificationTier.C, Fallback.None, true, "no", new[] {
                Param.Game("target", "an item's prefab name", "AxeBronze"),
                Count(),
                Param.Int("quality", 1, 4, false),
                Param.Game("station", "a crafting station's prefab name", "forge").AsOptional()}),
            ["refine"] = new TypeInfo(VerificationTier.B, Fallback.Mandatory, true, "no", new[] {
                Param.Game("station", "a station's prefab name", "smelter"),
                Param.Game("output", "an item's prefab name", "Copper"),
                Count()}),
            ["cook"] = new TypeInfo(VerificationTier.B, Fallback.Mandatory, true, "no", new[] {
                Param.Game("station", "a station's prefab name", "piece_cookingstation"),
                Param.Game("output", "an item's prefab name", "CookedMeat"),
                Count()}),
            ["build_structure"] = new TypeInfo(VerificationTier.B, Fallback.None, true, "optional", new[] {
                Param.Int("must_persist_seconds", 0, 86400).WithDefault(300L),
                Param.Bool("requires_ground", false)}),
            ["protect_structure"] = new TypeInfo(VerificationTier.B, Fallback.None, true, "optional", new[] {
                Param.Int("target_zdo", long.MinValue, long.MaxValue, false),
                Param.Int("duration_seconds", 10, 86400, true),
                Param.Number("max_damage_pct", 0, 1, true)}),
            ["visit_area"] = new TypeInfo(VerificationTier.A, Fallback.None, true, "required", new[] {
                Param.Int("dwell_seconds", 0, 600).WithDefault(3L)}),
            ["discover_location"] = new TypeInfo(VerificationTier.A, Fallback.Optional, false, "no", new[] {
                Param.Game("location", "a location's name", "FulingVillage1"),
                Count()}),
            ["reach_altitude"] = new TypeInfo(VerificationTier.A, Fallback.None, true, "optional", new[] {
                Param.Choice("axis", Axes, true),
                Param.Number("threshold_m", -1000, 10000, true),
                Param.Int("dwell_seconds", 0, 600).WithDefault(3L)}),
            ["enter_biome"] = new TypeInfo(VerificationTier.A, Fallback.None, true, "no", new[] {
                Param.Choice("biome", Conditions.ConditionReader.Biomes, true),
                Param.Int("dwell_seconds", 0, 600).WithDefault(3L)}),
            ["survive_duration"] = new TypeInfo(VerificationTier.A, Fallback.None, true, "optional", new[] {
                Param.Int("duration_seconds", 10, 2592000, true),
                Param.Choice("domain", Domains).WithDefault("real"),
                Param.Bool("no_death", false),
                Param.Bool("require_activity", true)}),
            ["survive_event"] = new TypeInfo(VerificationTier.A, Fallback.None, true, "no", new[] {
                Param.Game("event", "a raid event's name, or any", "army_eikthyr"),
                Param.Number("participation_radius", 10, 500).WithDefault(80d),
                Param.Bool("must_survive", true)}),
            ["endure_weather"] = new TypeInfo(VerificationTier.A, Fallback.Optional, true, "no", new[] {
                Param.Game("weather", "a weather name", "ThunderStorm"),
                Param.Int("duration_seconds", 10, 86400, true),
                Param.Bool("must_be_outdoors", false)}),
            ["no_death"] = new TypeInfo(VerificationTier.A, Fallback.None, true, "no", new[] {
                Param.Choice("scope", Scopes).WithDefault("quest"),
                Param.Int("grace_deaths", 0, 3).WithDefault(1L)}),
            ["escort_npc"] = new TypeInfo(VerificationTier.A, Fallback.None, true, "required", new[] {
                Param.Ref("npc", ALIVE.Core.Content.Ids.AliveIdKind.Npc, true),
                Param.Int("timeout_seconds", 60, 86400, true),
                Param.Number("max_separation_m", 5, 200).WithDefault(35d),
                Param.Int("separation_grace_seconds", 0, 600).WithDefault(20L),
                Param.Int("separation_fail_seconds", 10, 3600).WithDefault(120L),
                Param.Bool("npc_must_survive", true),
                Param.Number("npc_health_scale", 0.5, 10).WithDefault(1d),
                Param.Choice("on_npc_death", OnNpcDeath).WithDefault("fail")}),
            ["talk_to"] = new TypeInfo(VerificationTier.A, Fallback.None, true, "no", new[] {
                Param.Ref("target", ALIVE.Core.Content.Ids.AliveIdKind.Npc, true),
                Param.Key("node").AsOptional(),
                Count()}),
            ["use_any"] = new TypeInfo(VerificationTier.A, Fallback.None, true, "no", new[] {
                Param.RefList("targets", ALIVE.Core.Content.Ids.AliveIdKind.Npc, 2, MaxUseTargets),
                Count(MaxUseTargets)}),
            ["reach_relationship"] = new TypeInfo(VerificationTier.A, Fallback.None, false, "no", new[] {
                Param.Ref("npc", ALIVE.Core.Content.Ids.AliveIdKind.Npc, false),
                Param.Ref("place", ALIVE.Core.Content.Ids.AliveIdKind.Landmark, false),
                Param.Int("value", -100, 100, true)}),
            ["complete_jobs"] = new TypeInfo(VerificationTier.A, Fallback.None, true, "no", new[] { Count() }),
            ["spend_currency"] = new TypeInfo(VerificationTier.A, Fallback.None, true, "no", new[] {
                Param.Ref("currency", ALIVE.Core.Content.Ids.AliveIdKind.Currency, true),
                Param.Int("amount", 1, 1000000000000L, true),
                Param.Ref("at_shop", ALIVE.Core.Content.Ids.AliveIdKind.Shop, false)}),
            ["earn_currency"] = new TypeInfo(VerificationTier.A, Fallback.None, true, "no", new[] {
                Param.Ref("currency", ALIVE.Core.Content.Ids.AliveIdKind.Currency, true),
                Param.Int("amount", 1, 1000000000000L, true),
                Param.ChoiceList("source_filter", EarnSources, true)}),
            ["trade_value"] = new TypeInfo(VerificationTier.A, Fallback.None, true, "no", new[] {
                Param.Ref("shop", ALIVE.Core.Content.Ids.AliveIdKind.Shop, false),
                Param.Choice("direction", TradeDirections).WithDefault("any"),
                Param.Int("value_units", 1, 1000000L, true),
                Param.Int("distinct_items", 1, 50, false)}),
            ["tame"] = new TypeInfo(VerificationTier.B, Fallback.None, true, "no", new[] {
                Param.Game("creature", "a creature's prefab name", "Boar"),
                Count(),
                Param.Int("must_persist_seconds", 0, 86400).WithDefault(600L)}),
            ["travel_distance"] = new TypeInfo(VerificationTier.A, Fallback.None, true, "no", new[] {
                Param.Choice("mode", TravelModes).WithDefault("any"),
                Param.Number("distance_m", 10, 100000, true),
                Param.Choice("biome", Conditions.ConditionReader.Biomes, false),
                Param.Bool("contiguous", false)}),
            ["custom_manual"] = new TypeInfo(VerificationTier.Attested, Fallback.None, true, "no", new[] {
                Param.Choice("resolution", Resolutions, true),
                Param.Ref("flag", ALIVE.Core.Content.Ids.AliveIdKind.Flag, false),
                Param.Text("instructions", 300),
                Param.Text("admin_hint", 300).AsOptional(),
                Param.Int("admin_timeout_seconds", 3600, 2592000).WithDefault(604800L),
                Param.Choice("on_timeout", OnTimeout).WithDefault("pause")}),
        };

        // Old name -> current name.
        internal static readonly Dictionary<string, string> Renamed = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["visit"] = "visit_area",
            ["trade"] = "trade_value",
            ["custom_flag"] = "custom_manual",
        };

        /// <summary>
        /// Sorted once during type initialization in ordinal order, so the list does not vary with
        /// culture. It must stay below Types because it reads Types.Keys while initializing.
        /// Retired names from Renamed are not included.
        /// </summary>
        internal static readonly string[] Names = Types.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Uses the dictionary indexer, so an unknown name throws KeyNotFoundException. Retired
        /// names are not translated here, so a retired name must be mapped through Renamed before
        /// calling.
        /// </summary>
        internal static TypeInfo Get(string type) => Types[type];
    }

    /// <summary>
    /// Runtime rules about objective types: which are counted, which are deferred, and the
    /// contribution total that completes an objective.
    /// </summary>
    public static class ObjectiveSupport
    {
        /// <summary>
        /// Type name for job objectives, also a member of the counted set.
        /// </summary>
        public const string CompleteJobs = "complete_jobs";

        /// <summary>
        /// Argument keys read from an objective's Args by Objective.JobsAtBoard and
        /// Objective.JobsAtPlace.
        /// </summary>
        public const string JobsAtBoard = "jobs_at_board";
        public const string JobsAtPlace = "jobs_at_place";

        /// <summary>
        /// Ordinal and case-sensitive. Of the catalog's types, collect, craft, build_structure and
        /// escort_npc are the ones absent here, and they are the same four catalog types listed in
        /// Deferred.
        /// </summary>
        private static readonly HashSet<string> CountedSet = new HashSet<string>(StringComparer.Ordinal)
        {
            "kill", "deliver", "talk_to", "visit_area", "custom_manual", "enter_biome", "reach_altitude",
            "travel_distance", "survive_duration", "no_death", "survive_event", "endure_weather",
            "reach_relationship", "spend_currency", "earn_currency", "trade_value", "defeat_boss",
            "discover_location", "harvest_node", "protect_structure", "tame", "refine", "cook", "use_any",
            CompleteJobs,
        };
        /// <summary>
        /// Exposes the set as read-only without copying it.
        /// </summary>
        public static IReadOnlyCollection<string> Counted => CountedSet;

        // How many contributions complete an objective: its subset map summed, else its count-shaped argument, else one.
        public static long Required(Objective objective)
        {
            // No path through Required returns less than 1, and a null objective also needs a
            // single contribution.
            if (objective == null)
            {
                return 1;
            }
            // Only build_structure and harvest_node take a per-key quantity map. Every other type
            // gets the empty string and skips the map step.
            string subset = objective.Type switch
            {
                "build_structure" => "pieces", // per-prefab pieces: the sum is the number counts toward.
                "harvest_node" => "items",     // optional: per-node quantities, summed rather than a flat count.
                _ => string.Empty,
            };
            // The map must be a sequence of string-to-long pairs. If the key is absent or holds
            // another shape, the code falls through to the count argument below. Example:
            // harvest_node items {Wood: 3, Stone: -2} sums max(0,3)+max(0,-2) = 3, so it needs 3
            // contributions; an empty map sums to 0 and is raised to 1.
            if (subset.Length > 0 && objective.Args.TryGetValue(subset, out object subsetValue))
            {
                if (subsetValue is IEnumerable<KeyValuePair<string, long>> subsetCounts)
                {
                    return Math.Max(1L, subsetCounts.Sum(pair => Math.Max(0L, pair.Value)));
                }
            }
            // Without a subset map, build_structure needs one piece.
            if (objective.Type == "build_structure")
            {
                return 1;
            }
            // Picks which argument carries the total. The empty string marks threshold types,
            // whose whole requirement is one contribution. Types not listed, including
            // harvest_node without an items map, read count.
            string countArg = objective.Type switch
            {
                "travel_distance" => "distance_m",
                "survive_duration" or "endure_weather" => "duration_seconds",
                "spend_currency" or "earn_currency" => "amount",
                "trade_value" => "value_units",
                // Measured against a threshold, which is the whole requirement.
                "reach_altitude" or "survive_event" or "enter_biome" or "defeat_boss" or "no_death"
                    or "reach_relationship" or "protect_structure" => string.Empty,
                _ => "count",
            };
            // A threshold type, or an objective whose argument was left out, needs one
            // contribution.
            if (countArg.Length == 0 || !objective.Args.TryGetValue(countArg, out object value))
            {
                return 1;
            }
            // Only a boxed long or double matches, so any other boxed type, such as an int, gives
            // 1. A long must be positive. A double below 1, or NaN, gives 1, and other doubles
            // round up: distance_m 250.2 needs 251. Capping at the large constant before the
            // checked cast keeps the conversion from overflowing, so huge or infinite values give
            // that cap instead of throwing.
            return value switch
            {
                long number when number > 0 => number,
                double fraction when fraction >= 1.0 => checked((long)Math.Min(4611686018427387904d, Math.Ceiling(fraction))),
                _ => 1,
            };
        }

        /// <summary>
        /// Null-tolerant membership check, and matching is case-sensitive.
        /// </summary>
        public static bool IsCounted(string type) => type != null && CountedSet.Contains(type);

        // Types this build does not run, each with the reason it waits.
        public static IReadOnlyDictionary<string, string> Deferred { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["collect"] = "The server cannot see what is in a player's pack, and ALIVE does not take the player's game's word for it.",
            ["craft"] = "The server does not see crafting, which happens in the player's own game, and ALIVE does not take its word for it.",
            ["escort_npc"] = "NPCs do not walk yet, so there is nobody to escort.",
            ["has_item"] = "The server cannot see what is in a player's pack, and ALIVE does not take the player's game's word for it.",
            ["skill_at_least"] = "The server cannot see a player's skill levels, and ALIVE does not take the player's game's word for them.",
            ["build_structure"] = "Building steps are coming soon: what counts as having built something is still being worked out.",
        };
    }

    /// <summary>
    /// Area attached to an objective. Center keeps the array it was given and exposes it as a
    /// read-only list, and none of the values are checked here.
    /// </summary>
    public sealed class ObjectiveArea
    {
        internal ObjectiveArea(double[] center, double radius, string biome, AliveId? landmark)
        {
            Center = center;
            Radius = radius;
            Biome = biome;
            Landmark = landmark;
        }

        public IReadOnlyList<double> Center { get; }
        public double Radius { get; }
        public string Biome { get; }
        public AliveId? Landmark { get; }
    }

    /// <summary>
    /// Immutable spawn settings. The constants give its field name, the count limit and the
    /// defaults, but the constructor applies none of them, so values must arrive already resolved.
    /// </summary>
    public sealed class SpawnWhenNear
    {
        public const string Field = "spawn_when_near";

        public const int MaxCount = 5;

        public const double DefaultWithin = 40;
        public const double DefaultSpread = 5;
        public const int DefaultAgainAfterSeconds = 60;

        /// <summary>
        /// spot is the only optional parameter and defaults to null. At and Spot can both be set,
        /// since nothing here chooses between them.
        /// </summary>
        internal SpawnWhenNear(string creature, AliveId? id, int count, double[] at, double within, double spread,
                               int againAfterSeconds, string message, AliveId? spot = null)
        {
            Creature = creature;
            Id = id;
            Count = count;
            At = at;
            Spot = spot;
            Within = within;
            Spread = spread;
            AgainAfterSeconds = againAfterSeconds;
            Message = message;
        }

        public string Creature { get; }
        public AliveId? Id { get; }
        public int Count { get; }
        public IReadOnlyList<double> At { get; }
        public AliveId? Spot { get; }

        public double Within { get; }

        public double Spread { get; }

        public int AgainAfterSeconds { get; }

        public string Message { get; }
    }

    /// <summary>
    /// Per-objective verification settings, stored as passed without checks. Tier uses the same
    /// enum as TypeInfo.MaxTier.
    /// </summary>
    public sealed class Verification
    {
        internal Verification(VerificationTier tier, bool fallbackToC, double creditRadius, double contributionFloor, string plausibility)
        {
            Tier = tier;
            FallbackToC = fallbackToC;
            CreditRadius = creditRadius;
            ContributionFloor = contributionFloor;
            Plausibility = plausibility;
        }

        public VerificationTier Tier { get; }
        public bool FallbackToC { get; }
        public double CreditRadius { get; }
        public double ContributionFloor { get; }
        public string Plausibility { get; }
    }

    /// <summary>
    /// One objective inside a quest. Everything but HandInTalk is fixed by the internal
    /// constructor, and HandInTalk is init-only, so it can be set only in an object initializer
    /// right after construction.
    /// </summary>
    public sealed class Objective
    {
        internal Objective(string objectiveId, string type, string description, IReadOnlyDictionary<string, object> args,
                           ObjectiveArea area, bool optional, bool hiddenUntilActive, Conditions.Condition conditions,
                           IReadOnlyList<Effects.Effect> onComplete, string progressMessage, Verification verification,
                           IReadOnlyList<string> after = null, bool afterAny = false)
        {
            // After is normalized first because AfterAny reads its count. A null list becomes
            // empty, and AfterAny is forced to false when there is nothing to wait on. Example:
            // after null with afterAny true gives an empty After and AfterAny false.
            After = after ?? Array.Empty<string>();
            AfterAny = afterAny && After.Count > 0;
            ObjectiveId = objectiveId;
            Type = type;
            Description = description;
            Args = args;
            Area = area;
            Optional = optional;
            HiddenUntilActive = hiddenUntilActive;
            Conditions = conditions;
            OnComplete = onComplete;
            ProgressMessage = progressMessage;
            Verification = verification;
        }

        public string ObjectiveId { get; }

        public HandInTalk HandInTalk { get; init; }

        public string Type { get; }
        public string Description { get; }

        /// <summary>
        /// Argument values by parameter name. Required and IdArg read them by key and pattern-match
        /// their boxed types, so a value stored as a different type is ignored.
        /// </summary>
        public IReadOnlyDictionary<string, object> Args { get; }

        // How many contributions complete the objective, capped to an int.
        public int Count => checked((int)Math.Min(int.MaxValue, ObjectiveSupport.Required(this)));

        /// <summary>
        /// Returns the argument only when it is present and boxed as an AliveId; a missing key or
        /// any other type yields null.
        /// </summary>
        private AliveId? IdArg(string name) => Args.TryGetValue(name, out object value) && value is AliveId id ? id : null;

        public AliveId? JobsAtBoard => IdArg(ObjectiveSupport.JobsAtBoard);
        public AliveId? JobsAtPlace => IdArg(ObjectiveSupport.JobsAtPlace);
        public AliveId? Place => IdArg("place"); // reach_relationship's place

        public ObjectiveArea Area { get; }
        public bool Optional { get; }
        public bool HiddenUntilActive { get; }
        public Conditions.Condition Conditions { get; }
        public IReadOnlyList<Effects.Effect> OnComplete { get; }
        public string ProgressMessage { get; }
        public Verification Verification { get; }
        public IReadOnlyList<string> After { get; }
        public bool AfterAny { get; }
    }

    /// <summary>
    /// An ending of a quest. Unlike Objective, After is stored as given, so it may be null, and
    /// AfterAny is not tied to After being non-empty. TurnInTalk is init-only like
    /// Objective.HandInTalk.
    /// </summary>
    public sealed class QuestEnding
    {
        internal QuestEnding(string endingId, string title, IReadOnlyList<string> after, bool afterAny, string journal,
                             QuestRewards rewards, AliveId? turnInNpc)
        {
            EndingId = endingId;
            Title = title;
            After = after;
            AfterAny = afterAny;
            Journal = journal;
            Rewards = rewards;
            TurnInNpc = turnInNpc;
        }

        public string EndingId { get; }

        public TurnInTalk TurnInTalk { get; init; }

        public string Title { get; }
        public IReadOnlyList<string> After { get; }
        public bool AfterAny { get; }

        public string Journal { get; }
        public QuestRewards Rewards { get; }
        public AliveId? TurnInNpc { get; }
    }

    /// <summary>
    /// Grouping of objective ids, stored as passed. Mode is a free string, and no range is checked
    /// on Required here.
    /// </summary>
    public sealed class ObjectiveGroup
    {
        internal ObjectiveGroup(string groupId, string mode, int required, bool optional, IReadOnlyList<string> members,
                                string requiresGroup)
        {
            GroupId = groupId;
            Mode = mode;
            Required = required;
            Optional = optional;
            Members = members;
            RequiresGroup = requiresGroup;
        }

        public string GroupId { get; }
        public string Mode { get; }
        public int Required { get; }
        public bool Optional { get; }
        public IReadOnlyList<string> Members { get; }
        public string RequiresGroup { get; }
    }

    /// <summary>
    /// One reward item. Quality and Variant are null when not given, while Count is always present.
    /// </summary>
    public sealed class RewardItem
    {
        internal RewardItem(string prefab, int count, int? quality, int? variant)
        {
            Prefab = prefab;
            Count = count;
            Quality = quality;
            Variant = variant;
        }

        public string Prefab { get; }
        public int Count { get; }
        public int? Quality { get; }
        public int? Variant { get; }
    }

    /// <summary>
    /// One weighted entry in a RewardTable. Values are stored as passed, so any relation between
    /// CountMin and CountMax is left to the code that builds or reads the entry.
    /// </summary>
    public sealed class RewardTableEntry
    {
        internal RewardTableEntry(int weight, string prefab, int countMin, int countMax, int? pityAfter)
        {
            Weight = weight;
            Prefab = prefab;
            CountMin = countMin;
            CountMax = countMax;
            PityAfter = pityAfter;
        }

        public int Weight { get; }
        public string Prefab { get; }
        public int CountMin { get; }
        public int CountMax { get; }
        public int? PityAfter { get; }
    }

    /// <summary>
    /// A table of entries with its roll settings. Entries is held by reference as given.
    /// </summary>
    public sealed class RewardTable
    {
        internal RewardTable(string tableId, int rolls, bool replacement, string seedScope,
                             IReadOnlyList<RewardTableEntry> entries)
        {
            TableId = tableId;
            Rolls = rolls;
            Replacement = replacement;
            SeedScope = seedScope;
            Entries = entries;
        }

        public string TableId { get; }
        public int Rolls { get; }
        public bool Replacement { get; }
        public string SeedScope { get; }
        public IReadOnlyList<RewardTableEntry> Entries { get; }
    }
}
