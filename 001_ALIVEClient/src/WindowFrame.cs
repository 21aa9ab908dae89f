using System;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// A window that is dragged by its top and resized by a grip in its bottom right corner, as the admin
    /// console's own is. It opens in the middle of the screen and is kept on it.
    /// </summary>
    internal sealed class WindowFrame
    {
        readonly Vector2 _min;
        Rect _rect;
        bool _placed;
        /// <summary>
        /// The grip's control id while it is being dragged; 0 otherwise.
        /// </summary>
        int _gripControl;
        Vector2 _gripFrom, _sizeFrom;

        internal WindowFrame(Vector2 size, Vector2 min)
        {
            _rect = new Rect(0f, 0f, size.x, size.y);
            _min = min;
        }

        /// <summary>The window's width and height, in which its contents are laid out.</summary>
        internal Vector2 Inner => _rect.size;

        /// <summary>Draws the window; the popups, when given, are drawn with it over its rect.</summary>
        internal void Draw(int id, string title, GUI.WindowFunction body, Action<Rect> popups = null)
        {
            Place();
            var next = GUI.Window(id, _rect, body, title);
            popups?.Invoke(_rect);
            // The window moves itself while dragged; while the grip is dragged instead, the two
            // would fight.
            if (_gripControl == 0 || GUIUtility.hotControl != _gripControl)
            {
                _rect.position = next.position;
            }
        }

        /// <summary>Called first inside the window, so the grip sees the mouse before the contents do.</summary>
        internal void Grip()
        {
            var grip = new Rect(_rect.width - 20f, _rect.height - 20f, 18f, 18f);
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            // In screen units, since the window's own moves under the mouse as it grows.
            var mouse = _rect.position + e.mousePosition;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button != 0 || !grip.Contains(e.mousePosition)) break;
                    GUIUtility.hotControl = id;
                    _gripControl = id;
                    _gripFrom = mouse;
                    _sizeFrom = _rect.size;
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl != id) break;
                    _rect.width = Mathf.Max(_min.x, _sizeFrom.x + (mouse.x - _gripFrom.x));
                    _rect.height = Mathf.Max(_min.y, _sizeFrom.y + (mouse.y - _gripFrom.y));
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0;
                    _gripControl = 0;
                    e.Use();
                    break;
            }

            var mark = RuneSkin.Grip;
            if (mark != null && RuneSkin.Current != null) GUI.DrawTexture(grip, mark);
            else GUI.Label(grip, "◢");
        }

        /// <summary>Centred the first time; after that only kept on the screen.</summary>
        void Place()
        {
            if (!_placed)
            {
                _placed = true;
                _rect.center = new Vector2(Screen.width / 2f, Screen.height / 2f);
            }
            _rect.width = Mathf.Clamp(_rect.width, Mathf.Min(_min.x, Screen.width), Screen.width);
            _rect.height = Mathf.Clamp(_rect.height, Mathf.Min(_min.y, Screen.height), Screen.height);
            _rect.x = Mathf.Clamp(_rect.x, 0, Mathf.Max(0, Screen.width - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0, Mathf.Max(0, Screen.height - _rect.height));
        }
    }
}
