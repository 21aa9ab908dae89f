using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Economy;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client.Editing
{
    /// <summary>
    /// Everything the authoring window can offer a designer, as one JSON
    /// document: every vocabulary list — step kinds, condition keys, effect
    /// ops with the field each one reads, emotes, repeat/node/group modes,
    /// biomes, content kinds — plus quest limits and every user-facing string.
    /// <para>
    /// Deliberately dynamic, so the window builds every form from this at
    /// runtime and there is no enum anywhere in the window to fall out of
    /// step with the game.
    /// </para>
    /// </summary>
    public static class EditorSchema
    {
        /// <summary>Biome names — the value zones export as.</summary>
        public static readonly IReadOnlyList<string> Biomes = new[]
        {
            "Meadows", "BlackForest", "Swamp", "Mountain", "Plains",
            "Mistlands", "AshLands", "DeepNorth", "Ocean",
        };

        // Creature vocabulary — the exact strings the creature editor's
        // dropdowns hold. Lists (not enums).
        /// <summary>Faction names.</summary>
        public static readonly IReadOnlyList<string> Factions = ALIVE.Core.Content.Creatures.CreatureDefinition.Factions;
        /// <summary>Damage modifier names.</summary>
        public static readonly IReadOnlyList<string> DamageModifiers = new[]
        {
            "normal", "resistant", "very_resistant", "slightly_resistant",
            "weak", "very_weak", "slightly_weak", "immune", "ignore",
        };
        /// <summary>Item type names.</summary>
        public static readonly IReadOnlyList<string> ItemTypes = new[]
        {
            "Material", "Consumable", "OneHandedWeapon", "Bow", "Shield",
            "Helmet", "Chest", "Ammo", "Customization", "Legs", "Hands",
            "Trophy", "TwoHandedWeapon", "Torch", "Misc", "Shoulder",
            "Utility", "Tool", "AmmoNonEquipable", "Fish",
            "TwoHandedWeaponLeft", "Trinket",
        };
        /// <summary>The AI modes a creature can run under.</summary>
        public static readonly IReadOnlyList<string> AiProfiles = new[]
        {
            "stationary", "look_at_player", "wander", "patrol", "sit",
        };
        /// <summary>Equipment slots.</summary>
        public static readonly IReadOnlyList<string> EquipmentSlots = new[]
        {
            "helmet", "chest", "legs", "shoulder", "utility",
            "right_hand", "left_hand",
        };

        /// <summary>Content kinds the editor can author.</summary>
        public static readonly IReadOnlyList<string> Kinds = new[]
        { "quest", "dialogue", "npc_talk", "npc", "shop", "trade_recipe", "currency", "economy", "creature", "spawner" };
        /// <summary>Group-node modes.</summary>
        public static readonly IReadOnlyList<string> GroupModes = new[] { "sequence", "all_of", "any_of" };

        /// <summary>Creature conditions.</summary>
        public static readonly IReadOnlyList<string> CreatureConditions = new[] { "creature_alive" };

        /// <summary>Place and variable conditions.</summary>
        public static readonly IReadOnlyList<string> PlaceConditions = new[] { "in_place", "var_is" };

        /// <summary>Job conditions: jobs done and place relationship.</summary>
        public static readonly IReadOnlyList<string> JobConditions = new[] { "jobs_done_at_board", "jobs_done_in_place", "place_relationship_at_least" };

        /// <summary>Story conditions.</summary>
        public static readonly IReadOnlyList<string> StoryConditions = new[] { "first_meeting", "npc_visits", "heard_line", "chose_answer", "server_switch", "quest_ending" };

        /// <summary>
        /// Builds a new document on each call, with the steps, then the effects, then the top-level
        /// object.
        /// </summary>
        public static JObject Describe()
        {
            JArray steps = new JArray();
            // Walked by index because ObjectiveNames is read in step with ObjectiveTypes. A type
            // past the end of the names list is shown under its own type string.
            for (int i = 0; i < QuestForm.ObjectiveTypes.Count; i++)
            {
                string type = QuestForm.ObjectiveTypes[i];
                // One object per field, in the order ObjectiveField.Of yields them. Start is
                // deep-cloned so the result never holds the token ObjectiveField keeps, and edits
                // to the returned document cannot reach it.
                JArray fields = new JArray(ObjectiveField.Of(type)
                    .Select(f => (object)new JObject
                    {
                        ["name"] = f.Name,
                        ["label"] = f.Label,
                        ["kind"] = f.Kind,
                        ["choices"] = new JArray(f.Choices.Cast<object>().ToArray()),
                        ["open"] = f.Open,
                        ["min"] = f.Min,
                        ["max"] = f.Max,
                        ["zero_means_none"] = f.ZeroMeansNone,
                        ["optional"] = f.Optional,
                        ["required"] = f.Required,
                        ["start"] = f.Start.DeepClone(),
                    })
                    .ToArray());
                // A type with no ComingSoon entry gets an empty string rather than null, so
                // readers test for empty.
                string cs;
                steps.Add(new JObject
                {
                    ["type"] = type,
                    ["name"] = i < QuestForm.ObjectiveNames.Count ? QuestForm.ObjectiveNames[i] : type,
                    ["sentence"] = ObjectiveField.Sentence(type),
                    ["coming_soon"] = QuestForm.ComingSoon.TryGetValue(type, out cs) ? cs : string.Empty,
                    ["fields"] = fields,
                });
            }
            // Added after the loop, so it is always the last step. It has no fields to fill in and
            // is never marked coming soon.
            steps.Add(new JObject
            {
                ["type"] = "complete_jobs",
                ["name"] = "Complete jobs",
                ["sentence"] = "Complete jobs",
                ["coming_soon"] = string.Empty,
                ["fields"] = new JArray(),
            });

            // Effect rows: type, one key in the effect object, and the amount key.
            JArray effects = new JArray(EffectRow.Types
                .Select(t => (object)new JObject { ["type"] = t, ["field"] = EffectRow.FieldOf(t), ["amount"] = EffectRow.AmountOf(t) })
                .ToArray());

            // Appended after EffectRow.Types in this fixed order. An empty amount means the effect
            // has no amount key.
            effects.Add(new JObject { ["type"] = "spawn_creature", ["field"] = "creature", ["amount"] = "count" });
            effects.Add(new JObject { ["type"] = "set_var", ["field"] = "var", ["amount"] = string.Empty });
            effects.Add(new JObject { ["type"] = "start_npc_talk", ["field"] = "talk", ["amount"] = string.Empty });
            effects.Add(new JObject { ["type"] = "grant_pov_xp", ["field"] = "kind", ["amount"] = "amount" });
            effects.Add(new JObject { ["type"] = "adjust_place_relationship", ["field"] = "place", ["amount"] = "delta" });

            // Conditions form one flat list in the order simple, story, creature, place, job, and
            // duplicates across those lists are not removed. The price sheet is sorted by ordinal
            // key, so its order in the output does not depend on how the default sheet enumerates.
            // Limits copy ContentLimits.ForEditors pair by pair. Words become one nested object
            // per key of EditorWords.ForEditors, holding that key's pairs.
            return new JObject
            {
                ["kinds"] = new JArray(Kinds.Cast<object>().ToArray()),
                ["steps"] = steps,
                ["conditions"] = new JArray(
                    SimpleCondition.Types.Concat(StoryConditions).Concat(CreatureConditions).Concat(PlaceConditions).Concat(JobConditions).Cast<object>().ToArray()),
                ["quest_states"] = new JArray(SimpleCondition.QuestStates.Cast<object>().ToArray()),
                ["counter_ops"] = new JArray(SimpleCondition.CounterOps.Cast<object>().ToArray()),
                ["world_keys"] = new JArray(SimpleCondition.CommonWorldKeys.Cast<object>().ToArray()),
                ["effects"] = effects,
                ["emotes"] = new JArray(EffectRow.Emotes.Cast<object>().ToArray()),
                ["repeat_modes"] = new JArray(QuestForm.RepeatModes.Cast<object>().ToArray()),
                ["node_types"] = new JArray(DialogueForm.NodeTypes.Cast<object>().ToArray()),
                ["group_modes"] = new JArray(GroupModes.Cast<object>().ToArray()),
                ["biomes"] = new JArray(Biomes.Cast<object>().ToArray()),
                ["equipment_slots"] = new JArray(EquipmentSlots.Cast<object>().ToArray()),
                // Creature editor dropdowns: the vocabularies and the one
                // shared sheet (PriceSheet.Default's), so a wallet's price can
                // be a pick instead of a memory test.
                ["ai_profiles"] = new JArray(AiProfiles.Cast<object>().ToArray()),
                ["item_types"] = new JArray(ItemTypes.Cast<object>().ToArray()),
                ["damage_modifiers"] = new JArray(DamageModifiers.Cast<object>().ToArray()),
                ["factions"] = new JArray(Factions.Cast<object>().ToArray()),
                ["damage_types"] = new JArray(ALIVE.Core.Content.Creatures.CreatureDefinition.DamageTypes.Cast<object>().ToArray()),
                ["price_sheet"] = new JObject(PriceSheet.Default
                    .OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Select(p => new JProperty(p.Key, p.Value))),
                ["max_steps"] = 12,
                ["limits"] = new JObject(ALIVE.Core.Content.ContentLimits.ForEditors
                    .Select(p => new JProperty(p.Key, p.Value))),
                ["words"] = new JObject(EditorWords.ForEditors()
                    .Select(k => new JProperty(k.Key, new JObject(k.Value.Select(p => new JProperty(p.Key, p.Value)))))),
            };
        }
    }
}
