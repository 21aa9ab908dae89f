using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client.Editing
{
    public sealed class QuestForm : JsonForm
    {
        public const int MaxObjectives = 12;

        /// <summary>The summary a new quest starts with.</summary>
        public const string PlaceholderSummary = "What the quest is about, in one line.";

        /// <summary>
        /// This string is both the JSON field for a profession row and the Extra value that marks
        /// such a row.
        /// </summary>
        public const string PovProfession = "profession";

        public QuestForm(JObject root) : base(root) { }

        public static QuestForm New(string name, string displayName)
        {
            var form = new QuestForm(new JObject
            {
                ["kind"] = "quest",
                ["id"] = "alive:quest/" + name,
                ["schema_version"] = 1,
                ["display_name"] = displayName ?? string.Empty,
                ["summary"] = PlaceholderSummary,
                ["objectives"] = new JArray(),
                ["rewards"] = new JObject()
            });
            // A new quest starts with one kill step, so the objectives list is never empty at
            // first.
            form.AddObjective("kill");
            return form;
        }

        // --- the quest -----------------------------------------------------

        public string Summary
        {
            get { return Text(Root, "summary"); }
            set { Root["summary"] = value ?? string.Empty; }
        }

        public string Description
        {
            get { return Text(Root, "description"); }
            set { SetText(Root, "description", value); }
        }

        public string GiverNpc
        {
            get { return Text(Root, "giver_npc"); }
            set { SetText(Root, "giver_npc", value); }
        }

        public string TurnInNpc
        {
            get { return Text(Root, "turn_in_npc"); }
            set { SetText(Root, "turn_in_npc", value); }
        }

        public bool RemoteTurnIn
        {
            get { return Flag(Root, "remote_turn_in"); }
            set
            {
                if (value) Root["remote_turn_in"] = true;
                else Root.Remove("remote_turn_in");
            }
        }

        /// <summary>How the quest itself is followed: checkmarks as things
        /// are done, or an order that only opens.</summary>
        public bool Sequential
        {
            get { return Text(Root, "objective_mode") == "sequential"; }
            set
            {
                // A grouped quest cannot be sequential. Setting true on one removes the mode
                // instead.
                if (value && !Grouped) Root["objective_mode"] = "sequential";
                else Root.Remove("objective_mode");
            }
        }

        /// <summary>Whether the quest has step groups. The builder reads them
        /// but does not author them.</summary>
        public bool Grouped
        {
            get
            {
                JArray groups = ArrayOf(Root, "groups");
                return groups != null && groups.Count > 0;
            }
        }

        public IReadOnlyList<StepGroup> Groups
        {
            get
            {
                // A member that is not a string becomes an empty string, so the count and
                // positions of members hold.
                return (ArrayOf(Root, "groups") ?? new JArray())
                    .OfType<JObject>()
                    .Select(g => new StepGroup(
                        Text(g, "group_id"),
                        Text(g, "mode"),
                        Number(g, "required", 1L),
                        (ArrayOf(g, "members") ?? new JArray()).Select(
                            m => m.Type == JTokenType.String ? (string)m ?? string.Empty : string.Empty).ToList(),
                        Text(g, "requires_group"),
                        Flag(g, "optional")))
                    .ToList();
            }
        }

        /// <summary>The requirements read once, by the same folding as a
        /// step's opener, so the two can never drift apart.</summary>
        public string PrerequisiteWords(Func<string, string> name)
        {
            return FlowWords.Condition(Root["prerequisites"], name);
        }

        /// <summary>One plain line per group, naming the steps each one covers
        /// and what reading it does.</summary>
        public IReadOnlyList<string> GroupLines
        {
            get
            {
                var steps = new Dictionary<string, string>(StringComparer.Ordinal);
                // When two steps share an id, the first one's name is used.
                foreach (ObjectiveForm objective in Objectives)
                    if (!steps.ContainsKey(objective.ObjectiveId))
                        steps.Add(objective.ObjectiveId,
                            objective.Description.Length > 0 ? objective.Description : objective.ObjectiveId);
                var lines = new List<string>();
                foreach (JObject group in (ArrayOf(Root, "groups") ?? new JArray()).OfType<JObject>())
                {
                    List<string> covered = (ArrayOf(group, "members") ?? new JArray())
                        .Select(m => m.Type == JTokenType.String ? (string)m ?? string.Empty : string.Empty)
                        .Select(m => steps.TryGetValue(m, out string step) ? "\"" + step + "\"" : "group " + m)
                        .ToList();
                    string mode;
                    switch (Text(group, "mode"))
                    {
                        case "sequence": mode = "in order: " + string.Join(", then ", covered); break;
                        // When "required" is missing, this defaults to 1, or to 0 for a group with
                        // no members. Two members with no "required" read as "any 1 of: a or b".
                        case "any_of": mode = "any " + Number(group, "required", Math.Min(1, covered.Count)).ToString(CultureInfo.InvariantCulture)
                                               + " of: " + string.Join(" or ", covered); break;
                        default: mode = "all of: " + string.Join(", ", covered); break;
                    }
                    string after = Text(group, "requires_group");
                    lines.Add(Text(group, "group_id") + " — " + mode
                        + (after.Length > 0 ? " — once " + after + " is done" : string.Empty)
                        + (Flag(group, "optional") ? " (optional)" : string.Empty));
                }
                return lines;
            }
        }

        /// <summary>"once" writes nothing, because nothing is what the file
        /// means by once.</summary>
        public string RepeatMode
        {
            get
            {
                string mode = Text(Child(Root, "repeatable"), "mode");
                return mode.Length > 0 ? mode : "once";
            }
            set
            {
                // Going back to once drops the whole repeatable block, including the cooldown and
                // max_completions.
                if (string.IsNullOrEmpty(value) || value == "once")
                {
                    Root.Remove("repeatable");
                    return;
                }
                JObject block = Child(Root, "repeatable", true);
                block["mode"] = value;
                // A default of one hour is written only on entering cooldown mode. Leaving
                // cooldown takes the cooldown out.
                if (value == "cooldown" && block["cooldown_seconds"] == null) block["cooldown_seconds"] = 3600L;
                if (value != "cooldown") block.Remove("cooldown_seconds");
            }
        }

        public long CooldownSeconds
        {
            get { return Number(Child(Root, "repeatable"), "cooldown_seconds", 0L); }
            set
            {
                JObject block = Child(Root, "repeatable");
                // Nothing is written unless a repeatable block exists. The floor is one minute, so
                // 10 is stored as 60.
                if (block != null) block["cooldown_seconds"] = Math.Max(60L, value);
            }
        }

        // --- the steps -----------------------------------------------------

        public IReadOnlyList<ObjectiveForm> Objectives
        {
            get
            {
                return (ArrayOf(Root, "objectives") ?? new JArray())
                    .OfType<JObject>().Select(o => new ObjectiveForm(o)).ToList();
            }
        }

        /// <summary>Added already the type it was made for; another type can
        /// always be picked in the panel.</summary>
        public ObjectiveForm AddObjective(string type)
        {
            JArray objectives = ArrayOf(Root, "objectives", true);
            // The cap is checked before anything is added, so a full quest is left unchanged when
            // this throws.
            if (objectives.Count >= MaxObjectives)
                throw new InvalidOperationException("A quest has at most " + MaxObjectives + " objectives here.");
            // The lowest free number is used. With step_1 and step_3 present, the new step is
            // step_2.
            var ids = new HashSet<string>(objectives.OfType<JObject>().Select(o => Text(o, "objective_id")), StringComparer.Ordinal);
            int n = 1;
            while (ids.Contains("step_" + n.ToString(CultureInfo.InvariantCulture))) n++;
            var added = new JObject { ["objective_id"] = "step_" + n.ToString(CultureInfo.InvariantCulture) };
            objectives.Add(added);
            // The type is set only after the object is in the array, through the same form the
            // panel will edit.
            var objective = new ObjectiveForm(added) { Type = type };
            return objective;
        }

        /// <summary>Removes the step and its mentions in every group; a group
        /// left with no members goes too, and so does every mention of it.</summary>
        public void RemoveObjective(ObjectiveForm objective)
        {
            if (objective == null) throw new ArgumentNullException("objective");
            // A step that belongs to another quest, or was already taken out, is ignored here
            // rather than removed from somewhere else.
            if (objective.Root.Parent != Root["objectives"]) return;
            string id = objective.ObjectiveId;
            objective.Root.Remove();
            JArray groups = ArrayOf(Root, "groups");
            if (groups == null) return;
            var gone = new List<string> { id };
            // A group left empty is removed, and its id joins the gone list, so a group that
            // listed it as a member loses that mention too. The loop runs until a pass removes no
            // group, which handles any depth of nesting.
            bool cascading = true;
            while (cascading)
            {
                cascading = false;
                foreach (JObject group in groups.OfType<JObject>().ToList())
                {
                    JArray members = ArrayOf(group, "members");
                    if (members == null) continue;
                    foreach (JToken mention in members.Where(m => m.Type == JTokenType.String
                        && gone.Contains((string)m ?? string.Empty, StringComparer.Ordinal)).ToList())
                    {
                        mention.Remove();
                    }
                    if (members.Count <= 0)
                    {
                        gone.Add(Text(group, "group_id"));
                        group.Remove();
                        cascading = true;
                    }
                }
            }
            // This runs only after the cascade, because a requires_group may name a group that was
            // removed on a later pass.
            foreach (JObject group in groups.OfType<JObject>())
                if (gone.Contains(Text(group, "requires_group"), StringComparer.Ordinal))
                    group.Remove("requires_group");
            // With no groups left, the key goes too, so Grouped reads false and Sequential can be
            // set again.
            if (groups.Count == 0) Root.Remove("groups");
        }

        public void MoveObjective(ObjectiveForm objective, int step)
        {
            if (objective == null) throw new ArgumentNullException("objective");
            JArray objectives = ArrayOf(Root, "objectives");
            if (objectives == null) return;
            int from = objectives.IndexOf(objective.Root);
            // Only the sign of step counts, so a quest moves one place at a time. A zero step
            // takes the token out and puts it back where it was. A move past either end is
            // ignored.
            int to = from + Math.Sign(step);
            if (from < 0 || to < 0 || to >= objectives.Count) return;
            JToken token = objectives[from];
            objectives.RemoveAt(from);
            objectives.Insert(to, token);
        }

        // --- the reward ------------------------------------------------------
        // The file holds one reward for the whole quest, so these are its
        // parts.

        public IReadOnlyList<RewardRow> Currency
        {
            get { return Rows("currency", "currency", "amount"); }
            set { SetRows("currency", "currency", "amount", value); }
        }

        public IReadOnlyList<RewardRow> Items
        {
            get { return Rows("items", "prefab", "count"); }
            set { SetRows("items", "prefab", "count", value); }
        }

        /// <summary>Items of which the player picks one.</summary>
        public IReadOnlyList<RewardRow> ChoiceItems
        {
            get { return Rows("choice_items", "prefab", "count"); }
            set { SetRows("choice_items", "prefab", "count", value); }
        }

        public IReadOnlyList<RewardRow> Xp
        {
            get { return Rows("xp", "skill", "amount"); }
            set { SetRows("xp", "skill", "amount", value); }
        }

        public IReadOnlyList<RewardRow> Relationship
        {
            get { return Rows("relationship", "npc", "delta"); }
            set { SetRows("relationship", "npc", "delta", value); }
        }

        public IReadOnlyList<RewardRow> Counters
        {
            get { return Rows("counters", "counter", "delta"); }
            set { SetRows("counters", "counter", "delta", value); }
        }

        /// <summary>Flags are snooze keys: setting one is how a story quest
        /// remembers it was told, and clearing one lets the quest come round
        /// again. The prerequisites read the same strings back.</summary>
        public IReadOnlyList<string> FlagsSet
        {
            // Reading uses an empty object when there are no rewards, so the getter never adds a
            // rewards block.
            get { return Strings(Rewards(false) ?? new JObject(), "flags_set"); }
            set { SetStrings(Rewards(true), "flags_set", value ?? new List<string>()); }
        }

        public IReadOnlyList<string> FlagsCleared
        {
            get { return Strings(Rewards(false) ?? new JObject(), "flags_cleared"); }
            set { SetStrings(Rewards(true), "flags_cleared", value ?? new List<string>()); }
        }

        /// <summary>Quests this one opens.</summary>
        public IReadOnlyList<string> UnlockQuests
        {
            get { return Strings(Rewards(false) ?? new JObject(), "unlock_quests"); }
            set { SetStrings(Rewards(true), "unlock_quests", value ?? new List<string>()); }
        }

        /// <summary>Opens a line of a shop: shop id in the row's id, entry id
        /// in the extra, and the row's amount is unused.</summary>
        public IReadOnlyList<RewardRow> UnlockShopEntries
        {
            get
            {
                JArray entries = Rewards(false)?["unlock_shop_entries"] as JArray;
                return entries != null ? entries.OfType<JObject>().Select(o =>
                    new RewardRow { Id = Text(o, "shop"), Extra = Text(o, "entry_id"), Amount = 1L }).ToList()
                    : new List<RewardRow>();
            }
            set
            {
                // A shop line needs both a shop and an entry id. The amount is never written.
                List<RewardRow> rows = (value ?? new List<RewardRow>()).Where(r => r.Id.Length > 0 && r.Extra.Length > 0).ToList();
                JObject block = Rewards(true);
                if (rows.Count == 0) { block.Remove("unlock_shop_entries"); return; }
                block["unlock_shop_entries"] = new JArray(rows.Select(r => new JObject { ["shop"] = r.Id, ["entry_id"] = r.Extra }));
            }
        }

        private JObject Rewards(bool make) { return Child(Root, "rewards", make); }

        /// <summary>What the quest pays, written out the way the player will
        /// hear it, because a reward that reads only as nouns is a reward the
        /// author cannot review at a glance. The names come from the loaded
        /// catalog, so a prefab nobody named shows as its prefab.</summary>
        public IReadOnlyList<string> PayWords(Func<string, string> name, Func<string, string> item = null)
        {
            return Pay(Child(Root, "rewards"), name, item);
        }

        /// <summary>What has to be done before an objective of this quest
        /// appears, in the words the panel already uses for two steps. An
        /// empty list is a step that is open from the start; nothing calls
        /// anything a branch, so it reads the same for one step and for three.</summary>
        public string OpensWords(IReadOnlyList<string> after, bool any)
        {
            if (after == null || after.Count == 0) return "at the start";
            var names = after.Select(StepName).ToList();
            if (names.Count == 1) return "once " + names[0] + " is done";
            string last = names[names.Count - 1];
            string rest = string.Join(", ", names.Take(names.Count - 1));
            // With "any", steps are joined by "or", otherwise by "and". For example, three steps
            // a, b and c read "once “a”, “b” and “c” are done".
            return any ? "once " + rest + " or " + last + " is done" : "once " + rest + " and " + last + " are done";
        }

        /// <summary>A remembered objective's description, named and in
        /// quotes, falling back to the id when the step has no description
        /// so a link can never read as blank.</summary>
        public string StepName(string objectiveId)
        {
            ObjectiveForm objective = Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
            string description = objective?.Description ?? string.Empty;
            // A null id gives empty quotes rather than throwing.
            return "“" + (description.Length > 0 ? description : (objectiveId ?? string.Empty)) + "”";
        }

        internal static IReadOnlyList<string> Pay(JObject rewards, Func<string, string> name, Func<string, string> item)
        {
            var lines = new List<string>();
            if (rewards == null) return lines;
            Func<string, string> label = name ?? (id => id);
            Func<string, string> itemName = item ?? (prefab => prefab);
            // Zero and positive numbers get a plus sign, so 0 reads as "+0".
            string Signed(long n) { return (n >= 0 ? "+" : string.Empty) + n.ToString(CultureInfo.InvariantCulture); }
            IEnumerable<JObject> Rows(string list)
            {
                JArray array = rewards[list] as JArray;
                return array != null ? array.OfType<JObject>() : Enumerable.Empty<JObject>();
            }
            foreach (JObject row in Rows("currency"))
                lines.Add(Invariant(Number(row, "amount", 1L)) + " " + label(Text(row, "currency")));
            foreach (JObject row in Rows("items"))
                lines.Add(Invariant(Number(row, "count", 1L)) + " × " + itemName(Text(row, "prefab")));
            List<string> choice = Rows("choice_items").Select(o => Invariant(Number(o, "count", 1L)) + " × " + itemName(Text(o, "prefab"))).ToList();
            // All choice items share one line, because the player gets only one of them.
            if (choice.Count > 0) lines.Add("one of: " + string.Join(" or ", choice));
            foreach (JObject row in Rows("xp"))
                lines.Add(Invariant(Number(row, "amount", 1L)) + " " + Text(row, "skill") + " experience");
            foreach (JObject row in Rows("relationship"))
                lines.Add(Signed(Number(row, "delta", 1L)) + " with " + label(Text(row, "npc").Length > 0 ? Text(row, "npc") : Text(row, "place")));
            foreach (JObject row in Rows("counters"))
                lines.Add("counter " + Short(Text(row, "counter"), "alive:counter/") + " " + Signed(Number(row, "delta", 1L)));
            foreach (string flag in Strings(rewards, "flags_set")) lines.Add("adds the flag " + Short(flag, "alive:flag/"));
            foreach (string flag in Strings(rewards, "flags_cleared")) lines.Add("removes the flag " + Short(flag, "alive:flag/"));
            foreach (string quest in Strings(rewards, "unlock_quests")) lines.Add("opens the quest " + label(quest));
            foreach (JObject row in Rows("unlock_shop_entries"))
                lines.Add("opens the line “" + Text(row, "entry_id") + "” at " + label(Text(row, "shop")));
            return lines;
        }

        private static string Short(string id, string prefix)
        {
            // The prefix is stripped only when the id starts with it. Any other id shows whole.
            return id.StartsWith(prefix, StringComparison.Ordinal) ? id.Substring(prefix.Length) : id;
        }

        public IReadOnlyList<RewardRow> PovXp
        {
            get
            {
                var block = Rewards(false);
                JArray rows = block?["pov_xp"] as JArray;
                return rows == null ? new List<RewardRow>() :
                    rows.OfType<JObject>().Select(o =>
                    {
                        // When a row has a profession, it wins over kind, and Extra marks the row
                        // as a profession row.
                        bool profession = Text(o, PovProfession).Length > 0;
                        return new RewardRow
                        {
                            Id = profession ? Text(o, PovProfession) : Text(o, "kind"),
                            Extra = profession ? PovProfession : string.Empty,
                            Amount = o["amount"] is JValue v && (v.Type == JTokenType.Integer || v.Type == JTokenType.Float) ? (long)v : 1L
                        };
                    }).ToList();
            }
            set
            {
                JObject block = Rewards(true);
                // Blank ids are dropped and at most eight rows are kept, in the order given.
                List<RewardRow> rows = (value ?? Array.Empty<RewardRow>()).Where(r => !string.IsNullOrWhiteSpace(r.Id)).Take(8).ToList();
                if (rows.Count == 0)
                { block.Remove("pov_xp"); return; }
                block["pov_xp"] = new JArray(rows.Select(r => {
                    var row = new JObject();
                    string field = r.Extra == PovProfession ? PovProfession : "kind";
                    // Profession names are trimmed and lowercased. Kinds are only trimmed.
                    row[field] = r.Extra == PovProfession ? r.Id.Trim().ToLowerInvariant() : r.Id.Trim();
                    // Amounts are clamped to 1 through 5000, so 0 is stored as 1 and 9000 as 5000.
                    row["amount"] = Math.Max(1L, Math.Min(5000L, r.Amount));
                    return (object)row;
                }).ToArray());
            }
        }

        private IReadOnlyList<RewardRow> Rows(string list, string key, string amount)
        {
            JObject block = Rewards(false);
            JArray array = block?[list] as JArray;
            // A relationship line may name a place instead of an NPC; such
            // lines are not shown here, and SetRows keeps them as they are.
            return array != null ? array.OfType<JObject>().Where(o => !IsPlaceLine(o, key)).Select(o =>
                new RewardRow { Id = Text(o, key), Amount = Number(o, amount, 1L) }).ToList() : new List<RewardRow>();
        }

        private static bool IsPlaceLine(JObject row, string key)
        {
            return key == "npc" && row["npc"] == null && row["place"] != null;
        }

        private void SetRows(string list, string key, string amount, IReadOnlyList<RewardRow> rows)
        {
            JObject block = Rewards(true);
            List<RewardRow> value = (rows ?? new List<RewardRow>()).Where(r => !string.IsNullOrEmpty(r.Id)).ToList();
            JArray array = block[list] as JArray;
            List<JObject> existing = array != null ? array.OfType<JObject>().ToList() : new List<JObject>();
            List<JObject> places = existing.Where(o => IsPlaceLine(o, key)).ToList();
            // The list is removed only when no named row is left and no place line has to be kept.
            if (value.Count == 0 && places.Count == 0)
            {
                block.Remove(list);
                return;
            }
            List<JObject> named = existing.Where(o => !IsPlaceLine(o, key)).ToList();
            var fresh = new JArray();
            for (int i = 0; i < value.Count; i++)
            {
                // Rows are matched by position, not by id. The row that held the same place keeps
                // any fields other than the id and amount. For example, after the second of three
                // rows is deleted, the old third row's id lands on the old second row's object.
                JObject row = i < named.Count ? (JObject)named[i].DeepClone() : new JObject();
                row[key] = value[i].Id;
                row[amount] = value[i].Amount;
                fresh.Add(row);
            }
            // Place lines always go after the named rows, so saving moves them to the end of the
            // list.
            foreach (JObject place in places) fresh.Add(place.DeepClone());
            block[list] = fresh;
        }

        // --- prerequisites and the failure block ---------------------------
        // Only the shapes this panel writes are editable as rows: one test, or
        // an "all" of plain tests. Anything else -- "any", durability, relative
        // comparisons -- shows as custom JSON, because a list this panel cannot
        // read would be silently wrong the moment it wrote things back.

        public bool PrerequisitesCustom { get { return Tests(Root["prerequisites"]) == null; } }

        public IReadOnlyList<string> PrerequisiteQuests
        {
            get { return (Tests(Root["prerequisites"]) ?? new List<JObject>())
                .Where(t => Text(t, "type") == "quest_state" && Text(t, "state") == "completed")
                .Select(t => Text(t, "quest")).ToList(); }
            // The setter reads the current flag list, so changing the quests keeps the flags. The
            // flags setter does the same for the quests.
            set { SetPrerequisites(value ?? new List<string>(), PrerequisiteFlags); }
        }

        public IReadOnlyList<string> PrerequisiteFlags
        {
            get { return (Tests(Root["prerequisites"]) ?? new List<JObject>())
                .Where(t => Text(t, "type") == "player_flag").Select(t => Text(t, "flag")).ToList(); }
            set { SetPrerequisites(PrerequisiteQuests, value ?? new List<string>()); }
        }

        public string PrerequisiteHint
        {
            get { return Text(Root, "prerequisite_hint"); }
            set { SetText(Root, "prerequisite_hint", value); }
        }

        public bool VisibleWhenLocked
        {
            // A missing value means visible, so only false is ever stored.
            get { return Flag(Root, "visible_when_locked", true); }
            set
            {
                if (value) Root.Remove("visible_when_locked");
                else Root["visible_when_locked"] = false;
            }
        }

        // --- the timer ---------------------------------------------------

        /// <summary>Minutes here, seconds on disk, at most thirty days like
        /// the failure's own retry. Zero removes the deadline and the fields
        /// that go with it.</summary>
        public long DeadlineMinutes
        {
            // Integer division drops any remainder, so 90 seconds reads as 1 minute.
            get { return Number(Child(Root, "time_window"), "deadline_seconds_after_accept", 0L) / 60L; }
            set
            {
                if (value <= 0)
                {
                    JObject window = Child(Root, "time_window");
                    if (window == null) return;
                    // Only the deadline's own fields go. Anything else in time_window is kept, and
                    // the window is removed only when nothing is left in it.
                    foreach (string field in DeadlineFields) window.Remove(field);
                    if (!window.HasValues) Root.Remove("time_window");
                    return;
                }
                JObject block = Child(Root, "time_window", true);
                // The checked multiply throws an OverflowException on minutes too large for
                // seconds. The result is clamped from 60 to 2592000 seconds, so 50000 minutes is
                // stored as 2592000.
                block["deadline_seconds_after_accept"] = Math.Min(2592000L, Math.Max(60L, checked(value * 60L)));
            }
        }

        /// <summary>What the timer counts against. Removed when it is the
        /// default so a quest that never set one keeps the file it had.</summary>
        public string DeadlineClock
        {
            get { string c = Text(Child(Root, "time_window"), "deadline_domain"); return c.Length > 0 ? c : "online"; }
            set
            {
                JObject block = Child(Root, "time_window");
                // Without a deadline, the clock is not written, so no time_window is created just
                // for it.
                if (block == null || block["deadline_seconds_after_accept"] == null) return;
                if (string.IsNullOrEmpty(value) || value == "online") block.Remove("deadline_domain");
                else block["deadline_domain"] = value;
            }
        }

        /// <summary>What running out does. The pause default stays implicit,
        /// so the file is left unchanged.</summary>
        public string OnDeadline
        {
            get { string v = Text(Child(Root, "time_window"), "on_deadline"); return v.Length > 0 ? v : "pause"; }
            set
            {
                JObject block = Child(Root, "time_window");
                // As with the clock, the outcome is written only when a deadline exists.
                if (block == null || block["deadline_seconds_after_accept"] == null) return;
                if (string.IsNullOrEmpty(value) || value == "pause") block.Remove("on_deadline");
                else block["on_deadline"] = value;
            }
        }

        public string FailureMessage
        {
            get { return Text(Child(Root, "failure"), "message"); }
            // Child with make creates the failure block even to clear the message, and TidyFailure
            // then removes it if it is empty.
            set { SetText(Child(Root, "failure", true), "message", value); TidyFailure(); }
        }

        /// <summary>Minutes here, seconds in the file, and a cap at thirty
        /// days.</summary>
        public long RetryMinutes
        {
            get { return Number(Child(Root, "failure"), "retry_after_seconds", 0L) / 60L; }
            set
            {
                JObject block = Child(Root, "failure", true);
                if (value <= 0) block.Remove("retry_after_seconds");
                else block["retry_after_seconds"] = Math.Min(30 * 24 * 3600L, checked(value * 60L));
                TidyFailure();
            }
        }

        public bool FailureCustom
        {
            get
            {
                JArray on = Child(Root, "failure")?["on"] as JArray;
                // Any entry that is not an object, or not a flag test, makes the whole list
                // custom.
                return on != null && on.Any(t => !(t is JObject o) || Text(o, "type") != "player_flag");
            }
        }

        /// <summary>The flag tests that fail a quest, one row each. A list
        /// holding any other test is custom and left as it is.</summary>
        public IReadOnlyList<string> FailIfFlags
        {
            get
            {
                JArray on = Child(Root, "failure")?["on"] as JArray;
                return on != null ? on.OfType<JObject>().Where(o => Text(o, "type") == "player_flag")
                    .Select(o => Text(o, "flag")).ToList() : new List<string>();
            }
            set
            {
                // A custom list is never overwritten from the rows.
                if (FailureCustom) return;
                JObject block = Child(Root, "failure", true);
                // Empty flags and duplicates are dropped before writing.
                List<string> flags = (value ?? new List<string>()).Where(f => f.Length > 0).Distinct(StringComparer.Ordinal).ToList();
                if (flags.Count == 0) block.Remove("on");
                else block["on"] = new JArray(flags.Select(f => new JObject { ["type"] = "player_flag", ["flag"] = f }));
                TidyFailure();
            }
        }

        // --- the penalty ---------------------------------------------------
        // What failing the quest costs, in currency and relationship rows.

        public IReadOnlyList<RewardRow> PenaltyCurrency
        {
            get { return PenaltyRows("currency", "currency", "amount"); }
            set { SetPenaltyRows("currency", "currency", "amount", value); }
        }

        public IReadOnlyList<RewardRow> PenaltyRelationship
        {
            get { return PenaltyRows("relationship", "npc", "delta"); }
            set { SetPenaltyRows("relationship", "npc", "delta", value); }
        }

        /// <summary>Whether anything here can fail the quest at all. A penalty
        /// or a retry window with nothing that fails the quest would do
        /// nothing, so the panel says so instead of writing a dead block.</summary>
        public bool CanFail
        {
            // && binds tighter than ||, so a deadline counts only when running out fails the
            // quest.
            get { return FailIfFlags.Count > 0 || FailureCustom || DeadlineMinutes > 0L && OnDeadline == "fail"; }
        }

        /// <summary>How many times this quest may be taken, or zero for no
        /// limit. What the cooldown does between two takings lives in
        /// repeatable; what the limit does is here.</summary>
        public long MaxCompletions
        {
            get { return Number(Child(Root, "repeatable"), "max_completions", 0L); }
            set
            {
                JObject block = Child(Root, "repeatable");
                // Like the cooldown, this is written only into an existing repeatable block, and
                // is capped at 100000.
                if (block == null) return;
                if (value <= 0L) block.Remove("max_completions");
                else block["max_completions"] = Math.Min(100000L, value);
            }
        }

        // --- prerequisites ---------------------------------------------------

        /// <summary>The tests this panel can edit as rows: nothing, or one
        /// test, or an "all" of plain tests. Anything else -- other combinators,
        /// durability, a comparison -- returns null and the field shows as
        /// custom JSON, since a list this panel cannot read would be silently
        /// wrong the moment it wrote things back.</summary>
        private static List<JObject> Tests(JToken token)
        {
            // Absent or null prerequisites are an empty, editable list. A bare array is not an
            // object and reads as custom.
            if (token == null || token.Type == JTokenType.Null) return new List<JObject>();
            JObject test = token as JObject;
            if (test == null) return null;
            List<JObject> alone;
            JArray all = test["all"] as JArray;
            // "all" is unwrapped only when it is the object's only key. An object with "all" and
            // anything else is checked as one test, and in practice that fails the shape checks
            // below.
            alone = all != null && test.Count == 1 ? all.OfType<JObject>().ToList() : new List<JObject> { test };
            JArray full = test["all"] as JArray;
            // If any entry of "all" is not an object, the counts differ and the whole thing is
            // custom.
            if (full != null && full.Count != alone.Count) return null;
            foreach (JObject item in alone)
            {
                string type = Text(item, "type");
                // The exact key counts make a test with any extra field custom. A completed-quest
                // test holds only type, quest and state. A flag test holds only type and flag.
                bool quest = type == "quest_state" && Text(item, "state") == "completed" && item.Count == 3;
                bool flag = type == "player_flag" && item.Count == 2;
                if (!quest && !flag) return null;
            }
            return alone;
        }

        private void SetPrerequisites(IReadOnlyList<string> quests, IReadOnlyList<string> flags)
        {
            // Custom prerequisites are never overwritten from the rows.
            if (PrerequisitesCustom) return;
            List<JObject> tests = quests != null ? quests.Where(q => q.Length > 0).Distinct(StringComparer.Ordinal)
                .Select(q => new JObject { ["type"] = "quest_state", ["quest"] = q, ["state"] = "completed" }).ToList() : new List<JObject>();
            tests.AddRange((flags ?? new List<string>()).Where(f => f.Length > 0).Distinct(StringComparer.Ordinal)
                .Select(f => new JObject { ["type"] = "player_flag", ["flag"] = f }));
            // These three shapes are exactly the ones Tests accepts back: nothing, one bare test,
            // or an "all" of several.
            if (tests.Count == 0) Root.Remove("prerequisites");
            else if (tests.Count == 1) Root["prerequisites"] = tests[0];
            else Root["prerequisites"] = new JObject { ["all"] = new JArray(tests) };
        }

        private List<RewardRow> PenaltyRows(string list, string key, string amount)
        {
            // A missing failure block is stood in for by an empty object, so reading never creates
            // one.
            JArray array = Child(Child(Root, "failure") ?? new JObject(), "penalty")?[list] as JArray;
            return array != null ? array.OfType<JObject>().Where(o => !IsPlaceLine(o, key)).Select(o =>
                new RewardRow { Id = Text(o, key), Amount = Number(o, amount, 1L) }).ToList() : new List<RewardRow>();
        }

        private void SetPenaltyRows(string list, string key, string amount, IReadOnlyList<RewardRow> rows)
        {
            JObject block = Child(Child(Root, "failure", true), "penalty", true);
            List<RewardRow> value = (rows ?? new List<RewardRow>()).Where(r => !string.IsNullOrEmpty(r.Id)).ToList();
            JArray array = block[list] as JArray;
            // The same two sorts of line as a reward, for the same reason, and
            // the same merge back so a line the panel cannot show is kept.
            List<JObject> existing = array != null ? array.OfType<JObject>().ToList() : new List<JObject>();
            List<JObject> places = existing.Where(o => IsPlaceLine(o, key)).Select(o => (JObject)o.DeepClone()).ToList();
            if (value.Count == 0 && places.Count == 0)
            {
                block.Remove(list);
            }
            else
            {
                // Named rows are written fresh with only the id and amount. Place lines are
                // appended after them.
                block[list] = new JArray(value.Select(r => new JObject { [key] = r.Id, [amount] = r.Amount })
                    .Concat(places));
            }
            // An emptied penalty is dropped, and then an emptied failure block, so setting an
            // empty list leaves no trace.
            if (!block.HasValues) Child(Root, "failure")?.Remove("penalty");
            TidyFailure();
        }

        private void TidyFailure()
        {
            JObject block = Child(Root, "failure");
            if (block != null && !block.HasValues) Root.Remove("failure");
        }

        /// <summary>Whether the quest is laid out as a map: it has endings, or
        /// some step opens only after another.</summary>
        public bool ByMap
        {
            get { return Endings.Count > 0 || Objectives.Any(o => o.After.Count > 0); }
        }

        /// <summary>The file's own endings, in the order the file holds
        /// them, so saving writes them back in that order.</summary>
        public IReadOnlyList<EndingForm> Endings
        {
            get
            {
                return (ArrayOf(Root, "endings") ?? new JArray())
                    .OfType<JObject>().Select(o => new EndingForm(o)).ToList();
            }
        }

        // --- fixed vocabularies ---------------------------------------------

        /// <summary>The step types the builder offers.</summary>
        public static readonly IReadOnlyList<string> ObjectiveTypes = new[]
        {
            "kill", "deliver", "talk_to", "use_any",
            "visit_area", "custom_manual", "enter_biome", "reach_altitude", "discover_location",
            "travel_distance", "survive_duration", "no_death", "survive_event", "endure_weather",
            "defeat_boss", "reach_relationship",
            "spend_currency", "earn_currency", "trade_value", "harvest_node", "build_structure", "protect_structure", "tame", "refine", "cook"
        };

        /// <summary>How each is named on screen, in the same order.</summary>
        public static readonly IReadOnlyList<string> ObjectiveNames = new[]
        {
            "Kill creatures", "Deliver items", "Talk to or use an NPC", "Use some of several objects",
            "Go to a place", "Admin checks it", "Set foot in a biome", "Climb high or go deep", "Find a place",
            "Travel a distance", "Stay alive a while", "Don't die", "Live through a raid", "Endure the weather",
            "Defeat a boss", "Earn reputation with an NPC",
            "Spend money", "Earn money", "Trade at a shop", "Harvest resources", "Build something",
            "Keep it standing", "Tame animals", "Smelt or refine", "Cook food"
        };

        /// <summary>Steps the builder shows but cannot yet author, with what
        /// is missing.</summary>
        public static readonly IReadOnlyDictionary<string, string> ComingSoon = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["build_structure"] = "Coming soon: what counts as having built something is still being worked out."
        };

        /// <summary>
        /// "once" is shown but never stored. RepeatMode writes it as no repeatable block.
        /// </summary>
        public static readonly IReadOnlyList<string> RepeatModes = new[] { "once", "cooldown", "daily", "weekly", "unlimited", "posting" };
        public static readonly IReadOnlyList<string> DeadlineOutcomes = new[] { "pause", "fail", "abandon" };

        /// <summary>The two clocks a deadline can count against.</summary>
        public static readonly IReadOnlyList<string> DeadlineClocks = new[] { "online", "real" };

        /// <summary>
        /// These fields are cleared together when the deadline is set to zero.
        /// </summary>
        private static readonly string[] DeadlineFields = { "deadline_seconds_after_accept", "deadline_domain", "offline_grace_seconds", "on_deadline" };
        // Numbers on reward lines are written invariantly.
        internal static string Invariant(long n) { return n.ToString(CultureInfo.InvariantCulture); }
    }
}
