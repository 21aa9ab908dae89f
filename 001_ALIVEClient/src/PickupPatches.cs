/*
 * Reports the local player's successful pickups to the server. The prefix runs before
 * Humanoid.Pickup and reads the object's ZDO id, its prefab name and its stack count into a Seen.
 * Harmony passes that Seen to the postfix through __state, and the postfix reports it only when
 * the pickup returned true. StackOf reads the stack through a call to ItemDrop.LoadFromZDO, found
 * by reflection, into a blank ItemData. When that is not possible, it falls back to the item's own
 * stack.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// Tells the server about the local player's pickups: which object, its prefab and how many
    /// it held.
    /// </summary>
    [HarmonyPatch]
    internal static class PickupPatches
    {
        /// <summary>
        /// The method is looked up once; if it is not found, it stays null and every later pickup
        /// uses the fallback.
        /// </summary>
        private static MethodInfo _loadFromZdo;
        private static bool _looked;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        private static void Before(Humanoid __instance, object[] __args, out Seen __state)
        {
            // A null state means the postfix reports nothing.
            __state = null;
            try
            {
                // Only the local player is reported, and the picked object is the first argument.
                if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer) || __args == null || __args.Length == 0) return;
                var go = __args[0] as GameObject;
                if (go == null) return;
                var item = go.GetComponent<ItemDrop>();
                var view = go.GetComponent<ZNetView>();
                var zdo = view == null ? null : view.GetZDO();
                // Objects without an ItemDrop or a ZDO are not reported.
                if (item == null || zdo == null) return;
                var own = item.m_itemData;
                // Without a drop prefab, the object's name is used cut at its first "(", so
                // "Wood(Clone)" becomes "Wood".
                var prefab = own?.m_dropPrefab != null ? own.m_dropPrefab.name : PrefabName(go.name);
                // Read before the game's pickup runs, so the id and the stack describe the object
                // as it lay.
                __state = new Seen(zdo.m_uid.ToString(), prefab, StackOf(zdo, own));
            }
            catch (Exception) { __state = null; }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        private static void After(bool __result, Seen __state)
        {
            if (!__result || __state == null) return;
            ClientHost.Current?.PickedUp(__state.Uid, __state.Prefab, __state.Stack);
        }

        private static int StackOf(ZDO zdo, ItemDrop.ItemData own)
        {
            // The fallback is never below one: a null item or a stack of 0 gives 1.
            int stack = Math.Max(1, own?.m_stack ?? 1);
            try
            {
                if (!_looked)
                {
                    _looked = true;
                    _loadFromZdo = AccessTools.Method(typeof(ItemDrop), "LoadFromZDO", new[] { typeof(ItemDrop.ItemData), typeof(ZDO), typeof(int) });
                }
                if (_loadFromZdo == null) return stack;
                // The stack starts at 0, so a load that sets nothing is detected, and the fallback
                // is returned instead.
                var data = new ItemDrop.ItemData { m_stack = 0 };
                _loadFromZdo.Invoke(null, new object[] { data, zdo, -1 });
                return data.m_stack > 0 ? data.m_stack : stack;
            }
            catch (Exception) { return stack; }
        }

        private static string PrefabName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            int end = name.IndexOf('(');
            return (end >= 0 ? name.Substring(0, end) : name).Trim();
        }

        /// <summary>
        /// An unchangeable carrier of one pickup's details from the prefix to the postfix.
        /// </summary>
        internal sealed class Seen
        {
            internal Seen(string uid, string prefab, int stack)
            {
                Uid = uid;
                Prefab = prefab;
                Stack = stack;
            }

            internal string Uid { get; }

            internal string Prefab { get; }

            internal int Stack { get; }
        }
    }
}
