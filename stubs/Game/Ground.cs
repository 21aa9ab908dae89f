// Stand-in for the host: the ground under a ray and under a person's aim. No physics world runs here, so a ray cast
// at the terrain layer meets the world's ground (ZoneSystem's height) where it first goes below it. The script step
// `aim X Z` turns the game's camera from the player's eyes to that spot of ground, as a person does with the mouse.
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ALIVE.Stubs
{
    public static class Ground
    {
        private const float Step = 0.05f;
        private const float Eyes = 1.6f;
        private static Collider _terrain;

        [ModuleInitializer]
        internal static void Add() => Script.Steps["aim"] = Aim;

        /// <summary>Where a ray meets the ground within maxDistance, when its layers hold the terrain.</summary>
        public static bool Hit(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, out RaycastHit hit)
        {
            hit = default;
            var zones = ZoneSystem.instance;
            if (zones == null || (layerMask & LayerMask.GetMask("terrain")) == 0 || direction.sqrMagnitude <= 0f) return false;
            direction = direction.normalized;
            for (float d = 0f; d <= maxDistance; d += Step)
            {
                var at = origin + direction * d;
                float height = zones.GetGroundHeight(at);
                if (at.y > height) continue;
                if (!_terrain) _terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") }.AddComponent<Collider>();
                hit = new RaycastHit { point = new Vector3(at.x, height, at.z), normal = Vector3.up, distance = d, collider = _terrain };
                return true;
            }
            return false;
        }

        // aim X Z: the camera looks from the player's eyes at the ground at X, Z.
        private static bool Aim(string text, StepRun run)
        {
            var player = Player.m_localPlayer;
            var camera = GameCamera.instance;
            if (!player || !camera || ZoneSystem.instance == null)
            {
                run.Why = "there is no local player and camera";
                return false;
            }
            var n = text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            if (n.Length != 2) throw new ScriptException("say 'aim X Z'");
            var spot = new Vector3(n[0], 0f, n[1]);
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            var eyes = player.transform.position + Vector3.up * Eyes;
            camera.transform.position = eyes;
            camera.transform.rotation = Quaternion.LookRotation(spot - eyes);
            Debug.Log("[script] " + player.GetPlayerName() + " aims at " + spot);
            return true;
        }
    }
}
