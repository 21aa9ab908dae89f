/*
 * Credits a player or a tame for a blow on a watched creature by reading damage messages as they
 * pass through the server, and answers whether a given player's game currently runs a creature.
 * Use wires RunsIt and TameFollows into KillCredit. When hits are required, it also checks by
 * round-trip probes that the game's packing still matches the fixed offsets and the reflected
 * HitData reader, and only then turns reading on. Peek does a cheap fixed-offset look at each
 * routed message and fully unpacks only damage aimed at a watched creature. Gone keeps a
 * creature's last owner briefly so RunsIt can answer after its record is gone, and Stop clears the
 * shared static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ALIVE.Core.Abstractions;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;
using HarmonyLib;

namespace ALIVE.Server.Adapter
{
    /// <summary>Tells the kill rule who strikes a creature that the server itself runs - from the striker's world rather than the creature's.</summary>
    internal static class HitWatch
    {
        // a routed rpc packs three longs and two uints ahead of the target the two probes below read
        private const int TargetOffset = 24, MethodHashOffset = 36;

        // any id serializes like the real thing, and is not one that names a creature
        private const long ProbeUser = 0x0102_0304_0506_0708L;
        private const uint ProbeId = 0x0A0B_0C0DU;

        private static KillCredit _kills;
        private static SessionGateway _gateway;
        /// <summary>
        /// Maps a creature uid to its last owner and the clock time it was kept. RunsIt reads an
        /// entry for up to GoneKeepMs after the creature's own record is gone, and Gone caps the
        /// table at MaxGone entries.
        /// </summary>
        private static readonly Dictionary<string, (long Owner, long Kept)> GoneOwners = new(StringComparer.Ordinal);
        private const long GoneKeepMs = 30_000;
        private const int MaxGone = 2000;
        /// <summary>
        /// Delegate over ZNet.GetPeer(ZRpc), bound in Use; Peek needs it to find which connected
        /// peer sent a message.
        /// </summary>
        private static Func<global::ZNet, global::ZRpc, global::ZNetPeer> _peerByRpc;
        private static MethodInfo _deserialize;
        private static IAliveLog _log;
        private static Func<int, bool> _watchedPrefab;
        private static int _damageHash;
        /// <summary>
        /// _on gates Peek and is set only after both layout probes pass; _tames mirrors
        /// KillCredit.TamesCount at Use; _saidFailed limits Peek's warning to one per Use.
        /// </summary>
        private static bool _on, _tames, _saidFailed;

        internal static void Use(KillCredit kills, SessionGateway gateway, IAliveLog log, Func<int, bool> watchedPrefab)
        {
            // Everything is reset first, so a second Use starts with reading off and no owners
            // kept from a previous world.
            _on = false;
            _saidFailed = false;
            _kills = kills;
            _gateway = gateway;
            _log = log;
            _watchedPrefab = watchedPrefab;
            GoneOwners.Clear();
            kills.RunsIt = RunsIt;
            _tames = kills.TamesCount;
            // Without tame counting the kill rule gets no follow lookup, and Peek then ignores
            // blows that do not come from players.
            kills.TameFollows = _tames ? TameFollows : null;
            // When hits are not required nothing is probed and _on stays false, so Peek does
            // nothing and no message is logged.
            if (!kills.Options.RequireHit) return;
            try
            {
                _damageHash = "RPC_Damage".GetStableHashCode();
                var peer = AccessTools.Method(typeof(global::ZNet), "GetPeer", new[] { typeof(global::ZRpc) });
                // Serialize is looked up only so BlowHolds can pack a probe blow, while
                // Deserialize is kept for Read; both take the package by reference.
                var serialize = AccessTools.Method(typeof(global::ZRpc), "Serialize", new[] { typeof(object[]), typeof(global::ZPackage).MakeByRefType() });
                var deser = AccessTools.Method(typeof(global::HitData), "Deserialize", new[] { typeof(global::ZPackage).MakeByRefType() });
                if (peer != null && serialize != null && deser != null)
                {
                    _peerByRpc = AccessTools.MethodDelegate<Func<global::ZNet, global::ZRpc, global::ZNetPeer>>(peer, null, true);
                    _deserialize = deser;
                    // Both probes must pass: LayoutHolds checks where Peek's fixed offsets land,
                    // and BlowHolds checks that a packed blow reads back with its attacker intact.
                    _on = LayoutHolds() && BlowHolds(serialize);
                }
            }
            catch (Exception)
            {
                // A probe or reflection step that throws leaves reading off rather than failing
                // Use.
                _on = false;
            }
            log.Info(_on
                ? "ALIVE kills: the server sees each player's blows on creatures it or another game runs."
                : "ALIVE kills: this game build packs its messages or its blows differently from what ALIVE expects, "
                + "so the server cannot see who strikes a creature another game runs. "
                + "Kills count only from the striker's own game's word.");
        }

        internal static void Stop()
        {
            _on = false;
            _tames = false;
            _kills = null;
            _gateway = null;
            _watchedPrefab = null;
            GoneOwners.Clear();
        }

        /// <summary>The follow name on a tame's own saved thing; nothing when it is not a held tame or nothing is said.</summary>
        internal static string FollowOf(global::ZDO zdo) =>
            zdo != null && zdo.GetBool(global::ZDOVars.s_tamed, false) ? zdo.GetString(global::ZDOVars.s_follow, string.Empty) : string.Empty;

        /// <summary>Whether the named monster is one of the wanted kinds, or one another game put from one of its own rules.</summary>
        internal static bool Follows(global::ZDO zdo) =>
            _watchedPrefab is { } watched && (watched(zdo.GetPrefab()) || zdo.GetString("alive_creature", string.Empty).Length > 0);

        internal static string Uid(global::ZDOID id) => Uid(id.UserID, id.ID);

        private static string TameFollows(string uid)
        {
            try
            {
                // The uid must parse as "user:id"; the follow name is read from the live record,
                // and a parse failure, a missing record or a throw all give an empty string.
                return TryId(uid, out var user, out var id)
                    ? FollowOf(global::ZDOMan.instance?.GetZDO(new global::ZDOID(user, id)))
                    : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        internal static void Peek(global::ZRpc rpc, global::ZPackage pkg)
        {
            if (!_on || pkg == null) return;
            try
            {
                // A package too short to hold the method hash at its offset cannot be a routed
                // damage message.
                if (pkg.Size() < MethodHashOffset + 4) return;
                long user;
                uint id;
                // The position is saved and restored in finally, so the caller still reads the
                // package from where it was however this look ends.
                var was = pkg.GetPos();
                try
                {
                    pkg.SetPos(MethodHashOffset);
                    // Any other method leaves before anything is unpacked, which keeps the cost on
                    // ordinary traffic to one read.
                    if (pkg.ReadInt() != _damageHash) return;
                    pkg.SetPos(TargetOffset);
                    user = pkg.ReadLong();
                    id = pkg.ReadUInt();
                }
                finally
                {
                    pkg.SetPos(was);
                }
                var kills = _kills;
                // A zero user and zero id together form the empty target, which names no creature.
                if (kills == null || _gateway == null || _watchedPrefab == null || _peerByRpc == null
                    || global::ZNet.instance == null || (user == 0 && id == 0)) return;
                // whatever prefab is asked of: any one another game's own rule also put
                var zdo = global::ZDOMan.instance?.GetZDO(new global::ZDOID(user, id));
                if (zdo == null || (!_watchedPrefab(zdo.GetPrefab()) && zdo.GetString("alive_creature", string.Empty).Length == 0)) return;
                var peer = _peerByRpc(global::ZNet.instance, rpc);
                if (peer == null) return;
                var tamesToo = _tames;
                // A peer without a character yet has no player to credit, so mine stays null.
                var mine = peer.m_characterID.IsNone() ? null : _gateway.PlatformIdOf(peer.m_uid);
                // With no player to credit and tames not counted, nobody could get credit for this
                // blow.
                if (!tamesToo && string.IsNullOrEmpty(mine)) return;
                var wrpc = new global::ZRoutedRpc.RoutedRPCData();
                // The full unpack runs on a copy of the bytes, so the original package's position
                // is untouched.
                wrpc.Deserialize(new global::ZPackage(pkg.GetArray()));
                // Checked again after the full unpack, because the fast read only looked at fixed
                // offsets.
                if (wrpc.m_methodHash != _damageHash) return;
                var hit = Read(wrpc.m_parameters);
                if (hit == null || hit.m_attacker.IsNone()) return;
                var uid = Uid(user, id);
                // Credit goes to the player only when the blow's attacker is that peer's own
                // character; any other attacker falls through to the tame lookup.
                if (!string.IsNullOrEmpty(mine) && hit.m_attacker.Equals(peer.m_characterID)) kills.Hit(uid, mine, playerOwned: true);
                else if (tamesToo)
                {
                    var follow = FollowOf(global::ZDOMan.instance?.GetZDO(hit.m_attacker));
                    // A tame's blow counts for the name it follows; an attacker with no record, or
                    // one that is not tamed, gives an empty name and counts for nobody.
                    if (follow.Length > 0) kills.TameHitBy(uid, follow);
                }
            }
            catch (Exception by)
            {
                // Only the first failure is logged; later ones are dropped until the next Use.
                if (_saidFailed) return;
                _saidFailed = true;
                _log?.Warning("ALIVE kills: could not read a blow as it crossed the server (said once): " + by.Message);
            }
        }

        internal static void Gone(string uid, long owner)
        {
            if (_kills == null || string.IsNullOrEmpty(uid)) return;
            var now = NetBridge.NowMs;
            // When the table is full, entries older than GoneKeepMs are pruned first. If every
            // entry is still fresh, the whole table is cleared, so the count never passes MaxGone.
            if (GoneOwners.Count >= MaxGone)
            {
                foreach (var key in GoneOwners.Where(g => now - g.Value.Kept > GoneKeepMs).Select(g => g.Key).ToList()) GoneOwners.Remove(key);
                if (GoneOwners.Count >= MaxGone) GoneOwners.Clear();
            }
            // A repeat for the same uid replaces the owner and restarts its keep time.
            GoneOwners[uid] = (owner, now);
        }

        /// <summary>
        /// True when the creature's owner maps to that platform id. The owner comes from the live
        /// record if it exists, otherwise from an owner kept by Gone within GoneKeepMs; an
        /// unparsable uid, an unknown creature, owner zero or any throw gives false.
        /// </summary>
        internal static bool RunsIt(string uid, string platformId)
        {
            try
            {
                var gateway = _gateway;
                if (gateway == null || string.IsNullOrEmpty(platformId) || !TryId(uid, out var user, out var id)) return false;
                long owner;
                // living is best: a creature is only ever owned by someone still logged in to the game it lives in
                var live = global::ZDOMan.instance?.GetZDO(new global::ZDOID(user, id));
                if (live != null) owner = live.GetOwner();
                else if (GoneOwners.TryGetValue(uid, out var kept) && NetBridge.NowMs - kept.Kept <= GoneKeepMs) owner = kept.Owner;
                else return false;
                return owner != 0 && string.Equals(gateway.PlatformIdOf(owner), platformId, StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool LayoutHolds()
        {
            // Packs a damage message with known values through the game's own serializer, then
            // checks that the target and method hash sit at the offsets Peek reads.
            var data = new global::ZRoutedRpc.RoutedRPCData
            {
                m_msgID = 1, m_senderPeerID = 2, m_targetPeerID = 3, m_targetZDO = new global::ZDOID(ProbeUser, ProbeId),
                m_methodHash = _damageHash, m_parameters = new global::ZPackage()
            };
            var packed = new global::ZPackage();
            data.Serialize(packed);
            var probe = new global::ZPackage(packed.GetArray());
            if (probe.Size() < MethodHashOffset + 4) return false;
            probe.SetPos(TargetOffset);
            if (probe.ReadLong() != ProbeUser || probe.ReadUInt() != ProbeId) return false;
            probe.SetPos(MethodHashOffset);
            return probe.ReadInt() == _damageHash;
        }

        private static bool BlowHolds(MethodInfo pack)
        {
            // Packs a blow with a known attacker through the game's RPC serializer and wraps it in
            // a routed message. It then unpacks that message the way Peek does and checks that the
            // attacker comes back equal.
            var asked = new global::ZDOID(ProbeUser, ProbeId);
            var hit = new global::HitData { m_attacker = asked };
            var args = new object[] { new object[] { hit }, new global::ZPackage() };
            // The package argument is by reference, so after Invoke the packed body is read back
            // from args[1].
            pack.Invoke(null, args);
            if (args[1] is not global::ZPackage body) return false;
            // Rewinds the freshly written body so it is read from its start when packed into the
            // routed message.
            body.SetPos(0);
            var data = new global::ZRoutedRpc.RoutedRPCData
            {
                m_msgID = 1, m_senderPeerID = 2, m_targetPeerID = 3, m_methodHash = _damageHash, m_parameters = body
            };
            var packed = new global::ZPackage();
            data.Serialize(packed);
            var wrpc = new global::ZRoutedRpc.RoutedRPCData();
            wrpc.Deserialize(new global::ZPackage(packed.GetArray()));
            var back = Read(wrpc.m_parameters);
            return back != null && back.m_attacker.Equals(asked);
        }

        private static global::HitData Read(global::ZPackage parameters)
        {
            var deserialize = _deserialize;
            if (parameters == null || deserialize == null) return null;
            var hit = new global::HitData();
            // HitData.Deserialize takes its package by reference through the argument array and
            // fills the hit in place.
            deserialize.Invoke(hit, new object[] { parameters });
            return hit;
        }

        private static string Uid(long user, uint id) => user.ToString(CultureInfo.InvariantCulture) + ":" + id.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Splits the "user:id" form that Uid writes, so "42:7" gives user 42 and id 7; null, a
        /// missing colon, a colon first, or either part not parsing gives false.
        /// </summary>
        internal static bool TryId(string uid, out long user, out uint id)
        {
            user = 0;
            id = 0;
            // Null becomes empty so IndexOf can run, and colon > 0 then requires a non-empty user
            // part.
            var colon = (uid ?? string.Empty).IndexOf(':');
            return colon > 0 && long.TryParse(uid.AsSpan(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out user) && uint.TryParse(uid.AsSpan(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
        }
    }
}
