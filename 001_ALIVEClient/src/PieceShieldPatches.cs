using System.Globalization;
using ALIVE.Core.Places;
using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// Keeps a shielded piece standing: a piece that is locked, or that stands in a place protecting pieces, takes no
    /// damage. Both ways damage comes in are held back together.
    /// </summary>
    [HarmonyPatch]
    internal static class PieceShieldPatches
    {
        private const ushort PlaceKindPieces = 4;

        /// <summary>
        /// Warns once per session; later failures are silent.
        /// </summary>
        private static bool _saidFailed;

        /// <summary>
        /// Returning false skips RPC_Damage, so the hit never lands.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
        private static bool Hit(WearNTear __instance) => !Shielded(__instance);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
        private static bool Wear(WearNTear __instance, ref bool __result)
        {
            if (!Shielded(__instance))
            {
                return true;
            }

            // Report that no damage was taken.
            __result = false;
            return false;
        }

        private static bool Shielded(WearNTear piece)
        {
            try
            {
                ProtectionView? view = PlaceCreaturePatches.View;
                // Until protection is known, nothing is shielded.
                if (piece == null || view == null || !view.Known)
                {
                    return false;
                }

                // With no identity the lock is not looked up, but the place still can shield.
                string uid = Uid(piece.gameObject);
                if (uid.Length > 0 && view.IsLocked(uid))
                {
                    return true;
                }

                Vector3 at = piece.transform.position;
                return view.Protects(PlaceKindPieces, at.x, at.y, at.z) != null;
            }
            catch (System.Exception ex)
            {
                if (!_saidFailed)
                {
                    _saidFailed = true;
                    PlaceCreaturePatches.Log?.Warning(
                        "ALIVE: keeping a piece from damage failed in " + PlaceCreaturePatches.Game +
                        " and let the game go ahead: " + ex.Message);
                }
                // On failure the damage goes through.
                return false;
            }
        }

        /// <summary>The world identity of the piece, and the empty string when this copy is not dealing with one.</summary>
        private static string Uid(GameObject go)
        {
            if (go == null)
            {
                return string.Empty;
            }

            // Looked for upward, since the damaged part can be a child of the networked object.
            ZNetView? view = go.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return string.Empty;
            }

            ZDO zdo = view.GetZDO();
            // "UserID:ID" in invariant digits, e.g. "123:45".
            return zdo == null
                ? string.Empty
                : zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" +
                  zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture);
        }
    }
}
