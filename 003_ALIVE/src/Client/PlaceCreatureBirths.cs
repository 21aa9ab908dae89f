/*
 * Catches creatures that appear inside places where their kind may not spawn, when none of the
 * patched spawn paths stopped them. When a BaseAI wakes on its owner with no spawn time yet, and a
 * place protects that spot, the calling stack is recorded under its instance id. When its
 * Character or Humanoid starts, Check takes that record. If the spawn time is within a few seconds
 * of now and the place forbids the creature's kind, Check logs where the creature came from and
 * destroys it. Messages go to the player's log up to a cap, then only to the debug log.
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
    // The world's spawns, spawn points, procreation, hatching, summons and nests check the
    // place as they are called; a creature made by a way that does not pass through any of
    // those is seen as it starts, and is removed if the place will not have it.
    [HarmonyPatch]
    internal static class PlaceCreatureBirths
    {
        private const long NewFor = 30000000L;  // ticks, which is three seconds
        /// <summary>
        /// Most Info lines written to the player's log in one run.
        /// </summary>
        private const int LogMost = 30;
        /// <summary>
        /// Ways is cleared whole at this size, so creatures that wake but never start cannot grow
        /// it without end.
        /// </summary>
        private const int WaysMost = 128;
        /// <summary>
        /// Most stack frames kept in one recorded way.
        /// </summary>
        private const int WayFrames = 8;

        /// <summary>
        /// Maps a game object's instance id to the stack text of how it was made; Woken fills it
        /// and Check reads and removes it.
        /// </summary>
        private static readonly Dictionary<int, string> Ways =
            new Dictionary<int, string>();
        private static int _logged;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "Awake")]
        private static void Woken(BaseAI __instance)
        {
            try
            {
                ProtectionView view = PlaceCreaturePatches.View;
                // Nothing is traced unless the view is known and its creature rules share at least
                // one bit with SpawnRules.
                if (__instance == null || view == null || !view.Known
                    || (view.CreatureRules & PlaceCreaturePatches.SpawnRules) == 0)
                {
                    return;
                }
                ZNetView znv = __instance.GetComponent<ZNetView>();
                // Only creatures this client owns, and whose spawn time is still zero at waking,
                // are traced.
                if (znv == null || !znv.IsValid() || !znv.IsOwner()
                    || znv.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) != 0L)
                {
                    return;   // it is already known when it was made, and is marked as such
                }
                Vector3 at = __instance.transform.position;
                // Positions that no place protects are not traced.
                if (view.Protects(PlaceCreaturePatches.SpawnRules, at.x, at.y, at.z) == null)
                {
                    return;
                }
                if (Ways.Count >= WaysMost)
                {
                    Ways.Clear();
                }
                // The key is the game object's instance id, which Check also uses, so the record
                // meets the same creature when it starts; a second wake under the same id
                // overwrites it.
                Ways[__instance.gameObject.GetInstanceID()] = Way();
            }
            catch (Exception e)
            {
                PlaceCreaturePatches.Failed(e);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Start")]
        private static void Started(Character __instance)
        {
            Check(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "Start")]
        private static void HumanoidStarted(Humanoid __instance)
        {
            // Sends Humanoid's Start through the same Check.
            Check(__instance);
        }

        private static void Check(Character c)
        {
            try
            {
                if (c == null)
                {
                    return;
                }
                int id = c.gameObject.GetInstanceID();
                // The record is taken and removed before any early return, so each started
                // creature clears its own entry even when nothing else is done.
                Ways.TryGetValue(id, out string how);
                if (how != null)
                {
                    Ways.Remove(id);
                }
                ProtectionView view = PlaceCreaturePatches.View;
                if (view == null || !view.Known
                    || (view.CreatureRules & PlaceCreaturePatches.SpawnRules) == 0)
                {
                    return;
                }
                ZNetView znv = c.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid() || !znv.IsOwner()
                    || ZNet.instance == null || ZNetScene.instance == null)
                {
                    return;
                }
                long stamp = znv.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
                // The stamp and the ZNet time are both in ticks. A stamp of 1000000000 with a
                // current time of 1020000000 differs by 20000000, which is under NewFor, so the
                // creature counts as new and goes on to the place check.
                if (stamp == 0L || Math.Abs(ZNet.instance.GetTime().Ticks - stamp) > NewFor)
                {
                    return;          // one that was already there when the world was loaded
                }
                Vector3 at = c.transform.position;
                CreatureKind kind = PlaceCreaturePatches.KindOf(c);
                // NoSpawning gives the place that forbids this kind here, or null to let the
                // creature stay.
                PlaceItem place = PlaceCreaturePatches.NoSpawning(kind, at);
                if (place == null)
                {
                    return;
                }
                Say(Utils.GetPrefabName(c.gameObject) + " made at " + Spot(at) + " in '"
                    + place.Name + "', where " + PlaceCreaturePatches.Words(kind)
                    + " do not spawn, was removed in " + PlaceCreaturePatches.Game
                    + "; it was made by " + (how ?? "a way not seen as it woke"));
                // Removed through ZNetScene once ownership has been checked above.
                ZNetScene.instance.Destroy(c.gameObject);
            }
            catch (Exception e)
            {
                PlaceCreaturePatches.Failed(e);
            }
        }

        // The first few lines go to the player's log, the rest to the debug log when its
        // Places are switched on.
        private static void Say(string line)
        {
            // The line that brings _logged up to LogMost carries the note that later ones go only
            // to the debug log; with LogMost at 30, the 30th line gets the note and the 31st
            // onward skip this branch.
            if (_logged < LogMost)
            {
                _logged += 1;
                PlaceCreaturePatches.Log?.Info("ALIVE: " + line
                    + (_logged == LogMost
                        ? " (no more of these in this log this session; the debug log's "
                          + "Places has every one)"
                        : string.Empty));
                return;
            }
            DebugLog debug = PlaceCreaturePatches.GameDebug;
            // Past the cap, lines are dropped unless a debug log exists and has Places switched
            // on.
            if (debug != null && debug.On(DebugArea.Places))
            {
                debug.Write(DebugArea.Places, line);
            }
        }

        // Where it was made from: the first few calls on the stack, leaving out Unity's
        // Object and this class.
        private static string Way()
        {
            // Skipping two frames leaves out Way itself and its caller.
            StackFrame[] frames = new StackTrace(2, false).GetFrames();
            if (frames == null)
            {
                return "a way not known";
            }
            List<string> ways = new List<string>();
            foreach (StackFrame frame in frames)
            {
                MethodBase method = frame.GetMethod();
                if (method == null)
                {
                    continue;
                }
                string type = method.DeclaringType?.Name ?? string.Empty;
                // The filter compares plain type names, so every type named Object is passed over,
                // whatever its namespace.
                if (type == "Object" || type == nameof(PlaceCreatureBirths))
                {
                    continue;
                }
                // When the declaring type is unknown, the method name stands alone.
                ways.Add(type.Length > 0 ? type + "." + method.Name : method.Name);
                if (ways.Count >= WayFrames)
                {
                    break;
                }
            }
            // Frames run from the nearest caller outward, so "A.Awake < B.Spawn" means B.Spawn
            // called A.Awake.
            return ways.Count == 0 ? "a way not known" : string.Join(" < ", ways);
        }

        private static string Spot(Vector3 at)
        {
            // Only x and z are shown, rounded to whole units; (12.6, 40.0, -3.4) prints as "(13,
            // -3)".
            return "(" + Mathf.RoundToInt(at.x).ToString(CultureInfo.InvariantCulture)
                + ", " + Mathf.RoundToInt(at.z).ToString(CultureInfo.InvariantCulture) + ")";
        }
    }
}
