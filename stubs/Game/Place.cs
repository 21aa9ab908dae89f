// Stand-in for the host: the script step `place NAME` (stubs/Script.cs), a person putting down what a mod's placing tool
// carries: they look at the ground a few metres ahead and click, as the tool reads the aim and the click. The ground
// answers the engine's ray cast only while a place step aims at it; the step waits until a NAME stands near the spot.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ALIVE.Stubs
{
    public static class PlaceStep
    {
        /// <summary>How far ahead of the person they put it down.</summary>
        public const float Ahead = 3f;

        private static GameObject _ground;

        [ModuleInitializer]
        internal static void Add() => Script.Steps["place"] = Place;

        /// <summary>The engine's ray cast: the ground (its height from the world) where the ray meets it, while a place
        /// step aims; else nothing is hit.</summary>
        public static bool Ground(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (_ground == null || direction.sqrMagnitude <= 0f || ZoneSystem.instance == null) return false;
            direction = direction.normalized;
            for (float along = 0f; along <= maxDistance; along += 0.05f)
            {
                var at = origin + direction * along;
                float height = ZoneSystem.instance.GetGroundHeight(at);
                if (at.y > height) continue;
                at.y = height;
                hit = new RaycastHit { point = at, normal = Vector3.up, distance = along, collider = _ground.GetComponent<BoxCollider>() };
                return true;
            }
            return false;
        }

        // place NAME: looks at the ground ahead and clicks, until a NAME stands within reach of the spot.
        private static bool Place(string text, StepRun run)
        {
            var player = Player.m_localPlayer;
            if (player == null || GameCamera.instance == null) throw new ScriptException("there is no player to place it");
            if (text.Length == 0) throw new ScriptException("place what?");
            if (_ground == null)
            {
                _ground = new GameObject("Ground");
                _ground.AddComponent<BoxCollider>();
            }
            var spot = player.transform.position + player.transform.forward * Ahead;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            var eye = player.transform.position + Vector3.up * 1.8f;
            GameCamera.instance.transform.position = eye;
            GameCamera.instance.transform.rotation = Quaternion.LookRotation(spot - eye);
            var built = Script.Nearest<ZNetView>(text);
            if (built != null && Vector3.Distance(built.transform.position, spot) <= Person.Reach)
            {
                Debug.Log("[script] " + player.GetPlayerName() + " placed " + text + " " + built.GetZDO()?.m_uid);
                Object.Destroy(_ground);
                _ground = null;
                return true;
            }
            // A click each second, the first once the aim has been read: the key goes down for one frame.
            if (run.Frame % 30 == 1) Script.Steps["key"]("Mouse0", (StepRun)(run.State = new StepRun()));
            else if (run.Frame % 30 == 2) Script.Steps["key"]("Mouse0", (StepRun)run.State);
            run.Why = "no " + text + " stands where the person clicked";
            return false;
        }
    }
}
