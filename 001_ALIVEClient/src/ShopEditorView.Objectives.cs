/*
 * Draws the editing rows for one quest objective and its extras in Unity's immediate-mode GUI,
 * redrawn on every GUI pass. DrawObjective lays out a header row, one row chosen by objective
 * type, and then further rows: lair and kill filters for kills, the target list for use_any, and
 * texts for manual objectives. Each widget's returned value is compared with the form, and the
 * assignment is handed to Change only when the two differ. Popup menus share the single _menu
 * string: a button toggles it to a key built from the objective id, and the matching menu is drawn
 * later in the same pass. PovXpRows edits quest reward rows on a copied list that is written back
 * whole.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Client.Editing;
using ALIVE.Core.Content;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Mods;
using UnityEngine;

namespace ALIVE.Client
{
    internal sealed partial class ShopEditorView
    {
        /// <summary>
        /// Draws every row for one objective. The per-type rows and menus depend on objective.Type,
        /// so a type change shows a different layout on the next pass.
        /// </summary>
        private void DrawObjective(QuestForm quest, ObjectiveForm objective)
        {
            // The prefix keeps menu and number-field keys apart between objectives. For example,
            // an id of 7 gives "obj.7.", so its type menu key is "obj.7.type".
            string key = "obj." + objective.ObjectiveId + ".";
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("▲", GUILayout.Width(24)))
            {
                Change(() => quest.MoveObjective(objective, -1));
            }

            if (GUILayout.Button("▼", GUILayout.Width(24)))
            {
                Change(() => quest.MoveObjective(objective, +1));
            }

            // IndexOf gives -1 for a type not in ObjectiveTypes, and then the raw type string is
            // shown. A found index is read from ObjectiveNames at the same position, so the two
            // lists are used as parallel arrays.
            int kind = QuestForm.ObjectiveTypes.ToList().IndexOf(objective.Type);
            string shownType = kind >= 0 ? QuestForm.ObjectiveNames[kind] : objective.Type;
            if (QuestForm.ComingSoon.ContainsKey(objective.Type))
            {
                shownType += " (soon)";
            }

            if (GUILayout.Button(shownType, GUILayout.Width(150)))
            {
                // Pressing again while this menu is open clears _menu and closes it. Opening it
                // replaces any other open menu, because only one key is stored.
                _menu = _menu == key + "type" ? string.Empty : key + "type";
            }

            // Box returns the possibly edited text. The inequality check means Change runs only
            // when the user actually typed something, not on every redraw.
            string description = Box(objective.Description, 250, 300f);
            if (description != objective.Description)
            {
                Change(() => objective.Description = description);
            }

            bool optional = GUILayout.Toggle(objective.Optional, "optional", GUILayout.ExpandWidth(false));
            if (optional != objective.Optional)
            {
                Change(() => objective.Optional = optional);
            }

            if (GUILayout.Button("Remove", GUILayout.Width(70)))
            {
                Change(() => quest.RemoveObjective(objective));
            }

            GUILayout.EndHorizontal();
            // The type menu is drawn after EndHorizontal, so it appears below the header row
            // rather than inside it.
            if (_menu == key + "type")
            {
                ObjectiveMenu(v => objective.Type = v);
            }

            GUILayout.BeginHorizontal();
            GUILayout.Space(52);
            bool hidden = GUILayout.Toggle(objective.HiddenUntilOpen, "hidden until it opens", GUILayout.ExpandWidth(false));
            if (hidden != objective.HiddenUntilOpen)
            {
                Change(() => objective.HiddenUntilOpen = hidden);
            }

            // Conditions cannot be edited here. When present, they are only announced beside the
            // hidden toggle.
            if (objective.HasConditions)
            {
                GUILayout.Space(12);
                RuneSkin.Line("counts only while its conditions hold (written in the file)", RuneSkin.Steel);
            }

            GUILayout.EndHorizontal();
            if (objective.Fields.Count > 0)
            {
                WatchedFields(key, objective);
            }

            GUILayout.BeginHorizontal();
            GUILayout.Space(52);
            // Each case draws the type's own controls inside the row opened above. Any type not
            // listed falls to default, which leaves its data untouched.
            switch (objective.Type)
            {
                case "kill":
                    GUILayout.Label("Kill", GUILayout.Width(30));
                    // The count field is keyed per objective ("obj.<id>.count"), and 1 and 999 are
                    // passed as its bounds.
                    long kills = Number(key + "count", objective.Count, 1, 999, 45);
                    if (kills != objective.Count)
                    {
                        Change(() => objective.Count = kills);
                    }

                    // The text field caps input at 64 characters, and the stored value is trimmed.
                    // Typing "Troll " stores "Troll", and the next pass shows "Troll", so the
                    // trailing space does not persist.
                    string target = GUILayout.TextField(objective.Target, 64, GUILayout.Width(140));
                    if (target != objective.Target)
                    {
                        Change(() => objective.Target = target.Trim());
                    }

                    if (GUILayout.Button("▾", GUILayout.Width(24)))
                    {
                        // The creature list is drawn at the very end of DrawObjective, below all
                        // other rows of this objective.
                        _menu = _menu == key + "creature" ? string.Empty : key + "creature";
                    }

                    GUILayout.Label("(the creature's prefab name, e.g. Greydwarf)");
                    break;

                case "deliver":
                    GUILayout.Label("Bring", GUILayout.Width(40));
                    long count = Number(key + "count", objective.Count, 1, 999, 45);
                    if (count != objective.Count)
                    {
                        Change(() => objective.Count = count);
                    }

                    if (GUILayout.Button(ItemCatalog.NameOf(objective.TargetItem), GUILayout.Width(160)))
                    {
                        Pick("Item to bring", p => objective.TargetItem = p, null);
                    }

                    GUILayout.Label("to", GUILayout.Width(20));
                    PickId(key + "npc", AliveIdKind.Npc, objective.Target, "(pick an NPC)", v => objective.Target = v, 200);
                    // The toggle's label reflects the current state, so it reads "they keep it"
                    // while KeepsDelivery is true.
                    bool keeps = GUILayout.Toggle(objective.KeepsDelivery, objective.KeepsDelivery ? "they keep it" : "they hand it back", GUILayout.Width(130));
                    if (keeps != objective.KeepsDelivery)
                    {
                        Change(() => objective.KeepsDelivery = keeps);
                    }

                    break;

                case "talk_to":
                    GUILayout.Label("Speak to or use", GUILayout.Width(104));
                    PickId(key + "npc", AliveIdKind.Npc, objective.Target, "(pick an NPC or object)", v => objective.Target = v, 220);
                    GUILayout.Label("at their line", GUILayout.Width(76));
                    string node = GUILayout.TextField(objective.Node, 48, GUILayout.Width(110));
                    if (node != objective.Node)
                    {
                        // The typed line name goes through DialogueForm.Slug with an empty
                        // fallback. An empty Node is shown as "any" by the label below.
                        Change(() => objective.Node = DialogueForm.Slug(node, string.Empty));
                    }

                    GUILayout.Label(objective.Node.Length == 0 ? "(any: as they start talking)" : string.Empty);
                    break;

                case "use_any":
                    GUILayout.Label("Use", GUILayout.Width(30));
                    // options is at least 1, so the upper bound stays valid even with no targets.
                    // With 3 targets and a stored Count of 5, the field shows 3. If Number returns
                    // 3, it differs from 5, so Change writes 3 back.
                    long options = Math.Max(1, objective.Targets.Count);
                    long uses = Number(key + "count", Math.Min(objective.Count, options), 1, options, 40);
                    if (uses != objective.Count)
                    {
                        Change(() => objective.Count = uses);
                    }

                    GUILayout.Label("of these, in any order; each counts once:");
                    break;

                case "visit_area":
                    // Center is read at indices 0, 1 and 2, so it is expected to hold an x, y, z
                    // triple.
                    IReadOnlyList<double> position = objective.Center;
                    GUILayout.Label("Within", GUILayout.Width(44));
                    long radius = Number(key + "radius", objective.Radius, 2, 500, 40);
                    if (radius != objective.Radius)
                    {
                        Change(() => objective.Radius = radius);
                    }

                    // The "0.#" format with invariant culture shows at most one decimal with a
                    // dot. For example, 12.34 shows as "12.3" and 10.0 as "10".
                    GUILayout.Label("m of " + position[0].ToString("0.#", CultureInfo.InvariantCulture) + ", " + position[1].ToString("0.#", CultureInfo.InvariantCulture) + ", " + position[2].ToString("0.#", CultureInfo.InvariantCulture), GUILayout.Width(170));
                    if (GUILayout.Button("Use my position", GUILayout.Width(120)))
                    {
                        // The local player is null when no character is in the world, so the
                        // position button only reports a message then.
                        Player player = Player.m_localPlayer;
                        if (player == null)
                        {
                            Say("You are not in the world.");
                        }
                        else
                        {
                            Vector3 here = player.transform.position;
                            // The position is copied into a new array inside the closure, so the
                            // stored center does not follow later player movement.
                            Change(() => objective.Center = new double[] { here.x, here.y, here.z });
                        }
                    }

                    GUILayout.Label("for", GUILayout.Width(24));
                    long dwell = Number(key + "dwell", objective.DwellSeconds, 0, 600, 40);
                    if (dwell != objective.DwellSeconds)
                    {
                        Change(() => objective.DwellSeconds = dwell);
                    }

                    GUILayout.Label("s");
                    break;

                case "custom_manual":
                    // The value is read once before the button. The button flips "flag" to
                    // "admin", and any other value, including an empty one, to "flag".
                    string resolution = objective.Resolution;
                    string faces = resolution == "flag" ? "Done when a flag is set" : "An admin marks it done";
                    if (GUILayout.Button(faces, GUILayout.Width(190)))
                    {
                        Change(() => objective.Resolution = resolution == "flag" ? "admin" : "flag");
                    }

                    if (resolution == "flag")
                    {
                        GUILayout.Label("flag", GUILayout.Width(34));
                        const string Prefix = "alive:flag/";
                        // The flag prefix is stripped for display and added back on write. A
                        // stored "alive:flag/gate" shows as "gate". Clearing the field stores an
                        // empty string, and anything else becomes the prefix plus the Slug of the
                        // text.
                        string bare = objective.ResolutionFlag.StartsWith(Prefix, StringComparison.Ordinal) ? objective.ResolutionFlag.Substring(Prefix.Length) : objective.ResolutionFlag;
                        string typed = GUILayout.TextField(bare, 40, GUILayout.Width(140));
                        if (typed != bare)
                        {
                            Change(() => objective.ResolutionFlag = typed.Trim().Length == 0 ? string.Empty : Prefix + DialogueForm.Slug(typed, "flag"));
                        }
                    }

                    break;

                default:
                    // A type with no watched fields is shown as file-only. Otherwise the
                    // watched-field hint for that type is shown instead.
                    if (objective.Fields.Count == 0)
                    {
                        GUILayout.Label("This objective type is edited in the file; it is kept as it is.");
                    }
                    else
                    {
                        Hint(WatchedHint(objective.Type));
                    }

                    break;
            }

            GUILayout.EndHorizontal();
            // Kill objectives get two extra rows below the type row: the lair row first, then the
            // star and rarity filters.
            if (objective.Type == "kill")
            {
                LairRow(key, objective);
            }

            if (objective.Type == "kill")
            {
                KillFilterRow(key, objective);
            }

            if (objective.Type == "use_any")
            {
                UseTargets(key, objective);
            }

            // A manual objective always gets player instructions. The admin-facing hint and the
            // note about the console queue appear only when resolution is not "flag".
            if (objective.Type == "custom_manual")
            {
                GUILayout.BeginHorizontal();
                GUILayout.Space(52);
                GUILayout.Label("Tell the player", GUILayout.Width(100));
                string instructions = Box(objective.Instructions, 300, 360f);
                if (instructions != objective.Instructions)
                {
                    Change(() => objective.Instructions = instructions);
                }

                GUILayout.EndHorizontal();
                if (objective.Resolution != "flag")
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(52);
                    GUILayout.Label("Admin looks for", GUILayout.Width(100));
                    string hint = Box(objective.AdminHint, 300, 360f);
                    if (hint != objective.AdminHint)
                    {
                        Change(() => objective.AdminHint = hint);
                    }

                    GUILayout.EndHorizontal();
                    Hint("        It waits in the console's Quests tab, under \"Waiting for me\". After 7 days unchecked, the quest goes on hold.");
                }
            }

            GUILayout.BeginHorizontal();
            GUILayout.Space(52);
            GUILayout.Label("When done, say", GUILayout.Width(100));
            string said = Box(objective.DoneMessage, 250, 360f);
            if (said != objective.DoneMessage)
            {
                Change(() => objective.DoneMessage = said);
            }

            GUILayout.EndHorizontal();
            // DoneFlags is copied to a list for IdList, which gets a setter to write a whole list
            // back, and "alive:flag/" as the id prefix.
            IdList("   and set flags", key + "done_flags", objective.DoneFlags.ToList(), l => objective.DoneFlags = l, "alive:flag/");
            if (_menu == key + "creature")
            {
                // Each creature name is used as both the value and the label of its menu entry.
                // Choosing one writes it into Target.
                Menu(Creatures.Select(n => new ValueTuple<string, string>(n, n)).ToList(), v => objective.Target = v);
            }
        }

        /// <summary>
        /// Draws the kill filter row: a minimum star count, a minimum rarity, a modifier text and a
        /// boss toggle. A closing hint explains when those filters apply.
        /// </summary>
        private void KillFilterRow(string key, ObjectiveForm objective)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(52);
            GUILayout.Label("stars at least", GUILayout.Width(84));
            long stars = Number(key + "stars", objective.StarsAtLeast, 0, 9, 36);
            if (stars != objective.StarsAtLeast)
            {
                Change(() => objective.StarsAtLeast = stars);
            }

            GUILayout.Label("· PoV rarity at least", GUILayout.Width(120));
            string rarity = objective.PovRarity;
            // An empty rarity means no minimum and is labelled "any". Otherwise the title comes
            // from the rarity's rank.
            if (GUILayout.Button(rarity.Length == 0 ? "any" : PovTerms.RarityTitle(PovTerms.RarityRank(rarity)), GUILayout.Width(80)))
            {
                // The cycle list starts with an empty string, so "any" is one of the values the
                // button steps through alongside RaritiesAbove.
                string[] order = new[] { string.Empty }.Concat(PovTerms.RaritiesAbove).ToArray();
                Change(() => objective.PovRarity = Next(order, rarity));
            }

            GUILayout.Label("modifier", GUILayout.Width(56));
            string modifier = GUILayout.TextField(objective.PovModifier, 48, GUILayout.Width(100));
            if (modifier != objective.PovModifier)
            {
                Change(() => objective.PovModifier = modifier);
            }

            bool boss = GUILayout.Toggle(objective.PovBoss, "a PoV boss", GUILayout.Width(90));
            if (boss != objective.PovBoss)
            {
                Change(() => objective.PovBoss = boss);
            }

            GUILayout.EndHorizontal();
            Hint("        PoV's part counts only where the server has Path of Valheiman; without it, any kill of the creature counts.");
        }

        /// <summary>
        /// Edits the quest's experience rewards. rows is a copy of PovXp. Each edit mutates the
        /// copy inside Change and then assigns the whole list back to quest.PovXp.
        /// </summary>
        private void PovXpRows(string key, QuestForm quest)
        {
            List<RewardRow> rows = quest.PovXp.ToList();
            GUILayout.BeginHorizontal();
            GUILayout.Label("PoV experience", GUILayout.Width(110));
            GUILayout.BeginVertical();
            for (int i = 0; i < rows.Count; i++)
            {
                // A for loop's index is a single variable shared by all iterations, so each row's
                // closures capture this per-iteration copy instead.
                int at = i;
                bool profession = rows[at].Extra == "profession";
                GUILayout.BeginHorizontal();
                // Switching kind resets the id to a default of the new kind: "smith" for a
                // profession, or the first entry of XpKinds for a tree.
                if (GUILayout.Button(profession ? "profession" : "tree", GUILayout.Width(80)))
                {
                    Change(() =>
                    {
                        rows[at].Extra = profession ? string.Empty : "profession";
                        rows[at].Id = profession ? PovTerms.XpKinds[0] : "smith";
                        quest.PovXp = rows;
                    });
                }

                if (profession)
                {
                    string prof = GUILayout.TextField(rows[at].Id, 48, GUILayout.Width(96));
                    // A blank or whitespace-only profession name is ignored, so the stored id
                    // keeps its last non-empty value.
                    if (prof != rows[at].Id && prof.Trim().Length > 0)
                    {
                        Change(() => { rows[at].Id = prof.Trim(); quest.PovXp = rows; });
                    }
                }
                else if (GUILayout.Button(rows[at].Id, GUILayout.Width(96)))
                {
                    // A tree row's id is not typed. Each press moves it to the next entry of
                    // XpKinds.
                    Change(() => { rows[at].Id = Next(PovTerms.XpKinds.ToArray(), rows[at].Id); quest.PovXp = rows; });
                }

                // The amount field is keyed by row index. For example, a key of "xp" gives "xp.0",
                // "xp.1" and so on, so each row keeps its own field.
                long amount = Number(key + "." + at, rows[at].Amount, 1, 5000, 60);
                if (amount != rows[at].Amount)
                {
                    Change(() => { rows[at].Amount = amount; quest.PovXp = rows; });
                }

                if (GUILayout.Button("✕", GUILayout.Width(26)))
                {
                    Change(() => { rows.RemoveAt(at); quest.PovXp = rows; });
                }

                GUILayout.EndHorizontal();
            }

            // The add button is hidden once there are 8 rows. A new row starts as the first XP
            // kind with an amount of 100.
            if (rows.Count < 8 && GUILayout.Button("+", GUILayout.Width(26)))
            {
                Change(() => { rows.Add(new RewardRow { Id = PovTerms.XpKinds[0], Amount = 100 }); quest.PovXp = rows; });
            }

            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws the lair controls for a kill objective. Without a lair, it offers one button to
        /// place a lair at the player and then returns early. With a lair, it shows the spot and
        /// edits the wake distance, count and wake message.
        /// </summary>
        private void LairRow(string key, ObjectiveForm objective)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(52);
            if (!objective.HasLair)
            {
                GUILayout.Label("Found in the world as usual.", GUILayout.Width(190));
                if (GUILayout.Button("Make it wait where I stand", GUILayout.Width(190)))
                {
                    LairHere(objective);
                }

                // The row is closed before the hint and the early return, so horizontal layout
                // groups stay balanced.
                GUILayout.EndHorizontal();
                Hint("        Then it is not in the world until someone on this step comes near, so nobody else can kill it first.");
                return;
            }

            IReadOnlyList<double> spot = objective.LairAt;
            // The label names the lair creature when one is set, falling back to its raw id. With
            // no creature set, it just reads "Waits".
            string uncalled = objective.LairCreature.Length > 0 ? NameOf(AliveIdKind.Creature, objective.LairCreature, objective.LairCreature) + " waits" : "Waits";
            GUILayout.Label(
              uncalled + " at " + spot[0].ToString("0", CultureInfo.InvariantCulture) + ", " + spot[1].ToString("0", CultureInfo.InvariantCulture) + ", " + spot[2].ToString("0", CultureInfo.InvariantCulture) + "; wakes within",
              GUILayout.Width(230));
            // Wake distance is passed 10 and 200 as bounds, and the simultaneous count is passed 1
            // and 5.
            long within = Number(key + "lairw", objective.LairWithin, 10, 200, 45);
            if (within != objective.LairWithin)
            {
                Change(() => objective.LairWithin = within);
            }

            GUILayout.Label("m,", GUILayout.Width(22));
            long many = Number(key + "lairn", objective.LairCount, 1, 5, 35);
            if (many != objective.LairCount)
            {
                Change(() => objective.LairCount = many);
            }

            GUILayout.Label("at a time", GUILayout.Width(60));
            if (GUILayout.Button("Where I stand", GUILayout.Width(110)))
            {
                LairHere(objective);
            }

            if (GUILayout.Button("No lair", GUILayout.Width(70)))
            {
                // ClearLair is passed as a method group, so Change receives the objective's own
                // clearing method.
                Change(objective.ClearLair);
            }

            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Space(52);
            GUILayout.Label("When it wakes, say", GUILayout.Width(120));
            string said = Box(objective.LairMessage, 160, 340f);
            if (said != objective.LairMessage)
            {
                Change(() => objective.LairMessage = said);
            }

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Sets the lair spot to the local player's current position, or reports that no character
        /// is in the world.
        /// </summary>
        private void LairHere(ObjectiveForm objective)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Say("You are not in the world.");
                return;
            }

            Vector3 here = player.transform.position;
            Change(() => objective.LairAt = new double[] { here.x, here.y, here.z });
        }

        /// <summary>
        /// Lists use_any targets from a copied list, each with a remove button, plus an add menu.
        /// Every change replaces objective.Targets with a new or updated list.
        /// </summary>
        private void UseTargets(string key, ObjectiveForm objective)
        {
            List<string> targets = objective.Targets.ToList();
            foreach (string one in targets)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Space(86);
                GUILayout.Label("• " + NameOf(AliveIdKind.Npc, one, one), GUILayout.Width(260));
                if (GUILayout.Button("✕", RuneSkin.Or(RuneSkin.RowDelete, GUI.skin.button), GUILayout.Width(26)))
                {
                    string gone = one;
                    // Removal filters by value, so every entry equal to the removed id is dropped,
                    // not just this one.
                    Change(() => objective.Targets = targets.Where(t => t != gone).ToList());
                }

                GUILayout.EndHorizontal();
            }

            GUILayout.BeginHorizontal();
            GUILayout.Space(86);
            // The add button disappears at 16 targets. The warning shows while fewer than two are
            // named, matching "Name at least two".
            if (targets.Count < 16 && GUILayout.Button("+ An NPC or object", GUILayout.Width(170)))
            {
                _menu = _menu == key + "use" ? string.Empty : key + "use";
            }

            if (targets.Count < 2)
            {
                RuneSkin.Line("⚠ Name at least two.", RuneSkin.Amber);
            }

            GUILayout.EndHorizontal();
            if (_menu == key + "use")
            {
                // The menu leaves out ids already listed. Its callback also skips empty or
                // duplicate values before writing the list back.
                Menu(Choices(AliveIdKind.Npc).Where(c => !targets.Contains(c.Item1)).ToList(), v =>
                {
                    if (v.Length > 0 && !targets.Contains(v))
                    {
                        targets.Add(v);
                    }

                    objective.Targets = targets;
                });
            }
        }
    }
}
