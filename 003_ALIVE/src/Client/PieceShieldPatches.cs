/*
 * Stops damage to building pieces with two Harmony prefixes that run ahead of the game's damage
 * methods. Each asks Shielded, which reads the shared protection view from PlaceCreaturePatches
 * and checks first whether the piece's network id is locked, then whether a place protects the
 * piece's position. Any exception is logged once and counted as unshielded, so the game carries
 * on.
 */
using System;
using System.Globalization;
using ALIVE.Core.Places;
using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client
{
    // A piece that is locked, or stands in a place that shields pieces, takes no damage:
    // both the damage call and the applied damage are stopped.
    [HarmonyPatch]
    internal static class PieceShieldPatches
    {
        /// <summary>
        /// Set on the first failure, so the warning is written once per run rather than on every
        /// hit.
        /// </summary>
        private static bool _saidFailed;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static bool Hit(WearNTear __instance)
        {
            // Returning false makes Harmony skip the original damage call for a shielded piece.
            return !Shielded(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        private static bool Wear(WearNTear __instance, ref bool __result)
        {
            if (!Shielded(__instance))
            {
                return true;
            }
            // With the original skipped, __result is what the caller receives, so it is set to
            // false.
            __result = false;
            return false;
        }

        private static bool Shielded(WearNTear piece)
        {
            try
            {
                ProtectionView view = PlaceCreaturePatches.View;
                // An unknown view gives no basis for a decision, so the piece is left to the game.
                if (piece == null || view == null || !view.Known)
                {
                    return false;
                }
                // An empty id, from a missing object or an invalid network view, skips the lock
                // test and goes on to the position test.
                string uid = Uid(piece.gameObject);
                if (uid.Length > 0 && view.IsLocked(uid))
                {
                    return true;
                }
                Vector3 at = piece.transform.position;
                // A non-null place from Protects counts as shielded.
                return view.Protects(4, at.x, at.y, at.z) != null;
            }
            catch (Exception e)
            {
                if (!_saidFailed)
                {
                    _saidFailed = true;
                    PlaceCreaturePatches.Log?.Warning("ALIVE: keeping a piece from damage failed in "
                        + PlaceCreaturePatches.Game + " and let the game go ahead: " + e.Message);
                }
                return false;
            }
        }

        private static string Uid(GameObject go)
        {
            if (go == null)
            {
                return string.Empty;
            }
            ZNetView znv = go.GetComponentInParent<ZNetView>();
            if (znv == null || !znv.IsValid())
            {
                return string.Empty;
            }
            ZDO zdo = znv.GetZDO();
            if (zdo != null)
            {
                // User id and object id are joined by a colon in invariant digits, so the text
                // does not depend on the player's culture; user 12 and id 345 give "12:345".
                return zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":"
                    + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture);
            }
            return string.Empty;
        }
    }
}
