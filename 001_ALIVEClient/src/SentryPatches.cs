/*
 * Harmony patches that change how sentry bodies fight, take hits, deal damage and die, and leave
 * every other character to the game. The IsEnemy postfix overrides the game's result only when at
 * least one side is a sentry body. The damage prefix drops players' hits on sentry bodies. The
 * damage-factor postfix scales a sentry's attacks. The death prefix either reports a sentry body's
 * fall or, for a character a sentry killed, turns off its drops and marks them for SentryLoot.
 * Errors in the guarded patches go to Fail, which shares one flag so only the first is logged.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client
{
    // What makes a creature's body be a sentry: who it may fight, what may hurt
    // it, how hard it hits, and what a kill by it leaves.
    //
    // Characters that are not sentry bodies keep the game's own answers.
    [HarmonyPatch]
    internal static class SentryPatches
    {
        /// <summary>
        /// Set by the first failure and never cleared, so later failures in any patch stay silent.
        /// </summary>
        private static bool _saidFailed;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
        private static void Enemy(Character a, Character b, ref bool __result)
        {
            try
            {
                // A cheap early exit that keeps the game's answer for nulls, a character judged
                // against itself, or a world with no sentry bodies.
                if (a == null || b == null || ReferenceEquals(a, b) || AliveSentryBody.All.Count == 0)
                {
                    return;
                }

                AliveSentryBody bodyA = AliveSentryBody.Of(a);
                AliveSentryBody bodyB = AliveSentryBody.Of(b);
                if (bodyA == null && bodyB == null)
                {
                    return;
                }

                if (bodyA != null && bodyB != null)
                {
                    // Two sentries never fight each other.
                    __result = false;
                    return;
                }

                // When a is the sentry, b must be hostile and within its reach. When only b is the
                // sentry, a only has to be hostile, with no distance check.
                __result = bodyA != null
                    ? AliveSentry.Hostile(b) && !bodyA.TooFar(b)
                    : AliveSentry.Hostile(a);
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        // A player's blow does not land on a sentry's body.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static bool Hit(Character __instance, HitData hit)
        {
            try
            {
                if (__instance == null || hit == null || AliveSentryBody.Of(__instance) == null)
                {
                    return true;
                }

                Character attacker = hit.GetAttacker();
                // Returning false skips the original RPC_Damage, so the hit is lost. Hits with no
                // attacker, or from non-players, still land.
                return attacker == null || !attacker.IsPlayer();
            }
            catch (Exception e)
            {
                Fail(e);
                // On error the game's damage runs as usual.
                return true;
            }
        }

        // A sentry body's blows are scaled by its own damage factor.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
        private static void Damage(Humanoid ___m_character, ref float __result)
        {
            if (___m_character == null || AliveSentryBody.All.Count == 0)
            {
                return;
            }

            AliveSentryBody body = AliveSentryBody.Of(___m_character);
            if (body != null)
            {
                // For example, a level factor of 1.5 and a Damage of 2 give 3.
                __result *= body.Damage;
            }
        }

        /// <summary>
        /// Runs before OnDeath, reading its last hit to judge the killer. A sentry body's own death
        /// only reports Fell and skips the loot handling below.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void Died(Character __instance, HitData ___m_lastHit)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                AliveSentryBody body = AliveSentryBody.Of(__instance);
                if (body != null)
                {
                    body.Fell();
                    return;
                }

                if (___m_lastHit == null || !BySentry(___m_lastHit))
                {
                    return;
                }

                // A character a sentry killed drops nothing.
                CharacterDrop drops = __instance.GetComponent<CharacterDrop>();
                if (drops != null)
                {
                    drops.SetDropsEnabled(false);
                }

                // Spoil ignores a null drops. Otherwise, SentryLoot's postfixes empty the drop
                // list and clear Epic Loot's corpse fields.
                SentryLoot.Spoil(drops);
                OtherMods.NoEpicLootDrops(AliveProps.Log);
                ClientHost.Current?.SentryKilled(__instance);
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        // Whether the blow came from a sentry's body, or from an object marked as
        // a sentry's.
        private static bool BySentry(HitData hit)
        {
            Character attacker = hit.GetAttacker();
            if (attacker != null && AliveSentryBody.Of(attacker) != null)
            {
                return true;
            }

            // Attackers that are not characters are looked up by their ZDO id. Any non-empty
            // "alive_sentry_of" string marks them as a sentry's.
            if (hit.m_attacker.IsNone() || ZDOMan.instance == null)
            {
                return false;
            }

            ZDO agent = ZDOMan.instance.GetZDO(hit.m_attacker);
            return agent != null && agent.GetString("alive_sentry_of") != string.Empty;
        }

        private static void Fail(Exception e)
        {
            if (_saidFailed)
            {
                return;
            }
            _saidFailed = true;
            // Only the message is logged, not the stack trace.
            AliveProps.Log?.Warning("ALIVE: a sentry's rule could not be applied: " + e.Message);
        }
    }
}
