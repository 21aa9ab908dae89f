using ALIVE.Core.Abstractions;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// Manages taking the local player to a content block, or an admin where they asked to go, and getting them onto
    /// its ground afterwards.
    /// </summary>
    /// <remarks>
    /// The player is taken a little above the block through the game's own teleport. Once the teleport
    /// has finished and settled, the spot over the block's origin is probed straight down through the
    /// solid layers and the player is put on the ground found there.
    ///
    /// Where no ground is found, or the teleport never finishes, the player is left where the game put them.
    /// </remarks>
    internal static class ContentTeleport
    {
        // where the watch is given up, in case the teleport never finishes
        private const float GiveUpSeconds = 30f;

        // where the player is being taken
        private static Vector3 _target;

        // whether a player is on the way
        private static bool _travelling;

        // when the teleport was asked for
        private static float _startedAt;

        // where a reason is written, if one is needed
        private static IAliveLog? _log;

        /// <summary>
        /// Takes the local player to a content block, through the game's own teleport so its rules hold.
        /// </summary>
        /// <param name="target">The block's origin: the player is first taken a little above it.</param>
        /// <param name="text">Written to the player, or left blank.</param>
        /// <param name="log">Where a reason is written, if one is needed.</param>
        /// <param name="yaw">The way the player faces on arrival; by default the way they already face.</param>
        internal static void Begin (Vector3 target, string text, IAliveLog log, float? yaw = null)
        {
            // No local player, for example on the main menu, means nothing is started and no
            // earlier watch is touched.
            Player? player = Player.m_localPlayer;
            if (player == null)
                return;
            _log = log;
            ZoneSystem? zoneSystem = ZoneSystem.instance;
            // The global key is checked in both spellings; a missing ZoneSystem counts as not set.
            var teleportAll = zoneSystem != null
                && (zoneSystem.GetGlobalKey ("TeleportAll") || zoneSystem.GetGlobalKey ("teleportall"));
            // Checked before any state is set, so a refused teleport leaves Tick with nothing to
            // watch.
            if (!player.IsTeleportable (teleportAll))
            {
                player.Message (MessageHud.MessageType.Center, "You cannot be taken there carrying that.");
                log.Info ("ALIVE: a teleport was not made; the player carries something that cannot go through a portal.");
                return;
            }
            // Set before TeleportTo, so Tick has the target and start time from the frame the
            // teleport begins.
            _target = target;
            _startedAt = Time.time;
            _travelling = true;
            if (!string.IsNullOrEmpty (text))
                player.Message (MessageHud.MessageType.Center, text);
            // Aimed 2 above the origin, so the player is not put inside the block before Tick
            // finds its ground.
            player.TeleportTo (target + Vector3.up * 2f, yaw.HasValue ? Quaternion.Euler (0f, yaw.Value, 0f) : player.transform.rotation, true);
            log.Info ($"ALIVE: taken to { (int) target.x }, { (int) target.y }, { (int) target.z }.");
        }

        // rock, the ground and the pieces stood on, every layer of those kinds, so terrain is
        // checked too; trigger colliders are left out
        private static readonly string[] SolidLayers = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" };

        /// <summary>
        /// The frame the mod last ran on, so that the work is done once a frame even if several
        /// things ask for it.
        /// </summary>
        private static int _frame = -1;

        /// <summary>
        /// Puts a player that has been taken somewhere on its ground, and lets go of
        /// them once that is done, called once a frame.
        /// </summary>
        internal static void Tick ()
        {
            // The frame guard keeps a second caller in the same frame from probing twice.
            if (!_travelling || _frame == Time.frameCount)
                return;
            _frame = Time.frameCount;
            Player? player = Player.m_localPlayer;
            if (player == null)
            {
                _travelling = false;
                return;
            }
            // The 30 seconds run from the request, not from the end of the teleport.
            if (player.IsTeleporting ())
            {
                if (Time.time - _startedAt > GiveUpSeconds)
                    _travelling = false;
                return;
            }
            // The game's own teleport does not put a player on the ground at once, so the
            // teleport is allowed roughly a second and a half from when it was asked for
            // before the spot is worked out.
            if (Time.time - _startedAt < 1.5f)
                return;
            // Cleared before probing, so the ground is looked for once, whether or not any is
            // found.
            _travelling = false;
            var layers = LayerMask.GetMask (SolidLayers);
            // The ray starts 30 above the origin and runs 80 down, so ground from 30 above to 50
            // below the origin is found.
            var probe = new Vector3 (_target.x, _target.y + GiveUpSeconds, _target.z);
            if (Physics.Raycast (probe, Vector3.down, out RaycastHit hit, 80f, layers, QueryTriggerInteraction.Ignore))
            {
                // Set 0.05 above the hit, so the player stands on the surface rather than in it.
                player.TeleportTo (hit.point + Vector3.up * 0.05f, player.transform.rotation, false);
                return;
            }
            _log?.Warning ("ALIVE: no ground found at the teleport's spot; you were left where the game put you.");
        }
   }
}
