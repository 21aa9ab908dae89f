// Stand-in for the host: the person at the keyboard and what they read. A script's steps (key, click, type, goto, use,
// screen) press keys for one frame, press the IMGUI button or toggle drawn with a text (or an active uGUI Button), fill
// the text field drawn after a label or under a control name, move the local player, use an object as the game's Use
// key does, and print the screen: the IMGUI windows and controls of the frame's last pass, the active uGUI panels,
// the HUD messages shown since the last print and the people near (their pose and last gesture). Clicks and text reach
// only what is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace ALIVE.Stubs
{
    public static class Person
    {
        /// <summary>How far off (along the ground) a person can use an object.</summary>
        public const float Reach = 5f;

        private static readonly Regex Tags = new Regex("<[^>]*>");
        private static readonly List<string> _drawn = new List<string>();
        private static readonly List<string> _hud = new List<string>();
        private static List<string> _shown = new List<string>();
        private static int _windows;

        // Input for the coming frame: a key down, a click, a text to type.
        private static KeyCode _key = KeyCode.None;
        private static string _click, _typeLabel, _typeText, _clickRow;
        private static bool _done, _labelSeen, _rowSeen;

        [ModuleInitializer]
        internal static void AddSteps()
        {
            Script.Steps["key"] = Key;
            Script.Steps["click"] = Click;
            Script.Steps["type"] = Type;
            Script.Steps["goto"] = Goto;
            Script.Steps["use"] = Use;
            Script.Steps["screen"] = (text, run) =>
            {
                Print();
                return true;
            };
        }

        // ---- What the engine and the game's input read ----

        /// <summary>Whether the key is down this frame (it goes down and comes up within one frame).</summary>
        public static bool KeyDown(KeyCode key) => key != KeyCode.None && key == _key;

        /// <summary>The frame's IMGUI events, in the order the engine hands them to OnGUI: a layout pass before
        /// each, then the pressed key, the click and the repaint.</summary>
        public static IEnumerable<Event> GuiEvents()
        {
            var at = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
            var events = new List<Event>();
            if (_key != KeyCode.None) events.Add(new Event { type = EventType.KeyDown, keyCode = _key, mousePosition = at });
            if (_click != null && !_done) events.Add(new Event { type = EventType.MouseUp, button = 0, mousePosition = at });
            events.Add(new Event { type = EventType.Repaint, mousePosition = at });
            foreach (var e in events)
            {
                yield return new Event { type = EventType.Layout, mousePosition = at };
                yield return e;
            }
        }

        /// <summary>A new OnGUI pass begins with this event: the last repaint's record is what the screen shows.</summary>
        public static void Pass(Event e)
        {
            if (e.type == EventType.Repaint) _drawn.Clear();
            _windows = 0;
            _labelSeen = _rowSeen = false;
        }

        /// <summary>The frame's passes are over.</summary>
        public static void EndFrame()
        {
            _shown = _drawn.ToList();
        }

        // ---- What IMGUI draws ----

        public static void Window(string title, Action draw)
        {
            Record("[window] " + title);
            _windows++;
            try { draw(); }
            finally { _windows--; }
        }

        public static void Label(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Record("label: " + text);
            if (_typeLabel != null && (_clickRow == null || _rowSeen) && Contains(text, _typeLabel)) _labelSeen = true;
            if (_clickRow != null && Contains(text, _clickRow)) _rowSeen = true;
        }

        /// <summary>A button: true in the click's pass when its text is the one clicked.</summary>
        public static bool Button(string text)
        {
            Record("button: " + text + (GUI.enabled ? string.Empty : " (off)"));
            return Clicked(text);
        }

        public static bool Toggle(bool value, string text)
        {
            Record("toggle: [" + (value ? "x" : " ") + "] " + text + (GUI.enabled ? string.Empty : " (off)"));
            return Clicked(text) ? !value : value;
        }

        /// <summary>A text field: it takes the typed text when it is the one meant.</summary>
        public static string Field(string name, string text)
        {
            if (_typeLabel != null && !_done && GUI.enabled && (_labelSeen || (name.Length > 0 && string.Equals(name, _typeLabel, StringComparison.Ordinal))))
            {
                text = _typeText;
                _done = true;
                if (name.Length > 0) GUI.FocusControl(name);
            }
            _labelSeen = false;
            Record("field" + (name.Length > 0 ? " (" + name + ")" : string.Empty) + ": " + text);
            return text;
        }

        private static bool Clicked(string text)
        {
            var e = Event.current;
            if (_click == null || _done || !GUI.enabled || e == null || e.type != EventType.MouseUp || !Contains(text, _click)) return false;
            if (_clickRow != null && !_rowSeen) return false;
            _done = true;
            e.Use();
            return true;
        }

        private static void Record(string line)
        {
            if (Event.current?.type == EventType.Repaint) _drawn.Add(new string(' ', 2 * _windows) + line);
        }

        /// <summary>A message on the HUD, kept for the next screen.</summary>
        public static void Hud(string line) => _hud.Add(line);

        // ---- The steps ----

        private static bool Key(string text, StepRun run)
        {
            if (run.State == null)
            {
                if (!Enum.TryParse(text, true, out KeyCode key) || key == KeyCode.None) throw new ScriptException("no key '" + text + "'");
                _key = key;
                run.State = key;
                return false;
            }
            _key = KeyCode.None;
            return true;
        }

        private static bool Click(string text, StepRun run)
        {
            if (text.Length == 0) throw new ScriptException("click what?");
            if (run.State == null)
            {
                run.State = text;
                // "click ROW > TEXT": the button holding TEXT drawn after a label holding ROW.
                int row = text.IndexOf(" > ", StringComparison.Ordinal);
                _clickRow = row > 0 ? text.Substring(0, row).Trim() : null;
                _click = row > 0 ? text.Substring(row + 3).Trim() : text;
                _done = false;
            }
            if (!_done && _clickRow == null)
            {
                // The event system hands a click to an active uGUI button at once.
                var button = Buttons().FirstOrDefault(b => b.interactable && Contains(Words(b), text));
                if (button != null)
                {
                    _done = true;
                    button.onClick.Invoke();
                }
            }
            if (!_done)
            {
                run.Why = "no button or toggle '" + text + "' was drawn";
                return false;
            }
            _click = _clickRow = null;
            return true;
        }

        private static bool Type(string text, StepRun run)
        {
            int equals = text.IndexOf('=');
            if (equals <= 0) throw new ScriptException("say 'type LABEL = TEXT'");
            if (run.State == null)
            {
                run.State = text;
                // "type ROW > LABEL = TEXT": the field after a label holding LABEL, drawn after a label holding ROW.
                int row = text.LastIndexOf(" > ", equals, StringComparison.Ordinal);
                _clickRow = row > 0 ? text.Substring(0, row).Trim() : null;
                _typeLabel = text.Substring(row > 0 ? row + 3 : 0, equals - (row > 0 ? row + 3 : 0)).Trim();
                _typeText = text.Substring(equals + 1).Trim();
                _done = false;
            }
            if (!_done)
            {
                run.Why = "no text field after a label or named '" + _typeLabel + "' was drawn";
                return false;
            }
            _typeLabel = _typeText = _clickRow = null;
            return true;
        }

        private static bool Goto(string text, StepRun run)
        {
            var player = Player.m_localPlayer;
            if (!player)
            {
                run.Why = "there is no local player";
                return false;
            }
            var n = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            if (n.Length != 2 && n.Length != 3) throw new ScriptException("say 'goto X Z' or 'goto X Y Z'");
            var to = n.Length == 3 ? new Vector3(n[0], n[1], n[2]) : new Vector3(n[0], 0f, n[1]);
            if (n.Length == 2) to.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(to) : 0f;
            player.transform.position = to;
            player.GetNView()?.GetZDO()?.SetPosition(to);
            Debug.Log("[script] " + player.GetPlayerName() + " stands at " + to);
            return true;
        }

        private static bool Use(string text, StepRun run)
        {
            var player = Player.m_localPlayer;
            var found = Script.Nearest<ZNetView>(text);
            if (!player || found == null)
            {
                run.Why = "there is no '" + text + "' to use";
                return false;
            }
            var to = found.transform.position - player.transform.position;
            to.y = 0f;
            if (to.magnitude > Reach)
            {
                run.Why = "the nearest '" + text + "' is " + to.magnitude.ToString("0", CultureInfo.InvariantCulture) + " m away";
                return false;
            }
            if (to.sqrMagnitude > 0f) player.transform.rotation = Quaternion.LookRotation(to);
            player.m_hovering = found.gameObject;
            Debug.Log("[script] " + player.GetPlayerName() + " uses " + found.gameObject.name);
            player.Interact(found.gameObject, false, false);
            return true;
        }

        // ---- The screen ----

        private static void Print()
        {
            var lines = new List<string>(_shown);
            foreach (var canvas in Engine.Live.OfType<Canvas>().Where(c => c && c.gameObject.activeInHierarchy))
                foreach (Transform panel in canvas.transform)
                    if (Shown(panel.gameObject)) lines.AddRange(Panel(panel.gameObject));
            var hover = global::Hud.instance != null && global::Hud.instance.m_hoverName != null ? global::Hud.instance.m_hoverName.text : string.Empty;
            if (hover.Length > 0) lines.Add("[hover] " + hover);
            lines.AddRange(global::EnemyHud.Lines());
            lines.AddRange(People());
            lines.AddRange(_hud.Select(m => "[hud] " + m));
            _hud.Clear();
            System.Console.WriteLine("[Screen] ---- frame " + Time.frameCount);
            // What a person reads: no rich-text tags, one line a control.
            foreach (var line in lines) System.Console.WriteLine("[Screen] " + Tags.Replace(line, string.Empty).Replace("\n", " / "));
            System.Console.WriteLine("[Screen] ----");
        }

        // The people near who are not players: the pose their body holds (a bool of a seat, a bed or an emote, or a
        // station's crafting) and the last gesture it made.
        private static IEnumerable<string> People()
        {
            var me = Player.m_localPlayer;
            if (!me) yield break;
            foreach (var body in Engine.Live.OfType<Animator>().Where(a => a && a.gameObject.activeInHierarchy && !a.GetComponentInParent<Player>()
                && Vector3.Distance(a.transform.position, me.transform.position) <= 30f))
            {
                var named = body.GetComponentInParent<Hoverable>();
                var pose = body.parameters.Where(p => p.type == AnimatorControllerParameterType.Bool && (p.name.StartsWith("attach_") || p.name.StartsWith("emote_"))
                    && body.GetBool(p.name)).Select(p => "pose " + p.name).FirstOrDefault()
                    ?? (body.GetInteger("crafting") > 0 ? "pose crafting " + body.GetInteger("crafting").ToString(CultureInfo.InvariantCulture) : "standing");
                var gesture = body.m_fired.LastOrDefault(t => t != "emote_stop");
                yield return "[npc] " + (named != null ? Localization.instance.Localize(named.GetHoverName()) : body.transform.root.name) + ": " + pose + (gesture != null ? ", last gesture " + gesture : string.Empty);
            }
        }

        private static IEnumerable<string> Panel(GameObject panel)
        {
            var lines = new List<string> { "[panel] " + panel.name };
            Walk(panel.transform, lines);
            return lines.Count > 1 ? lines : Enumerable.Empty<string>();
        }

        // The panel's texts and buttons in the order they sit in it; a button's own words are its name.
        private static void Walk(Transform at, List<string> lines)
        {
            foreach (Transform child in at)
            {
                if (!Shown(child.gameObject)) continue;
                var button = child.GetComponent<Button>();
                if (button != null)
                {
                    lines.Add("  button: " + Words(button) + (button.interactable ? string.Empty : " (off)"));
                    continue;
                }
                var words = child.GetComponent<Text>();
                if (words != null && words.enabled && words.text.Length > 0) lines.Add("  text: " + words.text);
                Walk(child, lines);
            }
        }

        private static bool Shown(GameObject go)
        {
            var fade = go.GetComponent<CanvasGroup>();
            return go.activeInHierarchy && (fade == null || fade.alpha > 0f);
        }

        private static IEnumerable<Button> Buttons() =>
            Engine.Live.OfType<Button>().Where(b => b && b.enabled && b.gameObject.activeInHierarchy && b.GetComponentInParent<Canvas>() != null
                && b.gameObject.GetComponentsInParent<CanvasGroup>().All(g => g.alpha > 0f && g.interactable)).ToList();

        private static string Words(Button button) => button.GetComponentInChildren<Text>()?.text ?? string.Empty;

        /// <summary>Whether shown words hold the text, case and rich-text tags aside.</summary>
        private static bool Contains(string shown, string text) =>
            shown != null && Tags.Replace(shown, string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
