/*
 * Draws the in-game content editor with GUILayout: a list column on the left, and on the right the
 * open document's form, a footer of server actions, and popups for deletes, unpublished changes
 * and server notices. Most document state lives in the ContentEditor reached through the
 * AdminClient. This view keeps its own text buffers, picker and tree-window state, and one
 * held-back action. Draw loads the lists once, closes a clean document that belongs to another
 * page, and resets the buffers when the open form changes; only then does it lay out. Actions that
 * would replace the open document go through Guarded, which runs them at once or parks them behind
 * the question DrawPending shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Client;
using ALIVE.Core.Client.Editing;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Protocol.Messages;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// The in-game editor for shops, trades, currencies and the server economy, which also lists quests, conversations and
    /// NPCs on their own pages. Work is kept on the server as a draft or published, and the server checks every change.
    /// </summary>
    internal sealed partial class ShopEditorView
    {
        /// <summary>
        /// Source of the ContentEditor and of the Reason passed with every publish, draft save and
        /// delete.
        /// </summary>
        private readonly AdminClient _admin;

        /// <summary>
        /// Typed field text, cleared whenever a different document is opened.
        /// </summary>
        private readonly Dictionary<string, string> _buffers = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// The form the buffers belong to, compared by reference on each Draw to notice that a
        /// different form object is now open.
        /// </summary>
        private JsonForm _bufferedFor;
        private Vector2 _listScroll;
        /// <summary>
        /// Text of the New box; NewNames.Slug turns it into the id hint, and it is cleared only
        /// once a new document actually starts.
        /// </summary>
        private string _newName = string.Empty;
        /// <summary>
        /// Callback of the open picker; Draw sets it to null whenever the form changes, so a pick
        /// cannot land in a different document.
        /// </summary>
        private Action<string> _pick;
        private Func<string, bool> _pickOnly;
        private bool _pickModels;
        private string _pickTitle = string.Empty;
        private ConsolePopups _pickIn;

        /// <summary>
        /// Makes Draw refresh the lists on its first call only; Edit sets it too, so the refresh it
        /// does is not repeated.
        /// </summary>
        private bool _loadedLists;

        /// <summary>
        /// The popup set that MessageBar, DrawPending and DrawDeleteBox put their windows into; it
        /// is compared with _treePopups to tell which set is in use.
        /// </summary>
        internal ConsolePopups Popups { get; set; } = new ConsolePopups(0x414C50);

        /// <summary>
        /// What the server said last, from which a notice is put up once rather than every frame.
        /// </summary>
        private string _noticed = string.Empty;

        /// <summary>
        /// Decides which list DrawList shows and whether the open form belongs here, by comparison
        /// with PageOf.
        /// </summary>
        internal EditorPage Page { get; set; }

        internal bool Stories { get { return Page == EditorPage.Stories; } }

        /// <summary>
        /// The action the unpublished-changes window was asked about last, kept while the window is on screen; null means
        /// there is nothing held back.
        /// </summary>
        private Action _pending;

        /// <summary>
        /// What the held-back action was called in that question, for the window to put in as plain words.
        /// </summary>
        private string _pendingWhat = string.Empty;

        /// <summary>
        /// Set when the view should go back to the top: a different document was opened, or a question was put up there.
        /// </summary>
        internal bool WantsTop { get; set; }

        /// <summary>
        /// How the caller sends the player to a page, wired by it.
        /// </summary>
        internal Action<EditorPage> GoTo { get; set; }

        /// <summary>
        /// How the caller asks about unpublished changes itself, when it wires one; otherwise this view asks.
        /// </summary>
        internal Action<string, Action> GuardWith { get; set; }

        /// <summary>
        /// Read through _admin on every use, so the view always works on whatever editor the client
        /// currently holds.
        /// </summary>
        private ContentEditor Editor { get { return _admin.Editor; } }

        /// <summary>
        /// How the caller lets go of a page: a question held back on it does not follow the player to the next one.
        /// </summary>
        internal void LeftPage()
        {
            // Dropping the held action here means DrawPending has nothing to ask or run on the
            // next page.
            _pending = null;
        }

        internal ShopEditorView(AdminClient admin)
        {
            _admin = admin;
        }

        internal void Draw()
        {
            // The flag is set before the refresh, so the refresh is requested once even if it is
            // still running on later frames.
            if (!_loadedLists)
            {
                _loadedLists = true;
                Editor.RefreshLists();
            }

            JsonForm opened = Editor.Form;
            // True when a document is open but PageOf puts it on another page, for example an NPC
            // form while the Shops page is shown.
            bool elsewhere = opened != null && PageOf(opened) != Page;

            // A clean document from another page has nothing to lose, so it is closed rather than
            // offered back. While the editor is busy the close waits, but the document is still
            // treated as absent, so the later check shows Nothing until a later frame closes it.
            if (elsewhere && !Editor.Dirty)
            {
                if (!Editor.Busy)
                {
                    Editor.Close();
                }

                elsewhere = false;
                opened = null;
            }

            // A reference check: after a save the editor may hold a new form object with the same
            // Id, which clears the buffers but does not scroll.
            if (_bufferedFor != Editor.Form)
            {
                // A refresh of the same document (after it was saved) keeps the window where it was; only the document
                // changing puts it back at the top.
                bool sameDocument = _bufferedFor != null && Editor.Form != null
                    && string.Equals(_bufferedFor.Id, Editor.Form.Id, StringComparison.Ordinal);
                // Buffers hold typed text for fields of the previous form; keeping them would show
                // stale values in the new one.
                _buffers.Clear();
                _bufferedFor = Editor.Form;
                _pick = null;
                // The open menu belongs to the old document as well.
                _menu = string.Empty;
                if (!sameDocument)
                {
                    WantsTop = true;
                }
            }

            Hint("This in-game editor is frozen: it keeps working, but new features are only in the browser editor. Open that from this console (Open the editor in my browser). Placing NPCs, looks and positions stay here in the game.");

            GUILayout.BeginHorizontal();

            // Left column of fixed 250-pixel width for the lists; the right column takes the rest.
            GUILayout.BeginVertical(GUILayout.Width(250f));
            DrawList();
            GUILayout.EndVertical();

            GUILayout.Space(10f);

            GUILayout.BeginVertical();
            // The delete box and the pending question come before the body, and the picker, notice
            // and confirmation come after it.
            DrawDeleteBox();
            DrawPending();
            // Three cases: unpublished work waits on another page; a document from another page is
            // still open (the busy case above); or the form of this page, which DrawForm handles,
            // including nothing open.
            if (elsewhere)
            {
                DrawElsewhere(opened);
            }
            else if (Editor.Form != null && PageOf(Editor.Form) != Page)
            {
                Nothing();
            }
            else
            {
                DrawForm();
            }

            DrawPicker();
            MessageBar();
            AskConfirm();
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Opens a document from outside the lists, loading them first.
        /// </summary>
        internal void Edit(string id)
        {
            // Sets the flag so Draw does not refresh a second time, then opens through the same
            // guard as a click in the list.
            _loadedLists = true;
            Editor.RefreshLists();
            Open(id);
        }

        /// <summary>
        /// Puts what the server said out as a notice, once, rather than again every frame.
        /// </summary>
        private void MessageBar()
        {
            // While a delete is waiting, DrawDeleteBox shows the status itself, so no notice is
            // raised for it.
            if (Editor.DeleteId.Length > 0)
            {
                return;
            }

            // While the tree window is up, its notices are left to it unless Popups already is the
            // tree window's own set.
            if (TreeShowing && Popups != _treePopups)
            {
                // The tree window shows it itself.
                return;
            }

            // One key for status and lines together. For example, status "Saved" with no lines
            // gives "Saved\n"; the notice rises again only when this text changes.
            string now = Editor.Status + "\n" + string.Join("\n", Editor.Lines);
            if (string.Equals(now, _noticed, StringComparison.Ordinal))
            {
                return;
            }

            // Stored before the empty and busy checks, so an empty or in-progress state also
            // counts as seen. If the same text is still there when Busy clears, it is not
            // announced.
            _noticed = now;

            if (Editor.Status.Length == 0 && Editor.Lines.Count == 0)
            {
                return;
            }

            // A busy status with no server lines is progress text and raises no notice.
            if (Editor.Busy && Editor.Lines.Count == 0)
            {
                return;
            }

            // The status becomes the title and every line the body; with no status, the first line
            // is the title and the rest follow.
            Popups.Notify(Editor.Status.Length > 0 ? Editor.Status : Editor.Lines[0],
                Editor.Status.Length > 0 ? Editor.Lines : Editor.Lines.Skip(1));
        }

        /// <summary>
        /// Offers a way back to the page that owns the form, through GoTo, or a discard by closing
        /// it. The list's empty-state text follows below.
        /// </summary>
        private void DrawElsewhere(JsonForm form)
        {
            EditorPage elsewhere = PageOf(form);

            GUILayout.BeginVertical(RuneSkin.Or(RuneSkin.Callout, GUI.skin.box));
            RuneSkin.Line("Your unpublished changes to " + NameOf(form) + " (" + KindOf(form) + ") are waiting on the " + PageName(elsewhere) + " page.", RuneSkin.Amber);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Go back to it", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.ExpandWidth(false)))
            {
                // GoTo is wired by the caller; without it the button does nothing.
                if (GoTo != null)
                {
                    GoTo(elsewhere);
                }
            }

            if (GUILayout.Button("Discard them", RuneSkin.Or(RuneSkin.Danger, GUI.skin.button), GUILayout.ExpandWidth(false)))
            {
                Editor.Close();
            }

            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(6f);

            Nothing();
        }

        /// <summary>
        /// Asks about unpublished changes before a held-back action, or runs it once there is nothing left to lose.
        /// </summary>
        private void DrawPending()
        {
            // Runs on every frame. With nothing held back it costs nothing.
            if (_pending == null)
            {
                return;
            }

            JsonForm form = Editor.Form;
            // The question is moot once no document is open or it has no unsaved edits. _pending
            // is cleared before the call, so an action that guards again can park a new one.
            if (form == null || !Editor.Dirty)
            {
                Action go = _pending;
                _pending = null;
                go();
                return;
            }

            // The fixed key keeps this one question window in place across frames. While busy, the
            // second line shows the editor status instead of the advice.
            Popups.Ask("pending", "UNPUBLISHED CHANGES",
                new[]
                {
                    (_pendingWhat + " would drop your unpublished changes to " + NameOf(form) + ".", RuneSkin.Amber),
                    (Editor.Busy ? Editor.Status : "Save them as a draft to keep them on the server without players meeting them.", RuneSkin.Steel)
                },
                new[]
                {
                    new PopupButton("Save as a draft and go on", () => Editor.SaveDraft(_admin.Reason), !Editor.Busy, false, true),
                    new PopupButton("Drop them and go on", delegate
                    {
                        // Copied and cleared before Close, so the action runs once and whatever it
                        // parks is not wiped out.
                        Action go = _pending;
                        _pending = null;
                        Editor.Close();
                        if (go != null)
                        {
                            go();
                        }
                    }, true, true, false),
                    new PopupButton("Keep editing", delegate { _pending = null; }, true, false, false)
                });
        }

        /// <summary>
        /// Runs an action that would drop the open document, holding it back behind a question while there are unpublished
        /// changes.
        /// </summary>
        private void Guarded(string what, Action go)
        {
            // A caller that wires GuardWith takes over the whole decision, and nothing is held
            // here.
            if (GuardWith != null)
            {
                GuardWith(what, go);
                return;
            }

            if (Editor.Form != null && Editor.Dirty)
            {
                // Parked rather than run; DrawPending asks on the next frame, and WantsTop scrolls
                // up so the question is seen.
                _pending = go;
                _pendingWhat = what;
                WantsTop = true;
                return;
            }

            // Clears an older held action so it cannot fire later on top of this one.
            _pending = null;
            go();
        }

        private static EditorPage PageOf(JsonForm form)
        {
            // NPC forms go to Npcs, quest and dialogue forms to Stories, and every other form,
            // including the economy, to Shops; the kind overload below keeps the same mapping.
            return form is NpcForm ? EditorPage.Npcs : form is QuestForm || form is DialogueForm ? EditorPage.Stories : EditorPage.Shops;
        }

        private static EditorPage PageOf(AliveIdKind kind)
        {
            switch (kind)
            {
                case AliveIdKind.Npc:
                    return EditorPage.Npcs;
                case AliveIdKind.Quest:
                case AliveIdKind.Conversation:
                    return EditorPage.Stories;
                default:
                    return EditorPage.Shops;
            }
        }

        private static string PageName(EditorPage page)
        {
            return page == EditorPage.Stories ? "Quest editor" : page == EditorPage.Npcs ? "NPC creator" : "Shops";
        }

        /// <summary>
        /// What a document is called in a question put to the player: one word.
        /// </summary>
        private static string KindOf(JsonForm form)
        {
            if (form is QuestForm) { return "quest"; }
            if (form is DialogueForm) { return "conversation"; }
            if (form is NpcForm) { return "NPC"; }
            if (form is ShopForm) { return "shop"; }
            if (form is TradeForm) { return "trade"; }
            if (form is CurrencyForm) { return "currency"; }
            if (form is EconomyForm) { return "economy"; }
            return "definition";
        }

        private static string NameOf(JsonForm form)
        {
            // Falls back to the id when there is no display name.
            return form.DisplayName.Length > 0 ? form.DisplayName : form.Id;
        }

        private void DrawList()
        {
            if (GUILayout.Button("Refresh lists"))
            {
                Editor.RefreshLists();
            }

            RuneSkin.Header("New");
            Hint("Name it, then pick what it is:");
            // The field accepts at most 64 characters; the null check keeps TextField from getting
            // null.
            _newName = GUILayout.TextField(_newName ?? string.Empty, 64);

            string made = NewNames.Slug(_newName);
            // The id hint appears only for a slug of two characters or more that differs from the
            // trimmed typed text, so plain names show no extra line.
            if (made.Length >= 2 && !string.Equals(made, (_newName ?? string.Empty).Trim(), StringComparison.Ordinal))
            {
                Hint("id: " + made);
            }

            // The Stories and NPC pages draw their own lists below the shared New box and skip the
            // shop buttons.
            if (Stories)
            {
                DrawStoryList();
                return;
            }

            if (Page == EditorPage.Npcs)
            {
                DrawNpcList();
                return;
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Shop"))
            {
                New(AliveIdKind.Shop, "new_shop", (n, d) => { ShopForm shop = ShopForm.New(n, d); shop.TakeByDefault(CoinId()); return shop; });
            }

            if (GUILayout.Button("Trade"))
            {
                New(AliveIdKind.Trade, "new_trade", (n, d) => TradeForm.New(n, d));
            }

            if (GUILayout.Button("Currency"))
            {
                // A new currency starts banked, with its plural made by appending "s": display
                // name "Gem" gives "Gems".
                New(AliveIdKind.Currency, "new_currency", (n, d) => CurrencyForm.NewBanked(n, d, d + "s", string.Empty));
            }

            GUILayout.EndHorizontal();

            _listScroll = GUILayout.BeginScrollView(_listScroll, GUILayout.Height(420f));
            Section("Shops", AliveIdKind.Shop);
            Section("Trades", AliveIdKind.Trade);
            Section("Currencies", AliveIdKind.Currency);

            RuneSkin.Header("Economy");
            // The economy is a single document with a fixed id. With none listed, the button
            // starts a new one; otherwise it opens that id.
            bool hasEconomy = Editor.Listed(AliveIdKind.Economy).Count > 0;
            // Only its length is used, to give the row the selected style when the economy is the
            // open document.
            string eco = Editor.OpenId == "alive:economy/server" ? "▶ " : string.Empty;
            if (GUILayout.Button((hasEconomy ? "Selling rules and prices" : "Set selling rules and prices…"), RuneSkin.Or(eco.Length > 0 ? RuneSkin.RowOn : RuneSkin.Row, GUI.skin.button)))
            {
                if (hasEconomy)
                {
                    Open("alive:economy/server");
                }
                else
                {
                    // Goes through Guarded because starting a new document replaces the open one.
                    Guarded("Setting selling rules", delegate { Editor.StartNew(EconomyForm.New()); });
                }
            }

            GUILayout.EndScrollView();
        }

        private void Section(string title, AliveIdKind kind)
        {
            RuneSkin.Header(title);
            // One row button per listed item, plus a delete button where allowed.
            IReadOnlyList<ContentListItem> items = Editor.Listed(kind);
            foreach (ContentListItem item in items)
            {
                bool opened = item.Id == Editor.OpenId;
                string shown = item.DisplayName.Length == 0 ? item.Id : item.DisplayName;
                // State 2 is flagged as held back and state 3 as a draft never published; any
                // other state with a draft says only "draft".
                string warning = item.State == 2 ? "  ⚠ held back" : string.Empty;
                string drafted = item.State == 3 ? "  ✎ draft, never published"
                    : item.HasDraft ? "  ✎ draft" : string.Empty;
                GUIStyle style = RuneSkin.Or(opened ? RuneSkin.RowOn : RuneSkin.Row, GUI.skin.button);

                GUILayout.BeginHorizontal();
                if (GUILayout.Button(shown + warning + drafted, style))
                {
                    Open(item.Id);
                }

                GUI.enabled = !Editor.Busy;
                // The && order means the button is laid out only for items that are published and
                // not written elsewhere. A never-published draft has no delete here.
                if (item.State != 3 && !ContentEditor.WrittenElsewhere(item.Id) && GUILayout.Button("✕", RuneSkin.Or(RuneSkin.RowDelete, GUI.skin.button), GUILayout.Width(26f)))
                {
                    Editor.AskDelete(item.Id, item.Version, shown);
                }

                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }

            // Checked after the loop so an empty kind still gets a visible line under its header.
            if (items.Count == 0)
            {
                Hint("(none yet)");
            }
        }

        private static void Hint(string text)
        {
            GUILayout.Label(text, RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
        }

        private void Open(string id)
        {
            // Choosing the document already open does not reload it and keeps its edits; the view
            // only scrolls to the top.
            if (string.Equals(Editor.OpenId, id, StringComparison.Ordinal) && Editor.Form != null)
            {
                WantsTop = true;
                return;
            }

            // The question names the target by its listed display name where there is one.
            Guarded("Opening " + ListedName(id), delegate { Editor.Open(id); });
        }

        /// <summary>
        /// Starts a new document. Its id is the kind's prefix then the typed name, with a number added when that name is
        /// taken.
        /// </summary>
        private void New(AliveIdKind kind, string fallback, Func<string, string, JsonForm> make)
        {
            // Every id of this kind shares this prefix; Pick gets the listed ids so it can avoid
            // names already taken.
            string prefix = "alive:" + AliveId.KindToken(kind) + "/";
            string typed = _newName ?? string.Empty;

            string display;
            string name = NewNames.Pick(typed, fallback, prefix, Editor.Listed(kind).Select(r => r.Id), out display);

            string idError;
            AliveId parsed;
            // The whole id is parsed before anything changes, so an unusable name costs the open
            // document nothing; the reason is shown and the view scrolls up.
            if (!AliveId.TryParse(prefix + name, out parsed, out idError))
            {
                Say("That name will not do: " + idError);
                WantsTop = true;
                return;
            }

            string what = "Starting a new " + KindWord(kind);

            // A name taken already got a number; say so, or nothing on this page would.
            Guarded(what, delegate
            {
                Editor.StartNew(make(name, display));
                string slug = NewNames.Slug(typed);
                if (!string.Equals(name, slug, StringComparison.Ordinal) && slug.Length >= 2)
                {
                    Say("New " + prefix + name + ": " + prefix + slug + " is taken, so it got a number. Check it, then publish.");
                }

                // Cleared only once the document has actually started.
                _newName = string.Empty;
            });
        }

        private static string KindWord(AliveIdKind kind)
        {
            // Conversation, NPC and trade get fixed words. Any other kind uses its id token with
            // underscores as spaces.
            switch (kind)
            {
                case AliveIdKind.Conversation:
                    return "conversation";
                case AliveIdKind.Npc:
                    return "NPC";
                case AliveIdKind.Trade:
                    return "trade";
                default:
                    return AliveId.KindToken(kind).Replace('_', ' ');
            }
        }

        /// <summary>
        /// Returns the display name of a listed item with exactly this id, or the id itself when it
        /// does not parse or has no display name.
        /// </summary>
        private string ListedName(string id)
        {
            AliveId parsed;
            string error;
            if (AliveId.TryParse(id, out parsed, out error))
            {
                foreach (ContentListItem item in Editor.Listed(parsed.Kind))
                {
                    if (string.Equals(item.Id, id, StringComparison.Ordinal) && item.DisplayName.Length > 0)
                    {
                        return item.DisplayName;
                    }
                }
            }

            return id;
        }

        private void DrawForm()
        {
            JsonForm form = Editor.Form;
            if (form == null)
            {
                Nothing();
                return;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(form.DisplayName.Length == 0 ? form.Id : form.DisplayName, RuneSkin.Or(RuneSkin.Title, GUI.skin.label));
            GUILayout.FlexibleSpace();
            // Precedence is unpublished edits, then a saved draft, then published. A new, clean
            // document shows no state.
            if (Editor.Dirty)
            {
                RuneSkin.Line("● unpublished changes", RuneSkin.Amber);
            }
            else if (Editor.IsDraft)
            {
                RuneSkin.Line("● draft saved · not live", RuneSkin.Steel);
            }
            else if (!Editor.IsNew)
            {
                RuneSkin.Line("● published", RuneSkin.Moss);
            }

            GUILayout.EndHorizontal();
            // The version is formatted with the invariant culture so the number reads the same on
            // every machine; new documents show "new" instead of a version.
            Hint(form.Id + (Editor.IsNew ? "  ·  new" : "  ·  version " + Editor.Version.ToString(System.Globalization.CultureInfo.InvariantCulture) + (Editor.PackId.Length > 0 ? "  ·  " + Editor.PackId : string.Empty)));

            // Read-only documents get no Name field and, in Footer, only a Close button.
            if (Editor.ReadOnly)
            {
                RuneSkin.Line("Conversations and quests are read-only in the game: they are written in the browser editor on the server machine.", RuneSkin.Steel);
            }
            else
            {
                Text("Name", form.DisplayName, 64, v => form.DisplayName = v);
            }

            // The form type picks which editor is drawn; a form of none of these types gets only
            // the header and footer.
            if (form is ShopForm shop)
            {
                DrawShop(shop);
            }
            else if (form is TradeForm trade)
            {
                DrawTrade(trade);
            }
            else if (form is CurrencyForm currency)
            {
                DrawCurrency(currency);
            }
            else if (form is EconomyForm economy)
            {
                DrawEconomy(economy);
            }
            else if (form is QuestForm || form is DialogueForm)
            {
                DrawTreeCard(form);
            }
            else if (form is NpcForm npc)
            {
                DrawNpc(npc);
            }

            Footer();
        }

        private void Nothing()
        {
            RuneSkin.Header("Nothing open");
            GUILayout.Label(Page == EditorPage.Stories ? "Pick a quest or conversation on the left to read it. Quests and conversations are written in the browser editor on the server machine (its address is in the server log: \"ALIVE web editor: listening on …\")."
                : Page == EditorPage.Npcs ? "Pick an NPC on the left, or start a new one. Place them in the world from the NPCs page, or with the ALIVE Admin Tool."
                : "Pick a shop, trade, currency or the economy on the left, or start a new one.");
            Hint("Changes go live only when you Publish, and the server checks them first. Save draft keeps unfinished work on the server, where players do not meet it. Every publish, draft and delete is recorded in the audit log.");
        }

        /// <summary>
        /// Holds the server actions for the open form; in read-only mode it shows only Close and
        /// the status.
        /// </summary>
        private void Footer()
        {
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();

            if (Editor.ReadOnly)
            {
                if (GUILayout.Button("Close", GUILayout.Width(90f)))
                {
                    Editor.Close();
                }

                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                if (Editor.Status.Length > 0)
                {
                    RuneSkin.Line(Editor.Status, RuneSkin.Tone(Editor.Status));
                }

                return;
            }

            // Check, Publish, Save draft, Discard draft and Revert are all disabled while a
            // request runs or nothing is open.
            GUI.enabled = Editor.Form != null && !Editor.Busy;

            if (GUILayout.Button("Check", GUILayout.Width(90f)))
            {
                Editor.Check();
            }

            if (GUILayout.Button("Publish", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.Width(100f)))
            {
                Editor.Publish(_admin.Reason);
            }

            if (GUILayout.Button("Save draft", GUILayout.Width(100f)))
            {
                Editor.SaveDraft(_admin.Reason);
            }

            if (Editor.IsDraft && GUILayout.Button("Discard draft", RuneSkin.Or(RuneSkin.Danger, GUI.skin.button), GUILayout.Width(120f)))
            {
                DiscardDraft();
            }

            // Revert reloads from the server by the open id. A new document that was never saved
            // has nothing to reload, so it gets no Revert.
            if (!Editor.IsNew || Editor.IsDraft)
            {
                if (GUILayout.Button("Revert", GUILayout.Width(90f)))
                {
                    Editor.Open(Editor.OpenId);
                }
            }

            // Restored before Close, so Close works even while a request is running.
            GUI.enabled = true;

            if (Editor.Form != null && GUILayout.Button("Close", GUILayout.Width(90f)))
            {
                Editor.Close();
            }

            GUILayout.FlexibleSpace();

            // Delete is disabled while a delete is already being confirmed, and not shown at all
            // for a new document.
            GUI.enabled = Editor.Form != null && !Editor.IsNew && !Editor.Busy && !Editor.ConfirmingDelete;
            if (Editor.Form != null && !Editor.IsNew && GUILayout.Button("Delete…", RuneSkin.Or(RuneSkin.Danger, GUI.skin.button), GUILayout.Width(90f)))
            {
                Editor.AskDelete();
            }

            GUI.enabled = true;
            GUILayout.EndHorizontal();

            // Left out while a delete is waiting, because the delete box shows the status.
            if (Editor.Status.Length > 0 && Editor.DeleteId.Length == 0)
            {
                RuneSkin.Line(Editor.Status + (Editor.Lines.Count > 0 ? "  (the server's lines are in the notice)" : string.Empty), RuneSkin.Tone(Editor.Status));
            }
        }

        /// <summary>
        /// Puts up the delete confirmation while one is waiting, and does nothing otherwise.
        /// </summary>
        internal void DrawDeleteBox()
        {
            if (Editor.DeleteId.Length == 0)
            {
                return;
            }

            // The status line is tinted gold while confirming or busy and rust otherwise, for
            // example after a failed delete; each server line is tinted by its own tone.
            List<(string, Color)> said = new List<(string, Color)>
            {
                (Editor.Status, Editor.ConfirmingDelete || Editor.Busy ? RuneSkin.GoldBright : RuneSkin.Rust)
            };
            said.AddRange(Editor.DeleteLines.Select(l => ("  " + l, RuneSkin.Tone(l))));

            List<PopupButton> buttons = new List<PopupButton>();
            // The final delete is offered only while the editor is confirming; otherwise the only
            // button closes the box through KeepIt.
            if (Editor.ConfirmingDelete)
            {
                buttons.Add(new PopupButton("Delete it for good", () => Editor.Delete(_admin.Reason), !Editor.Busy, danger: true));
            }

            buttons.Add(new PopupButton(Editor.ConfirmingDelete ? "Keep it" : "Close", Editor.KeepIt, !Editor.Busy));

            // The key includes the id, so a delete for a different document gets a new window
            // rather than reusing the old one.
            Popups.Ask("delete:" + Editor.DeleteId, "DELETE", said, buttons);
        }

        private void DiscardDraft()
        {
            // Falls back to "this" when no form is open.
            string name = Editor.Form == null ? "this" : NameOf(Editor.Form);

            // The key carries the open id so each document's question is its own. The text differs
            // for a document never published, where the draft is all there is.
            Confirm(
                "discard:" + Editor.OpenId,
                "DISCARD THE DRAFT",
                Editor.IsNew ? "Throw away the draft of " + name + "? It was never published, so it will be gone."
                    : "Throw away the draft of " + name + "? Players keep meeting the published version.",
                () => Editor.DiscardDraft(),
                "Throw it away");
        }

        // -- the tree card --------------------------------------------------------

        private const int TreeWindowId = 0x414C54;

        private const float Indent = 18f;

        private const int ShortLine = 60;

        private GUIStyle _detailStyle;

        private GUIStyle _detailFrom;

        private JsonForm _treeFor;

        private bool _treeOpen;

        private bool _treeFront;

        private Vector2 _treeScroll;

        /// <summary>
        /// Keys of tree nodes folded shut, compared ordinally.
        /// </summary>
        private readonly HashSet<string> _collapsed = new HashSet<string>(StringComparer.Ordinal);

        private string _treeSel = string.Empty;

        /// <summary>
        /// Set back to empty by Draw whenever a different form is opened.
        /// </summary>
        private string _menu = string.Empty;

        private string _unlockFilter = string.Empty;

        private string _tintSlot = string.Empty;

        private readonly WindowFrame _treeFrame = new WindowFrame(new Vector2(1120f, 720f), new Vector2(720f, 420f));

        /// <summary>
        /// The tree window's own popups, built with their own id; MessageBar leaves notices to the
        /// tree window unless Popups is this set.
        /// </summary>
        private readonly ConsolePopups _treePopups = new ConsolePopups(0x414C5E);

        /// <summary>
        /// State of the one confirmation question at a time, with its key, action, popup set, title
        /// and text.
        /// </summary>
        private string _confirmKey = string.Empty;
        private Action _confirmAct;
        private ConsolePopups _confirmIn;
        private string _confirmTitle = string.Empty;
        private string _confirmText = string.Empty;
        /// <summary>
        /// Default wording of the confirm button.
        /// </summary>
        private string _confirmYes = "Delete";

        private Vector2 _editScroll;

        private string _treeShown = string.Empty;

        private readonly List<TreeRow> _rows = new List<TreeRow>();
    }
}
