/*
 * Keeps one hidden "ALIVE_Till" ZDO 1.5 units below each placed board that JobBoards lists as
 * having a drop box. Update runs at most every two seconds. When the ZDOMan instance changes, it
 * clears its map and adopts existing tills from the world. It then removes tills whose boards are
 * gone, moves tills whose boards moved, and creates any that are missing. Each till stores a value
 * from PlaceService.BoardTill, which Adopt turns back into a board id. TillOf reads the resulting
 * map from board id to till ZDOID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Server.Jobs;
using ALIVE.Server.World;

namespace ALIVE.Server.Adapter
{
    /// <summary>A hidden drop box under every placed job board that takes things in, kept in
    /// step with the boards and adopted again from the world data when the world changes.</summary>
    internal sealed class BoardTills
    {
        private const float EverySeconds = 2f;

        private readonly JobBoards _jobs;
        private readonly IAliveLog _log;
        private global::ZDOMan? _world;
        private float _next;
        /// <summary>
        /// Maps each placed board id to its till ZDOID; the ids only mean something for the ZDOMan
        /// instance held in _world.
        /// </summary>
        private readonly Dictionary<long, global::ZDOID> _tills = new();

        internal BoardTills(JobBoards jobs, IAliveLog log)
        {
            _jobs = jobs;
            _log = log;
        }

        internal global::ZDOID? TillOf(long placedId)
            => _tills.TryGetValue(placedId, out var till) ? till : null;

        internal void Update(float now)
        {
            // _next starts at 0, so the first call runs. A call at 10 sets 12, and calls before 12
            // return here. The time moves on even if the world check below fails.
            if (now < _next) return;
            _next = now + EverySeconds;
            var man = global::ZDOMan.instance;
            if (man == null || global::ZNet.instance == null) return;
            try
            {
                // A different ZDOMan means a new world, so the old ZDOIDs are dropped and the
                // tills are found again from world data.
                if (!ReferenceEquals(_world, man))
                {
                    _world = man;
                    _tills.Clear();
                    Adopt(man);
                }

                var placed = _jobs.PlacedWithDropBox();
                // Duplicate board ids make ToDictionary throw; the catch below then ends this
                // pass.
                var wanted = placed.ToDictionary(p => p.Id);
                // The keys are copied with ToList first, because removing from _tills while
                // reading its keys would throw.
                foreach (var id in _tills.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
                {
                    Destroy(man, _tills[id]);
                    _tills.Remove(id);
                }
                foreach (var board in wanted.Values)
                {
                    var at = new UnityEngine.Vector3((float)board.X, (float)board.Y - 1.5f, (float)board.Z);
                    // If a stored ZDOID no longer resolves, zdo is null and a new till is created,
                    // replacing the map entry.
                    global::ZDO? zdo = _tills.TryGetValue(board.Id, out var mine) ? man.GetZDO(mine) : null;
                    if (zdo != null)
                    {
                        // A squared distance of 0.0001 is 0.01 units, so smaller drifts are
                        // ignored.
                        if ((zdo.GetPosition() - at).sqrMagnitude > 0.0001f)
                        {
                            zdo.SetOwner(global::ZNet.GetUID());
                            zdo.SetPosition(at);
                            man.ForceSendZDO(zdo.m_uid);
                        }
                        continue;
                    }

                    var hash = global::StringExtensionMethods.GetStableHashCode("ALIVE_Till");
                    zdo = man.CreateNewZDO(at, hash);
                    zdo.SetPrefab(hash);
                    zdo.SetOwner(global::ZNet.GetUID());
                    zdo.Persistent = true;
                    // This tag is what Adopt reads to link the till back to its board after a
                    // reload.
                    zdo.Set("alive_till", PlaceService.BoardTill(board.Id));
                    _tills[board.Id] = zdo.m_uid;
                    man.ForceSendZDO(zdo.m_uid);
                    _log.Info("ALIVE jobs: the board " + board.Name + " (#"
                        + board.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ") has its drop box.");
                }
            }
            catch (Exception ex)
            {
                // A failure leaves the rest of this pass undone; the next attempt comes two
                // seconds later.
                _log.Warning("ALIVE jobs: keeping the boards' drop boxes failed: " + ex.Message);
            }
        }

        private void Adopt(global::ZDOMan man)
        {
            var standing = new HashSet<long>(_jobs.PlacedWithDropBox().Select(p => p.Id));
            var seen = new List<global::ZDO>();
            var cursor = 0;
            // Keeps calling until the iterative search reports it is done, so seen holds every ZDO
            // with this prefab.
            while (!man.GetAllZDOsWithPrefabIterative("ALIVE_Till", seen, ref cursor)) { }
            foreach (var zdo in seen)
            {
                var board = PlaceService.BoardOfTill(zdo.GetLong("alive_till", 0L));
                // A till with no board link is left where it is.
                if (board <= 0) continue;
                // The first till found for a board that still stands is adopted. Extra tills, and
                // tills whose board is gone, are destroyed.
                if (standing.Contains(board) && !_tills.ContainsKey(board)) _tills[board] = zdo.m_uid;
                else Destroy(man, zdo.m_uid);
            }
        }

        private static void Destroy(global::ZDOMan man, global::ZDOID id)
        {
            var zdo = man.GetZDO(id);
            // A till that is already gone is skipped; otherwise this server takes ownership before
            // destroying it.
            if (zdo == null) return;
            zdo.SetOwner(global::ZNet.GetUID());
            man.DestroyZDO(zdo);
        }
    }
}
