/*
 * Keeps the holds the server sends for NPCs, keyed by object id. Apply adds, replaces or lets go
 * of a hold from an NpcHold message. Holds is asked with an NPC's view: it builds the same key
 * from the view's ZDO, drops a hold that has run out, and works out where the NPC faces. Clear
 * empties every hold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Core.Life;
using ALIVE.Core.Protocol.Messages;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// The holds the server puts on NPCs: which NPC, for how long, and what it faces while one
    /// lasts. Kept by the NPC's object id, and followed only by the NPCs this client has near it.
    /// </summary>
    internal static class NpcHolds
    {
        /// <summary>
        /// Keys take the form "UserID:ID", written in the invariant culture as Holds builds them,
        /// and are compared ordinally.
        /// </summary>
        private static readonly Dictionary<string, LifeHold> Held = new Dictionary<string, LifeHold>(StringComparer.Ordinal);

        internal static void Apply(NpcHold message)
        {
            if (message == null || string.IsNullOrEmpty(message.Uid)) return;
            // A zero length means let go; the debug line is written only if a hold was actually
            // removed.
            if (message.ForTenths == 0)
            {
                if (Held.Remove(message.Uid) && global::ALIVE.Core.Diagnostics.DebugLog.Game.On(global::ALIVE.Core.Diagnostics.DebugArea.Life))
                    global::ALIVE.Core.Diagnostics.DebugLog.Game.Write(global::ALIVE.Core.Diagnostics.DebugArea.Life,
                        "  hold on " + message.Uid + " let go");
                return;
            }
            // A repeated message replaces the hold, rebuilt with the current Time.time; only a new
            // one is logged.
            bool isNew = !Held.ContainsKey(message.Uid);
            Held[message.Uid] = LifeHold.From(message, Time.time);
            // The length is in tenths: ForTenths 35 is logged as "3.5 s".
            if (isNew && global::ALIVE.Core.Diagnostics.DebugLog.Game.On(global::ALIVE.Core.Diagnostics.DebugArea.Life))
                global::ALIVE.Core.Diagnostics.DebugLog.Game.Write(global::ALIVE.Core.Diagnostics.DebugArea.Life,
                    "  hold on " + message.Uid + " for " + (message.ForTenths / 10d).ToString("0.0", CultureInfo.InvariantCulture) + " s"
                    + (AliveNpcLife.Object(message.Uid) == null ? " (NO such NPC object in this game now)" : string.Empty));
        }

        /// <summary>Whether an NPC is held, and what its gaze goes to, if anything.</summary>
        internal static bool Holds(ZNetView view, out Vector3? face)
        {
            face = null;
            if (Held.Count == 0 || view == null || !view.IsValid()) return false;
            var zdo = view.GetZDO();
            if (zdo == null) return false;
            // UserID 123 and ID 45 give "123:45", which must match the Uid the server sends.
            var uid = zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture);
            if (!Held.TryGetValue(uid, out var hold)) return false;
            double now = Time.time;
            // A hold that has run out is removed only here, when its NPC is asked about.
            if (!hold.HoldsAt(now)) { Held.Remove(uid); return false; }
            var toward = hold.FaceAt(now);
            // A point target gives x and z, with the NPC's own height so its gaze stays level. Any
            // other non-empty target is taken as another NPC's id, and that NPC's position is used
            // if the object exists. If neither applies, the NPC is still held but faces nothing.
            if (LifeHold.TryPoint(toward, out var x, out var z)) face = new Vector3((float)x, view.transform.position.y, (float)z);
            else if (toward.Length > 0) { var other = AliveNpcLife.Object(toward); if (other != null) face = other.transform.position; }
            return true;
        }

        internal static void Clear()
        {
            Held.Clear();
        }
    }
}
