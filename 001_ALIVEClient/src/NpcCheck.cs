/*
 * Reports how many ALIVE NPC objects are near the local player and how many of them are shown, and
 * logs it only when the result changes. Tick is called with a millisecond clock and runs a pass at
 * most once every five seconds. Each pass gathers every object of the three shapes into one reused
 * list, keeps those within 150 units, and checks which ones the scene has an instance for. The
 * first exception stops the check for good.
 */
using System;
using System.Collections.Generic;
using ALIVE.Core.Abstractions;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// Why a login's NPCs do or do not show: checked every five seconds and logged only when the
    /// result changes. A pass counts the NPC objects near the local player, how many of them are
    /// shown, and lists each by name and position.
    /// </summary>
    internal sealed class NpcCheck
    {
        private const long EveryMs = 5000;
        private static readonly string[] Shapes = { "ALIVE_Signpost", "ALIVE_Villager", "ALIVE_Model" };
        private readonly IAliveLog _log;
        private long _nextMs;
        private bool _failed;
        private readonly List<ZDO> _found = new List<ZDO>();
        private string _said = string.Empty;

        internal NpcCheck(IAliveLog log)
        {
            _log = log;
        }

        internal void Tick(long nowMs)
        {
            // After a failure nothing runs again; _nextMs starts at zero, so the first call with a
            // non-negative time runs a pass.
            if (_failed || nowMs < _nextMs) return;
            // The next pass is booked before any work, so a pass that returns early, with no
            // player yet, still waits five seconds.
            _nextMs = nowMs + EveryMs;
            try
            {
                var player = Player.m_localPlayer;
                if (player == null || ZDOMan.instance == null || ZNetScene.instance == null) return;

                _found.Clear();
                foreach (var shape in Shapes)
                {
                    int cursor = 0;
                    // The call is repeated until it returns true, and cursor carries its place
                    // between calls.
                    while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(shape, _found, ref cursor)) { }
                }

                var from = player.transform.position;
                int near = 0, loaded = 0;
                string heres = string.Empty;
                foreach (var zdo in _found)
                {
                    // A 3D distance; anything over 150 units away is left out.
                    if (zdo == null || Vector3.Distance(zdo.GetPosition(), from) > 150f) continue;
                    near++;
                    // An object counts as shown when the scene holds an instance for it.
                    if (ZNetScene.instance.FindInstance(zdo) != null) loaded++;
                    var there = zdo.GetPosition();
                    // Positions are cut to whole numbers, so 12.7 and 12.2 both give 12 and a
                    // small move leaves the line unchanged.
                    heres += " " + zdo.GetString("alive_name", "?") + "@" + ((int)there.x) + "," + ((int)there.z);
                }
                var said = near + " NPC object(s) near you, " + loaded + " shown." + heres;
                // When the count and positions match the last pass, the text is identical and
                // nothing is logged.
                if (string.Equals(said, _said, StringComparison.Ordinal)) return;
                _said = said;
                _log.Info("ALIVE npc check: " + said);
            }
            catch (Exception ex)
            {
                _failed = true;
                _log.Warning("ALIVE npc check stopped: " + ex.Message);
            }
        }
    }
}
