/*
 * Shows protected places, locks, spots and objects near the local player as IMGUI marks over the
 * world. Draw is called on GUI events but paints only on Repaint. It rebuilds the cached Dots and
 * Names lists through Gather when the view's Version changes, the player moves more than 2 m, or 3
 * s pass. Between rebuilds it only reprojects the cached world points through the game camera.
 * Place outlines become dots sampled along their edge. Every other entry becomes a label, with an
 * optional smaller line under it.
 */
using System;
using System.Collections.Generic;
using ALIVE.Core.Content.Mods;
using ALIVE.Core.Places;
using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client
{
    // Protected places, locks, spots and objects as the player sees them: on the
    // ground, not only in an open panel. Drawn like a name plate on each repaint,
    // close around the player. Nothing is synced back; anything that fails to
    // draw shows nothing rather than raising.
    internal static class ProtectionDrawing
    {
        /// <summary>
        /// Edge points farther than this horizontally from the player, in metres, are dropped;
        /// Gather compares squared distances.
        /// </summary>
        private const float Range = 120f;
        /// <summary>
        /// Spacing in metres between sampled edge points.
        /// </summary>
        private const float Step = 2f;
        private static Texture2D _dot;
        private static GUIStyle _nameStyle;
        private static GUIStyle _detailStyle;

        /// <summary>
        /// World points of edge dots, with the place's Rules != 0 flag choosing the colour; filled
        /// by Gather and read on every repaint.
        /// </summary>
        private static readonly List<(Vector3, bool)> Dots = new List<(Vector3, bool)>();
        /// <summary>
        /// Anchor point, bold line and detail line; an empty detail draws nothing under the name.
        /// </summary>
        private static readonly List<(Vector3, string, string)> Names = new List<(Vector3, string, string)>();
        /// <summary>
        /// The starting version, the far-off _from and the _at below make the first repaint always
        /// gather.
        /// </summary>
        private static int _version = -1;
        private static Vector3 _from = new Vector3(float.MaxValue, 0f, 0f);
        private static float _at = -10f;
        private const float RefreshSeconds = 0.5f;
        /// <summary>
        /// Locks, spots and objects are listed only within this straight 3D distance, while place
        /// edges use horizontal distance and Range.
        /// </summary>
        private const float LockRange = 40f;

        internal static void Draw(ProtectionView view)
        {
            try
            {
                var current = Event.current;
                // Only Repaint draws; layout and input events return at once.
                if (view == null || current == null || current.type != EventType.Repaint)
                {
                    return;
                }
                var me = Player.m_localPlayer;
                var game = GameCamera.instance;
                if (me == null || game == null)
                {
                    return;
                }
                // Falls back to Camera.main when the game camera object has no Camera component.
                var camera = game.GetComponent<Camera>();
                if (camera == null)
                {
                    camera = Camera.main;
                }
                if (camera == null)
                {
                    return;
                }
                var feet = me.transform.position;
                // A squared distance over 4 means the feet moved more than 2 m since the last
                // gather.
                if (view.Version != _version || (feet - _from).sqrMagnitude > 4f || Time.time - _at > 3f)
                {
                    Gather(view, feet);
                }
                // One white pixel, tinted through GUI.color, serves for every dot.
                if (_dot == null)
                {
                    _dot = new Texture2D(1, 1);
                    _dot.SetPixel(0, 0, Color.white);
                    _dot.Apply();
                }
                var before = GUI.color;
                foreach (var (point, mine) in Dots)
                {
                    var screen = camera.WorldToScreenPoint(point);
                    // Points behind the camera have z at or below 0 and are skipped.
                    if (screen.z <= 0f)
                    {
                        continue;
                    }
                    GUI.color = mine ? new Color(0.94f, 0.81f, 0.48f, 0.95f) : new Color(0.56f, 0.78f, 0.91f, 0.95f);
                    // Size shrinks with depth and stays within 2 to 6 pixels. At 12 m, 14 / max(1,
                    // 2) = 7 is clamped to 6; at 42 m, 14 / 7 = 2.
                    var size = Mathf.Clamp(14f / Mathf.Max(1f, screen.z / 6f), 2f, 6f);
                    // Screen y counts up from the bottom while GUI rects count down from the top,
                    // hence Screen.height minus y.
                    GUI.DrawTexture(new Rect(screen.x - size / 2f, Screen.height - screen.y - size / 2f, size, size), _dot);
                }
                // Restored so the labels and later GUI code are not left with the dot tint.
                GUI.color = before;
                if (_nameStyle == null)
                {
                    // Built on first use, inside a GUI call where GUI.skin can be read.
                    _nameStyle = new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        fontSize = 15,
                        fontStyle = FontStyle.Bold,
                        wordWrap = false,
                        clipping = TextClipping.Overflow
                    };
                }
                if (_detailStyle == null)
                {
                    _detailStyle = new GUIStyle(_nameStyle) { fontSize = 12, fontStyle = FontStyle.Normal };
                }
                foreach (var (point, bold, fine) in Names)
                {
                    var screen = camera.WorldToScreenPoint(point);
                    if (screen.z <= 0f)
                    {
                        continue;
                    }
                    // The bold line sits just above the anchor's screen point and the detail line
                    // just below it.
                    var baseline = Screen.height - screen.y;
                    var size = _nameStyle.CalcSize(new GUIContent(bold));
                    Shadowed(new Rect(screen.x - size.x / 2f, baseline - size.y, size.x, size.y), bold, _nameStyle);
                    if (fine.Length > 0)
                    {
                        var small = _detailStyle.CalcSize(new GUIContent(fine));
                        Shadowed(new Rect(screen.x - small.x / 2f, baseline, small.x, small.y), fine, _detailStyle);
                    }
                }
                GUI.color = before;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Draws the text twice, a dark copy one pixel down and right and a light copy on top. It
        /// leaves GUI.color changed; Draw restores it after the loop.
        /// </summary>
        private static void Shadowed(Rect box, string text, GUIStyle style)
        {
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(new Rect(box.x + 1f, box.y + 1f, box.width, box.height), text, style);
            GUI.color = new Color(1f, 0.93f, 0.75f, 1f);
            GUI.Label(box, text, style);
        }

        private static void Gather(ProtectionView view, Vector3 me)
        {
            // Records what this rebuild was made from, so Draw can tell when it is stale.
            _version = view.Version;
            _from = me;
            _at = Time.time;
            Dots.Clear();
            Names.Clear();
            foreach (var item in view.Places)
            {
                var area = item.Area();
                var mine = item.Rules != 0;
                Vector3? nearestPoint = null;
                var nearest = float.MaxValue;
                // The nearest kept edge point is where the place's name is shown, 2.2 m higher; a
                // place with no kept points gets no name.
                foreach (var (x, z) in Edge(area))
                {
                    var dx = x - me.x;
                    var dz = z - me.z;
                    var kept = dx * dx + dz * dz;
                    if (kept > Range * Range)
                    {
                        continue;
                    }
                    // Dots float 0.3 m above the ground, or above the feet's height where the
                    // ground height is unknown.
                    var point = new Vector3(x, Ground(x, z, me.y) + 0.3f, z);
                    Dots.Add((point, mine));
                    if (kept < nearest)
                    {
                        nearest = kept;
                        nearestPoint = point;
                    }
                }
                if (nearestPoint.HasValue)
                {
                    // Places whose Rules is zero get 'greets' under their name.
                    Names.Add((nearestPoint.Value + Vector3.up * 2.2f, item.Name, mine ? string.Empty : "greets"));
                }
            }
            foreach (var item in view.Locks)
            {
                // Positions arrive in centimetres and are divided by 100 to get metres.
                var point = new Vector3(item.XCm / 100f, item.YCm / 100f, item.ZCm / 100f);
                var dx = point - me;
                if (dx.sqrMagnitude > LockRange * LockRange)
                {
                    continue;
                }
                // An unnamed lock shows as 'Lock', and one that is not locked gets ' (off)'.
                var bold = (item.Label.Length > 0 ? item.Label : "Lock") + (item.Locked ? string.Empty : " (off)");
                Names.Add((point + Vector3.up * 1.6f, "■ " + bold, string.Empty));
            }
            foreach (var item in view.Spots)
            {
                var point = new Vector3(item.XCm / 100f, item.YCm / 100f, item.ZCm / 100f);
                var dx = point - me;
                if (dx.sqrMagnitude > LockRange * LockRange)
                {
                    continue;
                }
                // Kinds 1 to 5 have their own caption; any other kind shows 'spot'.
                var title = item.Kind switch { 1 => "seat", 2 => "bed", 3 => "place of work", 4 => "route starts here", 5 => "creature spot", _ => "spot" };
                // Kinds 0, 4 and 5 are labelled 1 m up and the rest 1.4 m up; kind 5 gets a star
                // mark instead of a dot.
                var tall = item.Kind == 0 || item.Kind == 4 || item.Kind == 5;
                Names.Add((point + Vector3.up * (tall ? 1f : 1.4f), (item.Kind == 5 ? "✦ " : "● ") + item.Name, title));
            }
            foreach (var item in view.Objects)
            {
                var point = new Vector3(item.XCm / 100f, item.YCm / 100f, item.ZCm / 100f);
                var dx = point - me;
                if (dx.sqrMagnitude > LockRange * LockRange)
                {
                    continue;
                }
                // The object's label is shown under its name only when it is set and differs from
                // the name.
                Names.Add((point + Vector3.up * 1.2f, "◆ " + item.Name, item.Label.Length > 0 && item.Label != item.Name ? item.Label : string.Empty));
            }
        }

        /// <summary>
        /// Yields points along a circle or rectangle outline, Step apart. A circle gets ceil(2πR /
        /// 2) points, clamped to 16 to 4000: R = 10 gives 32. A rectangle walks its four sides in
        /// turn, each from 1 to 2000 steps. Each side leaves out its end point, because the next
        /// side starts there.
        /// </summary>
        private static IEnumerable<(float, float)> Edge(PlaceArea a)
        {
            if (a.Circle)
            {
                var count = Math.Max(16, Math.Min(4000, (int)Math.Ceiling(Math.PI * 2d * a.R / Step)));
                for (var i = 0; i < count; i++)
                {
                    var angle = Math.PI * 2d * i / count;
                    yield return ((float)(a.X + a.R * Math.Cos(angle)), (float)(a.Z + a.R * Math.Sin(angle)));
                }
                yield break;
            }
            var corners = new (double, double, double, double)[]
            {
                (a.X1, a.Z1, a.X2, a.Z1),
                (a.X2, a.Z1, a.X2, a.Z2),
                (a.X2, a.Z2, a.X1, a.Z2),
                (a.X1, a.Z2, a.X1, a.Z1)
            };
            foreach (var (x1, z1, x2, z2) in corners)
            {
                var length = Math.Sqrt((x2 - x1) * (x2 - x1) + (z2 - z1) * (z2 - z1));
                var steps = Math.Max(1, Math.Min(2000, (int)Math.Ceiling(length / Step)));
                for (var i = 0; i < steps; i++)
                {
                    var along = (double)i / steps;
                    yield return ((float)(x1 + (x2 - x1) * along), (float)(z1 + (z2 - z1) * along));
                }
            }
        }

        // The ground height where it is known; otherwise the feet's height.
        private static float Ground(float x, float z, float fallback)
        {
            try
            {
                var zones = ZoneSystem.instance;
                // A false result or any exception falls back to the given height.
                if (zones != null && zones.GetGroundHeight(new Vector3(x, fallback, z), out var height))
                {
                    return height;
                }
            }
            catch (Exception)
            {
            }
            return fallback;
        }
    }
}
