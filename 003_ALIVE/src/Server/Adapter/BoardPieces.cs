/*
 * Creates and removes ALIVE's job-board piece by writing ZDOs straight into Valheim's ZDOMan.
 * PutUp builds a ZDO from the "ALIVE_JobBoard" prefab and returns its id as "user:local" text.
 * TakeDown parses that text back and only destroys ZDOs whose prefab is that board.
 */
using System;
using System.Globalization;
using ALIVE.Core.Abstractions;
using ALIVE.Server.World;

namespace ALIVE.Server.Adapter
{
    /// <summary>ALIVE's own job-board piece, put up and taken down straight in Valheim's
    /// world data.</summary>
    internal sealed class BoardPieces : IBoardPieces
    {
        private readonly IAliveLog _log;

        internal BoardPieces(IAliveLog log)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// On success the refusal is empty and the id from Name is returned; on any refusal the
        /// result is null.
        /// </summary>
        public string? PutUp(double x, double y, double z, double facing, out string refusal)
        {
            refusal = string.Empty;
            var scene = global::ZNetScene.instance;
            var zdos = global::ZDOMan.instance;
            // Both the scene and the ZDO manager must exist, so this cannot run before the world
            // is loaded.
            if (scene == null || zdos == null) { refusal = "the world is not ready"; return null; }

            var prefab = scene.GetPrefab("ALIVE_JobBoard");
            var view = prefab == null ? null : prefab.GetComponent<global::ZNetView>();
            if (prefab == null || view == null)
            {
                refusal = "this server has no ALIVE board piece; see its log";
                return null;
            }

            var hash = scene.GetPrefabHash(prefab);
            var position = new UnityEngine.Vector3((float)x, (float)y, (float)z);
            // The ZDO takes its type and distant flag from the prefab's ZNetView and is marked
            // persistent, so it is saved with the world.
            var zdo = zdos.CreateNewZDO(position, hash);
            zdo.SetPrefab(hash);
            zdo.Persistent = true;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            // Quaternion.Euler takes degrees, so facing turns the board about the vertical axis,
            // for example 90 for a quarter turn.
            zdo.SetRotation(UnityEngine.Quaternion.Euler(0, (float)facing, 0));
            zdo.SetOwner(global::ZNet.GetUID());
            // Straight out: waiting for Valheim's periodic resend is how a placed thing ends up
            // invisible to the player who put it down until a server restart.
            zdos.ForceSendZDO(zdo.m_uid);

            var id = Name(zdo.m_uid);
            // Only x and z go into the log, cut to whole numbers.
            _log.Info("ALIVE places: put up ALIVE's job board piece " + id
                + " at " + checked((int)x).ToString(CultureInfo.InvariantCulture)
                + ", " + checked((int)z).ToString(CultureInfo.InvariantCulture) + ".");
            return id;
        }

        public bool TakeDown(string uid)
        {
            var zdos = global::ZDOMan.instance;
            var scene = global::ZNetScene.instance;
            // An id that does not parse gives false, the same as a world that is not ready or a
            // ZDO that no longer exists.
            if (zdos == null || scene == null || !TryId(uid, out var id)) return false;

            var zdo = zdos.GetZDO(id);
            if (zdo == null) return false;
            var prefab = scene.GetPrefab(zdo.GetPrefab());
            if (prefab == null || !string.Equals(prefab.name, "ALIVE_JobBoard", StringComparison.Ordinal))
                return false; // never destroy somebody else's piece by number

            // Claims the ZDO for this server before destroying it, the same order the drop-box
            // code uses.
            zdo.SetOwner(global::ZNet.GetUID());
            zdos.DestroyZDO(zdo);
            return true;
        }

        /// <summary>
        /// Gives "user:local", for example "12345:67"; TryId reads this same form back.
        /// </summary>
        private static string Name(global::ZDOID id)
            => id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);

        private static bool TryId(string? uid, out global::ZDOID id)
        {
            id = default;
            var split = (uid ?? string.Empty).IndexOf(':');
            // Rejects a missing colon (-1) and an empty user part (0). "12345:67" splits at 5 into
            // user 12345 and local 67; the local part must fit a uint.
            if (split <= 0) return false;
            if (!long.TryParse(uid!.AsSpan(0, split), NumberStyles.Integer, CultureInfo.InvariantCulture, out var user)
                || !uint.TryParse(uid.AsSpan(checked(split + 1)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var local))
                return false;
            id = new global::ZDOID(user, local);
            return true;
        }
    }
}
