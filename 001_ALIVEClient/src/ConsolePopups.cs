using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ALIVE.Client;

/// <summary>
/// One row of a choice menu: its id, what it shows, whether picking it is open, and the tip
/// shown while it is pointed at.
/// </summary>
internal readonly struct PopupChoice
{
    internal PopupChoice(string id, string label, bool enabled = true, string tip = "")
    {
        Id = id;
        Label = label;
        Enabled = enabled;
        Tip = tip ?? string.Empty;
    }
    internal string Id { get; }
    internal string Label { get; }
    internal bool Enabled { get; }
    internal string Tip { get; }
}

/// <summary>An answer in a dialog box: what it says, on what face, and what pressing it does.</summary>
internal readonly struct PopupButton
{
    internal PopupButton(string label, Action act, bool enabled = true, bool danger = false, bool primary = false)
    {
        Label = label;
        Act = act;
        Enabled = enabled;
        Danger = danger;
        Primary = primary;
    }
    internal string Label { get; }
    internal Action Act { get; }
    internal bool Enabled { get; }
    internal bool Danger { get; }
    internal bool Primary { get; }
}

/// <summary>
/// The console's own popup surfaces: one choice menu, the question dialog and the stacked
/// notices. They are UnityEngine.GUI windows placed relative to the console panel. A menu and a
/// dialog live only while their caller asks for them every frame. While a popup covers the
/// mouse, the panel beneath is drawn with the mouse moved away, so it does not react to clicks
/// meant for the popup; a click outside an open menu closes it.
/// </summary>
internal sealed class ConsolePopups
{
    private sealed class Notice
    {
        internal Notice(List<string> lines, float until) { Lines = lines; Until = until; }
        internal List<string> Lines { get; }
        internal float Until { get; }
    }

    private readonly List<Notice> _notices = new();
    private const float Gap = 8f;
    private const float RowHeight = 26f;
    private const float NoticeSeconds = 6f;
    private const int MostNotices = 3;
    private const float TipFooter = 92f;
    private const string FindName = "alive.popup.find";

    /// <summary>
    /// This point lies far outside any panel control, so while the mouse is parked here the panel's
    /// hit tests all fail.
    /// </summary>
    private static readonly Vector2 Away = new(-100000f, -100000f);

    // The choice menu.
    private readonly int _menuId;
    private string _menuKey = string.Empty;      // identity — reopening the same question doesn't reset its scroll or its find box
    private string _menuTitle = string.Empty;
    private Vector2 _anchor;                     // where the click that opened it was
    private string _filter = string.Empty;       // the window's own find box
    private Action<string>? _onPick;
    private Action? _onClose;
    private Texture2D? _backdrop;
    private Rect _menuRect;
    private bool _menuFocused;
    private bool _focusFind;                     // a searchable window focuses its find box once, when it opens
    private Vector2 _menuScroll;
    private string _justClosed = string.Empty;   // a click on the swatch that closed it must not reopen it
    private bool _menuWide;                      // a wide menu sits centred and always has a find box
    private bool _menuSearch;
    private bool _menuTouched;
    private bool _menuTips;
    private readonly List<PopupChoice> _choices = new();
    private readonly List<PopupChoice> _shown = new();

    // The dialog box (a question): its own fixed window id, its own rect, the lines it wraps and its answers.
    private readonly int _dialogId;
    private Rect _dialogRect;
    private string _dialogKey = string.Empty;
    private string _dialogTitle = string.Empty;
    private Vector2 _dialogScroll;
    private bool _dialogTouched;
    private readonly List<(string Text, Color Color)> _lines = new();
    private readonly List<PopupButton> _buttons = new();

    private bool _showMenu;
    private bool _showDialog;
    private bool _showNotices;

    // Sizes measured on the Layout pass and used by the later passes of the same frame.
    private readonly int _noticesId;
    private Rect _noticesRect;
    private float _menuHead;
    private float _dialogLinesHeight;
    private readonly List<float> _noticeHeights = new();

    // The console panel's size and screen position, and the mouse as the panel really had it.
    private float _width;
    private float _height;
    private Vector2 _origin;
    private Vector2 _lastDown;
    // Whether this event came in as a MouseDown, before any control used it.
    private bool _down;
    private Vector2 _realMouse;
    private bool _hidMouse;

    // The tip of the hovered row, taken on Repaint and mouse moves.
    private string _menuTip = string.Empty;

    internal ConsolePopups(int firstWindowId)
    {
        _menuId = firstWindowId;
        // The dialog and the notices take the next two window ids, so all three ids must stay
        // free. With a first id near int.MaxValue, checked throws instead of wrapping.
        _dialogId = checked(firstWindowId + 1);
        _noticesId = checked(firstWindowId + 2);
    }

    /// <summary>
    /// Notices do not count here; only a live menu or dialog key does.
    /// </summary>
    internal bool Open => _menuKey.Length > 0 || _dialogKey.Length > 0;

    /// <summary>
    /// Called before the console panel draws: width and height are the panel's. A mouse event
    /// that a popup covers is hidden from the panel until <see cref="End"/>.
    /// </summary>
    internal void Begin(float width, float height)
    {
        _width = width;
        _height = height;
        // Menu and Ask set these flags again, so they must be called between Begin and End or End
        // drops their popup.
        _menuTouched = false;
        _dialogTouched = false;

        Event? e = Event.current;
        if (e is null) return;
        // This is recorded before any hiding, so a newly opened menu anchors at the real click.
        _down = e.type == EventType.MouseDown;
        if (_down) _lastDown = e.mousePosition;
        _hidMouse = false;
        // Covers reads the rects and show flags from this frame's Layout pass.
        if ((e.isMouse || e.type == EventType.ScrollWheel) && Covers(e.mousePosition))
        {
            _realMouse = e.mousePosition;
            e.mousePosition = Away;
            _hidMouse = true;
        }
    }

    /// <summary>
    /// Called after the console panel draws: restore the mouse, drop a menu or dialog nobody
    /// asked for this frame, close the menu on a click outside it, and darken the panel under a
    /// dialog.
    /// </summary>
    internal void End()
    {
        Event? e = Event.current;
        if (e is null) return;

        // The mouse is restored first so that the outside-click test below sees the real position.
        if (_hidMouse)
        {
            e.mousePosition = _realMouse;
            _hidMouse = false;
        }

        // The caller stopped asking, so the menu is dropped without calling onClose.
        if (_menuKey.Length > 0 && !_menuTouched) CloseMenu(false);
        if (_dialogKey.Length > 0 && !_dialogTouched) _dialogKey = string.Empty;

        // Only a MouseDown outside the menu closes it, and never while a dialog is up, since the
        // dialog covers everything.
        if (_menuKey.Length > 0 && _dialogKey.Length == 0 && _down && !_menuRect.Contains(e.mousePosition))
        {
            _justClosed = _menuKey;
            CloseMenu(true);
        }

        // This draws only on Repaint. The 0.45 black veil dims the panel behind the dialog.
        if (_dialogKey.Length > 0 && e.type == EventType.Repaint)
            GUI.DrawTexture(new Rect(0f, 0f, _width, _height), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0f, 0f, 0f, 0.45f), 0f, 0f);

        // The key is cleared only after the panel has drawn this MouseUp, so the button whose
        // press closed the menu cannot reopen it on release.
        if (e.type == EventType.MouseUp) _justClosed = string.Empty;
    }

    /// <summary>Draws the popup windows; <paramref name="owner"/> is the console panel's screen rect.</summary>
    internal void Windows(Rect owner)
    {
        Event? e = Event.current;
        if (e is null) return;

        // Show flags and rects are fixed on Layout and reused by every later event of the frame,
        // so each event draws the same windows at the same places.
        if (e.type == EventType.Layout)
        {
            _origin = owner.position;
            float now = Time.realtimeSinceStartup;
            // Notices stamped with float.MaxValue never expire here.
            _notices.RemoveAll(n => n.Until < now);
            _showDialog = _dialogKey.Length > 0;
            // A dialog hides the menu without clearing its key, so the menu comes back when the
            // dialog goes.
            _showMenu = _menuKey.Length > 0 && !_showDialog;
            _showNotices = _notices.Count > 0;
            if (_showMenu) PlaceMenu();
            if (_showDialog) PlaceDialog();
            if (_showNotices) PlaceNotices();
        }

        if (_showNotices)
        {
            GUI.Window(_noticesId, OnScreen(_noticesRect), DrawNoticesWindow, GUIContent.none, GUIStyle.none);
            // Both windows are raised every frame so the panel's own window never covers them.
            GUI.BringWindowToFront(_noticesId);
        }

        if (_showMenu)
        {
            GUI.Window(_menuId, OnScreen(_menuRect), DrawMenuWindow, GUIContent.none, GUIStyle.none);
            GUI.BringWindowToFront(_menuId);
            // Focus is taken once per opening. The flag resets on a new key or on a Layout pass
            // with no menu.
            if (!_menuFocused)
            {
                _menuFocused = true;
                // This is consumed on the first Repaint inside DrawMenuWindow, once the find field
                // exists.
                _focusFind = _menuSearch;
                GUI.FocusWindow(_menuId);
            }
        }
        else if (e.type == EventType.Layout)
        {
            _menuFocused = false;
        }

        if (_showDialog)
            GUI.ModalWindow(_dialogId, OnScreen(_dialogRect), DrawDialogWindow, GUIContent.none, GUIStyle.none);
    }

    /// <summary>Asks for the choice menu this frame; it stays open only while asked for every frame.</summary>
    internal void Menu(string key, IEnumerable<PopupChoice> choices, Action<string> pick, Action onClose, string title = "", bool wide = false)
    {
        if (string.IsNullOrEmpty(key)) return;
        // After an outside click closed this key, asking again only reports the close until the
        // next MouseUp.
        if (string.Equals(key, _justClosed, StringComparison.Ordinal))
        {
            onClose();
            return;
        }
        // The same key keeps its anchor, filter and scroll; a new key starts fresh at the last
        // click.
        if (!string.Equals(key, _menuKey, StringComparison.Ordinal))
        {
            _menuKey = key;
            _anchor = _lastDown;
            _filter = string.Empty;
            _menuScroll = Vector2.zero;
            _menuFocused = false;
        }
        _menuTouched = true;
        _menuTitle = title ?? string.Empty;
        _menuWide = wide;
        _choices.Clear();
        _choices.AddRange(choices);
        // The find box appears on wide menus or past 12 choices, for example at 13.
        _menuSearch = wide || _choices.Count > 12;
        _onPick = pick;
        _onClose = onClose;
    }

    /// <summary>Asks for the question dialog this frame; it stays open only while asked for every frame.</summary>
    internal void Ask(string key, string title, IEnumerable<(string Text, Color Color)> lines, IEnumerable<PopupButton> buttons)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (!string.Equals(key, _dialogKey, StringComparison.Ordinal))
        {
            _dialogKey = key;
            _dialogScroll = Vector2.zero;
            // A new dialog clears keyboard focus so no field behind it keeps taking keys.
            GUIUtility.keyboardControl = 0;
        }
        _dialogTouched = true;
        _dialogTitle = title ?? string.Empty;
        _lines.Clear();
        _lines.AddRange(lines);
        _buttons.Clear();
        _buttons.AddRange(buttons);
    }

    /// <summary>The notices: stacked banners, newest on top.</summary>
    internal void Notify(string text, IEnumerable<string>? more = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        List<string> lines = new() { text };
        if (more is not null) lines.AddRange(more.Where(l => !string.IsNullOrEmpty(l)));
        // A Rust or Amber line — what something needs, or what went wrong — waits for the
        // player's own dismissal; any other notice clears after its moment.
        bool rust = lines.Any(l => RuneSkin.Tone(l) == RuneSkin.Rust || RuneSkin.Tone(l) == RuneSkin.Amber);

        // Re-saying the SAME notice replaces it rather than stacking a duplicate under it.
        _notices.RemoveAll(n => n.Lines.SequenceEqual(lines, StringComparer.Ordinal));
        _notices.Insert(0, new Notice(lines, rust ? float.MaxValue : Time.realtimeSinceStartup + NoticeSeconds));
        while (_notices.Count > MostNotices) _notices.RemoveAt(_notices.Count - 1);
    }

    /// <summary>Escape: the open menu closes first, else the newest notice goes.</summary>
    internal bool CloseTop()
    {
        // Escape never closes a dialog. Closing the menu here does call onClose.
        if (_menuKey.Length > 0) { CloseMenu(true); return true; }
        if (_notices.Count == 0) return false;
        _notices.RemoveAt(0);
        return true;
    }

    private bool Covers(Vector2 at)
    {
        // An open dialog covers the whole panel, even on frames before its rect is placed.
        if (_dialogKey.Length > 0) return true;
        if (_showMenu && _menuKey.Length > 0 && _menuRect.Contains(at)) return true;
        return _showNotices && _noticesRect.Contains(at);
    }

    private Rect OnScreen(Rect local) => new(_origin.x + local.x, _origin.y + local.y, local.width, local.height);

    private void CloseMenu(bool tell)
    {
        // The callbacks are cleared before onClose runs, so onClose may open another menu without
        // its callbacks being wiped.
        _menuKey = string.Empty;
        Action? onClose = _onClose;
        _onClose = null;
        _onPick = null;
        if (tell) onClose?.Invoke();
    }

    private void PlaceMenu()
    {
        string find = _filter.Trim();
        _shown.Clear();
        foreach (PopupChoice choice in _choices)
        {
            // A trimmed, empty find shows everything. Otherwise the label or the id matches,
            // ignoring case.
            if (find.Length == 0
                || choice.Label.Contains(find, StringComparison.OrdinalIgnoreCase)
                || choice.Id.Contains(find, StringComparison.OrdinalIgnoreCase))
                _shown.Add(choice);
        }

        // For example, a 300-wide panel caps a normal menu at 284 instead of 320.
        float width = Mathf.Min(_menuWide ? 520f : 320f, _width - 16f);
        _menuHead = 6f + (_menuTitle.Length > 0 ? TitleHeight(width - 12f) + 2f : 0f) + (_menuSearch ? 30f : 0f);
        _menuTips = _shown.Exists(c => c.Tip.Length > 0);
        float footer = _menuTips ? TipFooter : 0f;
        float most = Mathf.Min((_menuWide ? 480f : 360f) + footer, _height - 16f);
        // An empty list still reserves one row. For example, 5 rows with no title, find box or
        // tips give 6 + 130 + 10 = 146, capped by most. Wide menus always take the full height.
        float height = _menuWide ? most : Mathf.Min(_menuHead + Mathf.Max(1, _shown.Count) * RowHeight + 10f + footer, most);

        // The x sits 12 left of the click, kept 8 inside both edges. The Max keeps the clamp valid
        // when the menu is wider than the room.
        float x = Mathf.Clamp(_anchor.x - 12f, 8f, Mathf.Max(8f, _width - width - 8f));
        float y = _anchor.y + 12f;
        // If the menu would run past the bottom margin, it flips above the click.
        if (y + height > _height - 8f) y = Mathf.Max(8f, _anchor.y - height - 12f);
        if (_menuWide)
        {
            x = (_width - width) / 2f;
            y = Mathf.Max(38f, (_height - height) / 3f);
        }
        _menuRect = new Rect(x, y, width, height);
    }

    private float TitleHeight(float width) =>
        Wrapped(RuneSkin.Or(RuneSkin.Aside, GUI.skin.label)).CalcHeight(new GUIContent(_menuTitle), width);

    private void DrawMenuWindow(int id)
    {
        Event e = Event.current;
        Rect area = new(0f, 0f, _menuRect.width, _menuRect.height);
        Backdrop(area);
        // The menu can close between Layout and this call; its area still swallows the click so
        // the panel does not get it.
        if (_menuKey.Length == 0)
        {
            Swallow(area);
            return;
        }

        float left = 6f;
        float inner = area.width - 12f;
        float y = 6f;

        if (_menuTitle.Length > 0)
        {
            float titleHeight = TitleHeight(inner);
            GUI.Label(new Rect(left, y, inner, titleHeight), _menuTitle, Wrapped(RuneSkin.Or(RuneSkin.Aside, GUI.skin.label)));
            y += titleHeight + 2f;
        }

        if (_menuSearch)
        {
            GUI.Label(new Rect(left, y + 2f, 40f, 24f), "Find");
            GUI.SetNextControlName(FindName);
            string typed = GUI.TextField(new Rect(left + 44f, y, inner - 44f, 24f), _filter, 64) ?? string.Empty;
            if (!string.Equals(typed, _filter, StringComparison.Ordinal))
            {
                _filter = typed;
                _menuScroll = Vector2.zero;
            }
            if (_focusFind && e.type == EventType.Repaint)
            {
                _focusFind = false;
                GUI.FocusControl(FindName);
            }
            y += 30f;
        }

        float footer = _menuTips ? TipFooter : 0f;
        Rect view = new(left, y, inner, Mathf.Max(RowHeight, area.height - y - 6f - footer));
        string hovered = string.Empty;
        int count = _shown.Count;
        Rect content = new(0f, 0f, inner - 20f, Mathf.Max(1, count) * RowHeight);

        _menuScroll = GUI.BeginScrollView(view, _menuScroll, content, false, true);
        if (count == 0)
            GUI.Label(new Rect(4f, 2f, content.width, RowHeight), _filter.Trim().Length > 0 ? "(nothing matches)" : "(nothing to choose from — refresh the lists)");

        // Only the rows in view are drawn.
        int first = Mathf.Clamp((int)(_menuScroll.y / RowHeight), 0, Mathf.Max(0, count - 1));
        int last = Mathf.Min(count, first + (int)(view.height / RowHeight) + 2);
        GUIStyle rowStyle = RuneSkin.Or(RuneSkin.Row, GUI.skin.button);
        for (int i = first; i < last; i++)
        {
            PopupChoice choice = _shown[i];
            // Inside the scroll view, the mouse is in content coordinates, the same as the row
            // rects.
            if (choice.Tip.Length > 0 && new Rect(0f, i * RowHeight, content.width, RowHeight).Contains(e.mousePosition))
                hovered = choice.Tip;

            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && choice.Enabled;
            // A 24-high button in a 26-high row leaves a 2-pixel gap.
            bool pressed = GUI.Button(new Rect(0f, i * RowHeight, content.width, 24f), "  " + choice.Label, rowStyle);
            GUI.enabled = wasEnabled;

            // State is cleared before pick runs, so pick may open another menu; onClose is not
            // called on a pick. The break stops drawing rows from a menu that just closed.
            if (pressed && choice.Enabled)
            {
                Action<string>? pick = _onPick;
                _menuKey = string.Empty;
                _onClose = null;
                _onPick = null;
                pick?.Invoke(choice.Id);
                break;
            }
        }
        GUI.EndScrollView();

        if (_menuTips)
        {
            // Other event types keep the last tip, so it does not flicker between passes.
            if (e.type == EventType.Repaint || e.type == EventType.MouseMove) _menuTip = hovered;
            GUIStyle tipStyle = Wrapped(RuneSkin.Or(RuneSkin.Aside, GUI.skin.label));
            GUI.Label(new Rect(left, area.height - TipFooter, inner, 86f), _menuTip.Length > 0 ? _menuTip : "Point at a choice to see what it means.", tipStyle);
        }

        Swallow(area);
    }

    private void PlaceDialog()
    {
        float width = Mathf.Min(600f, _width - 32f);
        GUIStyle wrap = Wrapped(GUI.skin.label);
        _dialogLinesHeight = 0f;
        foreach ((string text, Color _) in _lines)
            _dialogLinesHeight += wrap.CalcHeight(new GUIContent(text), width - 44f) + 2f;
        // The 44 covers the title and the 56 the buttons. The height is capped to the panel, and
        // longer text scrolls.
        float height = Mathf.Min(44f + _dialogLinesHeight + 56f, _height - 48f);
        _dialogRect = new Rect((_width - width) / 2f, Mathf.Max(8f, (_height - height) / 3f), width, height);
    }

    private void DrawDialogWindow(int id)
    {
        Rect area = new(0f, 0f, _dialogRect.width, _dialogRect.height);
        Backdrop(area);
        if (_dialogKey.Length == 0) return;

        float inner = area.width - 24f;
        GUI.Label(new Rect(12f, 10f, inner, 28f), _dialogTitle, RuneSkin.Or(RuneSkin.Title, GUI.skin.label));

        GUIStyle wrap = Wrapped(GUI.skin.label);
        Rect view = new(12f, 44f, inner, Mathf.Max(24f, area.height - 44f - 56f));
        // The content width inner - 20 equals the width - 44 that PlaceDialog measured at, so the
        // line heights agree.
        Rect content = new(0f, 0f, inner - 20f, _dialogLinesHeight);
        _dialogScroll = GUI.BeginScrollView(view, _dialogScroll, content);
        float y = 0f;
        foreach ((string text, Color color) in _lines)
        {
            float lineHeight = wrap.CalcHeight(new GUIContent(text), content.width);
            Color was = GUI.contentColor;
            GUI.contentColor = color;
            GUI.Label(new Rect(0f, y, content.width, lineHeight), text, wrap);
            GUI.contentColor = was;
            y += lineHeight + 2f;
        }
        GUI.EndScrollView();

        // The answers line up from the right edge, the last one rightmost.
        float x = area.width - 12f;
        float top = area.height - 44f;
        for (int i = _buttons.Count - 1; i >= 0; i--)
        {
            PopupButton button = _buttons[i];
            GUIStyle style = button.Danger ? RuneSkin.Or(RuneSkin.Danger, GUI.skin.button)
                : button.Primary ? RuneSkin.Or(RuneSkin.Primary, GUI.skin.button)
                : GUI.skin.button;
            float buttonWidth = Mathf.Max(90f, style.CalcSize(new GUIContent(button.Label)).x + 16f);
            x -= buttonWidth;
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && button.Enabled;
            bool pressed = GUI.Button(new Rect(x, top, buttonWidth, 32f), button.Label, style);
            GUI.enabled = wasEnabled;
            x -= 8f;
            if (pressed && button.Enabled)
            {
                // The dialog stays open unless its caller stops asking. The break skips the
                // remaining buttons for this event.
                button.Act();
                break;
            }
        }

        Swallow(area);
    }

    private void PlaceNotices()
    {
        float width = Mathf.Min(620f, _width - 32f);
        GUIStyle wrap = Wrapped(GUI.skin.label);
        _noticeHeights.Clear();
        float total = 0f;
        foreach (Notice notice in _notices)
        {
            // Each line is at least 22 high, plus 16 of padding. For example, two single-line
            // lines give 60. The total is capped at half the panel.
            float height = 16f + notice.Lines.Sum(l => Mathf.Max(22f, wrap.CalcHeight(new GUIContent(l), width - 60f)));
            height = Mathf.Min(height, _height / 2f);
            _noticeHeights.Add(height);
            total += height + 6f;
        }
        // Banners are 6 apart; the last banner's trailing gap is removed.
        _noticesRect = new Rect((_width - width) / 2f, 36f, width, Mathf.Max(0f, total - 6f));
    }

    private void DrawNoticesWindow(int id)
    {
        GUIStyle wrap = Wrapped(GUI.skin.label);
        float width = _noticesRect.width;
        float y = 0f;
        // This copy lets ✕ remove from _notices mid-loop. Notices added after Layout have no
        // measured height yet and wait for the next frame.
        List<Notice> notices = _notices.ToList();
        for (int i = 0; i < notices.Count && i < _noticeHeights.Count; i++)
        {
            Notice notice = notices[i];
            float height = _noticeHeights[i];
            Rect banner = new(0f, y, width, height);
            Backdrop(banner);

            float lineY = y + 6f;
            foreach (string line in notice.Lines)
            {
                float lineHeight = Mathf.Max(22f, wrap.CalcHeight(new GUIContent(line), width - 60f));
                Color was = GUI.contentColor;
                GUI.contentColor = RuneSkin.Tone(line);
                GUI.Label(new Rect(10f, lineY, width - 60f, lineHeight), line, wrap);
                GUI.contentColor = was;
                lineY += lineHeight;
            }

            if (GUI.Button(new Rect(width - 40f, y + 6f, 28f, 24f), "✕")) _notices.Remove(notice);

            Swallow(banner);
            y += height + 6f;
        }
    }

    /// <summary>Uses up a click, scroll or context click inside the area so nothing behind it reacts.</summary>
    private static void Swallow(Rect area)
    {
        Event? e = Event.current;
        if (e is null || !area.Contains(e.mousePosition)) return;
        // MouseUp is not used up here, so releases still reach End's MouseUp reset.
        if (e.type == EventType.MouseDown || e.type == EventType.ScrollWheel || e.type == EventType.ContextClick)
            e.Use();
    }

    /// <summary>
    /// This returns a fresh copy, so the shared skin style is never changed.
    /// </summary>
    private static GUIStyle Wrapped(GUIStyle style) => new(style) { wordWrap = true };

    private void Backdrop(Rect rect)
    {
        // The texture is built once and reused. Unity's == null also counts a destroyed texture,
        // which is then rebuilt.
        if (_backdrop == null)
        {
            _backdrop = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            _backdrop.SetPixel(0, 0, new Color(0.06f, 0.06f, 0.07f, 0.98f));
            _backdrop.Apply();
        }
        GUI.DrawTexture(rect, _backdrop);
        GUI.Box(rect, GUIContent.none, RuneSkin.Or(RuneSkin.Callout, GUI.skin.box));
    }
}
