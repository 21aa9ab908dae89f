// Stand-in for the host: Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, Event ...), so the plug-ins'
// OnGUI code runs in the host's frame loop. Nothing is drawn: what each pass would draw goes to the person's record
// (ALIVE.Stubs.Person), which presses the button or toggle a script clicks and fills the field it types into; other
// buttons stay unpressed and fields hand back the text they were given. Windows call their window function at once.
using System;
using System.Collections.Generic;
using ALIVE.Stubs;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ContextClick = 16 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

    public sealed class ExitGUIException : Exception { }

    public class Event
    {
        /// <summary>
        /// Event.current is never null here and starts as a Layout event. In Unity it is null
        /// outside of an OnGUI call, so code that reads it elsewhere can behave differently here.
        /// </summary>
        public static Event current { get; set; } = new Event { type = EventType.Layout };

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag || type == EventType.ContextClick;

        public void Use() => type = EventType.Used;

        /// <summary>The event's type as one control sees it; no control holds the mouse here.</summary>
        public EventType GetTypeForControl(int controlID) => type;
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent(string.Empty);

        public GUIContent() : this(string.Empty) { }
        public GUIContent(string text) => this.text = text;
        public GUIContent(string text, string tooltip) : this(text) => this.tooltip = tooltip;
        public GUIContent(Texture image) => this.image = image;
        public GUIContent(string text, Texture image) : this(text) => this.image = image;

        public string text { get; set; }
        public string tooltip { get; set; } = string.Empty;
        public Texture image { get; set; }
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;

        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; } = Array.Empty<Texture2D>();
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            imagePosition = other.imagePosition;
            padding = Copy(other.padding);
            margin = Copy(other.margin);
            border = Copy(other.border);
            overflow = Copy(other.overflow);
            contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
        }

        private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background, scaledBackgrounds = s.scaledBackgrounds };

        /// <summary>
        /// Unity looks the string up among the current skin's styles and warns when no style has
        /// that name. Here the string always gives a new, blank style that only carries the name.
        /// </summary>
        public static implicit operator GUIStyle(string str) => new GUIStyle { name = str };

        public string name { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        /// <summary>
        /// Unity takes line height from the font's metrics. Here it is the font size times 1.2, and
        /// a size of 0 or less counts as 13, giving 15.6.
        /// </summary>
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();

        // A plain measure: half the font size per character, one line height per line.
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? string.Empty;
            int longest = 0;
            foreach (var line in text.Split('\n')) longest = Math.Max(longest, line.Length);
            float size = fontSize > 0 ? fontSize : 13;
            return new Vector2(longest * size * 0.5f + padding.horizontal, text.Split('\n').Length * lineHeight + padding.vertical);
        }

        /// <summary>
        /// Unity measures wrapped text with the font's glyphs, but here characters are counted at
        /// half the font size each. With fontSize 0 (taken as 13), no padding and width 100, one
        /// line holds (int)(100 / 6.5) = 15 characters. A 40-character line with wordWrap then
        /// takes (40 + 14) / 15 = 3 lines, so the height is 3 × 15.6 = 46.8. Without wordWrap, each
        /// line counts as one.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            string text = content?.text ?? string.Empty;
            float size = fontSize > 0 ? fontSize : 13;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / (size * 0.5f)));
            int lines = 0;
            foreach (var line in text.Split('\n')) lines += wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1;
            return lines * lineHeight + padding.vertical;
        }

        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public sealed class GUISettings
    {
        public Color selectionColor { get; set; } = Color.blue;
        public Color cursorColor { get; set; } = Color.white;
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea" };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle { name = "horizontalscrollbar" };
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle { name = "horizontalscrollbarthumb" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle { name = "verticalscrollbarthumb" };
        public GUISettings settings { get; } = new GUISettings();
    }

    public sealed class GUILayoutOption
    {
        internal readonly string m_kind;
        internal readonly object m_value;
        internal GUILayoutOption(string kind, object value) { m_kind = kind; m_value = value; }
    }

    public static class GUI
    {
        private static GUISkin _skin;
        private static string _nextName = string.Empty;

        public delegate void WindowFunction(int id);

        public static GUISkin skin
        {
            get => _skin ??= new GUISkin { name = "GameSkin" };
            set => _skin = value;
        }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        /// <summary>
        /// No control here ever sets changed, even when a toggle or field returns a new value. In
        /// Unity, any control whose value the user edits sets it to true.
        /// </summary>
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = string.Empty;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, new GUIContent(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, new GUIContent(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            Drag.Begin();
            Person.Window(title?.text ?? string.Empty, () => func?.Invoke(id));
            return Drag.End(clientRect);
        }
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, text, style);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) => Window(id, clientRect, func, content, style);
        public static void DragWindow() => Drag.Mark();
        public static void DragWindow(Rect position) => Drag.Mark();
        /// <summary>
        /// Both bodies are empty here. Unity moves the window to the top of the draw order or gives
        /// it keyboard focus.
        /// </summary>
        public static void BringWindowToFront(int windowID) { }
        public static void FocusWindow(int windowID) { }

        public static void Box(Rect position, string text) => Person.Label(text);
        public static void Box(Rect position, string text, GUIStyle style) => Person.Label(text);
        public static void Box(Rect position, GUIContent content) => Person.Label(content?.text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Person.Label(content?.text);
        public static void Box(Rect position, Texture image) { }
        public static void Box(Rect position, Texture image, GUIStyle style) { }
        public static bool Button(Rect position, string text) => Person.Button(text);
        public static bool Button(Rect position, string text, GUIStyle style) => Person.Button(text);
        public static bool Button(Rect position, GUIContent content) => Person.Button(content?.text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Person.Button(content?.text);
        public static bool Button(Rect position, Texture image) => Person.Button(image?.name);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Person.Button(image?.name);
        public static void Label(Rect position, string text) => Person.Label(text);
        public static void Label(Rect position, string text, GUIStyle style) => Person.Label(text);
        public static void Label(Rect position, GUIContent content) => Person.Label(content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Person.Label(content?.text);
        public static void Label(Rect position, Texture image) { }
        public static void Label(Rect position, Texture image, GUIStyle style) { }
        public static string TextField(Rect position, string text) => Field(text);
        public static string TextField(Rect position, string text, GUIStyle style) => Field(text);
        /// <summary>
        /// maxLength is ignored here. Unity keeps the text typed into the field to at most that
        /// many characters.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength) => Field(text);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Field(text);
        public static string TextArea(Rect position, string text) => Field(text);
        public static string TextArea(Rect position, string text, GUIStyle style) => Field(text);
        public static bool Toggle(Rect position, bool value, string text) => Person.Toggle(value, text);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Person.Toggle(value, text);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) => Person.Toggle(value, content?.text);
        /// <summary>
        /// The value always comes back as it was given, since nothing here drags the thumb. The
        /// same holds for the GUILayout sliders and for every BeginScrollView, which returns the
        /// scroll position unchanged.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => scrollPosition;
        public static void EndScrollView() { }
        public static void EndScrollView(bool handleScrollWheel) { }

        // The name given by SetNextControlName goes to the next text control; focus is a name.
        internal static string Field(string text)
        {
            string name = _nextName;
            _nextName = string.Empty;
            return Person.Field(name, text);
        }

        private static string _focused = string.Empty;
        /// <summary>
        /// Here only text controls take the name, so a name set before a button or toggle waits for
        /// the next text field. Unity gives it to the very next control of any kind.
        /// </summary>
        public static void SetNextControlName(string name) => _nextName = name ?? string.Empty;
        /// <summary>
        /// Focus here moves only through FocusControl. In Unity, clicking into another control also
        /// changes the name this returns.
        /// </summary>
        public static string GetNameOfFocusedControl() => _focused;
        public static void FocusControl(string name) => _focused = name ?? string.Empty;
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("MinHeight", minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption("MaxHeight", maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand);

        /// <summary>
        /// Layout groups are not tracked here, so an End call without its Begin passes silently.
        /// Unity's layout reports such an unbalanced group as an error.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        public static bool Button(string text, params GUILayoutOption[] options) => Person.Button(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Person.Button(text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Person.Button(content?.text);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Person.Button(content?.text);
        public static bool Button(Texture image, params GUILayoutOption[] options) => Person.Button(image?.name);
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => Person.Button(image?.name);
        public static void Label(string text, params GUILayoutOption[] options) => Person.Label(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Person.Label(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Person.Label(content?.text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Person.Label(content?.text);
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) => Person.Label(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Person.Label(text);
        public static void Box(Texture image, params GUILayoutOption[] options) { }
        public static void Box(Texture image, GUIStyle style, params GUILayoutOption[] options) { }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Person.Toggle(value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Person.Toggle(value, text);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => Person.Toggle(value, content?.text);
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Person.Toggle(value, content?.text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Field(text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Field(text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.Field(text);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => GUI.Field(text);
        public static string TextArea(string text, params GUILayoutOption[] options) => GUI.Field(text);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Field(text);
        public static string TextArea(string text, int maxLength, params GUILayoutOption[] options) => GUI.Field(text);
        public static string TextArea(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => GUI.Field(text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) => value;
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
    }

    public static class GUILayoutUtility
    {
        private static Rect _last;

        /// <summary>
        /// Rects here always sit at the origin with the asked size. The min/max overloads take the
        /// minimum size. Unity places each rect within the layout and hands back a placeholder
        /// during the Layout event.
        /// </summary>
        public static Rect GetRect(float width, float height) => _last = new Rect(0f, 0f, width, height);
        public static Rect GetRect(float width, float height, GUIStyle style) => GetRect(width, height);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GetRect(width, height);
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) => GetRect(width, height);
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight) => GetRect(minWidth, minHeight);
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style, params GUILayoutOption[] options) => GetRect(minWidth, minHeight);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            var size = (style ?? new GUIStyle()).CalcSize(content);
            return GetRect(size.x, size.y);
        }
        public static Rect GetLastRect() => _last;
    }

    public static class GUIUtility
    {
        private static int _nextId;

        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// This is only a string kept in memory. Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;

        /// <summary>
        /// The counter never resets, so a control gets a new id every pass. Unity restarts the
        /// count for each event, so the same control keeps the same id from pass to pass.
        /// </summary>
        public static int GetControlID(FocusType focus) => ++_nextId;
        public static int GetControlID(int hint, FocusType focus) => ++_nextId;
        public static int GetControlID(int hint, FocusType focus, Rect position) => ++_nextId;
    }
}
