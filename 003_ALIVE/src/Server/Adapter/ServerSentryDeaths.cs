/*
 * Adds Harmony patches that react to characters with a sentry marker in the server's game. A
 * character counts as a sentry's body when ServerSentryBody has it registered, and an attacker
 * counts as a sentry when its ZDO carries a non-empty alive_sentry_of string. ServerSentryDeaths
 * logs a sentry's first blow on each body and, on a kill, switches the victim's drops off and
 * reports the kill through a callback. ServerSentrySides rewrites BaseAI.IsEnemy for sentry
 * bodies, and TameWatch passes damaging hits by followers to KillCredit. Each class needs its Use
 * call before the patches fire; until then the log and callbacks are null and the patches stay
 * silent.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ALIVE.Core.Abstractions;

namespace ALIVE.Server.Adapter
{
    /// <summary>Notes a sentry's blows in the server's game, and when a sentry kills a monster owned here, turns the
    /// monster's drops off and reports the kill.</summary>
    [HarmonyPatch]
    internal static class ServerSentryDeaths
    {
        static IAliveLog _log;
        /// <summary>
        /// Receives the killed body's id and prefab name; while it is null, kills are still spoiled
        /// but not reported.
        /// </summary>
        static Action<string, string> _killed;
        /// <summary>
        /// Shared by both prefixes, so only the first failure of either one is logged.
        /// </summary>
        static bool _saidFailed;

        internal static void Use(Action<string, string> killed, IAliveLog log) { _killed = killed; _log = log; }

        /// <summary>
        /// Cached once so each call to Hostile reuses one delegate instead of converting the method
        /// group again.
        /// </summary>
        static readonly Func<Character, bool> IsSentry = ServerSentryBody.Is;
        /// <summary>
        /// Pairs of attacker id and struck body id that were already logged; the set is emptied
        /// wholesale once it passes 512 entries, after which a pair may be logged again.
        /// </summary>
        static readonly HashSet<(ZDOID, ZDOID)> Told = new HashSet<(ZDOID, ZDOID)>();

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static void Struck(Character __instance, HitData hit)
        {
            try
            {
                if (__instance == null || hit == null || hit.m_attacker.IsNone() || __instance.IsPlayer()) return;
                var view = __instance.GetComponent<ZNetView>();
                var zdos = ZDOMan.instance;
                // Only the game that owns the struck body goes on, so one blow is noted in one
                // place.
                if (view == null || !view.IsValid() || !view.IsOwner() || zdos == null) return;
                var attacker = zdos.GetZDO(hit.m_attacker);
                // A missing alive_sentry_of key reads as the empty default, so the attacker is not
                // treated as a sentry.
                if (attacker == null || attacker.GetString("alive_sentry_of", string.Empty).Length == 0) return;
                if (Told.Count > 512) Told.Clear();
                // Add returns false for a pair already in the set, so each attacker and body pair
                // is logged once.
                if (!Told.Add((hit.m_attacker, view.GetZDO().m_uid))) return;
                var hostile = ALIVE.Client.SentrySides.Hostile(__instance, IsSentry);
                // GetAttacker resolves the attacker's Character in this game; a null result means
                // its body isn't present here, which the message reports.
                var struck = hit.GetAttacker() != null;
                _log?.Info("ALIVE npcs: " + attacker.GetString("alive_name", "a sentry") + " (a sentry) strikes " + global::Utils.GetPrefabName(__instance.gameObject)
                    + " (" + __instance.GetFaction().ToString() + (hostile ? string.Empty : ", not a hostile monster") + ") in the server's game"
                    + (struck ? "." : "; this game cannot find the sentry's body, so the blow does nothing."));
            }
            catch (Exception e)
            {
                if (_saidFailed) return;
                _saidFailed = true;
                _log?.Warning("ALIVE: a sentry's blow in the server's game could not be noted: " + e.Message);
            }
        }

        /// <summary>A monster a sentry killed drops nothing, and the kill is reported with the body's id and prefab name.
        /// Runs in the body's owner's game.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        static void Died(Character __instance, HitData ___m_lastHit)
        {
            try
            {
                // Harmony fills ___m_lastHit from the character's private m_lastHit field.
                if (__instance == null || ___m_lastHit == null || __instance.IsPlayer() || ___m_lastHit.m_attacker.IsNone()) return;
                var view = __instance.GetComponent<ZNetView>();
                var zdos = ZDOMan.instance;
                if (view == null || !view.IsValid() || !view.IsOwner() || zdos == null) return;
                var attacker = zdos.GetZDO(___m_lastHit.m_attacker);
                if (attacker == null || attacker.GetString("alive_sentry_of", string.Empty).Length == 0) return;
                // As a prefix this runs before the original OnDeath, while the drop component can
                // still be switched off; body may be null and is still passed on.
                var body = __instance.GetComponent<CharacterDrop>();
                if (body != null) body.SetDropsEnabled(false);
                ALIVE.Client.SentryLoot.Spoil(body);
                ALIVE.Client.OtherMods.NoEpicLootDrops(_log);
                var mark = view.GetZDO().m_uid;
                // The id joins the ZDOID's parts with a colon in invariant culture; for example
                // UserID 123 and ID 45 give "123:45".
                var id = mark.UserID.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + mark.ID.ToString(System.Globalization.CultureInfo.InvariantCulture);
                _killed?.Invoke(id, global::Utils.GetPrefabName(__instance.gameObject));
            }
            catch (Exception e)
            {
                if (_saidFailed) return;
                _saidFailed = true;
                _log?.Warning("ALIVE: a sentry's kill in the server's game could not be judged: " + e.Message);
            }
        }
    }

    /// <summary>Decides whom a sentry's body fights on the server: two sentries never fight each other, and a sentry fights
    /// another character only when it is hostile. While no sentry's body is alive the game's answer stays untouched.</summary>
    [HarmonyPatch]
    internal static class ServerSentrySides
    {
        static readonly Func<Character, bool> IsSentry = ServerSentryBody.Is;
        static IAliveLog _log;
        static bool _saidFailed;

        internal static void Use(IAliveLog log) { _log = log; }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
        static void Enemy(Character a, Character b, ref bool __result)
        {
            try
            {
                // With no sentry bodies alive the game's answer stands, as it does for a character
                // compared with itself; the cast to object forces a reference check instead of
                // Unity's overloaded ==.
                if (ServerSentryBody.Count == 0 || a == null || b == null || (object)a == b) return;
                var isA = ServerSentryBody.Is(a);
                var isB = ServerSentryBody.Is(b);
                if (!isA && !isB) return;
                // Two sentries give false; with one sentry the answer is whether the other
                // character is hostile. Example: a sentry and a wolf give Hostile(wolf).
                __result = !(isA && isB) && ALIVE.Client.SentrySides.Hostile(isA ? b : a, IsSentry);
            }
            catch (Exception e)
            {
                if (_saidFailed) return;
                _saidFailed = true;
                _log?.Warning("ALIVE: who fights a sentry in the server's game could not be judged: " + e.Message);
            }
        }
    }

    /// <summary>Notes the server's hits by a tamed monster on a watched body and grants the kill credit for them.</summary>
    [HarmonyPatch]
    internal static class TameWatch
    {
        /// <summary>
        /// Null until Use and again after Stop; while it is null the postfix returns at once.
        /// </summary>
        static ALIVE.Server.World.KillCredit _kills;
        static IAliveLog _log;
        static bool _saidSeen;
        static bool _saidFailed;

        internal static void Use(ALIVE.Server.World.KillCredit kills, IAliveLog log)
        {
            _kills = kills; _log = log;
            // Clearing the flags lets each message be logged once more after a new Use.
            _saidSeen = false; _saidFailed = false;
        }

        internal static void Stop() { _kills = null; }

        /// <summary>Postfix on Character.ApplyDamage. The credit is granted only for a hit that did damage, on a body owned
        /// here that HitWatch follows, by an attacker that follows someone.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        static void Struck(Character __instance, HitData hit)
        {
            try
            {
                // Read once into a local, so the rest of the method works with a single value even
                // if Stop runs.
                var kills = _kills;
                // Hits that did no damage are skipped, like hits on players and hits with no
                // attacker.
                if (kills == null || __instance == null || hit == null || hit.m_attacker.IsNone() || __instance.IsPlayer() || hit.GetTotalDamage() <= 0f) return;
                var view = __instance.GetComponent<ZNetView>();
                var zdos = ZDOMan.instance;
                if (view == null || !view.IsValid() || !view.IsOwner() || zdos == null) return;
                var body = view.GetZDO();
                if (body == null || !HitWatch.Follows(body)) return;
                var attackerZdo = zdos.GetZDO(hit.m_attacker);
                var follow = HitWatch.FollowOf(attackerZdo);
                // An empty follow string means the attacker follows no one; the log line comes
                // only after KillCredit accepts the hit.
                if (follow.Length == 0 || !kills.TameHitBy(HitWatch.Uid(body.m_uid), follow)) return;
                if (_saidSeen) return;
                _saidSeen = true;
                _log?.Info("ALIVE kills: saw a tame's blow on the server (" + PrefabName(attackerZdo) + " following " + follow + " hit " + global::Utils.GetPrefabName(__instance.gameObject) + ").");
            }
            catch (Exception e)
            {
                if (_saidFailed) return;
                _saidFailed = true;
                _log?.Warning("ALIVE kills: could not read a tame's blow in the server's game (said once): " + e.Message);
            }
        }

        /// <summary>
        /// Falls back to "A tame" when the ZDO, the scene or the prefab is missing.
        /// </summary>
        static string PrefabName(ZDO zdo)
        {
            var scene = ZNetScene.instance;
            var prefab = zdo == null || scene == null ? null : scene.GetPrefab(zdo.GetPrefab());
            return prefab != null ? prefab.name : "A tame";
        }
    }
}
