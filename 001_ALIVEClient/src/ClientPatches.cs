using System;
using HarmonyLib;

namespace ALIVE.Client;

/// <summary>
/// The client's entry into Valheim's RPC machine: a postfix on ZRoutedRpc.AddPeer, a prefix on
/// RemovePeer, a postfix on the network update and one prefix on the routed dispatch (our reply
/// messages arrive through it). Each touches the running client host and nothing else: with no
/// host running they are all no-ops and the game's own handling is exactly as it always was.
/// </summary>
[HarmonyPatch]
internal static class ClientPatches
{
    [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.AddPeer))]
    [HarmonyPostfix]
    private static void AddPeer(ZNetPeer peer)
    {
        ClientHost? client = ClientHost.Current;
        // Joining is marked Ok only after OnPeerAdded returns. A throw from either call is
        // reported as Failed instead of escaping into the game's AddPeer.
        try { client?.OnPeerAdded(peer); client?.Joining.Ok(); }
        catch (Exception exception) { client?.Joining.Failed(exception); }
    }

    [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RemovePeer))]
    [HarmonyPrefix]
    private static void RemovePeer(ZNetPeer peer)
    {
        ClientHost? client = ClientHost.Current;
        try
        {
            client?.OnPeerRemoved(peer);
            client?.Leaving.Ok();
        }
        catch (Exception exception)
        {
            client?.Leaving.Failed(exception);
        }
        finally
        {
            // This sits in finally so that losing the server peer reaches LeftServer even when the
            // removal handling throws.
            if (peer is not null && peer.m_server) client?.LeftServer();
        }
    }

    /// <summary>Once per network frame the client host gets its tick.</summary>
    [HarmonyPatch(typeof(ZNet), "Update")]
    [HarmonyPostfix]
    private static void NetUpdate() => ClientHost.Current?.Update();

    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    [HarmonyPrefix]
    private static bool RoutedRpc(ZRpc rpc, ZPackage pkg)
    {
        ClientHost? client = ClientHost.Current;
        // Returning true lets the game's own RPC_RoutedRPC run. A false from OnRoutedRpc makes
        // Harmony skip it.
        if (client is null) return true;
        try { return client.OnRoutedRpc(rpc, pkg); }
        catch (Exception) { return true; } // never let our hook break the game's RPC intake
    }
}
