using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ALIVE.Core.Client.Editing
{
    /// <summary>
    /// An npc over the stored record. It either has a person's look or is a
    /// model; both share every other panel.
    /// <para>
    /// A person's look is a base from the game's own list with the gear it
    /// wears; a model is a prefab the game raises at this spot.
    /// </para>
    /// </summary>
    public sealed class NpcForm : JsonForm
    {
        /// <summary>
        /// These are the only slot names SetEquipment and SetEquipmentColor accept.
        /// </summary>
        public static IReadOnlyList<string> Slots { get; } = new[]
        {
            "helmet", "chest", "legs", "shoulder", "utility",
            "right_hand", "left_hand",
        };

        /// <summary>The name plate's colours — three numbers each, 0 to 1.</summary>
        public static IReadOnlyList<double> LabelGold { get; } = new[] { 0.902, 0.804, 0.576 }; // warm
        public static IReadOnlyList<double> LabelSteel { get; } = new[] { 0.498, 0.639, 0.749 }; // cool

        /// <summary>
        /// This is the appearance taken off by LookLike(…, true), held so Female or LookLike can
        /// put it back.
        /// </summary>
        private JObject? _person;

        public NpcForm(JObject root) : base(root) { }

        /// <summary>A fresh person of the player model in leather, looking at
        /// players who come close.</summary>
        public static NpcForm New(string name, string displayName, bool female)
        {
            // The name goes into the id unchecked: New("smith", "Smith", false) gives
            // "alive:npc/smith" with the prompt "Talk to Smith". A null display name gives "" and
            // "Talk to ".
            var root = new JObject
            {
                ["kind"] = "npc",
                ["id"] = "alive:npc/" + name,
                ["schema_version"] = 1,
                ["display_name"] = displayName ?? string.Empty,
                ["npc_kind"] = "humanoid",
                ["appearance"] = new JObject
                {
                    ["base"] = female ? "player_female" : "player_male",
                    ["hair"] = female ? "Hair3" : "Hair2",
                    ["equipment"] = new JObject
                    {
                        ["chest"] = "ArmorLeatherChest",
                        ["legs"] = "ArmorLeatherLegs",
                    },
                },
                ["behavior"] = new JObject
                {
                    ["ai_profile"] = "look_at_player",
                    ["face_player_range"] = 8,
                },
                ["interaction"] = new JObject
                {
                    ["prompt"] = "Talk to " + (displayName ?? string.Empty),
                    ["range"] = 4,
                },
            };
            return new NpcForm(root);
        }

        public string Subtitle
        {
            get => Text(Root, "subtitle");
            set => SetText(Root, "subtitle", value);
        }

        public string Prompt
        {
            get => Text(Child(Root, "interaction", false), "prompt");
            set => SetText(Child(Root, "interaction", true), "prompt", value);
        }

        /// <summary>A line of its own this one says to a player, empty when
        /// nothing is written.</summary>
        public string Greeting
        {
            get => Text(Child(Root, "interaction", false), "greeting");
            set => SetText(Child(Root, "interaction", true), "greeting", value);
        }

        /// <summary>A person of the player model, one sex or the other;
        /// setting it turns a model back into a person.</summary>
        public bool Female
        {
            get => Text(Child(Root, "appearance", false), "base") == "player_female";
            set
            {
                // The look kept aside exists only in this instance, from an earlier LookLike as an
                // object. A new form over the same record has none to restore.
                if (IsObject)
                {
                    // Turning an object back into a person: the look kept
                    // aside comes back when none is written.
                    Root["npc_kind"] = "humanoid";
                    Root.Remove("prefab");
                    Root.Remove("use_placed_object");
                    if (_person != null && Root["appearance"] == null)
                        Root["appearance"] = _person;
                }
                var appearance = Child(Root, "appearance", true);
                appearance["base"] = value ? "player_female" : "player_male";
                // Dropping "custom_prefab" here means a person with a prefab look goes back to the
                // player model.
                appearance.Remove("custom_prefab");
            }
        }

        public bool IsObject => Text(Root, "npc_kind") == "interactable";

        /// <summary>A model that uses the object already placed at this spot.</summary>
        public bool UsesPlacedObject =>
            IsObject && Flag(Root, "use_placed_object", false);

        /// <summary>What it is, for whoever opens this panel: a model's prefab,
        /// or the person's own look's.</summary>
        public string Shape
        {
            get
            {
                if (IsObject) return Text(Root, "prefab");
                var appearance = Child(Root, "appearance", false);
                // Any other base, including both player bases, has no shape to show and gives "".
                return Text(appearance, "base") switch
                {
                    "custom_prefab" => Text(appearance, "custom_prefab"),
                    "dvergr" => "Dverger",
                    _ => string.Empty,
                };
            }
        }

        /// <summary>
        /// Gives it the look of a prefab: as a model of its own, or as a
        /// person whose base is that prefab.
        /// </summary>
        public void LookLike(string prefab, bool asObject)
        {
            if (string.IsNullOrWhiteSpace(prefab))
                throw new ArgumentException("a model needs a prefab name", nameof(prefab));
            // Picking any prefab stops the use of the placed object, whether it becomes a model or
            // a person.
            Root.Remove("use_placed_object");
            if (asObject)
            {
                // Kept aside, not gone: turning back into a person puts it
                // back when no look is written.
                if (Root["appearance"] is JObject person) _person = person;
                Root.Remove("appearance");
                Root["npc_kind"] = "interactable";
                Root["prefab"] = prefab;
                return;
            }
            // Going from model to person restores the kept look, then overwrites its base with the
            // custom prefab.
            if (IsObject)
            {
                Root["npc_kind"] = "humanoid";
                Root.Remove("prefab");
                if (_person != null && Root["appearance"] == null)
                    Root["appearance"] = _person;
            }
            var look = Child(Root, "appearance", true);
            look["base"] = "custom_prefab";
            look["custom_prefab"] = prefab;
        }

        /// <summary>One item name to a slot on it, <c>""</c> for nothing there.</summary>
        public string Equipment(string slot)
        {
            var appearance = Child(Root, "appearance", false);
            // A missing appearance reads as an empty object, so every slot reads "".
            return Text(Child(appearance ?? new JObject(), "equipment", false), slot);
        }

        public void SetEquipment(string slot, string item)
        {
            // Slot names are checked ordinally against Slots. The readers accept any name and
            // return the default for it.
            if (!Slots.Contains(slot, StringComparer.Ordinal))
                throw new ArgumentOutOfRangeException(nameof(slot), slot, "not an equipment slot");
            var appearance = Child(Root, "appearance", true);
            var worn = Child(appearance, "equipment", true);
            SetText(worn, slot, item);
            // If the slot was the last thing under "equipment", the empty object is dropped.
            if (!worn.HasValues) appearance.Remove("equipment");
        }

        /// <summary>
        /// Looks at whoever's close. With a profile written, true unless it is
        /// <i>"stationary"</i>; without one, true when it stays or has a day
        /// written; false when there is no behavior at all.
        /// </summary>
        public bool FacesPlayers
        {
            get
            {
                var behavior = Child(Root, "behavior", false);
                if (behavior == null) return false;
                // A string profile decides on its own. A profile of any other type falls through
                // to the stay and day test.
                if (behavior["ai_profile"] is JValue profile
                    && profile.Type == JTokenType.String)
                    return !string.Equals((string?)profile, "stationary", StringComparison.Ordinal);
                // "stay" counts only as a boolean true. "day" counts when it holds anything other
                // than null.
                return behavior["stay"] is JValue stay
                        && stay.Type == JTokenType.Boolean && (bool)stay
                    || behavior["day"] is { Type: not JTokenType.Null };
            }
            set
            {
                // Written, never deleted.
                Child(Root, "behavior", true)["ai_profile"] =
                    value ? "look_at_player" : "stationary";
            }
        }

        /// <summary>How close one has to stand before it turns to face them.</summary>
        public double FaceRange
        {
            get => Real(Child(Root, "behavior", false), "face_player_range") ?? 6.0;
            // Floored, then clamped to 0–20: 7.9 → 7, -3 → 0, 25 → 20. An unwritten range reads 6,
            // but New writes 8.
            set => Child(Root, "behavior", true)["face_player_range"] =
                Math.Max(0, Math.Min(20, Math.Floor(value)));
        }

        public double Range
        {
            get => Real(Child(Root, "interaction", false), "range") ?? 3.0;
            // Floored, then clamped to 1–8, so 0.5 floors to 0 and is written as 1.
            set => Child(Root, "interaction", true)["range"] =
                Math.Max(1, Math.Min(8, Math.Floor(value)));
        }

        /// <summary>
        /// What is said when an interaction is refused.
        /// </summary>
        public string DeniedMessage
        {
            get => Text(Child(Root, "interaction", false), "denied_message");
            set => SetText(Child(Root, "interaction", true), "denied_message", value);
        }

        /// <summary>
        /// The quest this one is only for, <c>""</c> for anyone. Written as
        /// the quest being either active or ready to turn in.
        /// </summary>
        public string OnlyForQuest
        {
            get => QuestOf(Child(Root, "interaction", false)?["requires"]);
            // This replaces whatever "requires" holds, including a rule RequiresWritten reports.
            set
            {
                var interaction = Child(Root, "interaction", true);
                // The quest is trimmed, so "  q1 " is written as "q1" and a blank value clears the
                // rule.
                var quest = (value ?? string.Empty).Trim();
                if (quest.Length == 0)
                {
                    interaction.Remove("requires");
                    // When the rule was the only thing under "interaction", the whole object goes,
                    // so an empty one is never left behind.
                    if (!interaction.HasValues) Root.Remove("interaction");
                    return;
                }

                interaction["requires"] = new JObject
                {
                    ["any"] = new JArray
                    {
                        new JObject { ["type"] = "quest_state", ["quest"] = quest, ["state"] = "active" },
                        new JObject
                        {
                            ["type"] = "quest_state", ["quest"] = quest,
                            ["state"] = "ready_to_turn_in",
                        },
                    },
                };
                // A refusal gets a line of its own when none is written.
                if (Text(interaction, "denied_message").Length == 0)
                    interaction["denied_message"] = "There is nothing here for you.";
            }
        }

        /// <summary>
        /// True when something is written there this area can't show as a
        /// quest at all — left alone, so nothing here is written over.
        /// </summary>
        public bool RequiresWritten
        {
            get
            {
                var requires = Child(Root, "interaction", false)?["requires"];
                // A missing or null "requires" is not counted.
                return requires is { Type: not JTokenType.Null }
                    && QuestOf(requires).Length == 0;
            }
        }

        /// <summary>
        /// Reads back only the shapes OnlyForQuest writes: an "any" of exactly two quest_state
        /// rules on one quest, one "active" and one "ready_to_turn_in" in either order, or a single
        /// "active" quest_state rule. Anything else gives "", which RequiresWritten reports as
        /// something that is not a quest.
        /// </summary>
        private static string QuestOf(JToken? requires)
        {
            if (requires is not JObject rule) return string.Empty;
            if (rule["any"] is JArray any && any.Count == 2
                && any.All(c => c is JObject))
            {
                var pair = any.Cast<JObject>().ToList();
                var quest = Text(pair[0], "quest");
                // Sorting the two states ordinally lets the pair be written in either order:
                // "active" always sorts before "ready_to_turn_in".
                var states = pair.Select(p => Text(p, "state")).OrderBy(x => x, StringComparer.Ordinal).ToList();
                var same = pair.All(p => Text(p, "type") == "quest_state" && Text(p, "quest") == quest)
                    && states[0] == "active" && states[1] == "ready_to_turn_in";
                return same ? quest : string.Empty;
            }
            return Text(rule, "type") == "quest_state" && Text(rule, "state") == "active"
                ? Text(rule, "quest") : string.Empty;
        }

        public string DialogueRoot
        {
            get => Text(Root, "dialogue_root");
            set => SetText(Root, "dialogue_root", value);
        }

        public string Shop
        {
            get => Text(Root, "shop");
            set => SetText(Root, "shop", value);
        }

        public bool Mailbox
        {
            get => Flag(Root, "mailbox", false);
            set
            {
                // False is never written: an unset mailbox and a cleared one read the same.
                if (value) Root["mailbox"] = true;
                else Root.Remove("mailbox");
            }
        }

        public bool Banker
        {
            get => Flag(Root, "banker", false);
            set
            {
                if (value) Root["banker"] = true;
                else Root.Remove("banker");
            }
        }

        public IReadOnlyList<string> QuestsOffered
        {
            get => Strings(Root, "quests_offered");
            // Null is written as an empty list.
            set => SetStrings(Root, "quests_offered", value ?? new List<string>());
        }

        public IReadOnlyList<string> QuestsTurnedIn
        {
            get => Strings(Root, "quests_turned_in");
            set => SetStrings(Root, "quests_turned_in", value ?? new List<string>());
        }

        // -- What it's called -------------------------------------------

        /// <summary>
        /// Whether its name shows above it in the world, read from
        /// <c>nameplate.show</c> and on where nothing is written.
        /// </summary>
        public bool LabelShown
        {
            get => Flag(Child(Root, "nameplate", false), "show", true);
            set => SetPlateFlag("show", value, fallbackWhenAbsent: true);
        }

        /// <summary>What the plate shows, <c>""</c> for its own display name.</summary>
        public string LabelText
        {
            get => Text(Child(Root, "nameplate", false), "text");
            set
            {
                // A whitespace-only name is handed on as "". Any other text is kept as given,
                // untrimmed.
                SetText(Child(Root, "nameplate", true), "text",
                    (value ?? string.Empty).Trim().Length == 0 ? string.Empty : value);
                TidyPlate();
            }
        }

        public bool LabelSubtitle
        {
            get => Flag(Child(Root, "nameplate", false), "subtitle", true);
            set => SetPlateFlag("subtitle", value, fallbackWhenAbsent: true);
        }

        /// <summary>The name's colour — three numbers, 0 to 1 each, the way the
        /// appearance colours are written.</summary>
        public IReadOnlyList<double> LabelColor
        {
            get => Colour(Child(Root, "nameplate", false), "color", LabelGold);
            set => SetColour(Child(Root, "nameplate", true), "color", value);
        }

        public IReadOnlyList<double> LabelSubtitleColor
        {
            get => Colour(Child(Root, "nameplate", false), "subtitle_color", LabelSteel);
            set => SetColour(Child(Root, "nameplate", true), "subtitle_color", value);
        }

        /// <summary>How large the name renders, 0.5 through 3.</summary>
        public double LabelSize
        {
            get => Real(Child(Root, "nameplate", false), "size") ?? 1.0;
            // Clamped to 0.5–3, then rounded to two decimals: 2.567 → 257.2 → 257 → 2.57. A result
            // of 1.0 is not written.
            set => SetPlateNumber("size", Math.Floor(Math.Max(0.5, Math.Min(3.0, value)) * 100 + 0.5) / 100, 1.0);
        }

        /// <summary>
        /// How many metres the plate is moved up or down, -1 through 3, to
        /// the centimetre.
        /// </summary>
        public double LabelHeight
        {
            get => Real(Child(Root, "nameplate", false), "height") ?? 0.0;
            // Clamped to -1–3, then rounded to the centimetre: 0.004 → 0.9 → 0 → 0.0, which is not
            // written.
            set => SetPlateNumber("height",
                Math.Floor(Math.Max(-1.0, Math.Min(3.0, value)) * 100 + 0.5) / 100, 0.0);
        }

        public double LabelRange
        {
            get => Real(Child(Root, "nameplate", false), "range") ?? 20.0;
            // Clamped to 1–60 and floored, so 20.7 becomes 20 and is not written.
            set => SetPlateNumber("range", Math.Floor(Math.Max(1.0, Math.Min(60.0, value))), 20.0);
        }

        public bool LabelBold
        {
            get => Flag(Child(Root, "nameplate", false), "bold", false);
            set => SetPlateFlag("bold", value, fallbackWhenAbsent: false);
        }

        public bool LabelItalic
        {
            get => Flag(Child(Root, "nameplate", false), "italic", false);
            set => SetPlateFlag("italic", value, fallbackWhenAbsent: false);
        }

        public bool LabelOutline
        {
            get => Flag(Child(Root, "nameplate", false), "outline", true);
            set => SetPlateFlag("outline", value, fallbackWhenAbsent: true);
        }

        /// <summary>
        /// A flag equal to its fallback is removed rather than written. The fallback has to match
        /// the default the getter passes to Flag, or a read after a write would flip.
        /// </summary>
        private void SetPlateFlag(string field, bool value, bool fallbackWhenAbsent)
        {
            var plate = Child(Root, "nameplate", true);
            if (value == fallbackWhenAbsent) plate.Remove(field);
            else plate[field] = value;
            TidyPlate();
        }

        /// <summary>
        /// A number within 1e-4 of its fallback is removed. The fallback has to match the getter's
        /// ?? value.
        /// </summary>
        private void SetPlateNumber(string field, double value, double fallback)
        {
            var plate = Child(Root, "nameplate", true);
            if (Math.Abs(value - fallback) < 1e-4) plate.Remove(field);
            else plate[field] = value;
            TidyPlate();
        }

        /// <summary>What nobody set isn't written at all: an empty plate is
        /// removed from the record.</summary>
        private void TidyPlate()
        {
            if (Root["nameplate"] is JObject plate && !plate.HasValues)
                Root.Remove("nameplate");
        }

        /// <summary>A person's skin: three numbers, 0 to 1 each, white where
        /// nothing is written.</summary>
        public IReadOnlyList<double> SkinTone
        {
            get => Colour("skin_tone", 1, 1, 1);
            set => SetColour("skin_tone", value);
        }

        /// <summary>Height as a multiple of normal, 0.7 through 1.4, two
        /// decimals. Normal is never written at all.</summary>
        public double Scale
        {
            get => Real(Child(Root, "appearance", false), "scale") ?? 1.0;
            set
            {
                // Clamped to 0.7–1.4, then rounded to two decimals: 0.996 → 100.1 → 100 → 1.0,
                // which removes "scale".
                var written = Math.Floor(Math.Max(0.7, Math.Min(1.4, value)) * 100 + 0.5) / 100;
                var appearance = Child(Root, "appearance", true);
                if (Math.Abs(written - 1.0) < 1e-3) appearance.Remove("scale");
                else appearance["scale"] = written;
            }
        }

        /// <summary>
        /// The colour of one equipment slot, white unless something is
        /// written there.
        /// </summary>
        public IReadOnlyList<double> EquipmentColor(string slot) =>
            Colour(Child(Child(Root, "appearance", false) ?? new JObject(),
                "equipment_colors", false), slot, White);

        public void SetEquipmentColor(string slot, IReadOnlyList<double> rgb)
        {
            if (!Slots.Contains(slot, StringComparer.Ordinal))
                throw new ArgumentOutOfRangeException(nameof(slot), slot, "not an equipment slot");
            if (rgb == null || rgb.Count != 3)
                throw new ArgumentException("a colour is three numbers", nameof(rgb));
            var appearance = Child(Root, "appearance", true);
            var colors = Child(appearance, "equipment_colors", true);
            // Any part of at least 0.999 counts as white, so 0.9995 in all three removes the slot.
            if (rgb.All(c => c >= 0.999)) colors.Remove(slot);  // back to white is no colour at all
            else SetColour(colors, slot, rgb);
            // This still creates "appearance" if it was missing, but an emptied "equipment_colors"
            // is dropped.
            if (!colors.HasValues) appearance.Remove("equipment_colors");
        }

        private static readonly IReadOnlyList<double> White = new[] { 1.0, 1.0, 1.0 };

        /// <summary>A hair of the model, in what the model's kind has.</summary>
        public string Hair
        {
            get => Text(Child(Root, "appearance", false), "hair");
            set => SetText(Child(Root, "appearance", true), "hair", value);
        }

        /// <summary>A beard of the model, or <c>""</c> for none.</summary>
        public string Beard
        {
            get => Text(Child(Root, "appearance", false), "beard");
            set => SetText(Child(Root, "appearance", true), "beard", value);
        }

        /// <summary>The hair's colour: three numbers, 0 to 1 each.</summary>
        public IReadOnlyList<double> HairColor
        {
            get => Colour("hair_color", 0.4, 0.3, 0.2);
            set => SetColour("hair_color", value);
        }

        private IReadOnlyList<double> Colour(string field, double r, double g, double b) =>
            Colour(Child(Root, "appearance", false), field, new[] { r, g, b });

        private static IReadOnlyList<double> Colour(JObject? parent, string field,
            IReadOnlyList<double> fallback)
        {
            // The colour is read only as a whole: exactly three numeric entries. Any other count,
            // a string or a null gives the fallback, never a partial read.
            if (parent?[field] is JArray a && a.Count == 3
                && a.All(c => c.Type == JTokenType.Float || c.Type == JTokenType.Integer))
                return a.Select(c => Convert.ToDouble(((JValue)c).Value, CultureInfo.InvariantCulture)).ToList();
            return fallback;
        }

        private void SetColour(string field, IReadOnlyList<double> value) =>
            SetColour(Child(Root, "appearance", true), field, value);

        private static void SetColour(JObject parent, string field, IReadOnlyList<double> value)
        {
            if (value == null || value.Count != 3)
                throw new ArgumentException("a colour is three numbers", nameof(value));
            // Each part is clamped to 0–1 and rounded to three decimals: 0.12345 → 0.123, and -0.2
            // → 0.
            parent[field] = new JArray(value.Select(c =>
                Math.Floor(Math.Max(0.0, Math.Min(1.0, c)) * 1000 + 0.5) / 1000));
        }
    }
}
