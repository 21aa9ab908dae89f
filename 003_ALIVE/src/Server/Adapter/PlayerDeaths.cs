using System.Collections.Generic;
using ALIVE.Server.Quests;
using ALIVE.Server.Sessions;

namespace ALIVE.Server.Adapter
{
    /// <summary>Judges who among the connected players is dead, reading the dead flag of each peer's character. Each
    /// character counts only the first time it is seen dead.</summary>
    internal sealed class PlayerDeaths
    {
        readonly SessionGateway _gateway;
        readonly QuestWatch _watch;
        readonly HashSet<ZDOID> _dead = new HashSet<ZDOID>();

        internal PlayerDeaths(SessionGateway gateway, QuestWatch watch) { _gateway = gateway; _watch = watch; }

        internal void Tick()
        {
            var net = ZNet.instance;
            var zdos = ZDOMan.instance;
            if (net == null || zdos == null) return;

            // Clearing forgets every id, so a character that is still dead is reported again on
            // the next tick.
            if (_dead.Count > 4096) _dead.Clear();

            foreach (var peer in net.GetPeers())
            {
                if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) continue;
                var zdo = zdos.GetZDO(peer.m_characterID);
                if (zdo == null || !zdo.GetBool(ZDOVars.s_dead)) continue;
                // Ids leave the set only through the clear above, so each character id is reported
                // at most once until then.
                if (!_dead.Add(peer.m_characterID)) continue;
                var platformId = _gateway.PlatformIdOf(peer.m_uid);
                // The id is already marked as seen here. A dead character with no platform id is
                // never reported later, even if the id becomes known.
                if (string.IsNullOrEmpty(platformId)) continue;
                _watch.Died(platformId);
            }
        }
    }
}
