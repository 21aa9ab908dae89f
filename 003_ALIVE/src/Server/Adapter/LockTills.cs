/*
 * Keeps one persistent ALIVE_Till world object 1.5 units under each lock that holds, hands its key
 * over and names a key item, and tracks them in a map from lock id to object id that TillOf reads.
 * Update runs at most every two seconds once both ZDOMan and ZNet exist. Whenever the ZDOMan
 * instance changes, the map is rebuilt by Adopt from tills already in that world, and surplus ones
 * are destroyed. Each pass then destroys tills of locks no longer wanted, moves tills whose lock
 * has moved, and creates any that are missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ALIVE.Core.Abstractions;
using ALIVE.Server.World;

namespace ALIVE.Server.Adapter
{
    /// <summary>
    /// Keeps one till object in the world under each holding lock whose key is
    /// handed over, and removes the tills of locks that no longer need one.
    /// </summary>
    internal sealed class LockTills
    {
        /// <summary>
        /// Seconds between passes.
        /// </summary>
        private const float EverySeconds = 2f;

        private readonly PlaceService _places;
        private readonly IAliveLog _log;
        private ZDOMan _world;
        private float _next;
        /// <summary>
        /// Object ids are only meaningful for the world in _world, so the map is emptied whenever
        /// that changes.
        /// </summary>
        private readonly Dictionary<long, ZDOID> _tills = new Dictionary<long, ZDOID>();

        internal LockTills(PlaceService places, IAliveLog log)
        {
            _places = places;
            _log = log;
        }

        /// <summary>
        /// Gives null for a lock with no tracked till, including before the first pass.
        /// </summary>
        internal ZDOID? TillOf(long lockId)
        {
            if (!_tills.TryGetValue(lockId, out var till))
                return null;
            return till;
        }

        internal void Update(float now)
        {
            if (now < _next)
                return;
            // Set before the world checks, so a pass with no world is retried two seconds later,
            // e.g. now 10 gives the next pass at 12.
            _next = now + EverySeconds;

            var man = ZDOMan.instance;
            if (man == null || ZNet.instance == null)
                return;

            try
            {
                // A new world: take over the tills it already holds.
                if (_world != man)
                {
                    _world = man;
                    _tills.Clear();
                    Adopt(man);
                }

                // ToDictionary throws on a duplicate lock id, which ends the pass through the
                // catch below.
                var wanted = _places.Locks
                    .Where(l => l.Holds && l.KeyMode == "hand_over" && l.KeyItem.Length > 0)
                    .ToDictionary(l => l.Id);

                // Copied with ToList because entries are removed from _tills inside the loop.
                foreach (var lockId in _tills.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
                {
                    Destroy(man, _tills[lockId]);
                    _tills.Remove(lockId);
                }

                foreach (var lockRecord in wanted.Values)
                {
                    var position = new Vector3((float)lockRecord.X, (float)lockRecord.Y - 1.5f, (float)lockRecord.Z);
                    // A tracked id whose object the world no longer returns falls to the create
                    // branch, whose new id replaces the map entry.
                    var zdo = _tills.TryGetValue(lockRecord.Id, out var existing) ? man.GetZDO(existing) : null;
                    if (zdo != null)
                    {
                        // The squared threshold 0.0001 means only moves over 0.01 units are sent.
                        if ((zdo.GetPosition() - position).sqrMagnitude > 0.0001f)
                        {
                            zdo.SetOwner(ZNet.GetUID());
                            zdo.SetPosition(position);
                            man.ForceSendZDO(zdo.m_uid);
                        }
                    }
                    else
                    {
                        int prefab = StringExtensionMethods.GetStableHashCode("ALIVE_Till");
                        zdo = man.CreateNewZDO(position, prefab);
                        zdo.SetPrefab(prefab);
                        zdo.SetOwner(ZNet.GetUID());
                        zdo.Persistent = true;
                        // Tags the till with its lock so Adopt can map it back through LockOfTill
                        // after the world is reloaded.
                        zdo.Set("alive_till", PlaceService.LockTill(lockRecord.Id));
                        _tills[lockRecord.Id] = zdo.m_uid;
                        man.ForceSendZDO(zdo.m_uid);
                        _log.Info("ALIVE places: lock " + lockRecord.Name + " (#" + lockRecord.Id.ToString(CultureInfo.InvariantCulture) + ") has its till.");
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure skips the rest of this pass; the next pass starts over from the same
                // map.
                _log.Warning("ALIVE places: keeping the locks' tills failed: " + e.Message);
            }
        }

        // Takes over the world's existing tills of holding hand-over locks, one
        // per lock; every other till is destroyed.
        private void Adopt(ZDOMan man)
        {
            var holding = new HashSet<long>(_places.Locks
                .Where(l => l.Holds && l.KeyMode == "hand_over")
                .Select(l => l.Id));

            var found = new List<ZDO>();
            int index = 0;
            // Called until it reports completion, each call adding more tills to found.
            while (!man.GetAllZDOsWithPrefabIterative("ALIVE_Till", found, ref index))
            {
            }

            foreach (var zdo in found)
            {
                long lockId = PlaceService.LockOfTill(zdo.GetLong("alive_till", 0L));
                // Tills whose tag gives no positive lock id are left in the world untouched.
                if (lockId <= 0L)
                    continue;
                // Only the first till found for a lock is kept; duplicates and those of locks that
                // do not hold are destroyed.
                if (holding.Contains(lockId) && !_tills.ContainsKey(lockId))
                    _tills[lockId] = zdo.m_uid;
                else
                    Destroy(man, zdo.m_uid);
            }
        }

        private static void Destroy(ZDOMan man, ZDOID id)
        {
            var zdo = man.GetZDO(id);
            if (zdo == null)
                return;
            // Ownership is taken first so the destruction is done by this server.
            zdo.SetOwner(ZNet.GetUID());
            man.DestroyZDO(zdo);
        }
    }
}
