using System;
using ALIVE.Core.Protocol.Messages;
using HarmonyLib;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// The ALIVE admin tool: an item in the player's pack that only the server's admins may
    /// equip. Equipped, its right-click chooses an NPC, creature or spawner.
    /// </summary>
    internal static class NpcHammer
    {
        internal const string Name = "ALIVE Admin Tool";
        internal const string NotYours = "Only admins on this server's admin list can use the ALIVE Admin Tool.";

        /// <summary>
        /// Whether an item is the tool: matched by its drop prefab or by its shared name;
        /// the game's own hammer never matches.
        /// </summary>
        internal static bool Is(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            // Either match is enough; the shared name also catches a copy whose drop prefab is not
            // set.
            if (item.m_dropPrefab != null && string.Equals(item.m_dropPrefab.name, "ALIVE_NpcHammer", StringComparison.Ordinal)) return true;
            return item.m_shared != null && string.Equals(item.m_shared.m_name, Name, StringComparison.Ordinal);
        }

        /// <summary>The tool, if the local player has it equipped.</summary>
        internal static ItemDrop.ItemData Held()
        {
            var player = Player.m_localPlayer;
            if (player == null) return null;
            foreach (var it in player.GetInventory().GetAllItems())
            {
                // An unequipped copy in the pack is not "held".
                if (it.m_equipped && Is(it)) return it;
            }
            return null;
        }

        /// <summary>Puts the tool into the player's pack; the caller reports the outcome.</summary>
        internal static string Give()
        {
            var player = Player.m_localPlayer;
            if (player == null) return "You are not in the world.";
            var inventory = player.GetInventory();
            foreach (var it in inventory.GetAllItems())
            {
                // Any copy, worn or not, blocks a second one.
                if (Is(it)) return "You already have the ALIVE Admin Tool.";
            }
            // ObjectDB is absent before the world loads.
            var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("ALIVE_NpcHammer");
            if (prefab == null) return "The ALIVE Admin Tool is not available in this game session; see the log.";
            // One at a time, and never a second while one is in the pack.
            if (!inventory.AddItem(prefab, 1)) return "Your pack is full.";
            return "The ALIVE Admin Tool is in your pack. Equip it, then right-click to choose an NPC, creature or spawner.";
        }
    }

    /// <summary>
    /// Keeps the admin tool to admins, and keeps the local player from attacking while the
    /// placer holds the mouse.
    /// </summary>
    [HarmonyPatch]
    internal static class PlacerPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static bool EquipItem(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Other items, and characters other than the local player, equip as usual.
            if (!NpcHammer.Is(item) || !ReferenceEquals(__instance, Player.m_localPlayer)) return true;
            // The server is the authority: the tool is equipped only once it has said this
            // player is an admin.
            if (ClientHost.Current?.IsSuperAdmin == true) return true;
            // Skipping the game's method and returning false reports the equip as refused.
            __result = false;
            // A failure to show the message does not undo the refusal.
            try { Player.m_localPlayer.Message(MessageHud.MessageType.Center, NpcHammer.NotYours); } catch (Exception) { }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static bool StartAttack(Humanoid __instance, ref bool __result)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return true;
            // When the host is missing or says no, attacks go ahead.
            if (ClientHost.Current?.PlacerHoldsTheMouse != true) return true;
            __result = false; // no attack while the placer holds the mouse
            return false;
        }
    }
}
