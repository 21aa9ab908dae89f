/*
 * Shuts open doors near the local player that the protection view lists as locked, closed and
 * self-shutting. Tick throttles itself to one pass a second. Each pass keeps only doors with Kind
 * 1 within Near of the player that are owned here and have a nonzero state. OpenSince stores when
 * each such door was first seen open, and once Grace has passed, the door's UseDoor RPC shuts it.
 * Entries not seen in a pass are dropped, so a door that closes or moves out of range starts its
 * clock again. DoorOf turns a "user:id" uid into the live Door.
 */
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Core.Places;
using ALIVE.Core.Protocol.Messages;
using JetBrains.Annotations;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// Closing a locked, closed door with opening hours when the visitor turns away.
    /// </summary>
    /// <remarks>
    /// This runs on the visitor's own game, for the doors near the local player whose objects this client owns.
    /// </remarks>
    internal static class LockDoors
    {
        /// <summary>Held open this long, in seconds, before closing.</summary>
        internal const float Grace = 3f;

        /// <summary>How far from the player, in metres on each axis, doors are looked at.</summary>
        internal const float Near = 80f;
        /// <summary>
        /// Maps a lock uid to the unscaled time it was first seen open. It only holds doors found
        /// in the latest pass.
        /// </summary>
        private static readonly Dictionary<string, float> OpenSince = new Dictionary<string, float>(System.StringComparer.Ordinal);
        /// <summary>
        /// The time of the last pass; it is used for the one-second throttle.
        /// </summary>
        private static float _lookedAt;
        /// <summary>
        /// Only the first failure is logged. This flag is never reset, so any later errors are
        /// silent.
        /// </summary>
        private static bool _failed;
        internal static void Tick()
        {
            // Unscaled time, so a changed time scale does not stretch the throttle or the grace
            // period.
            float now = Time.unscaledTime;
            // With passes a second apart and Grace at 3, a door is shut about 3 to 4 seconds after
            // it is first seen open.
            if (now - _lookedAt < 1f)
            {
                return;
            }

            _lookedAt = now;
            try
            {
                ProtectionView protection = ClientHost.Current?.Protection;
                Player me = Player.m_localPlayer;
                if (protection is null || me == null || ZDOMan.instance is null || ZNetScene.instance == null)
                {
                    return;
                }

                Vector3 at = me.transform.position;
                HashSet<string> near = new HashSet<string>(System.StringComparer.Ordinal);
                foreach (LockItem item in protection.Locks)
                {
                    // Positions are stored in centimetres, so 12345 becomes 123.45 m. The range
                    // test is a square of ±Near on x and z, not a circle.
                    if (!item.Locked || !item.Closed || !item.ShutsItself || item.Kind != 1
                        || Mathf.Abs(item.XCm / 100f - at.x) > Near || Mathf.Abs(item.ZCm / 100f - at.z) > Near)
                    {
                        continue;
                    }

                    Door door = DoorOf(item.Uid);
                    if (door == null)
                    {
                        continue;
                    }

                    ZNetView view = door.GetComponent<ZNetView>();
                    // Only the owner acts. A state of 0 is skipped, so only doors with a nonzero
                    // state count as open.
                    if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
                    {
                        continue;
                    }

                    near.Add(item.Uid);
                    // A first sighting only starts the clock; the door is never shut in the same
                    // pass.
                    if (!OpenSince.TryGetValue(item.Uid, out float opened))
                    {
                        OpenSince[item.Uid] = now;
                    }
                    else if (now - opened >= Grace)
                    {
                        // The door's own RPC, so every client sees it shut.
                        view.InvokeRPC("UseDoor", new object[] { true });
                        // Removing the entry means that a door still open on a later pass starts a
                        // new grace period.
                        OpenSince.Remove(item.Uid);
                    }
                }

                // The keys are copied first because removing entries while enumerating the
                // dictionary itself would throw.
                foreach (string uid in new List<string>(OpenSince.Keys))
                {
                    if (!near.Contains(uid))
                    {
                        OpenSince.Remove(uid);
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (_failed)
                {
                    return;
                }

                _failed = true;
                AliveProps.Log?.Warning("ALIVE: a door with opening hours could not be shut: " + ex.Message);
            }
        }

        [CanBeNull]
        private static Door DoorOf([NotNull] string uid)
        {
            // "123:45" gives user 123 and id 45. A colon at the start or the end is rejected. The
            // user part may carry a sign; the id part must be plain digits.
            int colon = uid.IndexOf(':');
            if (colon <= 0 || colon == uid.Length - 1
                || !long.TryParse(uid.AsSpan(0, colon), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long user)
                || !uint.TryParse(uid.AsSpan(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out uint id))
            {
                return null;
            }

            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(user, id));
            // FindInstance gives null when that object is not loaded in this scene, and then no
            // door is returned.
            ZNetView view = zdo is null ? null : ZNetScene.instance.FindInstance(zdo);
            return view == null ? null : view.GetComponent<Door>();
        }
    }
}
