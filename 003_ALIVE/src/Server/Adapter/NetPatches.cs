/*
 * Harmony hooks on ZRoutedRpc that pass peer arrivals, peer departures and incoming routed
 * messages to NetBridge.Current, leaving the game's behaviour unchanged whenever no bridge exists.
 */
using HarmonyLib;

namespace ALIVE.Server.Adapter
{
    [HarmonyPatch]
    internal static class NetPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZRoutedRpc), "AddPeer")]
        private static void AddPeer(ZNetPeer peer)
        {
            NetBridge.Current?.OnPeerAdded(peer);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZRoutedRpc), "RemovePeer")]
        private static void RemovePeer(ZNetPeer peer)
        {
            NetBridge.Current?.OnPeerRemoved(peer);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        private static bool RoutedRpc(ZRpc rpc, ZPackage pkg)
        {
            // Every routed message reaches HitWatch first, even when no bridge exists.
            HitWatch.Peek(rpc, pkg);
            var bridge = NetBridge.Current;
            if (bridge == null)
                return true;
            try
            {
                // A false result makes Harmony skip the game's own handler, consuming the message.
                return bridge.OnRoutedRpc(rpc, pkg);
            }
            catch (System.Exception)
            {
                // A failure in ALIVE's handling leaves the message to the game.
                return true;
            }
        }
    }
}
