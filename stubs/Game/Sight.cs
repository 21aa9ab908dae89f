// Stand-in for the host: what a ray meets among the world's objects, and a person's look. No physics world runs here,
// so a ray cast at an object's layer meets the nearest live object with an enabled collider (and a network identity) that it
// passes within a metre of, a metre over the object's foot. The script step `look NAME` turns the game's camera from
// the player's eyes to the nearest object NAME within reach, as a person does with the mouse.
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ALIVE.Stubs
{
    public static class Sight
    {
        private const float Eyes = 1.6f;
        private const float Middle = 1f;
        private const float Size = 1f;

        [ModuleInitializer]
        internal static void Add() => Script.Steps["look"] = Look;

        /// <summary>The nearest object on the ray within maxDistance whose layer is in the mask.</summary>
        public static bool Hit(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, out RaycastHit hit)
        {
            hit = default;
            if (direction.sqrMagnitude <= 0f) return false;
            direction = direction.normalized;
            var me = Player.m_localPlayer ? Player.m_localPlayer.gameObject : null;
            float nearest = float.MaxValue;
            foreach (var collider in Engine.Live.OfType<Collider>().ToList())
            {
                if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy || collider.gameObject == me
                    || (layerMask & (1 << collider.gameObject.layer)) == 0 || collider.GetComponentInParent<ZNetView>() == null) continue;
                var middle = collider.transform.position + Vector3.up * Middle;
                float along = Vector3.Dot(middle - origin, direction);
                if (along < 0f || along > maxDistance || along >= nearest || (origin + direction * along - middle).magnitude > Size) continue;
                nearest = along;
                hit = new RaycastHit { point = origin + direction * along, normal = -direction, distance = along, collider = collider };
            }
            return nearest < float.MaxValue;
        }

        // look NAME: the camera looks from the player's eyes at the nearest object NAME within reach.
        private static bool Look(string text, StepRun run)
        {
            var player = Player.m_localPlayer;
            var camera = GameCamera.instance;
            var found = Script.Nearest<ZNetView>(text);
            if (!player || !camera || found == null)
            {
                run.Why = "there is no '" + text + "' to look at";
                return false;
            }
            var to = found.transform.position - player.transform.position;
            to.y = 0f;
            if (to.magnitude > Person.Reach)
            {
                run.Why = "the nearest '" + text + "' is " + to.magnitude.ToString("0", CultureInfo.InvariantCulture) + " m away";
                return false;
            }
            if (to.sqrMagnitude > 0f) player.transform.rotation = Quaternion.LookRotation(to);
            var eyes = player.transform.position + Vector3.up * Eyes;
            camera.transform.position = eyes;
            camera.transform.rotation = Quaternion.LookRotation(found.transform.position + Vector3.up * Middle - eyes);
            Debug.Log("[script] " + player.GetPlayerName() + " looks at " + found.gameObject.name + " " + found.GetZDO()?.m_uid);
            return true;
        }
    }
}
