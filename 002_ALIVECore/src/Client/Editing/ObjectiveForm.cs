/*
 * Edits a single objective held as a JSON object, with every property reading and writing keys
 * directly on the shared Root from the base form. Values are clamped, trimmed or deduplicated on
 * the way in, and keys are removed rather than stored when they hold their default, so the JSON
 * keeps only what differs. The Type setter drives the rest: it clears every type-specific key and
 * seeds stock values, so it should run before the type-specific setters. LairAt must run before
 * the other lair setters, since only it creates the spawn object, and only under "kill". Complete
 * reports whether the required parts are filled in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client.Editing
{
    public sealed class ObjectiveForm : JsonForm
    {
        /// <summary>
        /// Keys wiped whenever the type changes, so fields from the old type never linger under the
        /// new one. Keys outside this list, such as description, optional, conditions, on_complete
        /// and pov, survive a type change.
        /// </summary>
        private static readonly string[] TypeFields = new string[]
		{
			"target", "target_item", "count", "area", "dwell_seconds", "node", "resolution", "flag", "instructions",
			"admin_hint", "admin_timeout_seconds", "on_timeout", "biome", "axis", "threshold_m", "location", "mode", "distance_m",
			"contiguous", "duration_seconds", "domain", "no_death", "require_activity", "scope", "grace_deaths", "event", "participation_radius",
			"must_survive", "weather", "must_be_outdoors", "boss", "npc", "value", "currency", "amount", "at_shop",
			"source_filter", "shop", "direction", "value_units", "distinct_items", "node", "pieces", "blueprint_tag", "must_persist_seconds", "requires_ground",
			"target_zdo", "max_damage_pct", "creature", "station", "output", "item", "items", "targets", "spawn_when_near", "consume_on_turn_in",
			"hand_in_to", "jobs_at", "place"
		};
        /// <summary>
        /// Returned by Center when the area has no usable center, so callers always get three
        /// numbers.
        /// </summary>
        private static readonly double[] Origin = new double[] { 0.0, 0.0, 0.0 };
        /// <summary>
        /// The stock source_filter seeded for a new earn_currency objective, allowing all four
        /// sources.
        /// </summary>
        private static readonly string[] EarnSources = new string[] { "quest", "trade_recipe", "admin", "system" };
        /// <summary>
        /// Returned by LairAt when no spot is stored, so callers always get three numbers.
        /// </summary>
        private static readonly double[] NoSpot = new double[] { 0.0, 0.0, 0.0 };

        /// <summary>
        /// Upper bound on distinct item kinds kept by the Gathers setter; further kinds are dropped
        /// silently.
        /// </summary>
        public const int MostGathers = 8;

        public ObjectiveForm(JObject root) : base(root)
        {
        }

        /// <summary>Stays put when the type changes.</summary>
        public string ObjectiveId
        {
            get { return Text(Root, "objective_id"); }
        }

        public string Type
        {
            get { return Text(Root, "type"); }
            set
            {
                // Setting the same type again returns early, so re-selecting the current type
                // keeps all filled-in fields.
                if (Text(Root, "type") == value) return;
                foreach (string field in TypeFields) Root.Remove(field);
                Root["type"] = value;

                // The six types below seed fixed stock values and return at once, so they never
                // reach the family stocks or the ObjectiveField.Sentence description further down.
                switch (value)
                {
                    case "kill":
                        Root["target"] = "Boar";
                        Root["count"] = 3;
                        // Default only writes when the description is empty, so an author's own
                        // description survives the type change.
                        Default("Kill the boar");
                        return;
                    case "deliver":
                        Root["target"] = string.Empty;
                        Root["target_item"] = "DeerHide";
                        Root["count"] = 5;
                        Default("Bring the hides");
                        return;
                    case "talk_to":
                        Root["target"] = string.Empty;
                        Default("Speak to them");
                        return;
                    case "use_any":
                        Root["targets"] = new JArray();
                        Root["count"] = 1;
                        Default("Find them");
                        return;
                    case "visit_area":
                        // The center is stored as an x, y, z array and the radius as a whole
                        // number, the same shape the Center and Radius properties read.
                        Root["area"] = new JObject { ["center"] = new JArray(0.0, 0.0, 0.0), ["radius"] = 10 };
                        Root["dwell_seconds"] = 3;
                        Default("Go there");
                        return;
                    case "custom_manual":
                        Root["resolution"] = "admin";
                        Root["instructions"] = "Show an admin when it is done.";
                        Default("Have an admin check it");
                        return;
                    default:
                        // Every other type takes its starting values from the field table,
                        // skipping empty-string starts so blank keys are not written and Get still
                        // reads them as empty.
                        foreach (ObjectiveField field in ObjectiveField.Of(value))
                        {
                            JToken start = field.Start;
                            if (start is JValue v && v.Value is string none && none.Length == 0) continue;
                            // DeepClone gives this objective its own copy, so later edits here
                            // cannot alter the field table's shared Start token.
                            Root[field.Name] = start.DeepClone();
                        }
                        break;
                }

                // Each family has one part an author must always supply; a stock that says so beats an empty box to fill.
                if (value == "build_structure") Root["pieces"] = new JArray(new JObject { ["prefab"] = "wood_wall_half", ["count"] = 4 });
                if (value == "protect_structure") Root["area"] = new JObject { ["center"] = new JArray(0.0, 0.0, 0.0), ["radius"] = 20 };
                if (value == "earn_currency") Root["source_filter"] = new JArray(EarnSources.Cast<object>().ToArray());
                // Only reached by the default branch, after the family stocks have been written.
                Default(ObjectiveField.Sentence(value));
            }
        }

        public string Description
        {
            get { return Text(Root, "description"); }
            // Null is stored as an empty string, so the key is present whenever this setter runs.
            set { Root["description"] = value ?? string.Empty; }
        }

        public string Target
        {
            get { return Text(Root, "target"); }
            set { Root["target"] = value ?? string.Empty; }
        }

        /// <summary>Any one of several, capped at sixteen.</summary>
        public IReadOnlyList<string> Targets
        {
            get
            {
                // A missing or non-array "targets" reads as empty; non-string and empty entries
                // are skipped rather than reported.
                return (Root["targets"] as JArray ?? new JArray())
                    .OfType<JValue>().Where(v => v.Type == JTokenType.String).Select(v => (string)v ?? string.Empty)
                    .Where(v => v.Length > 0).ToList();
            }
            set
            {
                // Blank entries are dropped, the rest trimmed, exact duplicates removed and the
                // first sixteen kept. For example, " Boar", "Boar", "" and "Troll" store as
                // ["Boar", "Troll"].
                List<string> kept = (value ?? Array.Empty<string>()).Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim())
                    .Distinct(StringComparer.Ordinal).Take(16).ToList();
                Root["targets"] = new JArray(kept.Cast<object>().ToArray());
                // A count above the number of targets could never be met
                if (Type == "use_any" && Number(Root, "count", 1) > Math.Max(1, kept.Count)) Root["count"] = Math.Max(1, kept.Count);
            }
        }

        public string TargetItem
        {
            get { return Text(Root, "target_item"); }
            set { Root["target_item"] = value ?? string.Empty; }
        }

        /// <summary>Whether the delivered items are taken on turn-in.</summary>
        public bool KeepsDelivery
        {
            // Absent means true, so the setter stores only the false case and removes the key for
            // true.
            get { return Flag(Root, "consume_on_turn_in", true); }
            set
            {
                if (value) Root.Remove("consume_on_turn_in");
                else Root["consume_on_turn_in"] = false;
            }
        }

        public long Count
        {
            get { return Number(Root, "count", 1); }
            // Values below 1, zero and negatives included, are stored as 1.
            set { Root["count"] = Math.Max(1L, value); }
        }

        public IReadOnlyList<double> Center
        {
            get
            {
                JArray at = Child(Root, "area", false)?["center"] as JArray;
                // Reads only the first three entries; a non-numeric entry reads as 0.0 rather than
                // failing.
                if (at != null && at.Count >= 3) return at.Take(3).Select(v => v.Type == JTokenType.Integer || v.Type == JTokenType.Float ? (double)v : 0.0).ToArray();
                return Origin;
            }
            set
            {
                // Null or short lists are ignored, leaving any existing center unchanged.
                if (value == null || value.Count < 3) return;
                JObject area = Child(Root, "area", true);
                // Each coordinate is rounded to one decimal before storing.
                area["center"] = new JArray(Round(value[0]), Round(value[1]), Round(value[2]));
                // A spot alone with no radius is a point that can never be stood inside.
                if (area["radius"] == null) area["radius"] = 10;
            }
        }

        public long Radius
        {
            // A missing area or radius reads as 10, matching the radius the Center setter adds.
            get { return (long)(Real(Child(Root, "area", false), "radius") ?? 10); }
            // Clamped to 2..500, creating the area object if needed, so a radius can exist before
            // a center.
            set { Child(Root, "area", true)["radius"] = Math.Max(2L, Math.Min(500L, value)); }
        }

        public long DwellSeconds
        {
            get { return Number(Root, "dwell_seconds", 3); }
            // Clamped to 0..600; zero is kept, unlike Count.
            set { Root["dwell_seconds"] = Math.Max(0L, Math.Min(600L, value)); }
        }

        public bool Optional
        {
            get { return Flag(Root, "optional", false); }
            set
            {
                // Only true is written; false removes the key, relying on the getter's false
                // fallback.
                if (value) Root["optional"] = true;
                else Root.Remove("optional");
            }
        }

        /// <summary>Hidden until the objective becomes active.</summary>
        public bool HiddenUntilOpen
        {
            get { return Flag(Root, "hidden_until_active", false); }
            set
            {
                if (value) Root["hidden_until_active"] = true;
                else Root.Remove("hidden_until_active");
            }
        }

        public bool HasConditions
        {
            // True only when "conditions" is an object; the editor does not build conditions here,
            // it only reports and describes them.
            get { return Root["conditions"] is JObject; }
        }

        public string Node
        {
            // Outside talk_to the node reads as empty and writes are ignored, though a stored node
            // key is left in place.
            get { return Type == "talk_to" ? Text(Root, "node") : string.Empty; }
            set { if (Type == "talk_to") SetText(Root, "node", value); }
        }

        /// <summary>The act as the player reads it, names resolved on the way.</summary>
        public string FinishWords(Func<string, string> name)
        {
            // Name resolution is handed to the caller's function; the wording itself comes from
            // FlowWords.
            return FlowWords.Finish(Root, name);
        }

        /// <summary>The conditions as the player reads them.</summary>
        public string ConditionWords(Func<string, string> name)
        {
            // Passes the raw token, which may be null when no conditions are set.
            return FlowWords.Condition(Root["conditions"], name);
        }

        /// <summary>What the finishing writes as they read it.</summary>
        public string DoneWords(Func<string, string> name)
        {
            return FlowWords.Effects(Root["on_complete"], name);
        }

        private void Default(string description)
        {
            // Fills the description only when it is empty, so stock wording never overwrites an
            // author's text.
            if (Text(Root, "description").Length == 0) Root["description"] = description;
        }

        private static double Round(double v)
        {
            // Rounds to one decimal with halves going up: 12.34 gives floor(123.9)/10 = 12.3,
            // 12.35 gives 12.4, and -1.25 gives floor(-12.0)/10 = -1.2.
            return Math.Floor(v * 10.0 + 0.5) / 10.0;
        }

        /// <summary>Whether a spawn point is set, as a spot or as a named place.</summary>
        public bool HasLair
        {
            get
            {
                // A spot counts only with at least three entries; a shorter array falls through to
                // the named-place check and is reported as unset.
                JArray at = Lair(false)?["at"] as JArray;
                if (at != null && at.Count >= 3) return true;
                return Lair(false)?["at"]?.Type == JTokenType.String;
            }
        }

        public string LairSpot
        {
            // Empty when "at" is an array or missing, so LairSpot and LairAt never both report a
            // value.
            get { return Lair(false)?["at"]?.Type == JTokenType.String ? (string)Lair(false)["at"] : string.Empty; }
        }

        public IReadOnlyList<double> LairAt
        {
            get
            {
                JArray at = Lair(false)?["at"] as JArray;
                if (at != null && at.Count >= 3) return at.Take(3).Select(v => v.Type == JTokenType.Integer || v.Type == JTokenType.Float ? (double)v : 0.0).ToArray();
                return NoSpot;
            }
            set
            {
                // Ignored unless the objective is a kill, and this is the only lair setter that
                // creates the spawn object.
                if (value == null || value.Count < 3 || Type != "kill") return;
                JObject lair = Lair(true);
                lair["at"] = new JArray(Round(value[0]), Round(value[1]), Round(value[2]));
                // A new spot gets a 40 m range, the same value the LairWithin getter falls back
                // to.
                if (lair["within"] == null) lair["within"] = 40L;
            }
        }

        public long LairWithin
        {
            // A missing lair or range reads as 40.
            get { return (long)(Real(Lair(false), "within") ?? 40); }
            set
            {
                JObject lair = Lair(false);
                // Does nothing without an existing lair; otherwise clamps to 10..200.
                if (lair != null) lair["within"] = Math.Max(10L, Math.Min(200L, value));
            }
        }

        public long LairCount
        {
            get { return Number(Lair(false), "count", 1); }
            set
            {
                JObject lair = Lair(false);
                if (lair == null) return;
                // Clamped to 1..5, and 1 is stored by removing the key, since the getter already
                // reads a missing count as 1.
                long bring = Math.Max(1L, Math.Min(5L, value));
                if (bring == 1L)
                {
                    lair.Remove("count");
                    return;
                }
                lair["count"] = bring;
            }
        }

        public string LairCreature
        {
            get { return Text(Lair(false), "creature"); }
            set
            {
                JObject lair = Lair(false);
                if (lair == null) return;
                // The comparison with Target ignores case, so "boar" against a target of "Boar"
                // also removes the key.
                string creature = (value ?? string.Empty).Trim();
                // Left empty or the same as the target: the target itself
                if (creature.Length == 0 || string.Equals(creature, Target, StringComparison.OrdinalIgnoreCase)) lair.Remove("creature");
                else lair["creature"] = creature;
            }
        }

        public string LairMessage
        {
            get { return Text(Lair(false), "message"); }
            set
            {
                JObject lair = Lair(false);
                if (lair != null) SetText(lair, "message", value);
            }
        }

        /// <summary>Turns the spawn rule off.</summary>
        public void ClearLair()
        {
            // Removes the whole spawn object, so the next LairAt must recreate it before the other
            // lair setters work again.
            Root.Remove("spawn_when_near");
        }

        private JObject Lair(bool make)
        {
            return Child(Root, "spawn_when_near", make);
        }

        /// <summary>How the objective is resolved, admin when unset.</summary>
        public string Resolution
        {
            get
            {
                string chosen = Text(Root, "resolution");
                // An empty or missing resolution reads as "admin", and the setter stores "admin"
                // for null or empty input, so both sides agree.
                return chosen.Length == 0 ? "admin" : chosen;
            }
            set { Root["resolution"] = string.IsNullOrEmpty(value) ? "admin" : value; }
        }

        public string ResolutionFlag
        {
            get { return Text(Root, "flag"); }
            // Written through SetText from the base form, unlike Instructions, which always stores
            // a string.
            set { SetText(Root, "flag", value); }
        }

        /// <summary>What an admin tells the player to do.</summary>
        public string Instructions
        {
            get { return Text(Root, "instructions"); }
            // Null is stored as an empty string rather than removing the key.
            set { Root["instructions"] = value ?? string.Empty; }
        }

        public string AdminHint
        {
            get { return Text(Root, "admin_hint"); }
            set { SetText(Root, "admin_hint", value); }
        }

        /// <summary>The message sent when the objective is completed.</summary>
        public string DoneMessage
        {
            get
            {
                // Only the first send_message effect counts; any later ones are neither read nor
                // changed.
                JObject shown = Effects().FirstOrDefault(e => Text(e, "type") == "send_message");
                return shown == null ? string.Empty : Text(shown, "text");
            }
            set
            {
                List<JObject> effects = Effects();
                JObject shown = effects.FirstOrDefault(e => Text(e, "type") == "send_message");

                // Clearing removes that one effect and then drops on_complete if nothing else is
                // left in it.
                if (string.IsNullOrEmpty(value))
                {
                    shown?.Remove();
                    TidyEffects();
                    return;
                }

                // An existing message keeps its style and position; a new one is appended with
                // centered style.
                if (shown != null) shown["text"] = value;
                else ArrayOf(Root, "on_complete", true).Add(new JObject { ["type"] = "send_message", ["text"] = value, ["style"] = "center" });
                TidyEffects();
            }
        }

        /// <summary>Story flags set when the objective is completed.</summary>
        public IReadOnlyList<string> DoneFlags
        {
            get { return Effects().Where(e => Text(e, "type") == "set_flag").Select(e => Text(e, "flag")).ToList(); }
            set
            {
                // All set_flag effects are removed first, then the new ones are appended, so flags
                // always sit after the other effects in on_complete.
                foreach (JObject e in Effects().Where(e => Text(e, "type") == "set_flag").ToList()) e.Remove();
                JArray effects = ArrayOf(Root, "on_complete", true);
                // Empty names are skipped and exact duplicates are written once; a null list
                // clears every flag.
                foreach (string flag in (value ?? new List<string>()).Where(f => f.Length > 0).Distinct(StringComparer.Ordinal))
                    effects.Add(new JObject { ["type"] = "set_flag", ["flag"] = flag });
                TidyEffects();
            }
        }

        private List<JObject> Effects()
        {
            // Non-object entries are skipped; the result is a fresh list, but removing one of its
            // objects removes it from the JSON.
            return (ArrayOf(Root, "on_complete", false) ?? new JArray()).OfType<JObject>().ToList();
        }

        private void TidyEffects()
        {
            JArray effects = ArrayOf(Root, "on_complete", false);
            // An empty on_complete is removed rather than stored, while a missing one stays
            // missing.
            if (effects != null && effects.Count == 0) Root.Remove("on_complete");
        }

        /// <summary>What must be done first.</summary>
        public IReadOnlyList<string> After
        {
            get { return Strings(Root, "after"); }
        }

        /// <summary>Any one of them rather than all of them.</summary>
        public bool AfterAny
        {
            // Any other after_mode value, including none, means every listed objective is
            // required.
            get { return Text(Root, "after_mode") == "any"; }
        }

        /// <summary>The required level above the first, 0 meaning none.</summary>
        public long StarsAtLeast
        {
            // Stored level_min 3 reads as 2; a missing key falls back to 1 and reads as 0, and
            // values below 1 also read as 0.
            get { return Math.Max(0, GetWhole("level_min", 1) - 1); }
            set
            {
                // Zero or less removes the requirement; otherwise the value is capped at 9, so 4
                // stores level_min 5 and 20 stores 10.
                if (value <= 0) { Root.Remove("level_min"); return; }
                Root["level_min"] = Math.Min(9, value) + 1;
            }
        }

        /// <summary>The least rarity required, blank for any.</summary>
        public string PovRarity
        {
            get { return Text(Pov(false), "rarity_at_least"); }
            set
            {
                string rung = (value ?? string.Empty).Trim().ToLowerInvariant();
                // Input is trimmed and lower-cased; a value missing from PovTerms.RaritiesAbove,
                // blank included, removes the key.
                SetPov("rarity_at_least", new List<string>(ALIVE.Core.Content.Mods.PovTerms.RaritiesAbove).Contains(rung) ? (JToken)new JValue(rung) : null);
            }
        }

        /// <summary>The one property it must carry, blank for none.</summary>
        public string PovModifier
        {
            get { return Text(Pov(false), "modifier"); }
            set
            {
                string one = (value ?? string.Empty).Trim().ToLowerInvariant();
                // Any non-blank text is kept after trim and lower-casing; blank removes the key.
                SetPov("modifier", one.Length > 0 ? (JToken)new JValue(one) : null);
            }
        }

        public bool PovBoss
        {
            // Only a stored boolean true counts; strings or numbers read as false.
            get { return Pov(false)?["pov_boss"] is JValue v && v.Type == JTokenType.Boolean && (bool)v; }
            // False is stored by removing the key, which may remove the whole pov object.
            set { SetPov("pov_boss", value ? (JToken)true : null); }
        }

        private JObject Pov(bool make) { return Child(Root, "pov", make); }

        private void SetPov(string name, JToken value)
        {
            // A null token or a JValue holding null removes the key, and the pov object goes too
            // once it is empty, so no empty "pov" is left behind.
            if (value == null || (value is JValue v && v.Value == null))
            {
                JObject pov = Pov(false);
                if (pov == null) return;
                pov.Remove(name);
                if (!pov.HasValues) Root.Remove("pov");
                return;
            }
            Pov(true)[name] = value;
        }

        public IReadOnlyList<ObjectiveField> Fields
        {
            // The field list follows the current type, so it changes whenever Type is set.
            get { return ObjectiveField.Of(Type); }
        }

        public string Get(string name)
        {
            JToken token = Root[name];
            // Missing and JSON-null keys both read as empty.
            if (token == null || token.Type == JTokenType.Null) return string.Empty;
            switch (token.Type)
            {
                case JTokenType.Boolean: return (bool)token ? "true" : "false";
                case JTokenType.Integer: return ((long)token).ToString(CultureInfo.InvariantCulture);
                // Floats are floored, so 2.9 reads as "2" and -0.5 as "-1"; a value beyond the
                // range of long throws OverflowException from the checked conversion.
                case JTokenType.Float: return checked((long)Math.Floor((double)token)).ToString(CultureInfo.InvariantCulture);
                default: return (string)token ?? string.Empty;
            }
        }

        public long GetWhole(string name, long fallback)
        {
            long value;
            // A non-numeric or empty value falls back, so "abc" or a missing key with fallback 1
            // gives 1.
            return long.TryParse(Get(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        public void Set(ObjectiveField field, object value)
        {
            // A null field throws before anything is written.
            if (field == null) throw new ArgumentNullException(nameof(field));

            // Any item field removes a stored node, even when the value written afterwards is
            // empty.
            if (field.Kind == "item")
            {
                // A stock node left standing would gather from the wrong place.
                Root.Remove("node");
            }

            if (value is long whole)
            {
                // Percent fields store a fraction: 25 stores 0.25, and 150 is capped to 100 and
                // stores 1.0.
                if (field.Kind == "percent") Root[field.Name] = Math.Max(0L, Math.Min(100L, whole)) / 100.0;
                else if (whole == 0L && field.ZeroMeansNone) Root.Remove(field.Name);
                else Root[field.Name] = Math.Max(field.Min, Math.Min(field.Max, whole));
            }
            else if (value is bool truth) Root[field.Name] = truth;
            else if (value is string text)
            {
                // Text is trimmed; blank text removes the key rather than storing an empty string.
                if (text.Trim().Length == 0) Root.Remove(field.Name);
                else Root[field.Name] = text.Trim();
            }
            else Root.Remove(field.Name);
        }

        public bool Complete
        {
            get
            {
                // Place fields need an area center, and item fields on harvest_node need at least
                // one gather entry, from either "items" or "item"; any other required field needs
                // a non-empty Get.
                if (!Fields.Where(f => f.Required).All(f => f.Kind == "place" ? HasArea : f.Kind == "item" && Type == "harvest_node" ? Gathers.Count > 0 : Get(f.Name).Length > 0)) return false;
                // The pieces list is checked apart from the field table, so a build with no pieces
                // is incomplete.
                if (Type == "build_structure" && Pieces.Count == 0) return false;
                // A choice needs two to pick between and a count no worse than the one to hand, or it cannot be won
                if (Type == "use_any" && (Targets.Count < 2 || Count > Targets.Count)) return false;
                return true;
            }
        }

        /// <summary>Whether the area has a center.</summary>
        public bool HasArea
        {
            get
            {
                JArray at = Child(Root, "area", false)?["center"] as JArray;
                // A radius alone does not count; the center needs at least three entries.
                return at != null && at.Count >= 3;
            }
        }

        public void ClearArea()
        {
            // Removes center and radius together.
            Root.Remove("area");
        }

        /// <summary>Which structures must stand, as a pack name and how many.</summary>
        public IReadOnlyList<KeyValuePair<string, long>> Pieces
        {
            get
            {
                // Entries that are not objects are skipped, but a piece with an empty prefab is
                // still listed.
                return (Root["pieces"] as JArray ?? new JArray()).OfType<JObject>()
                    .Select(o => new KeyValuePair<string, long>(Text(o, "prefab"), Number(o, "count", 1)))
                    .ToList();
            }
            set
            {
                // Blank names are dropped before the cap of twelve, so twelve named pieces survive
                // even after blank ones.
                List<JObject> kept = (value ?? Array.Empty<KeyValuePair<string, long>>())
                    .Where(p => !string.IsNullOrWhiteSpace(p.Key))
                    .Take(12) // No more than a dozen
                    .Select(p => new JObject { ["prefab"] = p.Key.Trim(), ["count"] = Math.Max(1L, Math.Min(999L, p.Value)) })
                    .ToList();
                // An empty result removes the key, which Complete then reports as incomplete for
                // build_structure.
                if (kept.Count == 0) { Root.Remove("pieces"); return; }
                Root["pieces"] = new JArray(kept);
            }
        }

        /// <summary>The items to gather and how many of each.</summary>
        public IReadOnlyList<KeyValuePair<string, long>> Gathers
        {
            get
            {
                // The list when written, else the single item and its count
                JArray sack = Root["items"] as JArray;
                // When "items" exists it wins, and the flat item/count pair is ignored; entries
                // with an empty item name are dropped.
                if (sack != null)
                    return sack.OfType<JObject>()
                        .Select(o => new KeyValuePair<string, long>(Text(o, "item"), Number(o, "count", 1)))
                        .Where(p => p.Key.Length > 0)
                        .ToList();
                string item = Text(Root, "item");
                // With no list and no item, the result is empty; with only an item, its count
                // reads as 1 when missing.
                return item.Length == 0 ? new List<KeyValuePair<string, long>>()
                    : new List<KeyValuePair<string, long>>(new[] { new KeyValuePair<string, long>(item, Number(Root, "count", 1)) });
            }
            set
            {
                List<KeyValuePair<string, long>> kept = new List<KeyValuePair<string, long>>();
                // Blank keys are skipped and counts clamped to 1..9999; for example Wood 0, wood 3
                // and Stone 20000 keep Wood at 1 and Stone at 9999.
                foreach (KeyValuePair<string, long> pair in value ?? Array.Empty<KeyValuePair<string, long>>())
                {
                    if (string.IsNullOrWhiteSpace(pair.Key)) continue;
                    if (kept.Count >= MostGathers) continue; // No more than a handful of kinds
                    // Duplicates compare trimmed and case-insensitively, and the first spelling
                    // and count win.
                    if (kept.Any(k => string.Equals(k.Key, pair.Key.Trim(), StringComparison.OrdinalIgnoreCase))) continue;
                    kept.Add(new KeyValuePair<string, long>(pair.Key.Trim(), Math.Max(1L, Math.Min(9999L, pair.Value))));
                }

                Root.Remove("items");
                Root.Remove("node"); // A stock's, left standing, gathers from the wrong place
                // Clearing removes the item but leaves any count in place.
                if (kept.Count == 0) { Root.Remove("item"); return; }
                // A single kind is stored flat as item plus count, which is the form the getter
                // falls back to.
                if (kept.Count == 1)
                {
                    Root["item"] = kept[0].Key;
                    Root["count"] = kept[0].Value;
                    return;
                }
                // Several kinds remove the flat pair, so the getter and the stored JSON never
                // disagree about which form is in use.
                Root.Remove("item");
                Root.Remove("count");
                Root["items"] = new JArray(kept.Select(p => (object)new JObject { ["item"] = p.Key, ["count"] = p.Value }).ToArray());
            }
        }

        /// <summary>Damage as the author reads it, a quarter of the structure's whole being 25.</summary>
        public long GetPercent(string name)
        {
            // The stored fraction is scaled and rounded half up: 0.25 gives 25 and 0.257 gives
            // floor(26.2) = 26; a missing key reads as 0.
            return (long)Math.Floor((Real(Root, name) ?? 0) * 100 + 0.5);
        }
    }
}
