/*
 * Implements inventory and purse access to the local player's pack for counting, taking and
 * granting items. Items are looked up in ObjectDB by prefab id and then counted or taken by their
 * shared name, so every stack of one kind counts together. Fits checks free slots before a grant,
 * and Add then applies Pov grants through PovLink, skill grants as skill raises, and items as
 * marked stacks. Every method returns zero, false or a detail string when there is no local player
 * or no ObjectDB.
 */
using System;
using System.Collections.Generic;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Content.Mods;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;

namespace ALIVE.Client
{
    // The local player's pack: items are counted and taken by the shared name every stack of a
    // kind carries, a grant is checked for room first, and granted items are added stack by stack
    // and marked as granted. Skill and Pov grants go to the player rather than into the pack.
    internal sealed class GameInventory : IInventoryPort, IPurse
    {
        public int Count(string itemId)
        {
            var inventory = Player.m_localPlayer?.GetInventory();
            // counted by the shared name every stack of the kind carries
            var shared = SharedName(itemId);
            // No player, or an id ObjectDB does not know, counts as zero.
            return inventory == null || shared == null ? 0 : PackItems.Count(inventory, shared);
        }

        public bool Remove(string itemId, int count, out string detail)
        {
            detail = string.Empty;
            var inventory = Player.m_localPlayer?.GetInventory();
            var shared = SharedName(itemId);
            if (inventory == null || shared == null)
            {
                detail = inventory == null ? "no inventory" : "this game has no item '" + itemId + "'";
                return false;
            }
            var held = PackItems.Count(inventory, shared);
            // When too few are held, the pack's kept-items message is shown and nothing is taken.
            if (held < count)
            {
                detail = "only " + held + " in the pack";
                PackItems.Say(PackItems.KeptWords(inventory, shared, true));
                return false;
            }
            // The predicate always answers false. Stayed is the number Take could not remove.
            PackItems.Take(inventory, shared, count, _ => false, out var stayed);
            // A partial take is a failure: with 10 asked and 3 staying, the detail reads "the pack
            // gave up 7 of 10".
            if (stayed == 0) return true;
            detail = "the pack gave up " + (count - stayed) + " of " + count;
            return false;
        }

        // The item's shared name, or null when this game has no such item.
        private static string SharedName(string itemId)
        {
            var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(itemId);
            // Returns null when the prefab has no ItemDrop, and callers treat that the same as an
            // unknown item.
            if (prefab != null && prefab.GetComponent<ItemDrop>() is { } item) return item.m_itemData.m_shared.m_name;
            return null;
        }
        public bool Fits(IReadOnlyList<GrantItemView> items)
        {
            var inventory = Player.m_localPlayer?.GetInventory();
            if (inventory == null || ObjectDB.instance == null) return false;
            var needed = 0;
            foreach (var grant in items)
            {
                // grants that are not items take no room in the pack
                if (GrantPrefixes.IsNotItem(grant.ItemId)) continue;
                var prefab = ObjectDB.instance.GetItemPrefab(grant.ItemId);
                var item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                // One unknown item makes the whole grant not fit.
                if (item == null) return false;
                var stack = Math.Max(1, item.m_itemData.m_shared.m_maxStackSize);
                // Each item needs whole stacks: 120 with a stack size of 50 gives (120+49)/50 = 3
                // slots. A stack size of 0 counts as 1, and an overflowing sum throws.
                needed = checked(needed + (grant.Qty + stack - 1) / stack);
            }
            // Only fully empty slots are counted; room left in partly filled stacks is not.
            return inventory.GetEmptySlots() >= needed;
        }

        public bool Add(IReadOnlyList<GrantItemView> items, out string detail)
        {
            detail = string.Empty;
            var inventory = Player.m_localPlayer?.GetInventory();
            if (inventory == null || ObjectDB.instance == null)
            {
                detail = "no inventory";
                return false;
            }
            // Every Pov grant is checked before anything is given, so a refusable Pov grant fails
            // with nothing applied.
            foreach (var grant in items)
                if (GrantPrefixes.IsPov(grant.ItemId) && !PovLink.CanGrant(grant.ItemId, out detail))
                    return false;
            // In this loop a failure returns at once, and any grants already made stay with the
            // player.
            foreach (var grant in items)
            {
                if (GrantPrefixes.IsPov(grant.ItemId))
                {
                    if (!PovLink.Grant(grant.ItemId, grant.Qty, out detail)) return false;
                    continue;
                }
                if (GrantPrefixes.IsSkill(grant.ItemId))
                {
                    var skillName = grant.ItemId.Substring("@skill:".Length);
                    // The text after the prefix must name a skill in the enum, and the enum's zero
                    // value is refused.
                    if (!Enum.TryParse(skillName, out Skills.SkillType skill) || skill == 0)
                    {
                        detail = "this game has no skill '" + skillName + "'";
                        return false;
                    }
                    Player.m_localPlayer.RaiseSkill(skill, grant.Qty);
                    continue;
                }
                var prefab = ObjectDB.instance.GetItemPrefab(grant.ItemId);
                var item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (prefab == null || item == null)
                {
                    detail = "this game has no item '" + grant.ItemId + "'";
                    return false;
                }
                var stack = Math.Max(1, item.m_itemData.m_shared.m_maxStackSize);
                var left = grant.Qty;
                // Adds the quantity in stack-sized pieces: 120 with stacks of 50 becomes 50, 50
                // and 20.
                while (left > 0)
                {
                    var quantity = Math.Min(stack, left);
                    var data = item.m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    data.m_stack = quantity;
                    // A quality below 1 becomes 1.
                    data.m_quality = Math.Max(1, (int)grant.Quality);
                    data.m_variant = grant.Variant;
                    data.m_worldLevel = Game.m_worldLevel;
                    data.m_durability = data.GetMaxDurability();
                    // A fresh dictionary holds the clone's entries plus alive_granted;
                    // GameTill.Marked recognises granted items by that key.
                    data.m_customData = new Dictionary<string, string>(
                        data.m_customData ?? new Dictionary<string, string>())
                        { ["alive_granted"] = "1" };
                    if (!inventory.AddItem(data))
                    {
                        detail = "the inventory refused " + grant.Qty + " " + grant.ItemId + " part-way through";
                        return false;
                    }
                    left -= quantity;
                }
            }
            return true;
        }

        // A readable name for a grant: a skill's experience, a Pov grant's words, or the item's
        // localized name; the id itself when no name can be had.
        public string NameOf(string itemId)
        {
            // Example: "@skill:Swords" gives "Swords experience".
            if (GrantPrefixes.IsSkill(itemId)) return itemId.Substring("@skill:".Length) + " experience";
            // Drops the first two characters of the text PovXp gives for a quantity of one.
            if (GrantPrefixes.IsPov(itemId)) return PovXp.Words(itemId, 1).Substring(2);
            try
            {
                var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(itemId);
                if (prefab == null || prefab.GetComponent<ItemDrop>() is not { } key) return itemId;
                var name = key.m_itemData.m_shared.m_name;
                return Localization.instance != null ? Localization.instance.Localize(name) : name;
            }
            catch (Exception) { return itemId; }
        }
    }
}
