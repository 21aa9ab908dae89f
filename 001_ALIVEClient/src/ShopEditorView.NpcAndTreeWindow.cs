/*
 * Draws the NPC part of the shop editor, and the separate tree window for quests and
 * conversations, with Unity's immediate-mode GUI. DrawNpc lays out the NPC's texts, looks,
 * behaviour, head label and roles, and calls DrawPersonLooks only when no shape is set and the NPC
 * is not an object. Each control is drawn with the form's current value, and only a returned value
 * that differs is handed to Change as a closure. Popup lists share the single _menu field: PickId
 * sets it to its own key, and Menu and ObjectiveMenu clear it on a choice or a cancel, so at most
 * one picker list is open. DrawTreeWindow resets the tree's scroll, selection and collapsed state
 * whenever Editor.Form becomes a different object, and raises the window once when _treeFront is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Client.Editing;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Protocol.Messages;
using UnityEngine;

namespace ALIVE.Client
{
    internal sealed partial class ShopEditorView
    {
        /// <summary>How the NPC looks and clothes itself: hair, a beard, colours, what it wears.</summary>
        private void DrawPersonLooks(NpcForm npc)
        {
            // Hair and beard share one row. An empty id shows "(default)" instead of a catalog
            // name, and the picker offers only ids that begin with "Hair" or "Beard", compared
            // ordinally so case matters.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Hair", GUILayout.Width(110f));
            if (GUILayout.Button(npc.Hair.Length == 0 ? "(default)" : ItemCatalog.NameOf(npc.Hair), GUILayout.Width(160f)))
            {
                Pick("Hair", value => { npc.Hair = value; }, id => id.StartsWith("Hair", StringComparison.Ordinal));
            }

            GUILayout.Label("Beard", GUILayout.Width(44f));
            if (GUILayout.Button(npc.Beard.Length == 0 ? "(default)" : ItemCatalog.NameOf(npc.Beard), GUILayout.Width(160f)))
            {
                Pick("Beard", value => { npc.Beard = value; }, id => id.StartsWith("Beard", StringComparison.Ordinal));
            }

            GUILayout.EndHorizontal();
            ColourRow("Hair colour", "npc.hair", npc.HairColor, HairColours, value => { npc.HairColor = value; });
            ColourRow("Skin", "npc.skin", npc.SkinTone, SkinTones, value => { npc.SkinTone = value; });
            GUILayout.Label("Wears");
            // NpcForm.Slots and SlotNames are read with the same index, so slot i's key and its
            // label must stay in the same order, and SlotNames must be at least as long as Slots.
            for (var slot = 0; slot < NpcForm.Slots.Count; slot++)
            {
                var key = NpcForm.Slots[slot];
                var worn = npc.Equipment(key);
                GUILayout.BeginHorizontal();
                GUILayout.Space(20f);
                GUILayout.Label(SlotNames[slot], GUILayout.Width(86f));
                if (GUILayout.Button(worn.Length == 0 ? "(nothing)" : ItemCatalog.NameOf(worn), GUILayout.Width(220f)))
                {
                    // The picker is filtered by Fits, so for "helmet" only Helmet-type items are
                    // offered; key is a fresh local each pass, so each row's lambda writes to its
                    // own slot.
                    Pick(SlotNames[slot], value => npc.SetEquipment(key, value), id => Fits(key, id));
                }

                if (worn.Length > 0)
                {
                    // Removing writes an empty string, the same value that shows "(nothing)" and
                    // hides this row's remove and colour controls from the next frame on.
                    if (GUILayout.Button("✕", GUILayout.Width(26f)))
                    {
                        Change(() => { npc.SetEquipment(key, string.Empty); });
                    }

                    GUILayout.Space(8f);
                    // The stored colour is three channels in 0–1, turned into a Unity Color whose
                    // alpha defaults to 1.
                    var colour = npc.EquipmentColor(key);
                    Swatch(new Color((float)colour[0], (float)colour[1], (float)colour[2]), 22f,
                        () => { _tintSlot = _tintSlot == key ? string.Empty : key; });
                    if (GUILayout.Button(_tintSlot == key ? "done" : "colour", GUILayout.Width(60f)))
                    {
                        _tintSlot = _tintSlot == key ? string.Empty : key;
                    }
                }

                GUILayout.EndHorizontal();
                // The colour row is drawn after EndHorizontal, so it sits on its own line under
                // the slot. Its key, "npc.tint." plus the slot, gives each slot separate buffers
                // for its typed channels.
                if (worn.Length > 0 && _tintSlot == key)
                {
                    ColourRow("      its colour", "npc.tint." + key, npc.EquipmentColor(key), ClothColours,
                        value => npc.SetEquipmentColor(key, value));
                }
            }

            Hint("Colours tint what is worn as a model — helmets, capes, belts, what they hold, and the parts of armour that stand out. Armour the game paints onto the body keeps its own colours.");
        }

        /// <summary>Whether an item can be worn in a slot, by the game's own item type: the picker offers only these.</summary>
        private static bool Fits(string slot, string prefab)
        {
            // Slot keys must match exactly; an unknown slot returns false, so its picker offers
            // nothing. Torch is listed for both hands, so a torch can be chosen for either one.
            switch (slot)
            {
                case "helmet": return ItemCatalog.Is(prefab, ItemDrop.ItemData.ItemType.Helmet);
                case "chest": return ItemCatalog.Is(prefab, ItemDrop.ItemData.ItemType.Chest);
                case "legs": return ItemCatalog.Is(prefab, ItemDrop.ItemData.ItemType.Legs);
                case "shoulder": return ItemCatalog.Is(prefab, ItemDrop.ItemData.ItemType.Shoulder);
                case "utility": return ItemCatalog.Is(prefab, ItemDrop.ItemData.ItemType.Utility);
                case "right_hand":
                    return ItemCatalog.Is(prefab, ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                        ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, ItemDrop.ItemData.ItemType.Tool, ItemDrop.ItemData.ItemType.Torch);
                case "left_hand":
                    return ItemCatalog.Is(prefab, ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.Torch);
                default: return false;
            }
        }

        private void DrawNpc(NpcForm npc)
        {
            // The number after each title is the length limit given to Text: 48 for the subtitle,
            // 24 for the prompt and 2000 for the two spoken lines.
            Text("Subtitle", npc.Subtitle, 48, value => { npc.Subtitle = value; });
            Text("Prompt", npc.Prompt, 24, value => { npc.Prompt = value; });
            Text("Greeting", npc.Greeting, 2000, value => { npc.Greeting = value; });
            Text("If they won't talk", npc.DeniedMessage, 2000, value => { npc.DeniedMessage = value; });
            GUILayout.Space(6f);
            RuneSkin.Header("Looks");
            DrawBody(npc);
            // A non-empty Shape wins and shows only hints, with a warning when ModelCatalog lacks
            // it. An object with no shape gets a hint that depends on UsesPlacedObject. Only a
            // non-object with no shape gets the hair, colour and clothing rows.
            var shape = npc.Shape;
            if (shape.Length > 0)
            {
                if (!ModelCatalog.Has(shape))
                {
                    Hint("⚠ This game has no '" + shape + "'. Players whose game has it (the mod that adds it) see it; others see a banner.");
                }

                Hint(npc.IsObject
                    ? "An object keeps the size the game gives it, and has no hair, colours or clothes."
                    : "A creature or character looks as the game draws it: hair, colours and clothes are for a man or a woman.");
            }
            else if (npc.IsObject)
            {
                Hint(npc.UsesPlacedObject
                    ? "It is something already built in the world, made this object with the ALIVE Admin Tool (Places & locks, then Make it an object), and looks like what it is built as. Choose a look to have ALIVE put it down instead."
                    : "Choose what it looks like.");
            }
            else
            {
                DrawPersonLooks(npc);
            }

            GUILayout.Space(6f);
            RuneSkin.Header("Behaviour");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Stands", GUILayout.Width(110f));
            var faces = GUILayout.Toggle(npc.FacesPlayers, "turns to face players within", GUILayout.ExpandWidth(false));
            if (faces != npc.FacesPlayers)
            {
                Change(() => { npc.FacesPlayers = faces; });
            }

            // FaceRange is shown as whole metres, with 0 and 20 as bounds. The cast drops any
            // fraction, so a stored 2.5 shows as 2, and since the comparison uses the same cast,
            // the fraction alone never causes a write.
            var face = Number("npc.face", (long)npc.FaceRange, 0L, 20L, 40f);
            if (face != (long)npc.FaceRange)
            {
                Change(() => { npc.FaceRange = face; });
            }

            GUILayout.Label("m", GUILayout.Width(20f));
            GUILayout.Space(20f);
            GUILayout.Label("Talk from", GUILayout.Width(64f));
            // How close someone must stand to speak with them.
            var reach = Number("npc.range", (long)npc.Range, 1L, 8L, 40f);
            if (reach != (long)npc.Range)
            {
                Change(() => { npc.Range = reach; });
            }

            GUILayout.Label("m away (1 to 8)");
            GUILayout.EndHorizontal();
            DrawLabel(npc);
            GUILayout.Space(6f);
            RuneSkin.Header("What they do");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Conversation", GUILayout.Width(110f));
            // PickId puts an empty-id choice, labelled with the fallback text, at the top of the
            // list; "Read" appears only once a dialogue is set.
            PickId("npc.dlg", AliveIdKind.Dialogue, npc.DialogueRoot, "(the server's: greeting, quests, farewell)", value => { npc.DialogueRoot = value; }, 280f);
            if (npc.DialogueRoot.Length > 0 && GUILayout.Button("Read", GUILayout.Width(50f)))
            {
                Open(npc.DialogueRoot);
            }

            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Shop", GUILayout.Width(110f));
            PickId("npc.shop", AliveIdKind.Shop, npc.Shop, "(sells nothing)", value => { npc.Shop = value; }, 240f);
            if (npc.Shop.Length > 0 && GUILayout.Button("Edit", GUILayout.Width(50f)))
            {
                // The id is copied before the closure, so the closure uses the shop that was set
                // at the click. GoTo is null-checked, so the page switch is skipped when it is
                // unset, but Editor.Open still runs inside Guarded.
                var shopId = npc.Shop;
                Guarded("Opening the shop", () =>
                {
                    GoTo?.Invoke(EditorPage.Shops);
                    Editor.Open(shopId);
                });
            }

            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Also", GUILayout.Width(110f));
            var mailbox = GUILayout.Toggle(npc.Mailbox, "keeps rewards that did not fit (mailbox)", GUILayout.ExpandWidth(false));
            if (mailbox != npc.Mailbox)
            {
                Change(() => { npc.Mailbox = mailbox; });
            }

            var banker = GUILayout.Toggle(npc.Banker, "keeps purses (banker)", GUILayout.ExpandWidth(false));
            if (banker != npc.Banker)
            {
                Change(() => { npc.Banker = banker; });
            }

            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The caption reads "Answers only" once a quest is set. When RequiresWritten is true,
            // the quest picker is replaced by fixed text, and OnlyForQuest cannot be changed here.
            GUILayout.Label(npc.OnlyForQuest.Length == 0 ? "Answers" : "Answers only", GUILayout.Width(110f));
            if (npc.RequiresWritten)
            {
                GUILayout.Label("the players the file's own condition allows (kept as it is)");
            }
            else
            {
                PickId("npc.only", AliveIdKind.Quest, npc.OnlyForQuest, "everyone", value => { npc.OnlyForQuest = value; }, 260f);
                if (npc.OnlyForQuest.Length > 0)
                {
                    GUILayout.Label("players on this quest; everyone else is told the \"If they won't talk\" line");
                }
            }

            GUILayout.EndHorizontal();
            // Each list is passed as a new list from ToList, so QuestList's edits reach the form
            // only through the setter it is given.
            QuestList("Gives quests", "npc.offered", npc.QuestsOffered.ToList(), value => { npc.QuestsOffered = value; });
            QuestList("Takes quests in", "npc.taken", npc.QuestsTurnedIn.ToList(), value => { npc.QuestsTurnedIn = value; });
            Hint("Changes show on NPCs already in the world within a few seconds of publishing. Place them from the NPCs tab.");
        }

        private void Menu(List<(string Id, string Name)> choices, Action<string> set, string title = "")
        {
            // Menu takes its popup key from _menu, so it works only while a PickId list is open.
            // Choosing and cancelling both clear _menu, and a choice is applied through Change.
            var key = _menu;
            Popups.Menu(key, choices.Select(c => new PopupChoice(c.Id, c.Name)), value =>
            {
                _menu = string.Empty;
                Change(() => set(value));
            }, () => { _menu = string.Empty; }, title);
        }

        /// <summary>The label over an NPC's head: whether it shows, its words, colours, size and style, and a preview of it.</summary>
        private void DrawLabel(NpcForm npc)
        {
            RuneSkin.Header("Label over their head");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Label", GUILayout.Width(110f));
            // The toggle's caption follows its own state, so it reads "shown" or "hidden".
            var shown = GUILayout.Toggle(npc.LabelShown, npc.LabelShown ? "shown" : "hidden", GUILayout.Width(96f));
            if (shown != npc.LabelShown)
            {
                Change(() => { npc.LabelShown = shown; });
            }

            GUILayout.EndHorizontal();
            // When the label is hidden, the rest is not drawn: words, colours, size, style and
            // preview. Their values stay on the form and come back when it is shown again.
            if (!npc.LabelShown)
            {
                return;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("Words", GUILayout.Width(110f));
            var words = Box(npc.LabelText, 48, 260f);
            if (words != npc.LabelText)
            {
                Change(() => { npc.LabelText = words; });
            }

            // Empty words mean the label uses the NPC's name, the same fallback to DisplayName
            // that the preview below uses.
            GUILayout.Label(npc.LabelText.Length == 0 ? "(empty: their name)" : string.Empty, GUILayout.Width(140f));
            var second = GUILayout.Toggle(npc.LabelSubtitle, "subtitle underneath", GUILayout.ExpandWidth(false));
            if (second != npc.LabelSubtitle)
            {
                Change(() => { npc.LabelSubtitle = second; });
            }

            GUILayout.EndHorizontal();
            ColourRow("Name colour", "plate.name", npc.LabelColor, LabelColours, value => { npc.LabelColor = value; });
            if (npc.LabelSubtitle)
            {
                ColourRow("Subtitle colour", "plate.sub", npc.LabelSubtitleColor, LabelColours, value => { npc.LabelSubtitleColor = value; });
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("Size", GUILayout.Width(110f));
            // Size is stored as a fraction and shown as a percent, rounded half up: 1.25 becomes
            // floor(125 + 0.5) = 125, and typing 150 stores 1.5. Rounding both sides alike means a
            // stored 1.234, shown as 123, is only rewritten if the user edits it.
            var size = Number("plate.size", (long)Math.Floor(npc.LabelSize * 100.0 + 0.5), 50L, 300L, 45f);
            if (size != (long)Math.Floor(npc.LabelSize * 100.0 + 0.5))
            {
                Change(() => { npc.LabelSize = size / 100.0; });
            }

            GUILayout.Label("%", GUILayout.Width(20f));
            GUILayout.Label("Higher by", GUILayout.Width(64f));
            // Height is stored in metres and shown in centimetres, from -100 to 300: 0.5 shows as
            // 50, and a negative value lowers the label.
            var lift = Number("plate.height", (long)Math.Floor(npc.LabelHeight * 100.0 + 0.5), -100L, 300L, 45f);
            if (lift != (long)Math.Floor(npc.LabelHeight * 100.0 + 0.5))
            {
                Change(() => { npc.LabelHeight = lift / 100.0; });
            }

            GUILayout.Label("cm", GUILayout.Width(26f));
            GUILayout.Label("Seen from", GUILayout.Width(64f));
            // Range is in whole metres from 1 to 60, truncated by the cast like the facing range.
            var range = Number("plate.range", (long)npc.LabelRange, 1L, 60L, 40f);
            if (range != (long)npc.LabelRange)
            {
                Change(() => { npc.LabelRange = range; });
            }

            GUILayout.Label("m", GUILayout.Width(20f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Style", GUILayout.Width(110f));
            var bold = GUILayout.Toggle(npc.LabelBold, "bold", GUILayout.ExpandWidth(false));
            if (bold != npc.LabelBold)
            {
                Change(() => { npc.LabelBold = bold; });
            }

            var italic = GUILayout.Toggle(npc.LabelItalic, "italic", GUILayout.ExpandWidth(false));
            if (italic != npc.LabelItalic)
            {
                Change(() => { npc.LabelItalic = italic; });
            }

            var outline = GUILayout.Toggle(npc.LabelOutline, "dark outline", GUILayout.ExpandWidth(false));
            if (outline != npc.LabelOutline)
            {
                Change(() => { npc.LabelOutline = outline; });
            }

            GUILayout.EndHorizontal();

            // A preview of the label, so the size and colours are judged rather than guessed at.
            var preview = npc.LabelText.Length > 0 ? npc.LabelText : npc.DisplayName;
            // The preview is 420 wide and grows from 40 to 62 pixels only when a subtitle is both
            // switched on and non-empty. It is moved right by 110 to line up with the controls to
            // the right of the 110-wide captions.
            var box = GUILayoutUtility.GetRect(420f, npc.LabelSubtitle && npc.Subtitle.Length > 0 ? 62f : 40f,
                GUILayout.Width(420f));
            box.x += 110f;
            // A white texture tinted dark blue-grey gives the preview a plain backdrop, so light
            // name colours can still be judged.
            GUI.DrawTexture(box, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, new Color(0.16f, 0.2f, 0.24f), 0f, 0f);
            var style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = Mathf.Clamp((int)(18.0 * npc.LabelSize), 9, 40),
                fontStyle = npc.LabelBold
                    ? npc.LabelItalic ? FontStyle.BoldAndItalic : FontStyle.Bold
                    : npc.LabelItalic ? FontStyle.Italic : FontStyle.Normal,
                richText = false,
            };
            var nameColour = npc.LabelColor;
            // Only the three colour channels are used; the preview text is always drawn opaque.
            style.normal.textColor = new Color((float)nameColour[0], (float)nameColour[1], (float)nameColour[2]);
            GUI.Label(new Rect(box.x, box.y + 2f, box.width, 32f), preview, style);
            if (npc.LabelSubtitle && npc.Subtitle.Length > 0)
            {
                var subColour = npc.LabelSubtitleColor;
                // The subtitle copies the name style with a 13-point base clamped to 8–30, so at
                // 50% the 6 becomes 8.
                var sub = new GUIStyle(style) { fontSize = Mathf.Clamp((int)(13.0 * npc.LabelSize), 8, 30) };
                sub.normal.textColor = new Color((float)subColour[0], (float)subColour[1], (float)subColour[2]);
                GUI.Label(new Rect(box.x, box.y + 32f, box.width, 26f), npc.Subtitle, sub);
            }
        }

        /// <summary>
        /// One row of colours: a big swatch of what is chosen, the example colours to click,
        /// and the three channels typed out as 0–255. Choosing an example clears what was
        /// typed into the three boxes.
        /// </summary>
        private void ColourRow(string title, string key, IReadOnlyList<double> rgb, (string Name, double[] Rgb)[] presets,
            Action<IReadOnlyList<double>> set)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(title, GUILayout.Width(110f));
            // The large swatch has no action, so it shows the current colour and cannot be
            // clicked.
            Swatch(new Color((float)rgb[0], (float)rgb[1], (float)rgb[2]), 30f, null);
            GUILayout.Space(8f);
            // Preset clicks run inside Swatch while this row is drawn, so picked is already known
            // once the loop ends; chosen holds each preset's own array for its lambda.
            var picked = false;
            foreach (var preset in presets)
            {
                var chosen = preset.Rgb;
                Swatch(new Color((float)preset.Rgb[0], (float)preset.Rgb[1], (float)preset.Rgb[2]), 22f, () =>
                {
                    picked = true;
                    Change(() => set(chosen));
                });
            }

            GUILayout.Space(10f);
            // next starts as the current three channels, so editing one box keeps the other two as
            // they were.
            var next = new[] { rgb[0], rgb[1], rgb[2] };
            var channels = new[] { ".r", ".g", ".b" };
            var typed = false;
            for (var i = 0; i < 3; i++)
            {
                // Each channel goes from 0–1 to 0–255, rounded half up: 0.5 becomes floor(127.5 +
                // 0.5) = 128, and typing 64 stores 64 / 255, about 0.251.
                var current = (long)Math.Floor(rgb[i] * 255.0 + 0.5);
                var entered = Number(key + channels[i], current, 0L, 255L, 38f);
                if (entered != current)
                {
                    next[i] = entered / 255.0;
                    typed = true;
                }
            }

            GUILayout.Label("RGB 0–255", GUILayout.Width(90f));
            GUILayout.EndHorizontal();
            // A preset click takes priority over typed boxes in the same frame: the method returns
            // before the typed values are applied.
            if (picked)
            {
                // A preset replaces what the boxes held, so their typed text is forgotten.
                _buffers.Remove(key + channels[0]);
                _buffers.Remove(key + channels[1]);
                _buffers.Remove(key + channels[2]);
                return;
            }

            // All three channels go to set together, so one changed box writes a full colour.
            if (typed)
            {
                Change(() => set(next));
            }
        }

        /// <summary>A colour swatch; clickable when given an action, a plain chip when not.</summary>
        private static void Swatch(Color colour, float size, Action clicked)
        {
            // The layout reserves a square of exactly size; an invisible, styleless button over it
            // makes the whole chip clickable without drawing a frame.
            var rect = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, colour, 0f, 0f);
            if (clicked != null && GUI.Button(rect, GUIContent.none, GUIStyle.none))
            {
                clicked();
            }
        }

        /// <summary>A button naming a catalog entry (a dialogue, a shop, a quest), with a list to choose another from.</summary>
        private void PickId(string key, AliveIdKind kind, string current, string none, Action<string> set, float width)
        {
            // A null or empty id shows the fallback caption. Clicking toggles _menu between this
            // key and empty, so a second click closes the list, and clicking another picker
            // switches to that one.
            if (GUILayout.Button(
                    string.IsNullOrEmpty(current) ? none : NameOf(kind, current, current),
                    GUILayout.Width(width)))
            {
                _menu = _menu == key ? string.Empty : key;
            }

            // Only the picker whose key is in _menu builds its list; every other picker stops
            // after drawing its button.
            if (_menu != key)
            {
                return;
            }

            // The empty id comes first, captioned with the fallback text, so the list can also
            // clear the value.
            var choices = new List<(string Id, string Name)> { (string.Empty, none) };
            choices.AddRange(Choices(kind));
            Menu(choices, set);
        }

        /// <summary>What one catalog offers (a dialogue, a shop, a quest), by its id and name.</summary>
        private List<(string Id, string Name)> Choices(AliveIdKind kind)
        {
            // Entries with an empty DisplayName are listed by their id.
            return Editor.Listed(kind).Select(r => (r.Id, r.DisplayName.Length == 0 ? r.Id : r.DisplayName)).ToList();
        }

        /// <summary>
        /// The kinds of objective a quest step can ask for; those still to come are shown but
        /// cannot be chosen. A choice goes through Change; closing the list without choosing
        /// changes nothing.
        /// </summary>
        private void ObjectiveMenu(Action<string> set)
        {
            // ObjectiveTypes and ObjectiveNames are paired by index; types found in ComingSoon are
            // built with false as the third argument.
            var choices = QuestForm.ObjectiveTypes.Select((type, i) => QuestForm.ComingSoon.ContainsKey(type)
                ? new PopupChoice(type, QuestForm.ObjectiveNames[i] + " — coming soon", false)
                : new PopupChoice(type, QuestForm.ObjectiveNames[i]));
            // Unlike Menu, this uses _menu directly as the popup key and has a fixed title.
            Popups.Menu(_menu, choices, value =>
            {
                _menu = string.Empty;
                Change(() => set(value));
            }, () => { _menu = string.Empty; }, "What the player must do");
        }

        /// <summary>Closes the topmost popup over the tree window, when that window is showing.</summary>
        /// <returns>Whether a popup was closed.</returns>
        internal bool CloseTreePopup()
        {
            // The && short-circuits, so popups are only closed while the tree is showing;
            // otherwise this returns false without touching them.
            return TreeShowing && _treePopups.CloseTop();
        }

        internal bool TreeShowing
        {
            get
            {
                // _treeOpen can stay true while the page or form changes, so the window shows
                // again on returning to Stories with a quest or dialogue open.
                return _treeOpen && Page == EditorPage.Stories
                    && (Editor.Form is QuestForm || Editor.Form is DialogueForm);
            }
        }

        internal void DrawTreeWindow()
        {
            var form = Editor.Form;
            // The check compares references, so any new form object resets the tree state, even
            // one with the same content.
            if (!ReferenceEquals(form, _treeFor))
            {
                _treeFor = form;
                _collapsed.Clear();
                _treeScroll = Vector2.zero;
                _editScroll = Vector2.zero;
                _confirmKey = string.Empty;
                // The selection starts at "q" for a quest, at "n:" plus the root node for a
                // dialogue, and empty for anything else.
                _treeSel = form is QuestForm ? "q" : form is DialogueForm dialogue ? "n:" + dialogue.RootNode : string.Empty;
                if (form is QuestForm || form is DialogueForm)
                {
                    // A quest or a conversation is put in front the moment it is opened.
                    _treeOpen = true;
                    _treeFront = true;
                }
            }

            // The reset above runs before this check, so opening a form that is neither quest nor
            // dialogue still clears the tree state.
            if (!TreeShowing || form == null)
            {
                return;
            }

            var title = (form is QuestForm ? "QUEST" : "CONVERSATION") + "  ·  " + NameOf(form);
            _treeFrame.Draw(TreeWindowId, title, DrawTreeInside, _treePopups.Windows);
            if (!_treeFront)
            {
                return;
            }

            // _treeFront is cleared after one raise and focus, so the window is not pulled to the
            // front and refocused on every frame.
            _treeFront = false;
            GUI.BringWindowToFront(TreeWindowId);
            GUI.FocusWindow(TreeWindowId);
        }

        private void DrawTreeCard(JsonForm form)
        {
            // Any form that is not a quest is described as a conversation, both in this text and
            // on the button.
            var what = form is QuestForm ? "quest" : "conversation";
            GUILayout.Space(6f);
            GUILayout.BeginVertical(RuneSkin.Or(RuneSkin.Callout, GUI.skin.box));
            var text = new GUIStyle(GUI.skin.label) { wordWrap = true };
            GUILayout.Label((form is QuestForm
                    ? "This quest can be read in its own window, as a tree: who gives it, who can take it, its steps and what each waits for, how it can end, its rewards and what happens if it fails. "
                    : "This conversation can be read in its own window, as a tree: how it starts, the NPC's lines, the player's answers under them, and where each answer leads. ")
                + "It is written in the browser editor on the server machine, where it can be tried out as a player (its address is in the server log: \"ALIVE web editor: listening on …\").", text);
            GUILayout.BeginHorizontal();
            // The caption depends on _treeOpen, but either click sets both flags, so the next
            // DrawTreeWindow shows the window and brings it forward once.
            if (GUILayout.Button(_treeOpen ? "Bring the " + what + " window to the front" : "Open the " + what + " window", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.ExpandWidth(false)))
            {
                _treeOpen = true;
                _treeFront = true;
            }

            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }
    }
}
