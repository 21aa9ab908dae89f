/*
 * Shows a centred IMGUI modal explaining a session denial, with buttons to copy its correlation id
 * or close it. Show stores the denial and sizes the window, Draw must run in each OnGUI pass while
 * a denial is held, and Close or Hide clears it so Draw stops.
 */
using ALIVE.Core.Client;
using ALIVE.Core.Protocol.Messages;
using UnityEngine;

namespace ALIVE.Client
{
    // A modal window that says why a session was denied: its title, the detail, the parameters
    // behind it, and a reference the player can copy. It offers only copying and closing.
    internal sealed class DenyModal
    {
        private const int WindowId = 41246;
        private SessionDeny _deny;
        private Rect _rect;

        internal void Show(SessionDeny deny)
        {
            _deny = deny;
            // Caps the window at 620 by 360 but keeps a 20-pixel margin on each side. On a
            // 1920×1080 screen it sits at 650,360; on a screen 600 wide it becomes 560 wide at x
            // 20.
            var width = Mathf.Min(620f, Screen.width - 40f);
            var height = Mathf.Min(360f, Screen.height - 40f);
            _rect = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f,
                width, height);
        }

        internal void Hide()
        {
            _deny = null;
        }

        internal void Draw()
        {
            if (_deny == null) return;
            // The returned rect is stored so the window keeps its position between frames.
            _rect = GUI.ModalWindow(WindowId, _rect, DrawWindow, DenyText.Title(_deny.TitleKey));
        }

        private void DrawWindow(int id)
        {
            // A local copy is taken because the Close button sets the field to null partway
            // through this draw.
            var deny = _deny;
            if (deny == null) return;
            var style = new GUIStyle(GUI.skin.label) { wordWrap = true };
            GUILayout.Space(8);
            GUILayout.Label(deny.Detail, style);
            if (deny.Params.Count > 0)
            {
                GUILayout.Space(6);
                foreach (var item in deny.Params) GUILayout.Label("  • " + item, style);
            }
            GUILayout.FlexibleSpace();
            GUILayout.Label("Reference: " + deny.CorrelationId, style);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Copy reference", GUILayout.Width(140)))
            {
                GUIUtility.systemCopyBuffer = deny.CorrelationId;
            }
            // Clearing the denial makes the next Draw return early, which closes the window.
            if (GUILayout.Button("Close", GUILayout.Width(100))) _deny = null;
            GUILayout.EndHorizontal();
        }
    }
}
