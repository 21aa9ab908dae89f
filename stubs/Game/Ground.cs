// Stand-in for the host: the ground under a ray and under a person's aim. No physics world runs here, so a ray cast
// at the terrain layer meets the world's ground (ZoneSystem's height) where it first goes below it, unless one of the
// world's objects (Sight.cs) stands nearer on it. The script step
// `aim X Z` turns the player and tips the game's camera from their eyes to that spot of ground, as a person does with the
// mouse.
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ALIVE.Stubs
{
    public static class Ground
    {
        private const float Step = 0.05f;
        private const float Eyes = 1.7f;
        private static Collider _terrain;

        [ModuleInitializer]
        internal static void Add() => Script.Steps["aim"] = Aim;

        /// <summary>What a ray meets first within maxDistance: one of the world's objects (Sight), or the ground when its
        /// layers hold the terrain.</summary>
        public static bool Hit(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, out RaycastHit hit)
        {
            bool seen = Sight.Hit(origin, direction, maxDistance, layerMask, out hit);
            var zones = ZoneSystem.instance;
            if (zones == null || (layerMask & LayerMask.GetMask("terrain")) == 0 || direction.sqrMagnitude <= 0f) return seen;
            direction = direction.normalized;
            for (float d = 0f; d <= (seen ? hit.distance : maxDistance); d += Step)
            {
                var at = origin + direction * d;
                float height = zones.GetGroundHeight(at);
                if (at.y > height) continue;
                if (!_terrain) _terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") }.AddComponent<Collider>();
                hit = new RaycastHit { point = new Vector3(at.x, height, at.z), normal = Vector3.up, distance = d, collider = _terrain };
                return true;
            }
            return seen;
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
            var flat = spot - eyes;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0f) player.transform.rotation = Quaternion.LookRotation(flat);
            camera.Pitch = Mathf.Atan2(eyes.y - spot.y, flat.magnitude) * Mathf.Rad2Deg;
            camera.transform.position = eyes;
            camera.transform.rotation = player.transform.rotation * Quaternion.Euler(camera.Pitch, 0f, 0f);
            Debug.Log("[script] " + player.GetPlayerName() + " aims at " + spot);
            return true;
        }
    }
}
