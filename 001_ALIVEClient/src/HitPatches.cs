using System;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// Reports damage dealt to creatures this client owns. A hit by the local player goes to
    /// <see cref="ClientHost.HurtCreature"/>. A hit by a tamed creature that follows someone goes to
    /// <see cref="ClientHost.TameHurtCreature"/>.
    /// </summary>
    [HarmonyPatch]
    internal static class HitPatches
    {
        /// <summary>
        /// Postfix, so this runs only after the game's own ApplyDamage has finished with the hit.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static void Hurt([NotNull] Character __instance, [CanBeNull] HitData hit)
        {
            try
            {
                // Only hits on creatures count, and only hits that deal damage: a player being
                // hit, or a hit totalling zero or less, is ignored.
                if (__instance == null || hit is null || __instance.IsPlayer() || hit.GetTotalDamage() <= 0f)
                {
                    return;
                }

                Player me = Player.m_localPlayer;
                // With no local player, or a hit with no attacker, there is no one to credit.
                if (me == null || hit.m_attacker.IsNone())
                {
                    return;
                }

                // Only the owner of the creature reports the hit, so it is counted once.
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }

                if (hit.GetAttacker() == me)
                {
                    // Returns here so a hit by the player is never also treated as a tame's hit.
                    ClientHost.Current?.HurtCreature(view.GetZDO().m_uid);
                    return;
                }

                // Otherwise only a tamed creature that follows someone counts.
                ZDO beast = ZDOMan.instance?.GetZDO(hit.m_attacker);
                // The attacker must be tamed and must have a non-empty follow value. A wild
                // creature, or a tame one that follows no one, is not reported.
                if (beast is null || !beast.GetBool(ZDOVars.s_tamed, false)
                    || beast.GetString(ZDOVars.s_follow, string.Empty).Length == 0)
                {
                    return;
                }

                ClientHost.Current?.TameHurtCreature(view.GetZDO().m_uid, hit.m_attacker);
            }
            catch (Exception)
            {
                // Swallowed, like the rest of the client: a hit landing must never be broken by this.
            }
        }
    }
}
