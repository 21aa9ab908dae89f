using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// The console's carved skin: a `GUISkin` built around the game's own fonts and
    /// gold, so it reads as part of Valheim rather than a node bolted on.
    ///
    /// The fonts come from GUIManager.AveriaSerifBold / NorseBold / AveriaSerif, the
    /// backing textures are painted in code so there is no art to ship, and the skin
    /// is an ordinary GUIStyle set, the same object IMGUI uses everywhere.
    ///
    /// The skin is built the first time it is asked for and kept until the chosen
    /// look changes. If anything here cannot be built, Prepare returns null and the
    /// console draws exactly as it always has.
    /// </summary>
    internal static class RuneSkin
    {
        // the accents and text colours the console can be set to
        internal static readonly (string Id, string Label, Color Colour, Color Bright, Color Dim)[] Accents =
        {
            ("gold", "Gold", Hex(0xC8A45C), Hex(0xE6CD93), Hex(0x6D5A31)),
            ("steel", "Steel", Hex(0x7FA3BF), Hex(0xB9D2E3), Hex(0x3C5566)),
            ("moss", "Moss", Hex(0x8FAE63), Hex(0xC4DAA2), Hex(0x4A5C32)),
            ("amber", "Amber", Hex(0xD8913A), Hex(0xF2C27E), Hex(0x6E4A1E)),
            ("heather", "Heather", Hex(0xA08FB8), Hex(0xD0C3E1), Hex(0x54496A)),
            ("silver", "Silver", Hex(0xA9B0B8), Hex(0xE2E6EA), Hex(0x555B62)),
        };
        /// <summary>
        /// The first entry is used when the saved id matches none.
        /// </summary>
        internal static readonly (string Id, string Label, Color Colour)[] TextColours =
        {
            ("parchment", "Parchment", Hex(0xE7DDC6)),
            ("white", "White", Hex(0xF5F5F2)),
            ("grey", "Light grey", Hex(0xC9CDD2)),
            ("pale_gold", "Pale gold", Hex(0xF0E2B8)),
        };

        internal static readonly Color Panel = Hex(0x0A1013);
        internal static readonly Color PanelTop = Hex(0x0E1519);
        internal static readonly Color Steel = Hex(0x7FA3BF);
        internal static readonly Color Moss = Hex(0x8FAE63);
        internal static readonly Color Rust = Hex(0xB0563F);
        internal static readonly Color Amber = Hex(0xD29922);
        internal static readonly Color Ink = Hex(0x9AA3AD);

        private static readonly List<Texture2D> Painted = new List<Texture2D>();
        /// <summary>
        /// These constants are shared by the toggle style and by CheckButton's painting, so the
        /// border, padding and texture must change together. The check box spans columns 6 to 19,
        /// inside the 26-pixel fixed left border.
        /// </summary>
        private const int ToggleHeight = 24, ToggleWidth = 40, ToggleLeft = 26, BoxSide = 14, BoxLeft = 6;
        private static GUISkin _skin;
        private static int _paintedFor = -1;
        private static int _failedFor = -1;
        private static Texture2D _rule, _grip;
        private static Font _plainFont;

        internal static Color Gold => Accent().Colour;
        internal static Color GoldBright => Accent().Bright;
        internal static Color GoldDim => Accent().Dim;

        internal static Color Parchment
        {
            get
            {
                foreach (var colour in TextColours)
                    if (string.Equals(colour.Id, ConsolePrefs.TextColour, StringComparison.Ordinal))
                        return colour.Colour;
                return TextColours[0].Colour;
            }
        }

        internal static GUISkin Current => _skin;

        /// <summary>Rebuild when the people choose a different look.</summary>
        internal static GUISkin Prepare()
        {
            // The stock font is taken only while the stock skin is in force, and only once, so the
            // plain lettering choice never ends up pointing at this skin's own font.
            if (_plainFont == null && GUI.skin != _skin)
                _plainFont = GUI.skin.font;

            if (ConsolePrefs.Look == "plain")
            {
                // Switching to plain destroys the painted textures and the skin instead of keeping
                // them around.
                if (_skin != null) Forget();
                return null;
            }
            // The built skin is reused until the look version changes.
            if (_skin != null && _paintedFor == ConsolePrefs.LookVersion) return _skin;
            // A failed build is not retried until the look changes again. Without this, every draw
            // would rebuild, fail and log the same warning.
            if (_failedFor == ConsolePrefs.LookVersion) return null;
            // Until the game's fonts are loaded there is nothing to build from; ask
            // again on a later draw.
            if (!UiKit.Ready || GUIManager.Instance.AveriaSerifBold == null || GUIManager.Instance.NorseBold == null)
                return null;
            try
            {
                // Forget runs before Build because Paint adds every new texture to Painted, and
                // Forget destroys everything in that list. Called after Build, it would destroy
                // the new skin's own textures.
                Forget();
                _skin = Build(_plainFont);
            }
            catch (Exception e)
            {
                // If no logger exists, the warning is skipped, but the fallback still happens.
                AliveProps.Log?.Warning("ALIVE: the rune-carved console skin could not be built (" + e.Message + "); using the plain one.");
                _skin = null;
                _failedFor = ConsolePrefs.LookVersion;
            }
            // This is recorded on failure too. That is harmless, because _skin is null then and
            // the cached path above needs a live skin.
            _paintedFor = ConsolePrefs.LookVersion;
            return _skin;
        }

        internal static Texture2D Grip => _grip;

        /// <summary>The skin's style when it is in force, the stock one otherwise --
        /// so the plain console is unchanged draw for draw.</summary>
        internal static GUIStyle Or(GUIStyle rune, GUIStyle plain) =>
            _skin != null && GUI.skin == _skin ? rune : plain;

        /// <summary>A section heading with the rule under it.</summary>
        internal static void Header(string text)
        {
            GUILayout.Space(8f);
            GUILayout.Label(text, Or(Heading, GUI.skin.label));
            // The rule is drawn only while this skin is in force, so the plain console lays out
            // exactly as before.
            if (_rule == null || _skin == null || GUI.skin != _skin) return;
            var r = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true), GUILayout.Height(1f));
            GUI.DrawTexture(r, _rule);
            GUILayout.Space(4f);
        }

        /// <summary>What a console line says, by the way it is about to be read:
        /// a warning, a refusal, the all-clear, or the line of working it takes
        /// to get from one to the other.</summary>
        internal static Color Tone(string line)
        {
            // A null line counts as empty and comes out Steel. Leading spaces are ignored.
            var text = (line ?? string.Empty).TrimStart();
            // The order matters: a line matching both the refusal and the warning tests is shown
            // as a refusal. "cannot be deleted" matches anywhere in the line.
            if (text.StartsWith("Error", StringComparison.Ordinal)
                || text.StartsWith("Refused", StringComparison.Ordinal)
                || text.StartsWith("Not ", StringComparison.Ordinal)
                || text.Contains("cannot be deleted", StringComparison.Ordinal)
                || text.StartsWith("Other content still needs", StringComparison.Ordinal)) return Rust;
            if (text.StartsWith("Warning", StringComparison.Ordinal) || text.StartsWith('⚠')) return Amber;
            if (text.StartsWith("Published", StringComparison.Ordinal)
                || text.StartsWith("Checked: it would load", StringComparison.Ordinal)
                || text.StartsWith("Deleted", StringComparison.Ordinal)) return Moss;
            return Steel;
        }

        /// <summary>A console line, drawn in the given colour.</summary>
        internal static void Line(string text, Color colour)
        {
            var old = GUI.contentColor;
            // The old colour is put back afterwards so later labels are not tinted.
            GUI.contentColor = colour;
            GUILayout.Label(text);
            GUI.contentColor = old;
        }

        internal static bool Swatch(Color colour, float size, bool chosen)
        {
            var r = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
            if (chosen)
            {
                // While chosen, a white square two pixels larger on every side sits behind the
                // swatch and shows as a ring.
                GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), Texture2D.whiteTexture,
                    ScaleMode.StretchToFill, false, 0f, Color.white, 0f, 0f);
            }
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, colour, 0f, 0f);
            // A button with no style is invisible. It makes the swatch clickable and returns true
            // on the frame it is clicked.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        private static (string Id, string Label, Color Colour, Color Bright, Color Dim) Accent()
        {
            // An unknown accent id gives the first entry.
            foreach (var a in Accents)
                if (string.Equals(a.Id, ConsolePrefs.Accent, StringComparison.Ordinal)) return a;
            return Accents[0];
        }

        private static void Forget()
        {
            // Textures destroyed elsewhere compare equal to null under Unity and are skipped.
            foreach (var t in Painted) if (t != null) UnityEngine.Object.Destroy(t);
            Painted.Clear();
            if (_skin != null) UnityEngine.Object.Destroy(_skin);
            _skin = null;
        }

        /// <summary>
        /// These stay as GUIStyle.none until a build succeeds.
        /// </summary>
        internal static GUIStyle Window { get; private set; } = GUIStyle.none;
        internal static GUIStyle Heading { get; private set; } = GUIStyle.none;
        internal static GUIStyle Aside { get; private set; } = GUIStyle.none;
        internal static GUIStyle Nav { get; private set; } = GUIStyle.none;
        internal static GUIStyle NavOn { get; private set; } = GUIStyle.none;
        internal static GUIStyle Row { get; private set; } = GUIStyle.none;
        internal static GUIStyle RowOn { get; private set; } = GUIStyle.none;
        internal static GUIStyle Primary { get; private set; } = GUIStyle.none;
        internal static GUIStyle Danger { get; private set; } = GUIStyle.none;
        internal static GUIStyle RowDelete { get; private set; } = GUIStyle.none;
        internal static GUIStyle Title { get; private set; } = GUIStyle.none;
        internal static GUIStyle Callout { get; private set; } = GUIStyle.none;

        private static GUISkin Build(Font plainFont)
        {
            // The Norse face is kept for the window title, headings, tabs and the
            // main button; the body font follows the chosen lettering.
            Font norse = GUIManager.Instance.NorseBold;
            // The light face falls back to the bold one if it is not loaded. The plain choice
            // falls back to it if no stock font was captured.
            Font body = ConsolePrefs.Font == "averia_light"
                ? GUIManager.Instance.AveriaSerif ?? GUIManager.Instance.AveriaSerifBold
                : ConsolePrefs.Font == "plain" ? plainFont ?? GUIManager.Instance.AveriaSerifBold
                : GUIManager.Instance.AveriaSerifBold;
            var gold = Gold;
            var bright = GoldBright;
            var dim = GoldDim;
            var parchment = Parchment;
            var opacity = ConsolePrefs.Opacity;
            // The skin starts as a copy of the current one, so styles left untouched keep their
            // stock values and the stock skin itself is never changed.
            var s = UnityEngine.Object.Instantiate(GUI.skin);
            // This keeps the copy out of the scene, and out of scene saving and unloading, until
            // Forget destroys it.
            s.hideFlags = HideFlags.HideAndDontSave;
            s.font = body;
            // The text cursor and selection are in the palette rather than the
            // engine's blue, so a login box does not break the rune look.
            s.settings.cursorColor = bright;
            // At 40% alpha the selected text stays readable beneath the highlight.
            s.settings.selectionColor = new Color(gold.r, gold.g, gold.b, 0.4f);

            // A rule under headings: gold, faint.
            _rule = Solid(new Color(gold.r, gold.g, gold.b, 0.35f));

            // Bottom-right grip: short diagonal strokes of the bright accent in the
            // corner, the way a window marks where it can be dragged.
            _grip = Paint(16, 16, (x, y) =>
                (x + y) % 5 == 0 && x + y >= 10 && x > 1 && y > 1 ? bright : new Color(0, 0, 0, 0));

            Window = new GUIStyle(s.window)
            {
                font = norse,
                fontSize = 17,
                alignment = TextAnchor.UpperCenter,
                padding = new RectOffset(16, 16, 38, 16),
                border = new RectOffset(16, 16, 36, 16),
                contentOffset = new Vector2(0, -33),
                clipping = TextClipping.Overflow,
            };
            var frame = Frame(64, 64, 30, gold, dim, opacity);
            Window.normal.background = Window.onNormal.background = Window.focused.background = Window.onFocused.background = frame;
            Window.normal.textColor = Window.onNormal.textColor = Window.focused.textColor = Window.onFocused.textColor = bright;

            s.window = Window;
            // Rich text is off, so the tags in a line show as written.
            s.label = new GUIStyle(s.label) { font = body, fontSize = 14, richText = false };
            s.label.normal.textColor = parchment;
            s.box = Styled(s.box, Box(Hex(0x0C1316), Hex(0x232A33)), null, null, parchment);
            s.button = Styled(s.button,
                Box(Hex(0x111A1F), dim), Box(Hex(0x182329), gold), Box(Tint(0x111A1F, gold, 0.25f), bright),
                parchment);
            s.button.onNormal.background = Box(Tint(0x111A1F, gold, 0.2f), gold);
            s.button.onHover.background = Box(Tint(0x111A1F, gold, 0.3f), bright);
            s.button.onNormal.textColor = s.button.onHover.textColor = s.button.hover.textColor = s.button.active.textColor
                = bright;
            s.button.fontSize = 13;
            s.textField = Styled(s.textField, Box(Hex(0x060A0C), Hex(0x3A4652)),
                Box(Hex(0x070C0F), dim), null, parchment);
            s.textField.focused.background = Box(Hex(0x080D10), gold);
            s.textField.focused.textColor = bright;
            s.textField.fontSize = 13;
            // The text area reuses the text field's textures, so nothing more is painted.
            s.textArea = Styled(s.textArea, s.textField.normal.background, s.textField.hover.background, null, parchment);
            s.textArea.focused.background = s.textField.focused.background;
            s.textArea.focused.textColor = bright;
            s.textArea.fontSize = 13;
            // A tick beside its own label, not centred in a fat block. The
            // ticked state copies the button's rune frame in the accent colour,
            // so a ticked box reads as a carved button rather than a highlighter.
            s.toggle = new GUIStyle(s.button)
            {
                font = body, fontSize = 13,
                // The left part of the texture holds the check box and is never
                // stretched; the text starts after it, so every label shares one
                // margin. The right edge is stretchable.
                border = new RectOffset(ToggleLeft, 3, 3, 3),
                padding = new RectOffset(28, 10, 3, 3),
                margin = new RectOffset(4, 4, 3, 3),
                overflow = new RectOffset(0, 0, 0, 0),
                imagePosition = ImagePosition.ImageLeft,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
                fixedHeight = ToggleHeight,
                stretchWidth = false,
            };
            var unticked = Hex(0x111A1F);
            var tickOn = Hex(0x0A1013);
            // The text colour is forced fully opaque for use as the box's edge.
            var tickText = new Color(parchment.r, parchment.g, parchment.b, 1f);
            // Unticked states pass no tick. The on states and the pressed state do, so pressing an
            // unticked box already shows the tick.
            s.toggle.normal.background = CheckButton(unticked, dim, tickText, unticked, null);
            s.toggle.focused.background = s.toggle.normal.background;
            s.toggle.hover.background = CheckButton(Hex(0x182329), gold, bright, Hex(0x182329), null);
            s.toggle.active.background = CheckButton(Tint(0x111A1F, gold, 0.25f), bright, bright, bright, tickOn);
            s.toggle.onNormal.background = CheckButton(Tint(0x111A1F, gold, 0.2f), gold, bright, bright, tickOn);
            s.toggle.onFocused.background = s.toggle.onNormal.background;
            s.toggle.onHover.background = CheckButton(Tint(0x111A1F, gold, 0.3f), bright, bright, bright, tickOn);
            s.toggle.onActive.background = s.toggle.active.background;
            // Parchment while it is off, so the options read as choices rather than
            // a bright line you have to go looking for.
            s.toggle.normal.textColor = parchment;
            s.toggle.focused.textColor = parchment;
            s.toggle.hover.textColor = s.toggle.active.textColor = bright;
            s.toggle.onNormal.textColor = s.toggle.onFocused.textColor =
                s.toggle.onHover.textColor = s.toggle.onActive.textColor = bright;
            // Thin carved rail, gold thumb
            s.verticalScrollbar = Styled(s.verticalScrollbar, Solid(Hex(0x0C1215)), null, null, parchment);
            s.verticalScrollbar.fixedWidth = 12f;
            s.verticalScrollbarThumb = Styled(s.verticalScrollbarThumb, Box(Tint(0x0C1215, gold, 0.3f), dim),
                Box(Tint(0x0C1215, gold, 0.45f), gold), null, parchment);
            s.verticalScrollbarThumb.fixedWidth = 12f;
            s.horizontalScrollbar = Styled(s.horizontalScrollbar, Solid(Hex(0x0C1215)), null, null, parchment);
            s.horizontalScrollbar.fixedHeight = 12f;
            s.horizontalScrollbarThumb = Styled(s.horizontalScrollbarThumb, Box(Tint(0x0C1215, gold, 0.3f), dim),
                Box(Tint(0x0C1215, gold, 0.45f), gold), null, parchment);
            s.horizontalScrollbarThumb.fixedHeight = 12f;

            Heading = new GUIStyle(s.label)
            {
                font = norse, fontSize = 15, wordWrap = false,
                margin = new RectOffset(4, 4, 6, 0),
            };
            Heading.normal.textColor = bright;
            Title = new GUIStyle(Heading) { fontSize = 20, alignment = TextAnchor.MiddleLeft };
            Aside = new GUIStyle(s.label)
            {
                font = ConsolePrefs.Font == "plain" ? body : GUIManager.Instance.AveriaSerif ?? body,
                fontSize = 12,
            };
            Aside.normal.textColor = Steel;

            // A clear tab that lights faintly under the pointer; the chosen one
            // carries a bright bar along its left edge.
            Nav = Styled(new GUIStyle(s.button) { font = norse, fontSize = 14, alignment = TextAnchor.MiddleLeft,
                        padding = new RectOffset(14, 8, 7, 7) },
                    Solid(new Color(0, 0, 0, 0)),
                    Solid(new Color(gold.r, gold.g, gold.b, 0.08f)),
                    null, parchment);
            Nav.hover.textColor = bright;
            NavOn = Styled(new GUIStyle(Nav),
                Marked(gold, bright),
                Marked(gold, bright),
                Marked(gold, bright),
                bright);
            NavOn.hover.textColor = bright;

            Row = Styled(new GUIStyle(s.button) { alignment = TextAnchor.MiddleLeft,
                                                    padding = new RectOffset(10, 6, 4, 4), margin = new RectOffset(2, 2, 1, 1) },
                Solid(new Color(0, 0, 0, 0)),
                Solid(new Color(gold.r, gold.g, gold.b, 0.08f)),
                null, parchment);
            Row.hover.textColor = bright;
            RowOn = Styled(new GUIStyle(Row),
                Marked(gold, bright),
                Marked(gold, bright),
                Marked(gold, bright),
                bright);
            RowOn.hover.textColor = bright;

            // Filled with the accent, dark text; brighter as it is pressed.
            Primary = Styled(new GUIStyle(s.button) { font = norse, fontSize = BoxSide },
                Box(Shade(gold, 0.7f), bright),
                Box(Shade(gold, 0.85f), bright),
                Box(gold, bright),
                Hex(0x0A1013));
            Primary.hover.textColor = Primary.active.textColor = Hex(0x0A1013);

            Danger = Styled(new GUIStyle(s.button), Box(Hex(0x1A0F0C), Hex(0x6E3326)), Box(Hex(0x2A1510), Rust), Box(Hex(0x3A1A12), Hex(0xD06A50)), Hex(0xD9A08F));
            Danger.hover.textColor = Hex(0xF0B8A6);

            // The delete button at the end of a row: no ground and muted text until
            // it is hovered, so not every row reads as dangerous.
            RowDelete = Styled(new GUIStyle(s.button)
            {
                alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(2, 2, 3, 3),
                margin = new RectOffset(2, 2, 1, 1),
            }, Solid(new Color(0, 0, 0, 0)), Box(Hex(0x2A1510), Rust), Box(Hex(0x3A1A12), Hex(0xD06A50)),
                Hex(0x8C5A4E));
            RowDelete.hover.textColor = Hex(0xF0B8A6);

            Callout = Styled(new GUIStyle(s.box) { padding = new RectOffset(12, 12, 10, 10), margin = new RectOffset(0, 0, 4, 8) },
                Box(Hex(0x160F0C), Rust), null, null, parchment);

            return s;
        }

        private static GUIStyle Styled(GUIStyle from, Texture2D normal, Texture2D hover, Texture2D active, Color text)
        {
            var g = new GUIStyle(from);
            g.normal.background = normal;
            // A missing hover texture falls back to normal. A missing active texture falls back to
            // hover, then normal. Focused looks like hover.
            g.hover.background = hover ?? normal;
            g.active.background = active ?? hover ?? normal;
            g.focused.background = hover ?? normal;
            g.normal.textColor = g.hover.textColor = g.active.textColor = g.focused.textColor = text;
            // A border of 3 keeps the 3-pixel bar of Marked, and the one-pixel edge of Box, from
            // being stretched.
            g.border = new RectOffset(3, 3, 3, 3);
            return g;
        }

        // ---- drawing -------------------------------------------------------

        /// <summary>The window frame: a dim outer edge, gold brackets in the four
        /// corners, a faint inner line, and a title band lit from the top down to
        /// a gold seam.</summary>
        private static Texture2D Frame(int w, int h, int titleBar, Color gold, Color dim, float opacity)
        {
            var inner = new Color(gold.r, gold.g, gold.b, 0.22f);
            return Paint(w, h, (x, y) =>
            {
                // Flip the row index so that top counts down from the upper edge, because texture
                // row 0 is the bottom.
                int top = h - 1 - y;
                // The one-pixel dim edge is tested first, so it wins over the brackets and the
                // inner line.
                if (x == 0 || y == 0 || x == w - 1 || y == h - 1) return dim;
                if (Bracket(x, top, w, h)) return gold;
                var fill = Fill(top, h, titleBar, gold, opacity);
                bool innerLine = ((x == 3 || x == w - 4) && top >= 3 && top <= h - 4)
                                 || ((top == 3 || top == h - 4) && x >= 3 && x <= w - 4);
                if (innerLine) return Over(fill, inner);
                if (top == titleBar) return Over(fill, new Color(gold.r, gold.g, gold.b, 0.35f));
                return fill;
            });
        }

        /// <summary>The stone behind the frame: a vertical gradient from the top
        /// tone to the panel's, with a gold glow fading out across the title band.</summary>
        private static Color Fill(int top, int h, int titleBar, Color gold, float opacity)
        {
            // The fraction runs from 0 at the top row to 1 at row 63, so the top is PanelTop and
            // the bottom is Panel.
            var c = Color.Lerp(PanelTop, Panel, (float)top / (h - 1));
            // Only the fill carries the chosen opacity. The edge, brackets and seam keep the full
            // alpha of their colours.
            if (top >= titleBar) return new Color(c.r, c.g, c.b, opacity);
            // The glow is 1 on the top row and falls to 0 at the seam. On row 15 of a 30-row band,
            // the gold is laid on at 0.065.
            float glow = 1f - (float)top / titleBar;
            var lit = Over(c, new Color(gold.r, gold.g, gold.b, 0.13f * glow));
            return new Color(lit.r, lit.g, lit.b, opacity);
        }

        /// <summary>A corner bracket: two strokes along the edges and a short
        /// diagonal between them, the same in every corner.</summary>
        private static bool Bracket(int x, int top, int w, int h)
        {
            // Distances are mirrored from the nearest edges, so one rule draws all four corners.
            int dx = x < w / 2 ? x : w - 1 - x;
            int dy = top < h / 2 ? top : h - 1 - top;
            if (dx > 10 || dy > 10) return false;
            // Two-pixel strokes, 10 pixels long (0 to 9), run along each edge.
            if (dx <= 1 && dy <= 9 || dy <= 1 && dx <= 9) return true;
            // The diagonal is two pixels tall. For example, dx 4 covers dy 4 and 5, and it is cut
            // off at dy 8.
            return dx >= 4 && dx <= 7 && (dy == dx || dy == dx + 1) && dy <= 8;
        }

        private static Texture2D Box(Color fill, Color border) =>
            Paint(12, 12, (x, y) => x == 0 || y == 0 || x == 11 || y == 11 ? border : fill);

        private static Texture2D Solid(Color colour) => Paint(4, 4, (x, y) => colour);

        /// <summary>The chosen tab or row: a bright bar on the left over a faint
        /// wash of the accent.</summary>
        private static Texture2D Marked(Color gold, Color bright) =>
            Paint(12, 12, (x, y) => x <= 2 ? bright : new Color(gold.r, gold.g, gold.b, 0.14f));

        /// <summary>A toggle's ground with its check box; the tick is drawn only
        /// when <paramref name="tick"/> has a colour.</summary>
        private static Texture2D CheckButton(Color fill, Color frame, Color boxEdge, Color boxFill, Color? tick) =>
            Paint(ToggleWidth, ToggleHeight, (x, y) =>
            {
                if (x == 0 || y == 0 || x == ToggleWidth - 1 || y == ToggleHeight - 1) return frame;
                int bx = x - BoxLeft;
                // Unity's texture rows count from the bottom. Rows 5 to 18 hold the box, leaving 5
                // rows above and 5 below in a 24-row texture.
                int by = y - 5;
                if (bx < 0 || by < 0 || bx >= BoxSide || by >= BoxSide) return fill;
                if (bx <= 1 || by <= 1 || bx >= BoxSide - 2 || by >= BoxSide - 2) return boxEdge;
                if (!tick.HasValue) return boxFill;
                // The strokes are 3 pixels thick because of the ±1. The short stroke falls from
                // (2,7) to (5,4). The long one climbs from (5,4) to (11,11), since 6*7/6 is 7 in
                // integer division.
                bool shortStroke = bx >= 2 && bx <= 5 && Math.Abs(by - (7 - (bx - 2))) <= 1;
                bool longStroke = bx >= 5 && bx <= 11 && Math.Abs(by - (4 + (bx - 5) * 7 / 6)) <= 1;
                return shortStroke || longStroke ? tick.Value : boxFill;
            });

        /// <summary>A texture painted pixel by pixel, kept so it can be destroyed
        /// with the skin.</summary>
        private static Texture2D Paint(int w, int h, Func<int, int, Color> colour)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    t.SetPixel(x, y, colour(x, y));
            // The pixels reach the GPU only once Apply is called.
            t.Apply();
            // Every painted texture is listed so that Forget can destroy it along with the skin.
            Painted.Add(t);
            return t;
        }

        /// <summary>
        /// This blends the colour over the one beneath by its alpha but keeps the alpha of the one
        /// beneath. A line laid over the fill therefore stays as translucent as the fill.
        /// </summary>
        private static Color Over(Color under, Color over) =>
            new Color(Mathf.Lerp(under.r, over.r, over.a), Mathf.Lerp(under.g, over.g, over.a),
                Mathf.Lerp(under.b, over.b, over.a), under.a);

        /// <summary>
        /// For example, an amount of 0.25 gives 75% of the base colour and 25% of the accent, fully
        /// opaque.
        /// </summary>
        private static Color Tint(int rgb, Color accent, float amount) =>
            Over(Hex(rgb), new Color(accent.r, accent.g, accent.b, amount));

        private static Color Shade(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, 1f);

        /// <summary>
        /// The value is read as 0xRRGGBB. For example, 0xFF8000 becomes (1, 0.502, 0, 1).
        /// </summary>
        private static Color Hex(int rgb) =>
            new Color((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
    }
}
