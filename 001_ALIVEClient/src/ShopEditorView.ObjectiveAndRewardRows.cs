/*
 * Draws the content editor's rows for a quest objective's settings, its list of resources to
 * gather, its list of build pieces, its reward lists and its lists of flag and quest ids, using
 * Unity's immediate-mode GUILayout so every row is rebuilt on each GUI pass. Each method copies
 * the list it edits, changes the copy inside a closure and writes the whole copy back through a
 * property setter or a save callback. Two pieces of view state are shared: _menu holds the key of
 * the one dropdown currently open, and _buffers keeps half-typed text per key between passes.
 * Control keys are built from the caller's key plus a suffix, so each Number, PickId or menu
 * control gets its own identity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Client;
using ALIVE.Core.Client.Editing;
using ALIVE.Core.Content;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Protocol.Messages;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>The objective and reward rows of the content editor, and their lists.</summary>
    internal sealed partial class ShopEditorView
    {
        /// <summary>The objective's own settings, drawn beneath its row.</summary>
        private void WatchedFields(string key, ObjectiveForm objective)
        {
            // Each field becomes one row, indented 52 with a 170-wide label, followed by a control
            // chosen by Kind; a Kind not matched below gets only its label.
            foreach (ObjectiveField? field in objective.Fields)
            {
                // Key for this field's controls, for example "q.o3." with field "item" gives
                // "q.o3.f.item".
                string part = key + "f." + field.Name;
                // A harvest step that counts no node replaces its single item and count fields
                // with the multi-resource list; the list is drawn once, at the item field, and the
                // count field is skipped because each resource carries its own amount.
                if (objective.Type == "harvest_node" && objective.Get("node").Length == 0
                    && (field.Name is "item" or "count"))
                {
                    if (field.Name == "item") GatherRows(part, objective);
                    continue;
                }
                // Every case keeps this BeginHorizontal paired with the EndHorizontal after the
                // switch, including the pieces case, which closes and reopens the row.
                GUILayout.BeginHorizontal();
                GUILayout.Space(52);
                GUILayout.Label(field.Label, GUILayout.Width(170));
                switch (field.Kind)
                {
                    case "whole":
                    {
                        // A missing value reads as the field's minimum.
                        long value = objective.GetWhole(field.Name, field.Min);
                        // Number returns what is shown this pass; an edit is sent to Change only
                        // when it differs, so an untouched field produces no change.
                        long typed = Number(part, value, field.Min, field.Max, 70);
                        if (typed != value) Change(() => objective.Set(field, typed));
                        break;
                    }
                    case "flag":
                    {
                        // Flags are stored as text, and only the exact string "true" reads as on.
                        bool current = objective.Get(field.Name) == "true";
                        bool shown = GUILayout.Toggle(current, current ? "yes" : "no", GUILayout.Width(60));
                        if (shown != current) Change(() => objective.Set(field, shown));
                        break;
                    }
                    case "choice":
                    {
                        string current = objective.Get(field.Name);
                        // Clicking toggles this field's dropdown: _menu holds a single key, so
                        // opening this one closes any other, and clicking again clears it.
                        if (GUILayout.Button(current.Length == 0 ? "(any)" : current, GUILayout.Width(170)))
                            _menu = _menu == part ? string.Empty : part;
                        if (field.Open)
                        {
                            // Free text is capped at 64 characters, and whitespace-only input is
                            // ignored, so typing cannot blank the field; an optional field is
                            // cleared through the menu's "(any)" entry instead.
                            string written = GUILayout.TextField(current, 64, GUILayout.Width(150));
                            if (written != current && written.Trim().Length > 0)
                                Change(() => objective.Set(field, written));
                            GUILayout.Label("(or type a name)");
                        }
                        if (_menu == part)
                        {
                            List<(string Id, string Label)> options = new List<(string Id, string Label)>();
                            // Optional fields list the empty id first, shown as "(any)".
                            if (field.Optional) options.Add((string.Empty, "(any)"));
                            options.AddRange(field.Choices.Select((string c) => (c, c)));
                            Menu(options, value => objective.Set(field, value), "");
                        }
                        break;
                    }
                    case "npc":
                        PickId(part, AliveIdKind.Npc, objective.Get(field.Name), "(pick an NPC)",
                               value => objective.Set(field, value), 200);
                        break;
                    case "item":
                    {
                        string current = objective.Get(field.Name);
                        // An empty id shows a prompt; otherwise the catalog's display name is
                        // shown.
                        if (GUILayout.Button(current.Length == 0 ? "(pick an item)" : ItemCatalog.NameOf(current),
                                             GUILayout.Width(200)))
                        {
                            // The picker is filtered by DropSources.CanDrop, the same filter the
                            // multi-resource list uses.
                            Pick("Resource to gather", value => objective.Set(field, value), DropSources.CanDrop);
                        }
                        // When a node value is also set, a note is shown next to the item control.
                        if (objective.Get("node").Length > 0)
                            GUILayout.Label("(this step counted a node, " + objective.Get("node")
                                + "; picking an item replaces it)");
                        break;
                    }
                    case "currency":
                        PickId(part, AliveIdKind.Currency, objective.Get(field.Name), "(pick a currency)",
                               value => objective.Set(field, value), 200);
                        break;
                    case "shop":
                        PickId(part, AliveIdKind.Shop, objective.Get(field.Name),
                               field.Required ? "(pick a shop)" : "(any shop)",
                               value => objective.Set(field, value), 200);
                        break;
                    case "percent":
                    {
                        // Percent values are bounded 0 to 100.
                        long value = objective.GetPercent(field.Name);
                        long typed = Number(part, value, 0, 100, 50);
                        if (typed != value) Change(() => objective.Set(field, typed));
                        GUILayout.Label("%");
                        break;
                    }
                    case "place":
                        // With an area, the centre is shown rounded to whole units in the
                        // invariant culture (123.6 shows as "124"), followed by the radius.
                        if (objective.HasArea)
                        {
                            IReadOnlyList<double> c = objective.Center;
                            GUILayout.Label(c[0].ToString("0", CultureInfo.InvariantCulture) + ", "
                                            + c[1].ToString("0", CultureInfo.InvariantCulture) + ", "
                                            + c[2].ToString("0", CultureInfo.InvariantCulture) + " within",
                                            GUILayout.Width(150));
                            // The radius uses key part + "r" so it cannot share state with another
                            // Number control; it is bounded 2 to 500.
                            long radius = Number(part + "r", objective.Radius, 2, 500, 45);
                            if (radius != objective.Radius) Change(() => objective.Radius = radius);
                            GUILayout.Label("m", GUILayout.Width(16));
                        }
                        else GUILayout.Label("anywhere", GUILayout.Width(80));
                        if (GUILayout.Button("Use my position", GUILayout.Width(120)))
                        {
                            // There is no local player outside the world, so the button only
                            // reports that.
                            Player? player = Player.m_localPlayer;
                            if (player == null) Say("You are not in the world.");
                            else
                            {
                                // The position is copied into a new three-element array in x, y, z
                                // order.
                                Vector3 stand = player.transform.position;
                                Change(() => objective.Center = new double[] { stand.x, stand.y, stand.z });
                            }
                        }
                        // Only a non-required field that already has an area offers to drop it
                        // again.
                        if (!field.Required && objective.HasArea
                            && GUILayout.Button("Anywhere", GUILayout.Width(80)))
                            Change(objective.ClearArea);
                        break;
                    case "pieces":
                        // Piece rows need their own horizontal rows, so the current row is closed
                        // first and reopened afterwards to keep the trailing EndHorizontal
                        // matched.
                        GUILayout.EndHorizontal();
                        PieceRows(part, objective);
                        GUILayout.BeginHorizontal();
                        break;
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>The objective's resources: all of several, each with its own number.</summary>
        private void GatherRows(string key, ObjectiveForm objective)
        {
            // Working copy; every closure below edits this list and assigns it back through
            // Gathers as a whole.
            List<KeyValuePair<string, long>> gathers = objective.Gathers.ToList();
            if (gathers.Count == 0)
                gathers.Add(new KeyValuePair<string, long>(string.Empty, objective.GetWhole("count", 20)));
            for (int i = 0; i < gathers.Count; i++)
            {
                // The loop index is copied so each closure keeps its own row number rather than
                // the loop variable's final value.
                int at = i;
                GUILayout.BeginHorizontal();
                GUILayout.Space(52);
                // Only the first row is labelled: "Resources (all)" when there are several,
                // "Resource" when there is one.
                GUILayout.Label(i == 0 ? gathers.Count > 1 ? "Resources (all)" : "Resource" : string.Empty,
                                GUILayout.Width(170));
                string shown = gathers[at].Key.Length == 0 ? "(pick a resource)" : ItemCatalog.NameOf(gathers[at].Key);
                if (GUILayout.Button(shown, GUILayout.Width(200)))
                {
                    Pick("Resource to gather", value =>
                    {
                        // The duplicate check skips this row (j != at) and ignores case, so
                        // re-picking the row's own resource is accepted while picking one held by
                        // another row is refused.
                        if (gathers.Where((g, j) => j != at)
                                   .Any(g => string.Equals(g.Key, value, StringComparison.OrdinalIgnoreCase)))
                            Say(ItemCatalog.NameOf(value) + " is already on the list; change its amount instead.");
                        else
                        {
                            gathers[at] = new KeyValuePair<string, long>(value, gathers[at].Value);
                            objective.Gathers = gathers;
                        }
                    }, DropSources.CanDrop);
                }
                GUILayout.Label("×", GUILayout.Width(12));
                // Per-row key such as "q.o3.f.item" + "0"; amounts are bounded 1 to 9999.
                long count = Number(key + at.ToString(CultureInfo.InvariantCulture), gathers[at].Value,
                                    1, 9999, 60);
                if (count != gathers[at].Value)
                    Change(() =>
                    {
                        gathers[at] = new KeyValuePair<string, long>(gathers[at].Key, count);
                        objective.Gathers = gathers;
                    });
                // The remove button appears only with two or more rows, so the list never drops
                // below one.
                if (gathers.Count > 1 && GUILayout.Button("✕", GUILayout.Width(26)))
                    Change(() =>
                    {
                        gathers.RemoveAt(at);
                        objective.Gathers = gathers;
                    });
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            GUILayout.Space(222);
            // A further resource can be added only while there are fewer than 8 and every row,
            // including the placeholder, has a resource; a new one starts at an amount of 1.
            if (gathers.Count < 8 && gathers.All(g => g.Key.Length > 0)
                && GUILayout.Button("+ Another resource", GUILayout.Width(150)))
                Pick("Another resource to gather", value =>
                {
                    // Unlike a row's own re-pick, this check covers every row.
                    if (gathers.Any(g => string.Equals(g.Key, value, StringComparison.OrdinalIgnoreCase)))
                        Say(ItemCatalog.NameOf(value) + " is already on the list; change its amount instead.");
                    else
                    {
                        gathers.Add(new KeyValuePair<string, long>(value, 1));
                        objective.Gathers = gathers;
                    }
                }, DropSources.CanDrop);
            GUILayout.Label(gathers.Count > 1 ? "(done when every one is gathered)" : string.Empty);
            GUILayout.EndHorizontal();
        }

        /// <summary>The build objective's pieces: up to twelve, a prefab name and a count each.</summary>
        private void PieceRows(string key, ObjectiveForm objective)
        {
            // Working copy of the pieces; with none stored, no rows are drawn and only the add
            // button appears.
            List<KeyValuePair<string, long>> pieces = objective.Pieces.ToList();
            for (int i = 0; i < pieces.Count; i++)
            {
                int at = i;
                GUILayout.BeginHorizontal();
                // 222 is the 52 indent plus the 170 label width, lining piece rows up under the
                // controls column.
                GUILayout.Space(222);
                string prefab = GUILayout.TextField(pieces[at].Key, 64, GUILayout.Width(170));
                // Whitespace-only names are ignored, and the stored name is trimmed.
                if (prefab != pieces[at].Key && prefab.Trim().Length > 0)
                    Change(() =>
                    {
                        pieces[at] = new KeyValuePair<string, long>(prefab.Trim(), pieces[at].Value);
                        objective.Pieces = pieces;
                    });
                GUILayout.Label("×", GUILayout.Width(12));
                // Per-row key plus index; counts are bounded 1 to 999.
                long count = Number(key + at.ToString(CultureInfo.InvariantCulture), pieces[at].Value,
                                    1, 999, 50);
                if (count != pieces[at].Value)
                    Change(() =>
                    {
                        pieces[at] = new KeyValuePair<string, long>(pieces[at].Key, count);
                        objective.Pieces = pieces;
                    });
                // A lone piece cannot be removed.
                if (pieces.Count > 1 && GUILayout.Button("✕", GUILayout.Width(26)))
                    Change(() =>
                    {
                        pieces.RemoveAt(at);
                        objective.Pieces = pieces;
                    });
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            GUILayout.Space(222);
            // At most 12 pieces; each new one starts as wood_floor × 4.
            if (pieces.Count < 12 && GUILayout.Button("+ Piece", GUILayout.Width(80)))
                Change(() =>
                {
                    pieces.Add(new KeyValuePair<string, long>("wood_floor", 4));
                    objective.Pieces = pieces;
                });
            GUILayout.Label("(the piece's prefab name, e.g. wood_floor, wood_wall_half, wood_pole)");
            GUILayout.EndHorizontal();
        }

        /// <summary>What is counted about an objective and where it counts from.</summary>
        private static string WatchedHint(string type) => type switch
        {
            "enter_biome" =>
                "Counted from where the server holds the player, for the seconds given.",
            "reach_altitude" =>
                "Height is metres above the world's zero; the sea is at 30.",
            "discover_location" =>
                "A place from the world's generation; each one counts once.",
            "travel_distance" =>
                "Measured by the server; a teleport does not count. Sailing is moving "
                + "on open water faster than a swimmer.",
            "survive_duration" =>
                "Only while playing; with \"only while active\", standing still in a safe "
                + "hut does not count.",
            "no_death" =>
                "Deaths in the first minute after joining are forgiven. More deaths than "
                + "allowed fail the quest; an optional step is only lost.",
            "survive_event" =>
                "The player must be near the raid for at least half of it, and alive when "
                + "it ends if you say so.",
            "endure_weather" =>
                "The world's own weather where the player stands; indoors counts too.",
            "defeat_boss" =>
                "Credited like a kill to everyone who fought it.",
            "reach_relationship" =>
                "Reputation goes up with rewards and conversations.",
            "spend_currency" =>
                "Buying, bartering and paying NPCs in conversations count. Whole coins.",
            "earn_currency" =>
                "Selling, quest rewards, trades, admins' grants and gifts count; deposits "
                + "and refunds do not. Whole coins.",
            "trade_value" =>
                "What changed hands when buying or bartering; selling to a merchant "
                + "does not count.",
            "harvest_node" =>
                "Counts what the player picks up that came from something harvested nearby — "
                + "a tree or log chopped, a rock mined, a plant picked, a creature killed — up "
                + "to what that thing can drop.",
            "build_structure" =>
                QuestForm.ComingSoon["build_structure"],
            "protect_structure" =>
                "What is built there when the step opens must not lose more than the damage "
                + "allowed while the player plays for the time given.",
            "tame" =>
                "A creature that turns tame beside the player counts once it has stayed "
                + "tame for the time given.",
            "refine" =>
                "What the station makes while the player is within 20 m.",
            "cook" =>
                "Food taken done from the station by the player.",
            _ => string.Empty,
        };

        /// <summary>
        /// Draws one row per reward: an id control chosen by kind, an amount and a remove button,
        /// with a "+" that appends a row with a default. Every edit changes rows in place and then
        /// hands the same list to save.
        /// </summary>
        private void RewardRows(string title, string key, List<RewardRow> rows,
                                Action<List<RewardRow>> save, RewardKind kind)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(title, GUILayout.Width(110));
            GUILayout.BeginVertical();
            for (int i = 0; i < rows.Count; i++)
            {
                // Copied so the closures below keep this row's index.
                int index = i;
                GUILayout.BeginHorizontal();
                switch (kind)
                {
                    case RewardKind.Item:
                        if (GUILayout.Button(ItemCatalog.NameOf(rows[index].Id), GUILayout.Width(180)))
                            Pick("Item", value => { rows[index].Id = value; save(rows); }, null);
                        break;
                    case RewardKind.Currency:
                        // The id control uses key + index and the amount uses key + "." + index,
                        // so "rw" gives the distinct keys "rw0" and "rw.0".
                        PickId(key + index, AliveIdKind.Currency, rows[index].Id, "(pick a currency)",
                               value => { rows[index].Id = value; save(rows); }, 180);
                        break;
                    case RewardKind.Npc:
                        PickId(key + index, AliveIdKind.Npc, rows[index].Id, "(pick an NPC)",
                               value => { rows[index].Id = value; save(rows); }, 180);
                        break;
                    default:
                        // Skill and any other kind not matched above: clicking replaces the id
                        // with Next(Skills, current id).
                        if (GUILayout.Button(rows[index].Id, GUILayout.Width(180)))
                            Change(() => { rows[index].Id = Next(Skills, rows[index].Id); save(rows); });
                        break;
                }
                // NPC amounts may go down to -100; every other kind runs from 1 to 1,000,000.
                long amount = Number(key + "." + index, rows[index].Amount,
                                     kind == RewardKind.Npc ? -100 : 1, 1000000, 60);
                if (amount != rows[index].Amount)
                    Change(() => { rows[index].Amount = amount; save(rows); });
                // Rewards can always be removed, so a list may end up empty.
                if (GUILayout.Button("✕", GUILayout.Width(26)))
                    Change(() => { rows.RemoveAt(index); save(rows); });
                GUILayout.EndHorizontal();
            }
            if (GUILayout.Button("+", GUILayout.Width(26)))
            {
                // New rows: an item comes from the picker with amount 1; a skill starts at
                // Skills[0] with 10; a currency or NPC starts at the first listed id, or an empty
                // id when none is listed, with 10.
                switch (kind)
                {
                    case RewardKind.Item:
                        Pick("Item", value => { rows.Add(new RewardRow { Id = value, Amount = 1 }); save(rows); }, null);
                        break;
                    case RewardKind.Skill:
                        Change(() => { rows.Add(new RewardRow { Id = Skills[0], Amount = 10 }); save(rows); });
                        break;
                    case RewardKind.Currency:
                        // The default currency is read when "+" is clicked, before the edit is
                        // handed to Change.
                        string currency = Editor.Listed(AliveIdKind.Currency).Select(c => c.Id)
                                                 .FirstOrDefault() ?? string.Empty;
                        Change(() => { rows.Add(new RewardRow { Id = currency, Amount = 10 }); save(rows); });
                        break;
                    default:
                        string npc = Editor.Listed(AliveIdKind.Npc).Select(c => c.Id).FirstOrDefault()
                                     ?? string.Empty;
                        Change(() => { rows.Add(new RewardRow { Id = npc, Amount = 10 }); save(rows); });
                        break;
                }
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Shows each id as a removable button with the prefix stripped for display, plus a text
        /// box and "+" to add a new id carrying that prefix.
        /// </summary>
        private void IdList(string title, string key, List<string> ids, Action<List<string>> save,
                            string prefix)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(title, GUILayout.Width(110));
            // Iterates a snapshot, so removing from ids cannot disturb the enumeration.
            foreach (string id in ids.ToList())
            {
                // An id starting with the prefix shows only the rest, so prefix "p." and id
                // "p.met_smith" show "met_smith ✕"; any other id is shown whole.
                if (GUILayout.Button(id.StartsWith(prefix, StringComparison.Ordinal)
                                         ? id.Substring(prefix.Length) + " ✕" : id + " ✕",
                                     GUILayout.Width(140)))
                    Change(() => { ids.Remove(id); save(ids); });
            }
            // Typed text persists between passes in _buffers under this key, starting empty.
            if (!_buffers.TryGetValue(key, out string? buffer)) buffer = string.Empty;
            // The input box is capped at 40 characters.
            _buffers[key] = GUILayout.TextField(buffer, 40, GUILayout.Width(120));
            AliveId parsed = default; string why = default!;
            if (GUILayout.Button("+", GUILayout.Width(26)))
            {
                // The typed text is slugged first; the result must be at least 2 characters long
                // and prefix + name must parse as an AliveId before it is added.
                string name = DialogueForm.Slug(_buffers[key], string.Empty);
                if (name.Length > 1 && AliveId.TryParse(prefix + name, out parsed, out why))
                {
                    Change(() => { ids.Add(prefix + name); save(ids); });
                    // The box is cleared only after a successful add, so rejected text stays for
                    // correction.
                    _buffers[key] = string.Empty;
                }
                else Say("A flag's name is 2 or more of a-z, 0-9 and _.");
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Shows each quest id by its display name as a removable button; "+" toggles a quest menu
        /// under this key, using the same single-open _menu rule as the field dropdowns.
        /// </summary>
        private void QuestList(string title, string key, List<string> ids, Action<List<string>> save)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(title, GUILayout.Width(110));
            foreach (string id in ids.ToList())
            {
                if (GUILayout.Button(NameOf(AliveIdKind.Quest, id, id) + " ✕", GUILayout.Width(160)))
                    Change(() => { ids.Remove(id); save(ids); });
            }
            if (GUILayout.Button("+", GUILayout.Width(26)))
                _menu = _menu == key ? string.Empty : key;
            GUILayout.EndHorizontal();
            if (_menu == key)
                Menu(Choices(AliveIdKind.Quest), value =>
                {
                    // A quest already on the list is not added twice, though save is still called.
                    if (!ids.Contains(value)) ids.Add(value);
                    save(ids);
                }, "");
        }
    }
}
