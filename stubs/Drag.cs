// Stand-in for the host: a person dragging a window by its title bar (drag DX DY, in screen pixels). The next IMGUI
// window whose function lets it be dragged (GUI.DragWindow) comes back from GUI.Window moved by that much, as the
// engine hands back a window the mouse has dragged.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ALIVE.Stubs
{
    public static class Drag
    {
        private static Vector2? _by;
        private static bool _marked, _done;

        [ModuleInitializer]
        internal static void AddStep() => Script.Steps["drag"] = Step;

        /// <summary>A window's function is about to run.</summary>
        public static void Begin() => _marked = false;

        /// <summary>The window's function let it be dragged.</summary>
        public static void Mark() => _marked = _by != null && !_done;

        /// <summary>Where the window stands once its function has run: moved, when it is the one dragged.</summary>
        public static Rect End(Rect rect)
        {
            if (!_marked) return rect;
            _marked = false;
            _done = true;
            // The window's rect is in the units of the matrix it is drawn under.
            var scale = GUI.matrix.m00 > 0f ? GUI.matrix.m00 : 1f;
            return new Rect(rect.x + _by.Value.x / scale, rect.y + _by.Value.y / scale, rect.width, rect.height);
        }

        private static bool Step(string text, StepRun run)
        {
            if (run.State == null)
            {
                var n = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (n.Length != 2) throw new ScriptException("say 'drag DX DY'");
                _by = new Vector2(float.Parse(n[0], CultureInfo.InvariantCulture), float.Parse(n[1], CultureInfo.InvariantCulture));
                _done = false;
                run.State = _by;
                return false;
            }
            if (!_done)
            {
                run.Why = "no window that can be dragged was drawn";
                return false;
            }
            _by = null;
            Debug.Log("[script] dragged a window by " + text);
            return true;
        }
    }
}
