/*
 * Catches creatures that come into being in a protected place where their kind may not spawn, and
 * destroys them once they start. Woken, a prefix on BaseAI.Awake, records a short call chain for
 * an owned creature that has no spawn time yet and stands where spawning is ruled, keyed by its
 * game object's instance id in Ways. Started and HumanoidStarted, postfixes on Character.Start and
 * Humanoid.Start, both hand over to Check. Check takes that record out, confirms the spawn time is
 * within NewFor of the network time, asks PlaceCreaturePatches whether the place forbids the kind,
 * then logs through Say and destroys the creature. Both halves read the ProtectionView that
 * PlaceCreaturePatches.Use supplies, so nothing happens before Use has been called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Places;
using ALIVE.Core.Protocol.Messages;
using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// Removes a creature just made in a protected place where its kind may not spawn, whatever
    /// made it, and logs what made it.
    /// </summary>
    [HarmonyPatch]
    internal static class PlaceCreatureBirths
    {
        // A creature spawned longer ago than this was not just made.
        private const long NewFor = 30_000_000L; // three seconds in ticks of 100 ns
        /// <summary>
        /// The first 30 lines of a session go to the main log; Say sends every later line only to
        /// the debug log.
        /// </summary>
        private const int LogMost = 30;
        /// <summary>
        /// When Ways reaches 128 entries it is cleared whole rather than oldest first, so a
        /// recorded chain can be lost before its creature starts.
        /// </summary>
        private const int WaysMost = 128;
        /// <summary>
        /// At most this many frames are named in one recorded call chain.
        /// </summary>
        private const int WayFrames = 8;
        /// <summary>
        /// Maps a woken creature's game object instance id to its call chain text; Woken writes it
        /// and Check reads and removes it.
        /// </summary>
        private static readonly Dictionary<int, string> Ways = new Dictionary<int, string>();
        /// <summary>
        /// Counts the lines sent to the main log; nothing shown resets it, so the cap holds for the
        /// whole session.
        /// </summary>
        private static int _logged;

        /// <summary>
        /// Remembers the calls that woke a creature not yet given a spawn time in a place where
        /// spawning is ruled, so its removal can say what made it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "Awake")]
        private static void Woken(BaseAI __instance)
        {
            // Every exception goes to Failed; this prefix returns void, so Awake always runs
            // whatever happens here.
            try
            {
                ProtectionView near = PlaceCreaturePatches.View;
                // Goes on only when the view knows the area and at least one of the SpawnRules
                // bits is set.
                if (__instance == null || near == null || !near.Known
                    || (near.CreatureRules & PlaceCreaturePatches.SpawnRules) == 0) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                // A creature whose ZDO already carries a spawn time was not just made, so its
                // chain is not wanted; only the owner of a valid view records one.
                if (view == null || !view.IsValid() || !view.IsOwner()
                    || view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) != 0L) return;
                Vector3 at = __instance.transform.position;
                // Protects gives null when no place here applies SpawnRules at this point.
                if (near.Protects(PlaceCreaturePatches.SpawnRules, at.x, at.y, at.z) == null) return;

                // Clears the whole map before adding, keeping it below the cap.
                if (Ways.Count >= WaysMost) Ways.Clear();
                Ways[__instance.gameObject.GetInstanceID()] = Way();
            }
            catch (Exception error) { PlaceCreaturePatches.Failed(error); }
        }

        /// <summary>
        /// Postfix: the check runs only after the game's own Start has finished.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Start")]
        private static void Started(Character __instance) => Check(__instance);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "Start")]
        private static void HumanoidStarted(Humanoid __instance) => Check(__instance);

        /// <summary>
        /// Removes the creature only when every test passes: the rules are known with spawn bits
        /// set, this client owns a valid view, the scene objects exist, the spawn time is set and
        /// near now, and the place forbids its kind.
        /// </summary>
        private static void Check(Character c)
        {
            try
            {
                if (c == null) return;
                int id = c.gameObject.GetInstanceID();
                // The recorded chain is taken out before any early return, so each entry is used
                // at most once and does not pile up in Ways.
                Ways.TryGetValue(id, out string way);
                if (way != null) Ways.Remove(id);
                ProtectionView near = PlaceCreaturePatches.View;
                if (near == null || !near.Known
                    || (near.CreatureRules & PlaceCreaturePatches.SpawnRules) == 0) return;
                ZNetView view = c.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null
                    || ZNetScene.instance == null) return;

                long spawned = view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
                // The spawn time may lie on either side of now. With a spawn time of 100_000_000
                // ticks and a network time of 125_000_000, the gap is 25_000_000, which is within
                // NewFor, so the creature counts as new; at 140_000_000 the gap is 40_000_000 and
                // it is left alone. Checked arithmetic throws on overflow, and the catch passes
                // that error to Failed.
                if (spawned == 0L || Math.Abs(checked(ZNet.instance.GetTime().Ticks - spawned)) > NewFor)
                    return;

                Vector3 at = c.transform.position;
                CreatureKind kind = PlaceCreaturePatches.KindOf(c);
                // NoSpawning gives null for an Unknown kind, so players, bosses and the plugin's
                // own characters are never removed here.
                PlaceItem place = PlaceCreaturePatches.NoSpawning(kind, at);
                if (place == null) return;

                Say(Utils.GetPrefabName(c.gameObject) + " made at " + Spot(at)
                    + " in '" + place.Name + "', where "
                    + PlaceCreaturePatches.Words(kind) + " do not spawn, was removed in "
                    + PlaceCreaturePatches.Game + "; it was made by " + (way ?? "a way not seen as it woke"));
                // Only the owner reaches this point, so the destroy goes through ZNetScene.
                ZNetScene.instance.Destroy(c.gameObject);
            }
            catch (Exception error) { PlaceCreaturePatches.Failed(error); }
        }

        /// <summary>Writes the first few of a session to the log and the rest to the debug log
        /// only.</summary>
        private static void Say(string line)
        {
            // With LogMost at 30, the 30th line carries the closing note. From the 31st line on, a
            // line is written only when the debug log's Agree area is on.
            if (_logged < LogMost)
            {
                _logged++;
                PlaceCreaturePatches.Log?.Info("ALIVE: " + line
                    + (_logged == LogMost
                        ? " (no more of these in this log this session; the debug log's Places has every one)"
                        : string.Empty));
                return;
            }
            DebugLog debug = PlaceCreaturePatches.GameDebug;
            if (debug != null && debug.On(DebugArea.Agree))
                debug.Write(DebugArea.Agree, line);
        }

        private static string Way()
        {
            // Skipping two frames leaves out Way itself and Woken; file information is not
            // gathered.
            StackFrame[] frames = new StackTrace(2, false).GetFrames();
            if (frames == null) return "a way not known";
            List<string> ways = new List<string>();
            foreach (StackFrame frame in frames)
            {
                MethodBase method = frame.GetMethod();
                if (method == null) continue;
                string owner = method.DeclaringType?.Name ?? string.Empty;
                // Frames from types named Object and from this class are dropped, so the chain
                // starts at the code that caused the creature to wake.
                if (owner == "Object" || owner == nameof(PlaceCreatureBirths)) continue;
                // Frames run from innermost to outermost, so "A.M < B.N" reads as A.M called by
                // B.N.
                ways.Add(owner.Length > 0 ? owner + "." + method.Name : method.Name);
                if (ways.Count >= WayFrames) break;
            }
            return ways.Count == 0 ? "a way not known" : string.Join(" < ", ways);
        }

        /// <summary>
        /// Only x and z are given, rounded to whole numbers: (12.6, 30, -4.4) becomes "(13, -4)".
        /// </summary>
        private static string Spot(Vector3 at)
            => "(" + Mathf.RoundToInt(at.x).ToString(CultureInfo.InvariantCulture)
                + ", " + Mathf.RoundToInt(at.z).ToString(CultureInfo.InvariantCulture) + ")";
    }
}
