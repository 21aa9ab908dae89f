/*
 * Draws an in-game IMGUI admin window. A rail of buttons sets AdminClient's current tab, and that
 * tab's page shows the client's lists and calls its requests; answers appear in later frames. Draw
 * is the per-frame entry point: it places the window, scales it through GUI.matrix, and draws the
 * main window, an event-details window and, when needed, a modal dialogue, then restores the
 * caller's matrix and skin. Tab changes and edits go through Guard, which parks them while the
 * editor holds unpublished changes, and FollowPublish finishes a parked step after a publish.
 * KeepUp reloads the shown tab on a timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ALIVE.Core.Client;
using ALIVE.Core.Client.Editing;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// The ALIVE admin console: a window of tabs for players, quests, activity, NPCs, creatures,
    /// content editing and the admin's own preferences.
    /// </summary>
    internal sealed class AdminConsole
    {
        /// <summary>
        /// Id of the main window; the unpublished-changes dialogue uses the next id and the
        /// event-details window the one after, so the three windows keep distinct ids from frame to
        /// frame.
        /// </summary>
        const int WindowId = 41247;
        /// <summary>
        /// Smallest width and height the corner grip allows; Place lowers each bound to the
        /// screen's own size when the screen is smaller, so a 600-pixel-wide screen still gets a
        /// 600-wide window.
        /// </summary>
        static readonly Vector2 MinSize = new Vector2(640, 420);

        /// <summary>The text sizes the Preferences page offers as buttons.</summary>
        static readonly float[] Presets = { 1.0f, 1.25f, 1.5f, 1.75f, 2.0f };

        /// <summary>How many rows the activity log shows, most recent first.</summary>
        static readonly int[] LogSizes = { 25, 50, 100 };

        /// <summary>
        /// The client whose lists, status and requests every page reads and calls; what the pages
        /// show comes from it each frame.
        /// </summary>
        readonly AdminClient _admin;
        /// <summary>
        /// One editor view shared by the Shops, Quest editor and NPC creator tabs; Page decides
        /// which of its pages it draws, set each frame from the current tab.
        /// </summary>
        readonly ShopEditorView _shops;
        // The popups this console and its editor open on top of the rune window: the NPC gallery above all.
        readonly ConsolePopups _popups = new ConsolePopups(41257);
        /// <summary>
        /// The window in screen pixels, before scaling; the rect handed to GUI.Window is this
        /// divided by _scale, and the moved position it returns is multiplied back.
        /// </summary>
        Rect _screen;
        /// <summary>
        /// False until Place first sizes the window, and again after ResetWindow; while false, Hide
        /// saves nothing and Where reports the saved or default spot instead.
        /// </summary>
        bool _placed;
        /// <summary>
        /// The factor applied through GUI.matrix this frame: the text size times the optional
        /// window fit, kept between 0.5 and 4.
        /// </summary>
        float _scale = 1f;
        /// <summary>
        /// The grip's control id while a resize drag holds the mouse, 0 otherwise; Draw checks it
        /// so that a resize does not also move the window.
        /// </summary>
        int _gripControl;
        /// <summary>
        /// Mouse position in screen pixels and window size at the moment the grip was pressed; each
        /// drag step adds the mouse's movement since then to that size.
        /// </summary>
        Vector2 _gripFrom, _sizeFrom;
        Texture2D _background;
        GUIStyle _window;
        Vector2 _scroll;
        /// <summary>
        /// The Only unfinished toggle on the Quests tab, sent with every quest refresh this console
        /// makes.
        /// </summary>
        bool _openOnly;
        string _giveFlag = string.Empty;
        /// <summary>
        /// Instance id of the quest row whose Complete confirmation is open, 0 for none; one ulong
        /// means one row can ask at a time, and pressing Complete… on the same row again closes it.
        /// </summary>
        ulong _confirmComplete;
        /// <summary>
        /// Same as the field above, for the Wipe confirmation; opening one row's wipe closes any
        /// other row's.
        /// </summary>
        ulong _confirmWipe;
        (string Control, string Name) _pendingName = (string.Empty, string.Empty);
        /// <summary>
        /// Control names given to the two indexed name boxes through SetNextControlName; they also
        /// key _nameRows, _activeNameBox and _openNameList, which is how focus and suggestions are
        /// told apart per box.
        /// </summary>
        const string FlagBox = "alive_give_flag";
        const string CounterBox = "alive_set_counter";
        /// <summary>
        /// The box whose typing-driven suggestion strip is open; set when the focused box's text
        /// changes, cleared when a name is chosen or written in.
        /// </summary>
        string _activeNameBox = string.Empty;
        /// <summary>
        /// The box whose full list was opened with its List button; empty when neither is, so at
        /// most one full list shows at a time.
        /// </summary>
        string _openNameList = string.Empty;
        /// <summary>
        /// The focused box's text at the last layout pass; a difference from it is what counts as
        /// typing.
        /// </summary>
        string _lastTyped = string.Empty;
        /// <summary>
        /// One scroll position shared by both full lists, enough while only one of them can be
        /// open.
        /// </summary>
        Vector2 _nameListScroll;

        /// <summary>Each indexed name box's suggestion strip, worked out at each layout pass, so the
        /// events that follow it see the same rows.</summary>
        readonly Dictionary<string, NameRows> _nameRows
            = new Dictionary<string, NameRows>(StringComparer.Ordinal);
        /// <summary>
        /// Name and value in the Set a counter row; the Change… button fills both from an existing
        /// counter.
        /// </summary>
        string _counterName = string.Empty;
        string _counterValue = string.Empty;
        /// <summary>
        /// Category bits of the activity-log filter last chosen; 0 stands for Everything and is
        /// what a first refresh sends.
        /// </summary>
        uint _logCategories;
        /// <summary>
        /// The log row shown in the details window; rows are matched by reference, so only that
        /// same object in the list is highlighted.
        /// </summary>
        LogSearchItem _detail;
        /// <summary>
        /// The details window in scaled units; zero width until it is first shown, then kept
        /// wherever the admin left it, even after it closes.
        /// </summary>
        Rect _detailRect;
        Vector2 _detailScroll;

        /// <summary>The page to show when a destructive action asks first; null when nothing is pending.</summary>
        System.Action _leave;
        /// <summary>
        /// What the parked action is called in the dialogue's sentence, such as Going to Players.
        /// </summary>
        string _leaveWhat = string.Empty;
        /// <summary>
        /// True once Publish or Save as a draft was pressed in the dialogue; its buttons then give
        /// way to the editor's status until FollowPublish settles it.
        /// </summary>
        bool _leavePublishing;
        /// <summary>
        /// Whether the session says this admin is a SuperAdmin; many buttons are drawn disabled
        /// while it is false.
        /// </summary>
        bool _superAdmin;
        bool _confirmRemoveCreatures;
        /// <summary>
        /// When KeepUp last counted a reload, in unscaled seconds; it moves on even when the reload
        /// is skipped for typing or a dialogue.
        /// </summary>
        float _keptUpAt;
        /// <summary>
        /// The Admin Tool's last answer, shown on both the NPC and creature pages, in moss when it
        /// begins with the in-hands sentence and steel otherwise.
        /// </summary>
        string _hammerNote = string.Empty;
        /// <summary>
        /// Text boxes on the Test tools page: a flag for the admin's own use, and a server-wide
        /// switch name.
        /// </summary>
        string _storyFlag = string.Empty;
        string _storySwitch = string.Empty;

        /// <summary>
        /// Wires the shared editor view and the client to this console; Popups is handed over so
        /// the editor's windows and this console's stack in one place.
        /// </summary>
        internal AdminConsole(AdminClient admin)
        {
            _admin = admin;
            _shops = new ShopEditorView(admin) { Popups = _popups };
            // A delete made in the editor reloads the NPCs, so the NPC tab's rows come back from
            // the server after it.
            admin.Editor.AfterDelete = _ => admin.RefreshNpcs();
            // Editor page links become tab changes: Stories goes to Quest editor, Npcs to NPC
            // creator, anything else to Shops.
            _shops.GoTo = page => Go(page == EditorPage.Stories ? AdminTab.Stories
                : page == EditorPage.Npcs ? AdminTab.Creator : AdminTab.Shops);
            // Editor steps that would leave unpublished work stop at this console's same dialogue.
            _shops.GuardWith = Guard;
            admin.PicturesWanted = AskedForPictures;
        }

        /// <summary>
        /// The request sentence shown on the Pictures page until Take pictures or Not now clears
        /// it; empty when the client has not asked.
        /// </summary>
        string _picturesAsked = string.Empty;

        /// <summary>The browser editor wants pictures: ask, and let the admin keep playing while it waits.</summary>
        void AskedForPictures(IReadOnlyList<byte> kinds)
        {
            var run = _admin.Pictures;
            // A run already under way keeps its own choices; the request is dropped rather than
            // changing them mid-run.
            if (run.Busy) return;
            // An empty kinds list asks for every kind; otherwise kind 1 or 2 picks creatures, 3
            // items, 4 pieces and 5 objects. For kinds {3, 5} only Items and Objects are set, and
            // the sentence reads items, objects.
            var all = kinds.Count == 0;
            var Has = new Func<byte, bool>(k => all || kinds.Contains(k));
            run.Creatures = Has(1) || Has(2);
            run.Items = Has(3);
            run.Pieces = Has(4);
            run.Objects = Has(5);
            var asked = new List<string>();
            if (run.Creatures) asked.Add("creatures");
            if (run.Items) asked.Add("items");
            if (run.Pieces) asked.Add("building pieces");
            if (run.Objects) asked.Add("objects");
            _picturesAsked = "The browser editor asks for pictures of " + (asked.Count == 0 ? "everything" : string.Join(", ", asked))
                           + ". It takes a few minutes; you can keep playing.";
            // Shows the window and goes straight to the Pictures tab, whatever page was open, so
            // the request banner is the first thing the admin sees.
            Visible = true;
            Go(AdminTab.Pictures);
        }

        /// <summary>True while the window is on screen.</summary>
        internal bool Visible { get; private set; }

        /// <summary>Puts an NPC down where the admin aims, with the Admin Tool.</summary>
        internal Action<string, string> PlaceWithTool { get; set; }

        /// <summary>Opens the browser editor; set by the plugin, which owns the process.</summary>
        internal Action OpenEditor { get; set; }

        /// <summary>Stops it; null when this end does not know.</summary>
        internal Action StopEditor { get; set; }

        /// <summary>Where the browser editor stands, for the line beside its button; null when unwired.</summary>
        internal Func<string> EditorLine { get; set; }

        /// <summary>Puts a placed NPC somewhere else, with the Admin Tool.</summary>
        internal Action<ulong, string> MoveWithTool { get; set; }

        /// <summary>Puts the Admin Tool in the admin's hands; returns its one-line answer.</summary>
        internal Func<string> GiveHammer { get; set; }

        /// <summary>Spawns a creature wherever the admin aims, with the Admin Tool.</summary>
        internal Action<string> SpawnWithTool { get; set; }

        /// <summary>Puts a spawner down wherever the admin aims, with the Admin Tool.</summary>
        internal Action<string, string> PlaceSpawnerWithTool { get; set; }

        /// <summary>Puts a placed spawner down somewhere else, with the Admin Tool.</summary>
        internal Action<ulong, string> MoveSpawnerWithTool { get; set; }

        /// <summary>Shows or hides the window.</summary>
        internal void Toggle()
        {
            // Opening stamps the time and clears _drawnSinceOpened so Draw can report a slow first
            // frame; an empty player list is fetched at once rather than waiting for KeepUp.
            if (Visible) Hide();
            else { Visible = true; _openedAt = Time.unscaledTime; _drawnSinceOpened = false; if (_admin.Players.Count == 0) _admin.RefreshPlayers(); }
        }

        /// <summary>Where the console's window stands, for the spot that asks why its key does nothing.
        /// Placed means it has been drawn and moved, so this is where it is; otherwise it is where
        /// it was left, or the middle of the screen on a first run.</summary>
        internal string Where()
        {
            // The screen size, such as 1920×1080, ends every answer.
            string screen = Screen.width.ToString(CultureInfo.InvariantCulture) + "\u00d7" + Screen.height.ToString(CultureInfo.InvariantCulture);
            // Before the first draw the real spot is not known yet: a saved window is reported
            // from ConsolePrefs, otherwise the centre, which is where Place will put it.
            if (!_placed) { Rect? left = ConsolePrefs.Window(); return left == null ? "its window in the middle of a " + screen + " screen" : "its window as it was left, " + Size((Rect)left) + ", on a " + screen + " screen"; }
            return "its window " + Size(_screen) + " on a " + screen + " screen";
        }

        /// <summary>
        /// Reads as width×height at x,y, each cut to a whole pixel: 800.6 wide prints 800.
        /// </summary>
        static string Size(Rect r) { return ((int)r.width).ToString(CultureInfo.InvariantCulture) + "\u00d7" + ((int)r.height).ToString(CultureInfo.InvariantCulture) + " at " + ((int)r.x).ToString(CultureInfo.InvariantCulture) + "," + ((int)r.y).ToString(CultureInfo.InvariantCulture); }

        /// <summary>Closes the ALIVE popup: the NPC gallery when it is up, otherwise the top console
        /// window. True when it closed something, so Escape and the panel toggle do not also close the
        /// console behind it.</summary>
        internal bool ClosePopup()
        {
            // A hidden console closes nothing and returns false, so Escape falls through to
            // whatever else handles it.
            if (!Visible) return false;
            // The editor's tree popup goes first, then the top window of the shared popup stack;
            // || stops at the first that closes, so one press closes one thing.
            return _shops.CloseTreePopup() || _popups.CloseTop();
        }

        /// <summary>Hides the window.</summary>
        internal void Hide()
        {
            if (!Visible) return;
            // Saved only once placed, so hiding before the first draw cannot overwrite a saved
            // window with an unset rect.
            if (_placed) ConsolePrefs.SaveWindow(_screen);
            Visible = false;
            // Takes keyboard focus away so no text field of the hidden window keeps it.
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>Called when the server session is ready.</summary>
        internal void OnSessionReady(bool superAdmin)
        {
            _superAdmin = superAdmin;
            // The player list is fetched here only when the window is up; otherwise Toggle fetches
            // it on opening.
            if (Visible) _admin.RefreshPlayers();
            // Only a SuperAdmin asks for the waiting count, which labels the Waiting for me button
            // on the Quests tab.
            if (superAdmin) _admin.CountWaiting();
        }

        /// <summary>Called when admin status changes after the session was first established.</summary>
        internal void OnSuperAdminChanged(bool superAdmin)
        {
            // An unchanged status returns at once, so repeated notices do not send the waiting
            // count request again.
            if (_superAdmin == superAdmin) return;
            _superAdmin = superAdmin;
            if (superAdmin) _admin.CountWaiting();
        }

        /// <summary>Draws the window, if it is on.</summary>
        internal void Draw()
        {
            if (!Visible) return;
            // Place runs every frame, so a changed screen resolution pulls the window back on
            // screen before it is drawn.
            Place();
            // The first frame after Toggle opened the window logs a line when it came half a
            // second or more after the key, with Where saying where the window was;
            // _drawnSinceOpened starts true, so nothing is logged before the first opening.
            if (!_drawnSinceOpened)
            {
                _drawnSinceOpened = true;
                float waited = Time.unscaledTime - _openedAt;
                if (waited >= 0.5f)
                    AliveProps.Log?.Info("ALIVE: the admin console was drawn " + waited.ToString("0.0", CultureInfo.InvariantCulture) + " s after its key opened it; " + Where() + ".");
            }
            // KeepUp acts on repaint events only, whatever event this call is for.
            KeepUp();
            // The whole window, text and rows, is scaled together: no fixed pixel heights anywhere.
            // Optionally proportional to the window as well, against its usual size, so
            // drag-resizing keeps the same feel at every screen size.
            float fit = ConsolePrefs.GrowWithWindow
                ? Mathf.Clamp(Mathf.Min(_screen.width / ConsolePrefs.BaseSize.x, _screen.height / ConsolePrefs.BaseSize.y), 0.6f, 3f)
                : 1f;
            // With grow on, fit is the smaller of the width and height ratios to the base size,
            // kept between 0.6 and 3: at 1.5 times the base width and the base height, fit is 1;
            // at twice both it is 2, so text scale 1.25 draws at 2.5. The product is then kept
            // between 0.5 and 4.
            _scale = Mathf.Clamp(ConsolePrefs.TextScale * fit, 0.5f, 4f);
            // The rune skin under everything: its own font and boxes, scaled with the window.
            var rune = RuneSkin.Prepare();
            // The caller's skin and matrix are kept to be put back at the end, after every window
            // of the console is drawn.
            var definedSkin = GUI.skin;
            var saved = GUI.matrix;
            if (rune != null) GUI.skin = rune;
            // Everything drawn until the matrix is put back is multiplied by _scale, so positions
            // from here on are in scaled units.
            GUI.matrix = Matrix4x4.Scale(new Vector3(_scale, _scale, 1f));
            GUI.depth = 0;
            // The screen rect divided by the scale, so the matrix multiplies it back onto its
            // screen pixels: 800 wide at scale 2 is laid out as 400.
            var drawn = new Rect(_screen.x / _scale, _screen.y / _scale,
                _screen.width / _scale, _screen.height / _scale);
            // Its own box when the rune font has loaded: a matching stone panel and parchment frame,
            // otherwise Unity's own window box, as it always was.
            var next = GUI.Window(WindowId, drawn, DrawWindow, "ALIVE  ·  ADMIN", rune != null ? RuneSkin.Window : Style());
            // The browser editor's window, when one is up: drawn inside the admin window's same matrix.
            _popups.Windows(drawn);
            // Follow the window while it is being dragged (it moves itself then); leave it alone while the
            // grip is being dragged instead, or the two fight.
            if (_gripControl == 0 || GUIUtility.hotControl != _gripControl)
            {
                // GUI.Window returned the window's rect after this event, moved if its title strip
                // was dragged; it is scaled back to screen pixels here, so 300 scaled units at
                // scale 1.5 become 450.
                _screen.x = next.x * _scale;
                _screen.y = next.y * _scale;
            }

            // The item-details window, beside the activity one.
            if (_detail != null)
            {
                // First shown 560 units left of the main window's right edge and 60 down, 540 by
                // 520; later frames keep wherever it was dragged.
                if (_detailRect.width <= 0) _detailRect = new Rect(drawn.x + drawn.width - 560, drawn.y + 60, 540, 520);
                _detailRect = GUI.Window(WindowId + 2, _detailRect, DrawDetail, "EVENT", rune != null ? RuneSkin.Window : Style());
            }

            // Runs every frame the window is up, so a publish started from the dialogue is
            // followed as soon as the editor is idle.
            FollowPublish();
            // Destructive actions stop here first, rather than losing unsaved work in silence.
            if (_leave != null)
            {
                // Centred across the main window, 140 units below its top, in the same scaled
                // units.
                var box = new Rect(drawn.x + (drawn.width - 560) / 2f, drawn.y + 140, 560, 230);
                // Modal, so clicks go to the dialogue alone until it is answered.
                GUI.ModalWindow(WindowId + 1, box, DrawLeave, "UNPUBLISHED CHANGES", rune != null ? RuneSkin.Window : Style());
            }
            // Put back in reverse order, so whatever draws after the console sees the caller's
            // matrix and skin.
            GUI.matrix = saved;
            GUI.skin = definedSkin;
            // Drawn after the caller's matrix and skin are back, so the gallery is not scaled by
            // the console's matrix.
            if (_admin.Tab == AdminTab.Stories) _shops.DrawTreeWindow();   // the NPC gallery, on top
        }

        /// <summary>Keeps the window on the screen and at its remembered (or default) size.</summary>
        void Place()
        {
            // The first call after start or ResetWindow takes the saved rect, else the base size
            // shrunk to leave 40 pixels of screen, centred.
            if (!_placed)
            {
                _placed = true;
                var remembered = ConsolePrefs.Window();
                _screen = remembered ?? new Rect(0, 0,
                    Mathf.Min(ConsolePrefs.BaseSize.x, Screen.width - 40),
                    Mathf.Min(ConsolePrefs.BaseSize.y, Screen.height - 40));
                // Only a default window is centred; a saved one keeps its own position.
                if (remembered == null) _screen.center = new Vector2(Screen.width / 2f, Screen.height / 2f);
            }
            // Width between the smaller of MinSize and the screen, and the screen itself; height
            // likewise. On a 1280-wide screen a 2000-wide saved window becomes 1280.
            _screen.width = Mathf.Clamp(_screen.width, Mathf.Min(MinSize.x, Screen.width), Screen.width);
            _screen.height = Mathf.Clamp(_screen.height, Mathf.Min(MinSize.y, Screen.height), Screen.height);
            // Position kept so the whole window is on screen: x 1500 with an 800-wide window on a
            // 1920 screen becomes 1120; Max(0, …) keeps the upper bound from going negative.
            _screen.x = Mathf.Clamp(_screen.x, 0, Mathf.Max(0, Screen.width - _screen.width));
            _screen.y = Mathf.Clamp(_screen.y, 0, Mathf.Max(0, Screen.height - _screen.height));
        }

        /// <summary>Puts the window back where it opens, at its usual size, and forgets where it was: the
        /// escape when it has been dragged where it cannot be reached, or made too small to read.</summary>
        void ResetWindow()
        {
            // Forgetting first makes Place fall back to the default size and centre instead of
            // reloading the saved rect.
            ConsolePrefs.ForgetWindow();
            _placed = false;
            Place();
        }

        GUIStyle Style()
        {
            // Reused while both the style and its texture exist; if either is null, both are built
            // again.
            if (_window != null && _background != null) return _window;
            // A one-pixel texture stretched as the panel: near-black and 97 percent opaque, hidden
            // and not saved with the scene.
            _background = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            _background.SetPixel(0, 0, new Color(0.07f, 0.07f, 0.08f, 0.97f));
            _background.Apply();
            // Only the padding is set here; positions are ours.
            _window = new GUIStyle(GUI.skin.window) { padding = new RectOffset(12, 12, 24, 16) };
            _window.normal.background = _background;
            // Normal and on states get the same panel and white text, so a focused window looks
            // like an unfocused one.
            _window.onNormal.background = _background;
            _window.normal.textColor = Color.white;
            _window.onNormal.textColor = Color.white;
            return _window;
        }

        /// <summary>
        /// Made the first time a tooltip is shown, from whatever skin is active then, and reused
        /// after.
        /// </summary>
        static GUIStyle _tipStyle;

        /// <summary>Draws the hovered control's tooltip inside the console window, kept within its edges.</summary>
        static void Tip(float width, float height)
        {
            string tip = GUI.tooltip;
            // Drawn on repaint only, and not at all when no control under the mouse has a tooltip.
            if (string.IsNullOrEmpty(tip) || Event.current.type != EventType.Repaint) return;
            if (_tipStyle == null) _tipStyle = new GUIStyle(GUI.skin.box)
            { wordWrap = true, alignment = TextAnchor.UpperLeft, padding = new RectOffset(8, 8, 6, 6) };
            // At most 380 wide, and 12 narrower than the window when that is less.
            float tipWidth = Mathf.Min(380f, width - 12f);
            float tipHeight = _tipStyle.CalcHeight(new GUIContent(tip), tipWidth);
            var at = Event.current.mousePosition;
            // Sits 14 right of the cursor but at least 6 from either edge; in a window too narrow
            // for it, it is pinned to the left margin.
            float x = Mathf.Clamp(at.x + 14f, 6f, Mathf.Max(6f, width - tipWidth - 6f));
            // Below the cursor by 22 when it fits above the bottom margin, else flipped above the
            // cursor by its own height plus 10, never above 6 from the top. A 100-high tip at y
            // 500 in a 580-high window flips to 390.
            float y = at.y + 22f + tipHeight > height - 6f ? Mathf.Max(6f, at.y - tipHeight - 10f) : at.y + 22f;
            GUI.Box(new Rect(x, y, tipWidth, tipHeight), tip, _tipStyle);
        }

        /// <summary>
        /// The main window's body: the shared popups bracket all of it, the grip is handled before
        /// the layout and painted after it, and the title strip is made draggable last.
        /// </summary>
        void DrawWindow(int id)
        {
            // Inside Unity's own window too, so every control in it is from the rune skin.
            var rune = RuneSkin.Current;
            var defined = GUI.skin;
            if (rune != null) GUI.skin = rune;
            // The window's size in the units drawn in: 900 by 600 screen pixels at scale 1.5 is
            // 600 by 400.
            float w = _screen.width / _scale, h = _screen.height / _scale;
            try
            {
                // Begin is given this window's size, and End comes after the page, the grip mark
                // and the tooltip, so the popups bracket everything drawn here.
                _popups.Begin(w, h);
                // An 18-unit square 2 in from the bottom right corner.
                var grip = new Rect(w - 20, h - 20, 18, 18);
                // Handled before the layout, so a press on the corner is used by the grip before
                // any page control sees it.
                Grip(grip);
                // Top right rather than under the tab rail, where it sat in the middle of the column and
                // read as a control below "Shops".
                if (GUI.Button(new Rect(w - 42, 7, 30, 22), "✕")) Hide();
                GUILayout.BeginHorizontal();
                Rail();
                GUILayout.Space(14);
                GUILayout.BeginVertical();
                Page();
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                // Painted after the page so the mark lies over it; without the rune look or its
                // grip texture, a plain triangle character is drawn instead.
                var mark = RuneSkin.Grip;
                if (mark != null && RuneSkin.Current != null) GUI.DrawTexture(grip, mark);
                else GUI.Label(grip, "◢");
                // Last in the body, so the tooltip lies over every control of the page.
                Tip(w, h);
                _popups.End();
            }
            finally { GUI.skin = defined; }
            // The top 32 units, at any width, drag the window; it comes after the body, so buttons
            // in that strip, like ✕, get their clicks first.
            GUI.DragWindow(new Rect(0, 0, 10000, 32));
        }

        /// <summary>Drags the bottom right corner, resizing the window; remembered when released.</summary>
        void Grip(Rect rect)
        {
            // Asked for on every event, so the id stays the same from press through drag to
            // release.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            // The mouse in screen pixels: the window-local position times the scale, plus the
            // window's corner, so it stays right while the window grows under it.
            var mouse = new Vector2(_screen.x + e.mousePosition.x * _scale, _screen.y + e.mousePosition.y * _scale);
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // Only a left press inside the corner starts a drag; taking hotControl sends
                    // the drag and release to this control even when the mouse leaves the square.
                    if (e.button != 0 || !rect.Contains(e.mousePosition)) break;
                    GUIUtility.hotControl = id;
                    _gripControl = id;
                    _gripFrom = mouse;
                    _sizeFrom = new Vector2(_screen.width, _screen.height);
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl != id) break;
                    // New size is the size at the press plus the mouse's movement since then: 800
                    // wide, pressed at x 1000 and dragged to 1100, gives 900; never below MinSize.
                    _screen.width = Mathf.Max(MinSize.x, _sizeFrom.x + (mouse.x - _gripFrom.x));
                    _screen.height = Mathf.Max(MinSize.y, _sizeFrom.y + (mouse.y - _gripFrom.y));
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0;
                    _gripControl = 0;
                    // Saved on release only, not on every drag step.
                    ConsolePrefs.SaveWindow(_screen);
                    e.Use();
                    break;
            }
        }

        void Rail()
        {
            // The rail is a fixed 160 units wide; the page takes the rest of the row.
            GUILayout.BeginVertical(GUILayout.Width(160f));
            GUILayout.Space(4f);
            // Each rail button names the refresh to run when its tab is picked, or picked again;
            // the editor tabs other than Test tools pass none.
            NavTo("Players", AdminTab.Players, () => _admin.RefreshPlayers());
            NavTo("Quests", AdminTab.Quests, () => _admin.RefreshQuests(_admin.QuestPlayer, _openOnly));
            NavTo("Activity", AdminTab.Log, () => _admin.RefreshLog(_logCategories));
            NavTo("NPCs", AdminTab.Npcs, () => { _admin.RefreshNpcs(); _admin.Editor.RefreshLists(); });
            NavTo("Creatures", AdminTab.Creatures, () => _admin.RefreshCreatures());
            GUILayout.Space(10f);
            GUILayout.Label("CONTENT EDITOR", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            NavTo("Shops", AdminTab.Shops, null);
            NavTo("Quest editor", AdminTab.Stories, null);
            NavTo("NPC creator", AdminTab.Creator, null);
            NavTo("Pictures", AdminTab.Pictures, null);
            NavTo("Test tools", AdminTab.Test, () => _admin.Editor.RefreshLists());
            EditorButton();
            GUILayout.Space(10f);
            GUILayout.Label("YOU", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            NavTo("Preferences", AdminTab.Preferences, null);
            NavTo("Debug log", AdminTab.Debug, () => _admin.AskDebug());
            // Pushes the text-size buttons and the notes below to the rail's bottom.
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            // Steps of 0.1 here, where the Preferences page steps by 0.05; whatever range
            // ConsolePrefs keeps, Draw still clamps the final scale.
            if (GUILayout.Button("A−", GUILayout.Width(40f))) ConsolePrefs.TextScale -= 0.1f;
            GUILayout.Label(Percent(ConsolePrefs.TextScale), GUILayout.Width(52f));
            if (GUILayout.Button("A+", GUILayout.Width(40f))) ConsolePrefs.TextScale += 0.1f;
            GUILayout.EndHorizontal();
            // Drawn from _superAdmin, which the session and later status notices set.
            RuneSkin.Line(_superAdmin ? "\u25cf SuperAdmin" : "\u25cb Not an admin here", _superAdmin ? RuneSkin.Moss : RuneSkin.Rust);
            if (_admin.TestKills) RuneSkin.Line("\u2694 Test mode on", RuneSkin.Amber);
            GUILayout.Label("Esc closes · drag the corner to resize", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            GUILayout.EndVertical();
        }

        static string Percent(float scale)
        {
            // Rounds to the nearest whole percent: 1.25 gives 125%, 0.999 gives 100%.
            return ((int)(scale * 100f + 0.5f)).ToString(CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>A rail button: picks the tab, and does what <paramref name="opened"/> asks when it does.</summary>
        void NavTo(string label, AdminTab tab, Action opened)
        {
            // A click on the tab already shown skips Guard and only runs its refresh, since
            // nothing is being left.
            bool on = _admin.Tab == tab;
            if (!GUILayout.Button(label, RuneSkin.Or(on ? RuneSkin.NavOn : RuneSkin.Nav, GUI.skin.button))) return;
            if (on) { opened?.Invoke(); return; }
            // Moving to another tab goes through Guard, so unpublished editor work brings up the
            // dialogue; the refresh runs with the move, after any answer.
            Guard("Going to " + label, () => { Go(tab); opened?.Invoke(); });
        }

        /// <summary>Does <paramref name="go"/> now, or after a dialogue when content has not been published.</summary>
        void Guard(string what, Action go)
        {
            var editor = _admin.Editor;
            // With no open form, or one with nothing changed, nothing can be lost and the step
            // runs now.
            if (editor.Form == null || !editor.Dirty) { go(); return; }
            // Otherwise the step is parked: Draw sees _leave and shows the modal dialogue, and
            // only its answers run or drop it. A second Guard while one is parked replaces the
            // first.
            _leave = go;
            _leaveWhat = what;
            _leavePublishing = false;
        }

        void DrawLeave(int id)
        {
            var rune = RuneSkin.Current;
            var defined = GUI.skin;
            if (rune != null) GUI.skin = rune;
            try
            {
                // The form is named by its display name, else its id, or this when no form is
                // open.
                var form = _admin.Editor.Form;
                string which = form == null ? "this" : (form.DisplayName.Length > 0 ? form.DisplayName : form.Id);
                GUILayout.Space(6f);
                RuneSkin.Line("Changes have been made to " + which + " that are not published yet.", RuneSkin.Amber);
                GUILayout.Label(_leaveWhat + " would leave them behind. What would you like to do?", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
                GUILayout.Space(10f);
                // After Publish or Save as a draft the buttons go, and the editor's status shows
                // until FollowPublish decides.
                if (_leavePublishing)
                {
                    RuneSkin.Line(_admin.Editor.Status.Length > 0 ? _admin.Editor.Status : "Publishing…", RuneSkin.Steel);
                    return;
                }
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Publish, then go on", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.ExpandWidth(false)))
                {
                    _leavePublishing = true;
                    // The admin's audit note goes with the publish, as it does with the draft
                    // below.
                    _admin.Editor.Publish(_admin.Reason);
                }
                if (GUILayout.Button("Save as a draft, then go on", GUILayout.ExpandWidth(false)))
                {
                    _leavePublishing = true;
                    _admin.Editor.SaveDraft(_admin.Reason);
                }
                if (GUILayout.Button("Go on without publishing", RuneSkin.Or(RuneSkin.Danger, GUI.skin.button), GUILayout.ExpandWidth(false)))
                {
                    // The step is taken and _leave cleared before the form closes and the step
                    // runs, so the dialogue does not show again.
                    var go = _leave;
                    _leave = null;
                    _admin.Editor.Close();
                    go?.Invoke();
                }
                // Cancel drops the parked step without closing the form; the admin stays where
                // they were.
                if (GUILayout.Button("Cancel", GUILayout.ExpandWidth(false))) _leave = null;
                GUILayout.EndHorizontal();
            }
            finally { GUI.skin = defined; }
        }

        /// <summary>After a dialogue asked to publish, waits for the editor to finish, then follows once.</summary>
        void FollowPublish()
        {
            var editor = _admin.Editor;
            // Acts only when the dialogue asked to publish, a step is still parked, and the editor
            // has finished.
            if (!_leavePublishing || _leave == null || editor.Busy) return;
            _leavePublishing = false;
            if (editor.Dirty) { _leave = null; return; }      // the publish failed; stay so the message can be read
            // Cleared before it runs, so a step that calls Guard itself can park a new one.
            var go = _leave;
            _leave = null;
            go?.Invoke();
        }

        void Go(AdminTab tab)
        {
            // Picking the tab already shown changes nothing and keeps its scroll position.
            if (_admin.Tab == tab) return;
            _admin.Tab = tab;
            // A new page starts scrolled to the top, and the editor view is told its page was
            // left.
            _scroll = Vector2.zero;
            _shops.LeftPage();
        }

        /// <summary>
        /// Log, and any tab without its own case, reads Activity.
        /// </summary>
        static string PageTitle(AdminTab tab)
        {
            switch (tab)
            {
                case AdminTab.Players: return "Players";
                case AdminTab.Quests: return "Quests in progress";
                case AdminTab.Npcs: return "NPCs in the world";
                case AdminTab.Creatures: return "Creatures and spawners";
                case AdminTab.Shops: return "Shops, trades and money";
                case AdminTab.Stories: return "Quests and conversations";
                case AdminTab.Creator: return "NPC creator";
                case AdminTab.Pictures: return "Pictures for the browser editor";
                case AdminTab.Test: return "Test tools";
                case AdminTab.Preferences: return "Preferences";
                case AdminTab.Debug: return "Debug log";
                default: return "Activity";
            }
        }

        void DrawPreferences()
        {
            RuneSkin.Header("Text");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Text size", GUILayout.Width(160f));
            // Finer steps than the rail's 0.1.
            if (GUILayout.Button("A−", GUILayout.Width(40f))) ConsolePrefs.TextScale -= 0.05f;
            GUILayout.Label(Percent(ConsolePrefs.TextScale), GUILayout.Width(56f));
            if (GUILayout.Button("A+", GUILayout.Width(40f))) ConsolePrefs.TextScale += 0.05f;
            GUILayout.Space(16f);
            foreach (float preset in Presets)
            {
                // A preset counts as chosen within 0.01, since stepped sizes carry float rounding:
                // 1.0 plus five 0.05 steps need not equal 1.25 exactly.
                bool chosen = Mathf.Abs(ConsolePrefs.TextScale - preset) < 0.01f;
                // A toggle drawn as a button: clicking an unchosen preset returns true and sets
                // it; clicking the chosen one sets nothing.
                if (GUILayout.Toggle(chosen, Percent(preset), GUI.skin.button, GUILayout.Width(64f)) && !chosen)
                    ConsolePrefs.TextScale = preset;
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Resizing the window", GUILayout.Width(160f));
            bool grow = GUILayout.Toggle(ConsolePrefs.GrowWithWindow, "makes the text bigger or smaller with it");
            // Written only on a change, so the preference is not set every frame.
            if (grow != ConsolePrefs.GrowWithWindow) ConsolePrefs.GrowWithWindow = grow;
            GUILayout.EndHorizontal();
            GUILayout.Label(ConsolePrefs.GrowWithWindow
                ? "Drag the window's corner: at its usual size the text is the size above; twice as big, twice the size."
                : "Drag the window's corner for more room; the text stays the size above.", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            // The font choices apply to the rune-carved look.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Font", GUILayout.Width(160f));
            // Each choice writes the id string ConsolePrefs stores; the chosen one is found by
            // comparing against that id.
            Choice("Averia Serif (Valheim's)", ConsolePrefs.Font == "averia", () => ConsolePrefs.Font = "averia");
            Choice("Averia Serif light", ConsolePrefs.Font == "averia_light", () => ConsolePrefs.Font = "averia_light");
            Choice("Plain", ConsolePrefs.Font == "plain", () => ConsolePrefs.Font = "plain");
            GUILayout.EndHorizontal();
            RuneSkin.Header("Look and colours");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Look", GUILayout.Width(160f));
            Choice("Rune-carved", ConsolePrefs.Look == "rune", () => ConsolePrefs.Look = "rune");
            Choice("Plain (Unity's own)", ConsolePrefs.Look == "plain", () => ConsolePrefs.Look = "plain");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Accent", GUILayout.Width(160f));
            foreach (var accent in RuneSkin.Accents)
            {
                string name = accent.Id;
                // Swatch returns true when clicked; the accent is stored by its id, and the swatch
                // equal to the stored id is drawn as chosen.
                if (RuneSkin.Swatch(accent.Colour, 22f, ConsolePrefs.Accent == name)) ConsolePrefs.Accent = name;
                GUILayout.Label(accent.Label, GUILayout.Width(62f));
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Text colour", GUILayout.Width(160f));
            foreach (var shade in RuneSkin.TextColours)
            {
                string name = shade.Id;
                if (RuneSkin.Swatch(shade.Colour, 22f, ConsolePrefs.TextColour == name)) ConsolePrefs.TextColour = name;
                GUILayout.Label(shade.Label, GUILayout.Width(82f));
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Panel", GUILayout.Width(160f));
            // Panel opacity in steps of 5 percent, shown as percent solid.
            if (GUILayout.Button("−", GUILayout.Width(30f))) ConsolePrefs.Opacity -= 0.05f;
            GUILayout.Label(Percent(ConsolePrefs.Opacity) + " solid", GUILayout.Width(90f));
            if (GUILayout.Button("+", GUILayout.Width(30f))) ConsolePrefs.Opacity += 0.05f;
            GUILayout.Label("(lower lets the world show through)", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            GUILayout.EndHorizontal();
            // The note shows only while the plain look is chosen.
            if (ConsolePrefs.Look == "plain") GUILayout.Label(
                "The accent, text colour, font and panel apply to the rune-carved look.", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            RuneSkin.Header("Window");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Size", GUILayout.Width(160f));
            GUILayout.Label(((int)_screen.width).ToString(CultureInfo.InvariantCulture) + " × " + ((int)_screen.height).ToString(CultureInfo.InvariantCulture)
                + " pixels, drawn at " + Percent(_scale), GUILayout.Width(260f));
            // Back to the default size and centre, forgetting the saved window.
            if (GUILayout.Button("Usual size, middle of the screen", GUILayout.Width(240f))) ResetWindow();
            GUILayout.EndHorizontal();
            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Everything back to the defaults", RuneSkin.Or(RuneSkin.Danger, GUI.skin.button), GUILayout.Width(260f)))
            {
                // Resets the preferences, then forgets and re-places the window the same way as
                // the button above.
                ConsolePrefs.Reset();
                ResetWindow();
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("These are saved on this computer, in the ALIVE Admin config file under [Console]. They change only your console.", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
        }

        /// <summary>A button that picks one of several choices; clicking the one already chosen does nothing.</summary>
        static void Choice(string label, bool chosen, Action choose)
        {
            // Toggle returns the new state, which is true while differing from chosen only when an
            // unchosen choice was clicked.
            if (GUILayout.Toggle(chosen, label, GUI.skin.button, GUILayout.ExpandWidth(false)) && !chosen) choose();
        }

        /// <summary>On repaint, reloads the tab being shown at most every ten seconds (fifteen for NPCs and
        /// creatures), so what it is showing is the server's now; nothing is sent while the admin types, or
        /// while a dialogue is open.</summary>
        void KeepUp()
        {
            // Only on repaint, so the timer is checked once per frame rather than for every input
            // and layout event.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            float now = Time.unscaledTime;
            // NPCs and creatures refresh a little less often than the others.
            float every = _admin.Tab == AdminTab.Npcs || _admin.Tab == AdminTab.Creatures ? 15f : 10f;
            // Ten seconds between reloads, or fifteen for NPCs and creatures.
            if (now - _keptUpAt < every) return;
            _keptUpAt = now;
            // The clock has already moved on, so a reload skipped for typing or an open dialogue
            // waits a full interval again rather than firing the moment typing stops; any focused
            // text field counts as typing.
            if (GUIUtility.keyboardControl != 0 || _leave != null) return;
            // The editor, Preferences, Pictures, Test tools and Debug tabs have no case here and
            // are not reloaded.
            switch (_admin.Tab)
            {
                case AdminTab.Players:
                    // Each reload goes through Quietly; an opened player's flags panel is reloaded
                    // along with the list.
                    _admin.Quietly(_admin.RefreshPlayers);
                    if (_admin.FlagsPlayer.Length > 0) _admin.Quietly(() => _admin.ShowFlags(_admin.FlagsPlayer));
                    break;
                case AdminTab.Quests:
                    // Reloads whatever the Quests page is showing: the waiting list when that is
                    // up, else the same player and filter.
                    _admin.Quietly(() => { if (_admin.ShowingWaiting) _admin.RefreshWaiting(); else _admin.RefreshQuests(_admin.QuestPlayer, _openOnly); });
                    break;
                case AdminTab.Log:
                    _admin.Quietly(() => _admin.RefreshLog(_logCategories));
                    break;
                case AdminTab.Npcs:
                    _admin.Quietly(_admin.RefreshNpcs);
                    break;
                case AdminTab.Creatures:
                    _admin.Quietly(_admin.RefreshCreatures);
                    break;
            }
        }

        void EditorButton()
        {
            // No button at all when the host has not wired an editor launcher.
            if (OpenEditor == null) return;
            GUILayout.Space(6f);
            bool wasEnabled = GUI.enabled;
            // Drawn for everyone but clickable only by a SuperAdmin; the earlier enabled state is
            // put back after.
            GUI.enabled = wasEnabled && _superAdmin;
            if (GUILayout.Button("Open the editor\nin my browser", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button))) OpenEditor();
            GUI.enabled = wasEnabled;
            if (!_superAdmin) { GUILayout.Label("For SuperAdmins only", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label)); return; }
            string line = EditorLine?.Invoke() ?? string.Empty;
            if (line.Length == 0) return;
            // A line containing not connected shows in rust, any other in moss.
            RuneSkin.Line(line, line.Contains("not connected") ? RuneSkin.Rust : RuneSkin.Moss);
            // The Stop it button appears only when the host gave a way to stop the editor.
            if (StopEditor != null && GUILayout.Button("Stop it")) StopEditor();
        }

        void Page()
        {
            // The title sits above a scroll view holding the page; the note box, pending approval
            // and status lines below stay out of the scroll.
            GUILayout.Label(PageTitle(_admin.Tab), RuneSkin.Or(RuneSkin.Title, GUI.skin.label));
            _scroll = GUILayout.BeginScrollView(_scroll);
            switch (_admin.Tab)
            {
                case AdminTab.Players: DrawPlayers(); break;
                case AdminTab.Quests: DrawQuests(); break;
                case AdminTab.Npcs: DrawNpcs(); break;
                case AdminTab.Creatures: DrawCreatures(); break;
                case AdminTab.Shops:
                case AdminTab.Stories:
                case AdminTab.Creator:
                    // What opened the editor decides what it shows; a button inside it changes tab only.
                    _shops.Page = _admin.Tab == AdminTab.Stories ? EditorPage.Stories
                        : _admin.Tab == AdminTab.Creator ? EditorPage.Npcs : EditorPage.Shops;
                    // Page was set from the tab just before, every frame, so the editor always
                    // shows the page its tab names.
                    _shops.Draw();
                    // The editor asks for the top by a flag this console clears after scrolling
                    // there, so it scrolls up once.
                    if (_shops.WantsTop) { _shops.WantsTop = false; _scroll = Vector2.zero; }
                    break;
                case AdminTab.Preferences: DrawPreferences(); break;
                case AdminTab.Pictures: PicturesSection(); break;
                case AdminTab.Test: DrawTestTools(); break;
                case AdminTab.Debug: DrawDebug(); break;
                default: DrawLog(); break;
            }
            GUILayout.EndScrollView();
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Note for the audit log", GUILayout.Width(150f));
            // Up to 256 characters, kept on the client as Reason, which the publish and draft
            // calls here pass on.
            _admin.Reason = GUILayout.TextField(_admin.Reason ?? string.Empty, 256);
            GUILayout.EndHorizontal();
            if (_superAdmin)
                GUILayout.Label("Optional. Every change is recorded with your Steam id either way.", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            else
                RuneSkin.Line(AdminClient.NotAnAdmin(_admin.PlatformId), RuneSkin.Rust);
            // An operation waiting for a second SuperAdmin shows with buttons that answer it by
            // its id.
            if (_admin.PendingOpId.Length > 0)
            {
                GUILayout.BeginHorizontal();
                RuneSkin.Line("Waiting for another SuperAdmin: " + _admin.PendingOpId, RuneSkin.Amber);
                if (GUILayout.Button("Approve", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.Width(90f))) _admin.Decide(_admin.PendingOpId, true);
                if (GUILayout.Button("Refuse", RuneSkin.Or(RuneSkin.Danger, GUI.skin.button), GUILayout.Width(90f))) _admin.Decide(_admin.PendingOpId, false);
                GUILayout.EndHorizontal();
            }
            // Tone picks the colour from the status text itself.
            if (_admin.Status.Length > 0) RuneSkin.Line(_admin.Status, RuneSkin.Tone(_admin.Status));
        }

        void DrawPlayers()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Name or Steam id", GUILayout.Width(120f));
            // Up to 64 characters; Search sends it, and KeepUp reloads with it later.
            _admin.PlayerQuery = GUILayout.TextField(_admin.PlayerQuery ?? string.Empty, 64, GUILayout.Width(260f));
            if (GUILayout.Button("Search", GUILayout.Width(80f))) _admin.RefreshPlayers();
            GUILayout.EndHorizontal();
            foreach (PlayerSearchItem player in _admin.Players)
            {
                GUILayout.BeginHorizontal();
                // A filled dot marks an online player; a player with no recorded name shows a
                // placeholder sentence.
                GUILayout.Label((player.Online ? "● " : "○ ") + (player.LastName.Length == 0 ? "(no name yet)" : player.LastName), GUILayout.Width(200f));
                GUILayout.Label(player.PlatformId, GUILayout.Width(180f));
                GUILayout.Label(player.SessionCount + " visit(s), last " + Ago(player.LastSeenUnixMs), GUILayout.Width(220f));
                if (GUILayout.Button("Quests", GUILayout.Width(80f))) _admin.RefreshQuests(player.PlatformId, false);
                // Opening a player's flags closes any pending Clear all left from the previous
                // player.
                if (GUILayout.Button("Flags…", GUILayout.Width(80f))) { _confirmClearAll = false; _admin.ShowFlags(player.PlatformId); }
                GUILayout.EndHorizontal();
            }
            if (_admin.Players.Count == 0) GUILayout.Label("Nobody matched. The list holds players who have joined with ALIVE at least once.");
            // The flags panel follows the list while a player's flags are open.
            if (_admin.FlagsPlayer.Length > 0) DrawFlags();
        }

        /// <summary>ALIVE's flags and counters for the player whose panel has been opened.</summary>
        void DrawFlags()
        {
            var aside = RuneSkin.Or(RuneSkin.Aside, GUI.skin.label);
            string who = _admin.FlagsName.Length > 0 ? _admin.FlagsName : _admin.FlagsPlayer;
            GUILayout.Space(10f);
            // A negative total means the answer has not come yet; the count shows only once it
            // has.
            RuneSkin.Header(who + "'s ALIVE flags" + (_admin.FlagsTotal >= 0 ? " · " + _admin.FlagsTotal.ToString() : string.Empty));
            GUILayout.Label(_admin.FlagsPlayer + ". A flag is a yes-or-no mark ALIVE keeps for each player: quests and conversations give and take them and read them to decide what happens. The browser editor's Story memory page shows where each one is set and read.", aside);
            foreach (string line in _admin.FlagLines) RuneSkin.Line(line, RuneSkin.Tone(line));
            GUILayout.BeginHorizontal();
            GUILayout.Label("Find", GUILayout.Width(50f));
            _flagFind = GUILayout.TextField(_flagFind ?? string.Empty, 64, GUILayout.Width(240f));
            if (GUILayout.Button("⟳ Read again", GUILayout.Width(120f))) _admin.ShowFlags(_admin.FlagsPlayer);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            if (_admin.FlagsTotal < 0) GUILayout.Label("Asking the server…", aside);
            else if (_admin.FlagsTotal == 0) GUILayout.Label(who + " holds no ALIVE flags.", aside);
            // The search is trimmed and matched anywhere in the full name, prefix included,
            // ignoring case; the flag equal to LitFlag sorts first, and the rest keep the server's
            // order, since OrderBy is stable.
            string find = (_flagFind ?? string.Empty).Trim();
            List<PlayerFlagItem> shown = _admin.PlayerFlags
                .Where(f => find.Length == 0 || f.Flag.Contains(find, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => string.Equals(f.Flag, _admin.LitFlag, StringComparison.Ordinal) ? 0 : 1)
                .ToList();
            // Said only when there are flags but the search hides them all.
            if (find.Length > 0 && shown.Count == 0 && _admin.FlagsTotal > 0) GUILayout.Label("None of their flags is called that.", aside);
            foreach (PlayerFlagItem flag in shown)
            {
                GUILayout.BeginHorizontal();
                // The alive:flag/ prefix is cut for display only; Clear sends the full name.
                string tail = flag.Flag.StartsWith("alive:flag/", StringComparison.Ordinal) ? flag.Flag.Substring("alive:flag/".Length) : flag.Flag;
                bool shownInLevel = string.Equals(flag.Flag, _admin.LitFlag, StringComparison.Ordinal);
                var colour = GUI.contentColor;
                // The LitFlag row is drawn in amber with a dot, and the content colour goes back
                // right after.
                if (shownInLevel) GUI.contentColor = RuneSkin.Amber;
                GUILayout.Label(shownInLevel ? "● " + tail : tail, GUILayout.Width(300f));
                GUI.contentColor = colour;
                GUILayout.Label("set " + Ago(flag.SetUnixMs), GUILayout.Width(120f));
                if (GUILayout.Button("Clear", GUILayout.Width(70f))) _admin.ClearFlags(flag.Flag);
                GUILayout.EndHorizontal();
            }
            // When the total is above the rows received, the rest are counted: a total of 120 with
            // 100 rows reads …and 20 more.
            if (_admin.FlagsTotal > _admin.PlayerFlags.Count)
                GUILayout.Label("…and " + (_admin.FlagsTotal - _admin.PlayerFlags.Count) + " more, oldest first, not shown.", aside);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Give a flag", GUILayout.Width(110f));
            // An indexed name box; its suggestions are drawn under the row, after the Give button,
            // by NameSuggestions with the same control name.
            _giveFlag = NameBox(FlagBox, _giveFlag);
            // Give needs a non-blank name and a total already read; GUI.enabled is set back to
            // true afterwards, not to an earlier value.
            GUI.enabled = _giveFlag.Trim().Length > 0 && _admin.FlagsTotal >= 0;
            if (GUILayout.Button("Give", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.Width(70f))) _admin.GiveFlag(_giveFlag);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            NameSuggestions(FlagBox, _giveFlag, _admin.KnownFlags, "alive:flag/", "flags", v => _giveFlag = v);
            GUILayout.Space(6f);
            GUILayout.Label("Counters: numbers ALIVE keeps for each player, which quests and conversations add to and compare.", aside);
            foreach (PlayerCounterItem counter in _admin.PlayerCounters)
            {
                GUILayout.BeginHorizontal();
                string tail = counter.Counter.StartsWith("alive:counter/", StringComparison.Ordinal) ? counter.Counter.Substring("alive:counter/".Length) : counter.Counter;
                GUILayout.Label(tail, GUILayout.Width(300f));
                GUILayout.Label(counter.Value.ToString(CultureInfo.InvariantCulture), GUILayout.Width(120f));
                // Loads the counter into the Set row with its prefix cut, so changing it means
                // editing the value and pressing Set.
                if (GUILayout.Button("Change…", GUILayout.Width(80f))) { _counterName = tail; _counterValue = counter.Value.ToString(CultureInfo.InvariantCulture); }
                GUILayout.EndHorizontal();
            }
            if (_admin.FlagsTotal >= 0 && _admin.PlayerCounters.Count == 0) GUILayout.Label(who + " holds no ALIVE counters.", aside);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Set a counter", GUILayout.Width(110f));
            _counterName = NameBox(CounterBox, _counterName);
            GUILayout.Label("to", GUILayout.Width(20f));
            _counterValue = GUILayout.TextField(_counterValue, 12, GUILayout.Width(90f));
            // After trimming, only an optional sign and digits parse: 3 and -1 pass, while 2.5,
            // 1,000 and a lone + do not; the box itself holds at most 12 characters.
            bool numbered = long.TryParse(_counterValue.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long setTo);
            GUI.enabled = _counterName.Trim().Length > 0 && numbered && _admin.FlagsTotal >= 0;
            if (GUILayout.Button("Set", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.Width(70f))) _admin.SetCounter(_counterName, setTo);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            // The hint shows only for a non-empty value that is not a whole number.
            if (_counterValue.Trim().Length > 0 && !numbered) GUILayout.Label("A counter is a whole number, such as 3 or -1. 0 takes it away.", aside);
            NameSuggestions(CounterBox, _counterName, _admin.KnownCounters, "alive:counter/", "counters", v => _counterName = v);
            GUILayout.BeginHorizontal();
            GUI.enabled = _admin.FlagsTotal > 0;
            // The button opens and closes the confirmation below; it needs at least one flag.
            if (GUILayout.Button("Clear all…", GUILayout.Width(110f))) _confirmClearAll = !_confirmClearAll;
            GUI.enabled = true;
            if (GUILayout.Button("Read again", GUILayout.Width(100f))) _admin.ShowFlags(_admin.FlagsPlayer);
            // Closing the panel also drops a pending Clear all.
            if (GUILayout.Button("Close", GUILayout.Width(70f))) { _confirmClearAll = false; _admin.HideFlags(); }
            GUILayout.EndHorizontal();
            if (_confirmClearAll && _admin.FlagsTotal > 0)
            {
                RuneSkin.Line("Clear all " + _admin.FlagsTotal + " flags " + who + " holds? Quests and conversations that read them will treat " + who + " as if they never had them.", RuneSkin.Amber);
                GUILayout.BeginHorizontal();
                // An empty name asks to clear every flag the player holds.
                if (GUILayout.Button("Clear them all", GUILayout.Width(140f))) { _confirmClearAll = false; _admin.ClearFlags(string.Empty); }
                if (GUILayout.Button("Cancel", GUILayout.Width(80f))) _confirmClearAll = false;
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Whether the Clear all confirmation is open for the player whose flags are shown.
        /// </summary>
        bool _confirmClearAll;

        /// <summary>A name box the admin types an indexed name into, with a button that opens the list of
        /// such names the server knows, from which a chosen one is written in.</summary>
        string NameBox(string control, string value)
        {
            // A row chosen earlier: written in at this layout pass.
            if (Event.current.type == EventType.Layout && _pendingName.Control == control)
            {
                // Choose queued this name; writing it in at layout means layout and the events
                // after it draw the same text.
                value = _pendingName.Name;
                _pendingName = (string.Empty, string.Empty);
                // The suggestions close once a name has been filled in.
                _activeNameBox = string.Empty;
                // Focus leaves the box so that a focused text field does not keep showing its own
                // edited text over the new value.
                if (GUI.GetNameOfFocusedControl() == control) GUIUtility.keyboardControl = 0;
            }
            // The name lets focus be checked against this very box below.
            GUI.SetNextControlName(control);
            string typed = GUILayout.TextField(value, 128, GUILayout.Width(280f));
            // The suggestions open once the admin types in the box, checked at each layout pass.
            if (Event.current.type == EventType.Layout && GUI.GetNameOfFocusedControl() == control
                && !string.Equals(typed, _lastTyped, StringComparison.Ordinal)) _activeNameBox = control;
            // Remembered only while this box has focus; otherwise the last text seen stays as it
            // was.
            if (Event.current.type == EventType.Layout) _lastTyped = GUI.GetNameOfFocusedControl() == control ? typed : _lastTyped;
            bool open = _openNameList == control;
            // Flips this box's full list; opening it takes the list away from the other box.
            if (GUILayout.Button(open ? "Hide list" : "List", GUILayout.Width(72f)))
                _openNameList = open ? string.Empty : control;
            return typed;
        }

        /// <summary>The suggestions beside an indexed name box. The rows are worked out at each layout pass
        /// and kept, so the events that follow it lay out and hit-test the same buttons.</summary>
        void NameSuggestions(string control, string value, IReadOnlyList<string> known, string prefix, string what, Action<string> chosen)
        {
            // Rows are worked out only at layout and reused by the events after it, so a list
            // changing between layout and repaint cannot mismatch IMGUI's layout groups.
            if (Event.current.type == EventType.Layout)
                _nameRows[control] = NameRows.Of(control == _openNameList, control == _activeNameBox, value, known, prefix);

            NameRows rows;
            // Nothing is drawn until a layout pass has made rows, or while the rows say to hide.
            if (!_nameRows.TryGetValue(control, out rows) || !rows.Shown) return;
            var style = RuneSkin.Or(RuneSkin.Row, GUI.skin.button);
            var aside = RuneSkin.Or(RuneSkin.Aside, GUI.skin.label);
            GUILayout.BeginHorizontal();
            // Lined up under the text box, past the 110-wide row label.
            GUILayout.Space(110f);
            // 306 wide for the scrolling full list, 280 for the typing strip, the width of the box
            // itself.
            GUILayout.BeginVertical(GUILayout.Width(rows.Open ? 306f : 280f));
            if (rows.Open && rows.Names.Count == 0)
            {
                // With the list open but no rows, the message tells a server that knows none apart
                // from a filter that matched none.
                GUILayout.Label(rows.Known == 0
                    ? "The server knows no " + what + " yet: none is set or read by its quests and conversations, and no player holds one."
                    : "None of the " + what + " the server knows has that in its name.", aside);
            }
            else if (rows.Open)
            {
                // As tall as its rows, up to 220: 3 names give 86, while 9 would need 242 and get
                // 220 with scrolling.
                _nameListScroll = GUILayout.BeginScrollView(_nameListScroll,
                    GUILayout.Height(Mathf.Min(220f, 26f * rows.Names.Count + 8f)));
                foreach (string name in rows.Names)
                    if (GUILayout.Button(name, style)) Choose(control, name, chosen);
                GUILayout.EndScrollView();
            }
            else
            {
                foreach (string name in rows.Names)
                    if (GUILayout.Button(name, style)) Choose(control, name, chosen);
                // The typing strip shows some rows and counts the rest; More is the number
                // NameRows left out.
                if (rows.More > 0)
                    GUILayout.Label("…and " + rows.More + " more: type more, or open the list.", aside);
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        void Choose(string control, string name, Action<string> chosen)
        {
            // The caller's field is set at once, and the same name is queued for NameBox to write
            // in at the next layout; both strips close.
            chosen(name);
            _pendingName = (control, name);
            _openNameList = string.Empty;
            _activeNameBox = string.Empty;
        }

        void DrawQuests()
        {
            GUILayout.BeginHorizontal();
            // A blank QuestPlayer means the list covers every player.
            GUILayout.Label(_admin.QuestPlayer.Length == 0 ? "Every player" : ("Player " + _admin.QuestPlayer), GUILayout.Width(260f));
            bool openOnly = GUILayout.Toggle(_openOnly, "Only unfinished");
            // Changing the filter reloads at once, for the same player.
            if (openOnly != _openOnly) { _openOnly = openOnly; _admin.RefreshQuests(_admin.QuestPlayer, _openOnly); }
            // Refresh reloads whichever list is up: the waiting list or the quests.
            if (GUILayout.Button("Refresh", GUILayout.Width(80f))) { if (_admin.ShowingWaiting) _admin.RefreshWaiting(); else _admin.RefreshQuests(_admin.QuestPlayer, _openOnly); }
            if (_admin.QuestPlayer.Length > 0 && GUILayout.Button("All players", GUILayout.Width(90f))) _admin.RefreshQuests(string.Empty, _openOnly);
            string waitingLabel = _admin.WaitingCount > 0 ? "Waiting for me (" + _admin.WaitingCount.ToString(CultureInfo.InvariantCulture) + ")" : "Waiting for me";
            // Highlighted when something is waiting; the count comes from CountWaiting on the
            // client.
            if (GUILayout.Button(waitingLabel, _admin.WaitingCount > 0 ? RuneSkin.Or(RuneSkin.Primary, GUI.skin.button) : GUI.skin.button, GUILayout.Width(150f))) _admin.RefreshWaiting();
            GUILayout.EndHorizontal();
            TestKillsRow();
            if (_admin.ShowingWaiting)
                RuneSkin.Line("Quests with a step waiting for an admin to check it. Mark the step done when the player has done it.", RuneSkin.Amber);
            foreach (QuestInstanceRow quest in _admin.Quests)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(quest.QuestId, GUILayout.Width(230f));
                GUILayout.Label(StateName(quest.State) + " (try " + quest.Attempt + ")", GUILayout.Width(120f));
                GUILayout.Label(Progress(quest), GUILayout.Width(150f));
                // State 0 is never open; other states ask QuestStates.
                bool open = quest.State != 0 && QuestStates.IsOpen((QuestState)quest.State);
                // Clear progress, Full reset and Cancel are for open quests; a finished one offers
                // Let them retake, which sends the same full reset.
                if (open && GUILayout.Button("Clear progress", GUILayout.Width(110f))) _admin.ResetQuest(quest.InstanceId, false);
                if (GUILayout.Button(open ? "Full reset" : "Let them retake", GUILayout.Width(open ? 80f : 120f))) _admin.ResetQuest(quest.InstanceId, true);
                if (open && GUILayout.Button("Cancel", GUILayout.Width(70f))) _admin.CancelQuest(quest.InstanceId);
                if (GUILayout.Button("Take rewards", GUILayout.Width(100f))) _admin.RevokeQuest(quest.InstanceId);
                // Closes the quest to the player, or opens it to them again.
                if (GUILayout.Button("Close to player", GUILayout.Width(110f))) _admin.DenyQuest(quest.PlatformId, quest.QuestId, true);
                if (GUILayout.Button("Reopen", GUILayout.Width(70f))) _admin.DenyQuest(quest.PlatformId, quest.QuestId, false);
                // Complete… shows only for states 2, 3, 7 and 9, and Resume only for 7.
                bool checkable = quest.State == 2 || quest.State == 3 || quest.State == 7 || quest.State == 9;
                if (checkable && GUILayout.Button("Complete…", GUILayout.Width(90f))) _confirmComplete = _confirmComplete == quest.InstanceId ? 0UL : quest.InstanceId;
                if (quest.State == 7 && GUILayout.Button("Resume", GUILayout.Width(70f))) _admin.ResumeQuest(quest.InstanceId);
                // Wipe is drawn for all but clickable only by a SuperAdmin.
                GUI.enabled = _superAdmin;
                if (GUILayout.Button("Wipe…", RuneSkin.Or(RuneSkin.Danger, GUI.skin.button), GUILayout.Width(70f))) _confirmWipe = _confirmWipe == quest.InstanceId ? 0UL : quest.InstanceId;
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                // A row's own status line shows indented under it.
                if (quest.Status.Length > 0) RuneSkin.Line("      " + quest.Status, RuneSkin.Amber);
                if (_confirmWipe == quest.InstanceId)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(24f);
                    RuneSkin.Line("Wipe " + quest.QuestId + " from " + quest.PlatformId + "'s history, as if they never took it? Every attempt, its steps and the flags it uses go, and rewards it has not handed over are not handed over. What they were given stays theirs. This cannot be undone; the audit log keeps the record.", RuneSkin.Amber);
                    if (GUILayout.Button("Wipe it", RuneSkin.Or(RuneSkin.Danger, GUI.skin.button), GUILayout.Width(90f)))
                    {
                        _confirmWipe = 0UL;
                        _admin.WipeQuest(quest.InstanceId);
                    }
                    if (GUILayout.Button("Cancel", GUILayout.Width(70f))) _confirmWipe = 0UL;
                    GUILayout.EndHorizontal();
                }
                if (_confirmComplete == quest.InstanceId)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(24f);
                    RuneSkin.Line("Complete it for " + quest.PlatformId + " as if they had finished it? The rewards are paid; nothing it asked for is taken.", RuneSkin.Amber);
                    if (GUILayout.Button("Complete and pay", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.Width(140f)))
                    {
                        _confirmComplete = 0UL;
                        // An empty objective id completes the whole quest; Mark it done below
                        // sends one step's id instead.
                        _admin.CompleteQuest(quest.InstanceId, string.Empty);
                    }
                    if (GUILayout.Button("Cancel", GUILayout.Width(70f))) _confirmComplete = 0UL;
                    GUILayout.EndHorizontal();
                }
                foreach (QuestObjectiveRow objective in quest.Objectives)
                    if (objective.Manual)
                    {
                        GUILayout.BeginHorizontal();
                        GUILayout.Space(24f);
                        GUILayout.Label("Step \"" + objective.ObjectiveId + "\"" + (objective.Text.Length > 0 ? ": " + objective.Text : string.Empty), GUILayout.Width(520f));
                        // Only manual steps get this row, each with its own button that completes
                        // that step by its id.
                        if (GUILayout.Button("Mark it done", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.Width(110f))) _admin.CompleteQuest(quest.InstanceId, objective.ObjectiveId);
                        GUILayout.EndHorizontal();
                    }
            }
            // The empty message depends on which list is up.
            if (_admin.Quests.Count == 0) GUILayout.Label(_admin.ShowingWaiting ? "Nothing is waiting for you to check." : "No quest instances yet.");
        }

        /// <summary>The test mode toggle, which makes the admin's own kills, pickups and taming count for
        /// quests at once. The state is the server's, shown back after its answer.</summary>
        void TestKillsRow()
        {
            GUILayout.BeginHorizontal();
            // The box shows _admin.TestKills each frame, so a click only sends SetTestKills, and
            // the box stays changed once the client's value does.
            bool on = GUILayout.Toggle(_admin.TestKills, "Test mode: what I do counts for my quests at once, even with creatures and items I spawned", GUILayout.ExpandWidth(false));
            if (on != _admin.TestKills) _admin.SetTestKills(on);
            GUILayout.EndHorizontal();
            GUILayout.Label(_admin.TestKills
                ? "On for you until you log off: your kills, what you pick up for gathering steps, and taming count at once. Each is in the activity log (kill.test, quest.gather_test). Players beside you are checked as always."
                : "Off: you are checked like everyone else. A creature that appears right beside a player must be watched a while before its death counts, and only what was gathered in the world counts for gathering steps.",
                RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
        }

        /// <summary>Admin tools for playtesting, kept off the other pages: meet an NPC again as if for the
        /// first time, your own flags, and the server's switches.</summary>
        void DrawTestTools()
        {
            var aside = RuneSkin.Or(RuneSkin.Aside, GUI.skin.label);
            RuneSkin.Header("Meet an NPC again for the first time");
            GUILayout.Label("The NPC forgets you: how often you have spoken, the lines you heard and the answers you chose in their conversation, and the flags that conversation gives. Only you: players keep what they have.", aside);
            // NPCs from the editor's loaded lists, which the Test tools rail button reloads.
            var npcs = _admin.Editor.Listed(AliveIdKind.Npc);
            foreach (ContentListItem npc in npcs)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(npc.DisplayName.Length > 0 ? npc.DisplayName : npc.Id, GUILayout.Width(280f));
                // The story tool codes follow the buttons: 1 is Forget me with an NPC id, 2 and 3
                // give and take the admin's flag, 4 and 5 turn a server switch on and off.
                if (GUILayout.Button("Forget me", GUILayout.Width(110f))) _admin.UseStoryTool(1, npc.Id);
                GUILayout.EndHorizontal();
            }
            if (npcs.Count == 0) GUILayout.Label("(no NPCs yet, or the list is still loading)", aside);

            GUILayout.Space(8f);
            RuneSkin.Header("Your own flags");
            GUILayout.Label("Give yourself a flag, or take one away, to try a branch without playing up to it. Every flag, with what sets it and what reads it, is on the browser editor's Story memory page.", aside);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Flag", GUILayout.Width(60f));
            _storyFlag = GUILayout.TextField(_storyFlag, 128, GUILayout.Width(280f));
            GUI.enabled = _storyFlag.Trim().Length > 0;
            if (GUILayout.Button("Give me", GUILayout.Width(100f))) _admin.UseStoryTool(2, _storyFlag);
            if (GUILayout.Button("Take away", GUILayout.Width(100f))) _admin.UseStoryTool(3, _storyFlag);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (GUILayout.Button("See all my flags", GUILayout.Width(160f)))
            {
                // Searches for the local player's name, or nothing when there is no local player.
                string me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : string.Empty;
                _admin.PlayerQuery = me;
                // Go alone, without Guard, then the player list reloads with that search.
                Go(AdminTab.Players);
                _admin.RefreshPlayers();
            }

            GUILayout.Space(8f);
            RuneSkin.Header("Server switches");
            GUILayout.Label("One on/off for every player, read by conversations as \"Server switch is on\". Switching it changes what every player meets at once.", aside);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Switch", GUILayout.Width(60f));
            _storySwitch = GUILayout.TextField(_storySwitch, 64, GUILayout.Width(280f));
            GUI.enabled = _storySwitch.Trim().Length > 0;
            if (GUILayout.Button("On for everyone", GUILayout.Width(140f))) _admin.UseStoryTool(4, _storySwitch);
            if (GUILayout.Button("Off for everyone", GUILayout.Width(140f))) _admin.UseStoryTool(5, _storySwitch);
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.Space(8f);
            RuneSkin.Header("Kills");
            TestKillsRow();

            // What the last request said, so somebody who cannot write here is not told nothing happened.
            if (_admin.StoryLines.Count == 0) return;
            GUILayout.Space(8f);
            foreach (string line in _admin.StoryLines) RuneSkin.Line(line, RuneSkin.Moss);
        }

        void DrawNpcs()
        {
            RuneSkin.Header("Place an NPC");
            GUILayout.Label("Place here puts the NPC where you stand, facing you. Place… lets you aim: the NPC follows where you look, the wheel turns it, a click puts it down, right-click stops. The server takes any spot within 30 m of you.",
                RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            GUILayout.BeginHorizontal();
            GUILayout.Label("Spot label", GUILayout.Width(80f));
            _npcLabel = GUILayout.TextField(_npcLabel ?? string.Empty, 64, GUILayout.Width(220f));
            GUILayout.FlexibleSpace();
            // Needs a SuperAdmin and a host that can give the tool; the answer is kept for the
            // line below.
            GUI.enabled = _superAdmin && GiveHammer != null;
            if (GUILayout.Button("Get the Admin Tool", GUILayout.Width(170f))) _hammerNote = GiveHammer();
            GUI.enabled = true;
            if (GUILayout.Button("Refresh", GUILayout.Width(80f))) _admin.RefreshNpcs();
            GUILayout.EndHorizontal();
            if (_hammerNote.Length > 0)
                RuneSkin.Line(_hammerNote, _hammerNote.StartsWith("The ALIVE Admin Tool is in", StringComparison.Ordinal) ? RuneSkin.Moss : RuneSkin.Steel);
            // Where a confirmation for deleting an NPC (from the NPC creator's page or from its row below)
            // opens; the answer from the server follows there.
            _shops.DrawDeleteBox();
            // A finished deletion's message shows while no other deletion is being asked about.
            if (_admin.Editor.DeleteId.Length == 0 && _admin.Editor.Status.StartsWith("Deleted", StringComparison.Ordinal))
                RuneSkin.Line(_admin.Editor.Status, RuneSkin.Moss);

            foreach (string npcId in _admin.Placeable)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(NpcName(npcId), GUILayout.Width(160f));
                GUILayout.Label(npcId, GUILayout.Width(200f));
                // Place here sends the spot label with it; Place… hands over to the host's aiming
                // tool, when there is one.
                if (GUILayout.Button("Place here", GUILayout.Width(100f))) _admin.PlaceNpc(npcId, _npcLabel ?? string.Empty);
                if (GUILayout.Button("Place…", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.Width(80f)) && PlaceWithTool != null) PlaceWithTool(npcId, _npcLabel ?? string.Empty);
                if (GUILayout.Button("Edit", GUILayout.Width(60f))) EditNpc(npcId);
                // Delete needs the editor's list entry, whose version goes with the request, and
                // an idle editor.
                ContentListItem listed = Listed(npcId);
                GUI.enabled = listed != null && !_admin.Editor.Busy;
                if (GUILayout.Button("Delete…", RuneSkin.Or(RuneSkin.Danger, GUI.skin.button), GUILayout.Width(80f))
                    && listed != null) _admin.Editor.AskDelete(listed.Id, listed.Version, NpcName(npcId));
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            if (_admin.Placeable.Count == 0) GUILayout.Label("The loaded content has no NPCs to place.");

            RuneSkin.Header("In the world");
            foreach (NpcPlacementRow row in _admin.Placements)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label((row.Enabled ? "● " : "○ ") + row.Name, GUILayout.Width(160f));
                GUILayout.Label(row.Label.Length == 0 ? "-" : row.Label, GUILayout.Width(150f));
                // Centimetres shown as whole metres.
                GUILayout.Label(Metres(row.XCm) + ", " + Metres(row.YCm) + ", " + Metres(row.ZCm), GUILayout.Width(170f));
                GUILayout.Label("placed " + Ago(row.PlacedUnixMs), GUILayout.Width(110f));
                if (GUILayout.Button("Teleport to NPC", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.Width(130f))) _admin.GoToNpc(row.PlacementId);
                // Move… hands the placement and NPC ids to the host's aiming tool, when there is
                // one.
                if (GUILayout.Button("Move…", GUILayout.Width(70f)) && MoveWithTool != null) MoveWithTool(row.PlacementId, row.NpcId);
                if (GUILayout.Button("Remove from world", GUILayout.Width(140f))) _admin.RemoveNpc(row.PlacementId);
                if (GUILayout.Button("Edit", GUILayout.Width(60f))) EditNpc(row.NpcId);
                GUILayout.EndHorizontal();
            }
            if (_admin.Placements.Count == 0) GUILayout.Label("No NPC has been placed yet.");
        }

        // ───────── spawners, spawning and the live count ─────────

        string _npcLabel = string.Empty;
        /// <summary>
        /// The spot label sent with every spawner placed from this page, blank by default.
        /// </summary>
        string _spawnerLabel = string.Empty;

        void DrawCreatures()
        {
            GUILayout.Label("Creatures and spawners are made in the browser editor on the server machine and published there. Here you try them and place them.",
                RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            GUILayout.BeginHorizontal();
            GUI.enabled = _superAdmin && GiveHammer != null;
            if (GUILayout.Button("Get the Admin Tool", GUILayout.Width(170f))) _hammerNote = GiveHammer();
            GUI.enabled = true;
            if (GUILayout.Button("Refresh", GUILayout.Width(80f))) _admin.RefreshCreatures();
            GUILayout.FlexibleSpace();
            // Counts of ALIVE creatures alive, the limit, and those the admin spawned, as the
            // client last heard them.
            GUILayout.Label(_admin.CreaturesAlive + " of at most " + _admin.CreatureLimit + " ALIVE creatures alive · " + _admin.CreaturesMine + " spawned by you",
                GUILayout.ExpandWidth(false));
            GUILayout.EndHorizontal();
            if (_hammerNote.Length > 0)
                RuneSkin.Line(_hammerNote, _hammerNote.StartsWith("The ALIVE Admin Tool is in", StringComparison.Ordinal) ? RuneSkin.Moss : RuneSkin.Steel);
            // Shown only once the creature list is known, so it does not appear while the server
            // is still being asked.
            if (!_admin.CllcOnServer && _admin.CreaturesKnown)
                GUILayout.Label("Creature Level & Loot Control is not on this server: creatures' settings for it are skipped.",
                    RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));

            RuneSkin.Header("Creatures");
            GUILayout.Label("Spawn with the Admin Tool: aim, click for one, Shift+click for five, right-click to stop. A creature you spawn gives no loot, kill credit or world key, unless your test mode is on (Test tools).",
                RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            foreach (CreatureRow row in _admin.CreatureRows)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(row.Name, GUILayout.Width(180f));
                // Level 1 shows no stars, and each level above adds one, up to nine: level 4 reads
                // ★★★.
                GUILayout.Label(row.Base + (row.Level > 1 ? " " + new string('★', Math.Min(9, row.Level - 1)) : string.Empty)
                    + (row.Boss ? " · boss" : string.Empty), GUILayout.Width(200f));
                GUILayout.Label(row.Alive + " alive", GUILayout.Width(70f));
                GUI.enabled = _superAdmin && SpawnWithTool != null;
                if (GUILayout.Button("Spawn with the Admin Tool", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.Width(190f)))
                {
                    // The tool is handed over first when the admin does not hold it, then aiming
                    // starts.
                    if (NpcHammer.Held() == null && GiveHammer != null) _hammerNote = GiveHammer();
                    SpawnWithTool(row.Id);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            if (_admin.CreatureRows.Count == 0) GUILayout.Label(_admin.CreaturesKnown
                ? "No creatures yet: make one in the browser editor and publish it."
                : "Asking the server…");

            GUILayout.BeginHorizontal();
            // Removing the admin's own creatures needs no confirmation; removing every one takes
            // two clicks below.
            if (GUILayout.Button("Remove the ones I spawned", GUILayout.Width(220f))) _admin.ClearCreatures(CreatureClearScope.MineOnly, 0UL);
            GUI.enabled = _superAdmin;
            // The first click only opens the Yes and Cancel pair; both of them close it again.
            if (!_confirmRemoveCreatures)
            {
                if (GUILayout.Button("Remove every ALIVE creature…", RuneSkin.Or(RuneSkin.Danger, GUI.skin.button), GUILayout.Width(240f)))
                    _confirmRemoveCreatures = true;
            }
            else
            {
                if (GUILayout.Button("Yes, remove them all", RuneSkin.Or(RuneSkin.Danger, GUI.skin.button), GUILayout.Width(180f)))
                { _confirmRemoveCreatures = false; _admin.ClearCreatures(CreatureClearScope.EveryAlive, 0UL); }
                if (GUILayout.Button("Cancel", GUILayout.Width(80f))) _confirmRemoveCreatures = false;
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            RuneSkin.Header("Spawn points and altars");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Spot label", GUILayout.Width(80f));
            _spawnerLabel = GUILayout.TextField(_spawnerLabel ?? string.Empty, 64, GUILayout.Width(220f));
            GUILayout.EndHorizontal();
            foreach (SpawnerRow row in _admin.SpawnerRows)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(row.Name, GUILayout.Width(180f));
                GUILayout.Label(row.Altar ? "altar" + (row.Look.Length > 0 ? " (" + row.Look + ")" : string.Empty) : "spawn point",
                    GUILayout.Width(200f));
                if (GUILayout.Button("Place here", GUILayout.Width(100f))) _admin.PlaceSpawner(row.Id, _spawnerLabel ?? string.Empty);
                if (GUILayout.Button("Place…", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.Width(80f)) && PlaceSpawnerWithTool != null)
                    PlaceSpawnerWithTool(row.Id, _spawnerLabel ?? string.Empty);
                GUILayout.EndHorizontal();
            }
            if (_admin.SpawnerRows.Count == 0) GUILayout.Label(_admin.CreaturesKnown
                ? "No spawners yet: make one in the browser editor and publish it."
                : "Asking the server…");

            RuneSkin.Header("Placed");
            foreach (SpawnerPlacementRow row in _admin.SpawnerPlacements)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(_admin.SpawnerName(row.SpawnerId), GUILayout.Width(180f));
                GUILayout.Label(row.Label.Length == 0 ? "-" : row.Label, GUILayout.Width(120f));
                GUILayout.Label(Metres(row.Spot.XCm) + ", " + Metres(row.Spot.YCm) + ", " + Metres(row.Spot.ZCm), GUILayout.Width(150f));
                GUILayout.Label(row.Alive + " alive", GUILayout.Width(70f));
                GUI.enabled = _superAdmin && _admin.TeleportTo != null;
                // Centimetres and centi-degrees become metres and degrees: 12345 cm is 123.45 m.
                if (GUILayout.Button("Teleport to", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.Width(100f)))
                    _admin.TeleportTo(row.Spot.XCm / 100.0, row.Spot.YCm / 100.0, row.Spot.ZCm / 100.0, row.Spot.FacingCentiDeg / 100.0);
                GUI.enabled = true;
                if (GUILayout.Button("Move…", GUILayout.Width(70f)) && MoveSpawnerWithTool != null) MoveSpawnerWithTool(row.PlacementId, row.SpawnerId);
                if (GUILayout.Button("Remove from world", GUILayout.Width(140f))) _admin.RemoveSpawner(row.PlacementId);
                // Shown only when that spawner has creatures alive.
                if (row.Alive > 0 && GUILayout.Button("Remove its creatures", GUILayout.Width(160f))) _admin.ClearCreatures(CreatureClearScope.OneSpawner, row.PlacementId);
                GUILayout.EndHorizontal();
            }
            if (_admin.SpawnerPlacements.Count == 0) GUILayout.Label("No spawner has been placed yet.");
        }

        /// <summary>Taking the pictures for the browser editor, and why they are being taken.</summary>
        void PicturesSection()
        {
            var run = _admin.Pictures;
            // The request banner shows while no run is going; both its buttons clear it.
            if (_picturesAsked.Length > 0 && !run.Busy)
            {
                RuneSkin.Line(_picturesAsked, RuneSkin.Amber);
                GUILayout.BeginHorizontal();
                GUI.enabled = _superAdmin;
                if (GUILayout.Button("Take pictures", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.Width(160f)))
                { _picturesAsked = string.Empty; run.Start(); }
                GUI.enabled = true;
                if (GUILayout.Button("Not now", GUILayout.Width(100f))) _picturesAsked = string.Empty;
                GUILayout.EndHorizontal();
                GUILayout.Space(8f);
            }

            GUILayout.Label("The browser editor on the server machine shows a picture of each creature, item, building piece and object. The server has no graphics, so your game takes them and sends them. It takes a few minutes; you can keep playing.",
                RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));

            // The kind choices are locked while a run is going.
            GUI.enabled = !run.Busy;
            GUILayout.BeginHorizontal();
            run.Creatures = GUILayout.Toggle(run.Creatures, "Creatures & characters", GUILayout.ExpandWidth(false));
            run.Items = GUILayout.Toggle(run.Items, "Items", GUILayout.ExpandWidth(false));
            run.Pieces = GUILayout.Toggle(run.Pieces, "Building pieces", GUILayout.ExpandWidth(false));
            run.Objects = GUILayout.Toggle(run.Objects, "Objects", GUILayout.ExpandWidth(false));
            run.RetakeAll = GUILayout.Toggle(run.RetakeAll, "Take again the ones the server has", GUILayout.ExpandWidth(false));
            GUILayout.EndHorizontal();
            GUI.enabled = true;

            GUILayout.BeginHorizontal();
            if (run.Busy)
            {
                if (GUILayout.Button("Stop", RuneSkin.Or(RuneSkin.Danger, GUI.skin.button), GUILayout.Width(120f))) run.Stop();
            }
            else
            {
                // Starting needs a SuperAdmin and at least one kind.
                GUI.enabled = _superAdmin && (run.Creatures || run.Items || run.Pieces || run.Objects);
                if (GUILayout.Button("Take pictures", RuneSkin.Or(RuneSkin.Primary, GUI.skin.button), GUILayout.Width(160f))) run.Start();
                GUI.enabled = true;
            }
            GUILayout.EndHorizontal();

            // Refused shows in rust, Done in moss, any other stage in steel.
            Color tone = run.Stage == PictureStage.Refused ? RuneSkin.Rust : run.Stage == PictureStage.Done ? RuneSkin.Moss : RuneSkin.Steel;
            // A non-SuperAdmin sees why nothing can be sent, unless a run is already going.
            RuneSkin.Line(_superAdmin || run.Busy ? run.Line : "Only a SuperAdmin from the server's admin list can send pictures.", tone);
        }

        void EditNpc(string npcId)
        {
            // Guarded like a tab change; once allowed, it shows the NPC creator and opens the NPC
            // there.
            Guard("Opening " + NpcName(npcId), () => { Go(AdminTab.Creator); _shops.Page = EditorPage.Npcs; _shops.Edit(npcId); });
        }

        /// <summary>The editor's list entry for an NPC, with the version its deletion must quote.</summary>
        ContentListItem Listed(string npcId)
        {
            // A straight scan of the editor's NPC list; null when the NPC is not in it, which
            // leaves Delete disabled.
            foreach (var item in _admin.Editor.Listed(AliveIdKind.Npc))
                if (string.Equals(item.Id, npcId, StringComparison.Ordinal)) return item;
            return null;
        }

        string NpcName(string npcId)
        {
            foreach (var item in _admin.Editor.Listed(AliveIdKind.Npc))
                if (string.Equals(item.Id, npcId, StringComparison.Ordinal) && item.DisplayName.Length > 0) return item.DisplayName;
            // The display name when the list has one, else the id with its alive:npc/ prefix cut.
            return npcId.StartsWith("alive:npc/", StringComparison.Ordinal) ? npcId.Substring("alive:npc/".Length) : npcId;
        }

        /// <summary>
        /// Integer division toward zero: 250 cm reads 2, -150 reads -1.
        /// </summary>
        static string Metres(long cm) => (cm / 100).ToString(CultureInfo.InvariantCulture);

        void DrawLog()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Show the last", GUILayout.Width(95f));
            foreach (int size in LogSizes)
            {
                bool chosen = _admin.LogLimit == size;
                // A click changes the toggle's result; clicking the chosen size sets it again and
                // reloads as well.
                if (GUILayout.Toggle(chosen, size.ToString(CultureInfo.InvariantCulture), GUI.skin.button, GUILayout.Width(44f)) != chosen)
                { _admin.LogLimit = size; _admin.RefreshLog(_logCategories); }
            }
            if (GUILayout.Button("⟳", GUILayout.Width(34f))) _admin.RefreshLog(_logCategories);
            GUILayout.Space(12f);
            // Category bits for each filter, 0 for everything, sent as given.
            LogFilter("Everything", 0u, 90f);
            LogFilter("Admin", 32u, 70f);
            LogFilter("Quests", 4u, 70f);
            LogFilter("Shops", 2u, 64f);
            LogFilter("Economy", 16u, 80f);
            LogFilter("Security", 64u, 80f);
            GUILayout.EndHorizontal();
            // Times are server time, labelled with its UTC offset.
            string zone = ActivityWords.Zone(_admin.ServerUtcOffsetMinutes);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Server time (" + zone + ")", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label), GUILayout.Width(150f));
            GUILayout.Label("What", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label), GUILayout.Width(190f));
            GUILayout.Label("Who", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label), GUILayout.Width(150f));
            GUILayout.Label("About", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label), GUILayout.Width(200f));
            GUILayout.Label("Detail — click a row for more", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            GUILayout.EndHorizontal();
            foreach (LogSearchItem row in _admin.Log)
            {
                bool chosen = ReferenceEquals(row, _detail);
                // The row's layout draws only time and title; the other columns are placed over
                // its rect afterwards, at fixed offsets matching the header widths.
                GUILayout.BeginHorizontal(RuneSkin.Or(chosen ? RuneSkin.RowOn : RuneSkin.Row, GUI.skin.box));
                GUILayout.Label(ActivityWords.ServerTime(row.AtUnixMs, _admin.ServerUtcOffsetMinutes, false), GUILayout.Width(146f));
                RuneSkin.Line(ActivityWords.Title(row.Event), row.Severity >= 2 ? RuneSkin.Rust : row.Severity == 1 ? RuneSkin.Amber : RuneSkin.Parchment);
                GUILayout.Space(0f);
                GUILayout.EndHorizontal();
                Rect rect = GUILayoutUtility.GetLastRect();
                // Who at 346, About at 496, Detail from 696 to the row's end, at least 60 wide.
                GUI.Label(new Rect(rect.x + 346f, rect.y + 2f, 146f, rect.height), Who(row));
                GUI.Label(new Rect(rect.x + 496f, rect.y + 2f, 196f, rect.height), Clip(row.SubjectId, 30));
                // The detail text when the outcome is 0, otherwise the outcome's explanation.
                GUI.Label(new Rect(rect.x + 696f, rect.y + 2f, System.Math.Max(60f, rect.width - 700f), rect.height), Clip(row.Outcome == 0 ? row.Detail : AdminClient.Explain(row.Outcome), 70));
                // An invisible button over the whole row opens its details, or closes them when
                // that row is already shown.
                if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
                {
                    _detail = chosen ? null : row;
                    _detailScroll = Vector2.zero;
                }
            }
            // Shown when the client holds no rows for this filter and size.
            if (_admin.Log.Count == 0) GUILayout.Label("Nothing yet. Events from the last 31 days show here.");
        }

        /// <summary>
        /// Name first, then platform id, then a dash.
        /// </summary>
        static string Who(LogSearchItem row)
            => row.PlayerName.Length > 0 ? row.PlayerName : row.PlatformId.Length > 0 ? row.PlatformId : "-";

        /// <summary>
        /// At most the given number of characters, the last an ellipsis: a 35-character id clipped
        /// to 30 becomes 29 characters and …; null or empty prints a dash.
        /// </summary>
        static string Clip(string text, int most)
            => string.IsNullOrEmpty(text) ? "-" : text.Length <= most ? text : text.Substring(0, most - 1) + "…";

        /// <summary>Everything on its own line, in the accent, for reading without the row's columns in the way.</summary>
        void DrawDetail(int id)
        {
            LogSearchItem row = _detail;
            var rune = RuneSkin.Current;
            var defined = GUI.skin;
            if (rune != null) GUI.skin = rune;
            try
            {
                // With no row, the body draws nothing.
                if (row == null) return;
                // The ✕ sits 42 in from the window's right edge, in its own coordinates.
                if (GUI.Button(new Rect(_detailRect.width - 42, 7, 30, 22), "✕")) { _detail = null; return; }
                _detailScroll = GUILayout.BeginScrollView(_detailScroll);
                GUILayout.Label(ActivityWords.Title(row.Event), RuneSkin.Or(RuneSkin.Title, GUI.skin.label));
                string meaning = ActivityWords.Meaning(row.Event);
                if (meaning.Length > 0) GUILayout.Label(meaning, Wrapped(RuneSkin.Or(RuneSkin.Aside, GUI.skin.label)));
                GUILayout.Space(6f);
                Field("When", ActivityWords.ServerTime(row.AtUnixMs, _admin.ServerUtcOffsetMinutes, true) + "  (server time, " + ActivityWords.Zone(_admin.ServerUtcOffsetMinutes) + ") · " + Ago(row.AtUnixMs));
                Field("Kind", ActivityWords.Category(row.Category) + " · " + ActivityWords.Severity(row.Severity));
                Field("Outcome", row.Outcome == 0 ? "Went through" : AdminClient.Explain(row.Outcome) + " (code " + row.Outcome.ToString(CultureInfo.InvariantCulture) + ")");
                if (row.PlatformId.Length > 0)
                {
                    Field("Player", (row.PlayerName.Length > 0 ? row.PlayerName + "  ·  " : string.Empty) + row.PlatformId);
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(110f);
                    if (GUILayout.Button("Their quests", GUILayout.ExpandWidth(false)))
                    {
                        // The id is captured in who, so the guarded step carries its own copy even
                        // if the detail closes first.
                        string who = row.PlatformId;
                        Guard("Going to their quests", () => { Go(AdminTab.Quests); _admin.RefreshQuests(who, _openOnly); });
                    }
                    GUILayout.EndHorizontal();
                }
                if (row.Event.Length > 0) Field("Event", row.Event);
                if (row.SubjectId.Length > 0) Field("About", row.SubjectId + (row.SubjectSub.Length > 0 ? "  ·  " + row.SubjectSub : string.Empty));
                if (row.HasPosition) Field("Where", "x " + row.PosX.ToString(CultureInfo.InvariantCulture) + ", z " + row.PosZ.ToString(CultureInfo.InvariantCulture));
                if (row.Detail.Length > 0)
                {
                    GUILayout.Label("Detail", RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
                    GUILayout.Label(row.Detail, Wrapped(GUI.skin.label));
                }
                Field("Reference", row.CorrelationId.Length > 0 ? row.CorrelationId : "(none)");
                Field("Row", "#" + row.EventId.ToString(CultureInfo.InvariantCulture));
                GUILayout.EndScrollView();
                GUILayout.BeginHorizontal();
                // Puts the Describe text on the system clipboard.
                if (GUILayout.Button("Copy the details", GUILayout.ExpandWidth(false))) GUIUtility.systemCopyBuffer = Describe(row);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Close", GUILayout.Width(90f))) _detail = null;
                GUILayout.EndHorizontal();
            }
            finally { GUI.skin = defined; }
            GUI.DragWindow(new Rect(0, 0, 10000, 32));
        }

        static void Field(string label, string value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, RuneSkin.Or(RuneSkin.Aside, GUI.skin.label), GUILayout.Width(110f));
            GUILayout.Label(value, Wrapped(GUI.skin.label));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// A word-wrapping copy of the given style, made on each call.
        /// </summary>
        static GUIStyle Wrapped(GUIStyle style) => new GUIStyle(style) { wordWrap = true };

        /// <summary>
        /// Plain-text lines for the clipboard, one field to a line; empty fields keep their label
        /// with nothing after it.
        /// </summary>
        string Describe(LogSearchItem row)
            => string.Join("\n", ActivityWords.Title(row.Event) + " (" + row.Event + ")", "When: " + ActivityWords.ServerTime(row.AtUnixMs, _admin.ServerUtcOffsetMinutes, true) + " " + ActivityWords.Zone(_admin.ServerUtcOffsetMinutes),
                "Kind: " + ActivityWords.Category(row.Category) + ", " + ActivityWords.Severity(row.Severity),
                "Outcome: " + (row.Outcome == 0 ? "went through" : AdminClient.Explain(row.Outcome)),
                "Player: " + row.PlayerName + " " + row.PlatformId,
                "About: " + row.SubjectId + " " + row.SubjectSub,
                "Where: " + (row.HasPosition ? row.PosX.ToString(CultureInfo.InvariantCulture) + ", " + row.PosZ.ToString(CultureInfo.InvariantCulture) : "-"),
                "Detail: " + row.Detail,
                "Reference: " + row.CorrelationId + "  row #" + row.EventId.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// A click changes the toggle's result: the filter is set and the log reloaded, and
        /// clicking the chosen one again reloads too.
        /// </summary>
        void LogFilter(string label, uint categories, float width)
        {
            bool chosen = _logCategories == categories;
            if (GUILayout.Toggle(chosen, label, GUI.skin.button, GUILayout.Width(width)) == chosen) return;
            _logCategories = categories;
            _admin.RefreshLog(categories);
        }

        /// <summary>
        /// One step shows its count, as 3/5; several show how many are done, as 2/3 objectives.
        /// </summary>
        static string Progress(QuestInstanceRow quest)
        {
            if (quest.Objectives.Count == 0) return "no objectives";
            int done = 0;
            foreach (QuestObjectiveRow o in quest.Objectives) if (o.Done) done++;
            var only = quest.Objectives[0];
            return quest.Objectives.Count == 1
                ? only.Current.ToString(CultureInfo.InvariantCulture) + "/" + only.Required.ToString(CultureInfo.InvariantCulture)
                : done + "/" + quest.Objectives.Count + " objectives";
        }

        /// <summary>
        /// 0, and any value QuestState does not define, read as not offered.
        /// </summary>
        static string StateName(byte state)
            => state == 0 || !Enum.IsDefined(typeof(QuestState), (int)state) ? "not offered" : QuestStates.Name((QuestState)state);

        /// <summary>
        /// Whole units, rounded down: 90 seconds is 1m ago and 5,400 seconds 1h ago; 0 reads never.
        /// </summary>
        static string Ago(ulong atUnixMs)
        {
            if (atUnixMs == 0) return "never";
            long seconds = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)atUnixMs) / 1000;
            if (seconds < 60) return seconds + "s ago";
            if (seconds < 3600) return (seconds / 60) + "m ago";
            if (seconds < 86400) return (seconds / 3600) + "h ago";
            return (seconds / 86400) + "d ago";
        }

        // ───────── the debug log: the server's, and this game's own ─────────

        float _openedAt = -1f;          // when the key last opened it, for the slow-open log line
        bool _drawnSinceOpened = true;  //   ...and whether it was ever drawn since
        string _flagFind = string.Empty;   // filters the flags list being read, by name

        /// <summary>The areas chosen for the server's log, read back from the server once while it is on.</summary>
        DebugArea _serverAreas = (DebugArea)127;
        /// <summary>
        /// Set once the server's areas are copied in while its log is on; the Turn it off button
        /// clears it, so a later on reads them back.
        /// </summary>
        bool _serverAreasRead;
        /// <summary>
        /// The note for the server's log, cleared once it is sent.
        /// </summary>
        string _serverNote = string.Empty;

        /// <summary>The areas about to be recorded on this game, and the result of the last attempt.</summary>
        DebugArea _gameAreas = (DebugArea)127;
        /// <summary>
        /// The note for this game's log, and the last answer to turning it on or off.
        /// </summary>
        string _gameNote = string.Empty, _gameSaid = string.Empty;

        void DrawDebug()
        {
            var aside = RuneSkin.Or(RuneSkin.Aside, GUI.skin.label);
            RuneSkin.Header("The server's debug log");
            GUILayout.Label("Everything ALIVE does on the server, with why: messages to and from games, NPCs' lines and talks, quests, creatures, places and locks, shops and money, publishing. It is written to a file on the server machine, to send and have read. It records players' names and where they are; send it only to whom you mean to. It stays on after a restart until turned off.",
                aside);
            var log = _admin.ServerDebug;
            // No answer yet: says a question is out, or shows the client's status.
            if (log == null)
            {
                GUILayout.Label(_admin.DebugAsked
                    ? "Asking the server… (a server older than ALIVE 0.52.1 does not answer)"
                    : _admin.Status, aside);
                if (GUILayout.Button("Ask again", GUILayout.Width(120f))) _admin.AskDebug();
            }
            else
            {
                // The server's areas replace the local choice once, so later check-box edits are
                // not overwritten every frame.
                if (log.On && !_serverAreasRead) { _serverAreas = (DebugArea)log.Areas; _serverAreasRead = true; }
                RuneSkin.Line(log.On
                    ? "● On since " + When(log.SinceUnixMs) + (log.By.Length > 0 ? ", turned on by " + log.By : string.Empty) + ", writing " + log.File
                    : "○ Off", log.On ? RuneSkin.Moss : RuneSkin.Ink);
                _serverAreas = Areas(_serverAreas);
                GUILayout.BeginHorizontal();
                // Turning on needs a SuperAdmin, at least one area, and no question already out.
                GUI.enabled = _superAdmin && _serverAreas != DebugArea.Nothing && !_admin.DebugAsked;
                if (GUILayout.Button(log.On ? "Write these instead" : "Turn it on", GUILayout.Width(180f)))
                    _admin.SetServerDebug(true, _serverAreas);
                GUI.enabled = _superAdmin && log.On && !_admin.DebugAsked;
                // Turning off sends no areas and lets the next on read the areas back.
                if (GUILayout.Button("Turn it off", GUILayout.Width(140f))) { _admin.SetServerDebug(false, DebugArea.Nothing); _serverAreasRead = false; }
                GUI.enabled = true;
                if (GUILayout.Button("Ask again", GUILayout.Width(110f))) _admin.AskDebug();
                GUILayout.EndHorizontal();
                if (!_superAdmin) GUILayout.Label("Only a SuperAdmin may turn it on or off.", aside);
                if (log.On)
                {
                    GUILayout.Label("A note in the log marks a moment, to find it again: \"now I walk up to Greta and Bjorn\".", aside);
                    GUILayout.BeginHorizontal();
                    _serverNote = GUILayout.TextField(_serverNote, 300, GUILayout.Width(420f));
                    GUI.enabled = _serverNote.Trim().Length > 0 && !_admin.DebugAsked;
                    if (GUILayout.Button("Write it in the log", GUILayout.Width(170f))) { _admin.DebugNote(_serverNote); _serverNote = string.Empty; }
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                }
                GUILayout.Label("Files, newest first, in " + (log.Folder.Length > 0 ? log.Folder : "the server's BepInEx/config/ALIVE/debug") + " on the server machine. Download them from the browser editor (Look up → Debug log), or copy them from that folder.", aside);
                // At most ten files, each with its size.
                foreach (var file in log.Files.Take(10)) GUILayout.Label("   " + file.Item1 + "   " + Size(file.Item2), aside);
                if (log.Files.Count == 0) GUILayout.Label("   (none yet)", aside);
            }
            GUILayout.Space(12f);
            RuneSkin.Header("This game's own debug log");
            GUILayout.Label("What this game received from the server and did with it: each message, NPCs' lines shown or not (and why), their days, holds. Written on this computer; it stays on after the game restarts until turned off. Send it with the server's when something the server sent does not show.",
                aside);
            var game = DebugLog.Game;
            RuneSkin.Line(game.IsOn ? "● On since " + When(game.SinceMs) + ", writing " + game.CurrentFile + " (" + Size(game.CurrentBytes) + ")" : "○ Off", game.IsOn ? RuneSkin.Moss : RuneSkin.Ink);
            _gameAreas = Areas(_gameAreas);
            GUILayout.BeginHorizontal();
            GUI.enabled = _gameAreas != DebugArea.Nothing;
            // Start reports failure through its out reason, shown under the buttons.
            if (GUILayout.Button(game.IsOn ? "Write these instead" : "Turn it on", GUILayout.Width(180f)))
            { string why; _gameSaid = game.Start(_gameAreas, "you, in the admin console", out why) ? "On." : "Not turned on: " + why + "."; }
            GUI.enabled = game.IsOn;
            if (GUILayout.Button("Turn it off", GUILayout.Width(140f))) { game.Stop("you, in the admin console"); _gameSaid = "Off. Its files are kept."; }
            // Only when the folder is known; it is created first so there is a folder to open.
            GUI.enabled = game.Folder.Length > 0;
            if (GUILayout.Button("Open its folder", GUILayout.Width(150f)))
            {
                Directory.CreateDirectory(game.Folder);
                // Backslashes become slashes for a file URL.
                Application.OpenURL("file:///" + game.Folder.Replace('\\', '/'));
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (_gameSaid.Length > 0) GUILayout.Label(_gameSaid, aside);
            if (game.IsOn)
            {
                GUILayout.BeginHorizontal();
                _gameNote = GUILayout.TextField(_gameNote, 300, GUILayout.Width(420f));
                GUI.enabled = _gameNote.Trim().Length > 0;
                if (GUILayout.Button("Write it in the log", GUILayout.Width(170f))) { game.Note("you", _gameNote); _gameNote = string.Empty; }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.Label("Folder: " + (game.Folder.Length > 0 ? game.Folder : "(not known yet)"), aside);
            foreach (var file in game.Files().Take(10))
                GUILayout.Label("   " + file.Name + "   " + Size(file.Bytes) + (file.Current ? "   (writing)" : string.Empty), aside);
        }

        /// <summary>The check boxes that choose what a log covers, in two rows of four, so the window is
        /// not forced wide.</summary>
        static DebugArea Areas(DebugArea areas)
        {
            // Works on a copy of the bits and returns it, so the caller keeps the result; the
            // first eight areas each get a check box, in rows of four.
            var all = areas;
            for (int start = 0; start < 8; start += 4)
            {
                GUILayout.BeginHorizontal();
                foreach (DebugArea area in DebugAreas.Each.Skip(start).Take(4))
                {
                    bool on = (all & area) != 0;
                    bool changed = GUILayout.Toggle(on, DebugAreas.Words(area), GUILayout.Width(190f));
                    // A changed box sets or clears only its own bit.
                    if (changed != on) all = changed ? all | area : all & ~area;
                }
                GUILayout.EndHorizontal();
            }
            return all;
        }

        /// <summary>
        /// Local time on this computer, to the minute; 0 or below reads ?.
        /// </summary>
        static string When(long unixMs)
            => unixMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "?";

        /// <summary>
        /// Below 1 MB in whole KB, else MB to one decimal place: 512,000 bytes read 500 KB,
        /// 3,145,728 read 3.0 MB.
        /// </summary>
        static string Size(long bytes)
            => bytes < 1024L * 1024 ? (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB"
                : (bytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
    }
}
