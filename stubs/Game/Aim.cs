// Stand-in for the host: the mouse's two buttons and the camera's aim, with the physics queries that follow the aim.
// Script steps (stubs/Script.cs): `attack` (the primary button, down for one frame; the player attacks with what is in
// hand, as the game's controls do unless a window blocks their input), `secondary` (the secondary button, down for one
// frame) and `aim X Z` or `aim X Y Z` (the player turns to the spot and the camera looks down at it, as a person moves
// the mouse; the ground when Y is left out; `aim` alone keeps the aim and says where the player stands and faces).
// There is no physics world: a ray meets the world's objects as stubs/Game/Sight.cs reckons them, or the world's
// ground (layer "terrain"); a capsule meets the enabled colliders on the mask's layers, each taken as the upright box
// its size, or its capsule, fills.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ALIVE.Stubs
{
    public static class Aim
    {
        /// <summary>The camera's eyes above the player's feet.</summary>
        public const float Eyes = 1.7f;

        /// <summary>How far the camera looks down, in degrees: 0 looks straight ahead.</summary>
        public static float Pitch { get; private set; }

        // The mouse button down this frame, or -1.
        private static int _down = -1;

        [ModuleInitializer]
        internal static void AddSteps()
        {
            Script.Steps["attack"] = (text, run) => Press(0, run);
            Script.Steps["secondary"] = (text, run) => Press(1, run);
            Script.Steps["aim"] = AimAt;
        }

        /// <summary>Whether the mouse button is down this frame (0 primary, 1 secondary).</summary>
        public static bool ButtonDown(int button) => button == _down;

        // Down for the frame after the step, then up; the primary button is also the game's attack, when its input is not blocked.
        private static bool Press(int button, StepRun run)
        {
            if (run.State != null)
            {
                _down = -1;
                return true;
            }
            var player = Me();
            _down = button;
            run.State = button;
            if (button == 1)
            {
                Debug.Log("[script] " + player.GetPlayerName() + " presses the secondary button");
                return false;
            }
            var weapon = player.GetCurrentWeapon();
            string what = weapon == null ? "bare hands" : Localization.instance.Localize(weapon.m_shared.m_name);
            Debug.Log("[script] " + player.GetPlayerName() + " presses the primary button: "
                + (Jotunn.Managers.GUIManager.InputBlocked ? "the game reads no input (a window holds it)"
                    : player.StartAttack(null, false) ? "the game attacks with " + what : "the game's attack does not run (" + what + ")"));
            return false;
        }

        // aim X Z | aim X Y Z | aim: the player turns to the spot and the camera looks at it; the log says where the player
        // stands and faces, and what the aim meets.
        private static bool AimAt(string text, StepRun run)
        {
            var player = Me();
            var n = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            if (n.Length != 0 && n.Length != 2 && n.Length != 3) throw new ScriptException("say 'aim X Z' or 'aim X Y Z', or 'aim' to read the aim");
            string aims = "keeps the aim";
            if (n.Length > 0)
            {
                var at = n.Length == 3 ? new Vector3(n[0], n[1], n[2]) : new Vector3(n[0], 0f, n[1]);
                if (n.Length == 2) at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : 0f;
                var eyes = player.transform.position + Vector3.up * Eyes;
                var flat = new Vector3(at.x - eyes.x, 0f, at.z - eyes.z);
                if (flat.sqrMagnitude > 0f) player.transform.rotation = Quaternion.LookRotation(flat);
                Pitch = Mathf.Atan2(eyes.y - at.y, flat.magnitude) * Mathf.Rad2Deg;
                aims = "aims at " + at;
            }
            var camera = GameCamera.instance;
            if (camera != null) camera.LateUpdate();
            var look = camera != null ? camera.transform : null;
            string meets = look != null && Cast(look.position, look.forward, 1000f, -1, out var hit)
                ? Utils.GetPrefabName(hit.collider.gameObject) + " at " + hit.point
                : "nothing";
            Debug.Log("[script] " + player.GetPlayerName() + " stands at " + player.transform.position + " facing "
                + player.transform.eulerAngles.y.ToString("0", CultureInfo.InvariantCulture) + "° and " + aims + ": the aim meets " + meets);
            return true;
        }

        /// <summary>The first thing a ray meets within maxDistance: one of the world's objects on the mask's layers, as
        /// Sight reckons them, or the ground.</summary>
        public static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, out RaycastHit hit)
        {
            bool found = Sight.Hit(origin, direction, maxDistance, layerMask, out hit);
            if (OnLayers(layerMask, "terrain") && Ground(origin, direction.normalized, found ? hit.distance : maxDistance, out float g))
            {
                var point = origin + direction.normalized * g;
                hit = new RaycastHit { point = point, normal = GroundNormal(point), distance = g, collider = Terrain() };
                found = true;
            }
            return found;
        }

        /// <summary>Whether a collider on the mask's layers stands within the capsule's upright box.</summary>
        public static bool Overlaps(Vector3 start, Vector3 end, float radius, int layerMask)
        {
            var min = Vector3.Min(start, end) - Vector3.one * radius;
            var max = Vector3.Max(start, end) + Vector3.one * radius;
            foreach (var collider in Colliders(layerMask))
            {
                Box(collider, out var centre, out var half);
                if (centre.x + half.x > min.x && centre.x - half.x < max.x && centre.y + half.y > min.y && centre.y - half.y < max.y
                    && centre.z + half.z > min.z && centre.z - half.z < max.z) return true;
            }
            return false;
        }

        private static System.Collections.Generic.IEnumerable<Collider> Colliders(int layerMask) =>
            Engine.Live.OfType<Collider>().Where(c => c && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
                && (c is BoxCollider || c is CapsuleCollider)).ToList();

        private static bool OnLayers(int layerMask, string layer)
        {
            int n = LayerMask.NameToLayer(layer);
            return n >= 0 && (layerMask & (1 << n)) != 0;
        }

        // The upright box a collider fills in the world: its centre and half its size.
        private static void Box(Collider collider, out Vector3 centre, out Vector3 half)
        {
            var t = collider.transform;
            var scale = t.lossyScale;
            if (collider is BoxCollider box)
            {
                centre = t.TransformPoint(box.center);
                half = Vector3.Scale(box.size, scale) * 0.5f;
                return;
            }
            var capsule = (CapsuleCollider)collider;
            centre = t.TransformPoint(capsule.center);
            float r = capsule.radius * Mathf.Max(scale.x, scale.z);
            half = new Vector3(r, Mathf.Max(capsule.height * scale.y * 0.5f, r), r);
        }

        // The ground along the ray: stepped half a metre at a time, then narrowed down. A ray that starts under the
        // ground does not meet it.
        private static bool Ground(Vector3 origin, Vector3 direction, float maxDistance, out float at)
        {
            at = 0f;
            if (ZoneSystem.instance == null || Above(origin) < 0f) return false;
            float before = 0f;
            for (float t = 0.5f; before < maxDistance; t += 0.5f)
            {
                t = Mathf.Min(t, maxDistance);
                if (Above(origin + direction * t) <= 0f)
                {
                    float a = before, b = t;
                    for (int i = 0; i < 20; i++)
                    {
                        float m = (a + b) * 0.5f;
                        if (Above(origin + direction * m) <= 0f) b = m;
                        else a = m;
                    }
                    at = b;
                    return true;
                }
                before = t;
            }
            return false;
        }

        // The world's ground as an object, for what a ray meets: on the terrain layer, with no network identity.
        private static Collider _terrain;

        private static Collider Terrain()
        {
            if (_terrain) return _terrain;
            var ground = new GameObject("Terrain", typeof(Heightmap)) { layer = LayerMask.NameToLayer("terrain") };
            return _terrain = ground.AddComponent<Collider>();
        }

        private static float Above(Vector3 p) => p.y - ZoneSystem.instance.GetGroundHeight(p);

        private static Vector3 GroundNormal(Vector3 p)
        {
            const float e = 0.5f;
            float dx = ZoneSystem.instance.GetGroundHeight(p + Vector3.left * e) - ZoneSystem.instance.GetGroundHeight(p + Vector3.right * e);
            float dz = ZoneSystem.instance.GetGroundHeight(p + Vector3.back * e) - ZoneSystem.instance.GetGroundHeight(p + Vector3.forward * e);
            return new Vector3(dx, 2f * e, dz).normalized;
        }

        private static Player Me() => Player.m_localPlayer ? Player.m_localPlayer : throw new ScriptException("there is no player in this game");
    }
}
