/*
 * Lets the local player pay items into a till object known by its ZDO id. PayInto loads the till's
 * saved items into a temporary inventory and checks every item cost against the pack and the till
 * before changing anything. It then writes the till back to the ZDO, sends that ZDO at once, and
 * only afterwards takes the items from the pack. Items marked as granted are passed to the take
 * through Marked.
 */
using System;
using System.Collections.Generic;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Client
{
    // The till a player pays into: its data revision, how many of an item the player carries, and
    // the payment itself, which checks the whole bill against the pack and the till before anything
    // changes, writes the till's contents, then takes the items from the pack.
    internal sealed class GameTill : ITillSlot
    {
        public uint? RevisionOf(long tillUser, uint tillId)
        {
            var tillZDO = ZDOMan.instance?.GetZDO(new ZDOID(tillUser, tillId));
            // Null when the till's ZDO is not known locally.
            return tillZDO?.DataRevision;
        }

        public int Carried(string itemId)
        {
            try
            {
                var inventory = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory();
                var prefab = ObjectDB.instance == null || string.IsNullOrEmpty(itemId)
                    ? null : ObjectDB.instance.GetItemPrefab(itemId);
                var item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                // Any error, an empty id or an unknown item counts as zero carried.
                return inventory == null || item == null ? 0 : PackItems.Count(inventory, item.m_itemData.m_shared.m_name);
            }
            catch (Exception) { return 0; }
        }

        public bool PayInto(long tillUser, uint tillId, IReadOnlyList<ShopCost> items,
            out string detail, out IReadOnlyList<ShopCost> marked)
        {
            detail = string.Empty;
            marked = Array.Empty<ShopCost>();
            try
            {
                var player = Player.m_localPlayer;
                var pack = player == null ? null : player.GetInventory();
                var zdos = ZDOMan.instance;
                if (pack == null || zdos == null || ObjectDB.instance == null)
                {
                    detail = "not in the world";
                    return false;
                }
                var tillZDO = zdos.GetZDO(new ZDOID(tillUser, tillId));
                if (tillZDO == null)
                {
                    detail = "the till is not in view";
                    return false;
                }

                // load the till and try the whole bill against its rules before changing anything: a
                // bill the till cannot hold at all must leave the pack untouched, not half-charged
                var till = new Inventory("ALIVE till", null, 8, 4);
                var saved = tillZDO.GetString(ZDOVars.s_items, string.Empty);
                // An empty saved string leaves the till empty rather than loading.
                if (saved.Length > 0) till.Load(new ZPackage(saved));
                var adds = new List<(UnityEngine.GameObject Prefab, string Name, int Count)>();
                foreach (var cost in items)
                {
                    // Only costs of kind 1 with a positive amount are paid; other costs are
                    // skipped.
                    if (cost.Kind != 1 || cost.Amount <= 0) continue;
                    var prefab = ObjectDB.instance.GetItemPrefab(cost.Id);
                    var item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                    if (prefab == null || item == null)
                    {
                        detail = "this game has no item '" + cost.Id + "'";
                        return false;
                    }
                    // Amounts above int.MaxValue are capped there, so the cast cannot overflow.
                    var count = checked((int)Math.Min(int.MaxValue, cost.Amount));
                    // counted in the pack by the item's shared name
                    var name = item.m_itemData.m_shared.m_name;
                    if (PackItems.Count(pack, name) < count)
                    {
                        var kept = PackItems.KeptWords(pack, name, true);
                        PackItems.Say(kept);
                        detail = "not enough " + cost.Id + " in the pack" + (kept.Length > 0 ? " (" + kept + ")" : string.Empty);
                        return false;
                    }
                    // Each item's fit is tested against the till as loaded; the checks do not see
                    // what the earlier items in the bill will add.
                    if (!till.CanAddItem(prefab, count)) { detail = "the till is full"; return false; }
                    adds.Add((prefab, name, count));
                }
                // If a till add fails at this point, nothing has been saved yet, so neither the
                // till's ZDO nor the pack has changed.
                foreach (var add in adds)
                    if (!till.AddItem(add.Prefab, add.Count))
                    {
                        detail = "the till refused " + add.Count + " " + add.Prefab.name;
                        return false;
                    }
                var package = new ZPackage();
                till.Save(package);
                // The till is written before the pack is charged, so the till's contents are
                // already saved when the items are taken.
                tillZDO.Set(ZDOVars.s_items, package.GetBase64());
                // the till's ZDO is sent at once rather than with the next broadcast
                zdos.ForceSendZDO(tillZDO.m_uid);

                // then take the items from the pack
                var spent = new List<ShopCost>();
                var left = 0;
                foreach (var add in adds)
                {
                    // Marked is handed to Take as its item predicate. Whatever Take leaves behind
                    // is added to left instead of failing the payment.
                    var removed = PackItems.Take(pack, add.Name, add.Count, Marked, out var stayed);
                    left = checked(left + stayed);
                    if (removed > 0)
                        spent.Add(new ShopCost
                        {
                            Kind = 1,
                            Id = Utils.GetPrefabName(add.Prefab.name),
                            Amount = removed,
                        });
                    PackItems.Say(PackItems.KeptWords(pack, add.Name, false));
                }
                // Lists only what was actually removed, by prefab name, and leaves out items that
                // removed none.
                marked = spent;
                // On success the detail describes the session, the till's owner, the data revision
                // and the stack count, and notes any items that stayed.
                detail = "client " + ZDOMan.GetSessionID() + ", till owner " + tillZDO.GetOwner()
                    + ", data revision " + tillZDO.DataRevision + ", "
                    + till.GetAllItems().Count + " stack(s)"
                    + (left > 0 ? ", " + left + " item(s) stayed in the pack" : string.Empty);
                return true;
            }
            catch (Exception exception)
            {
                detail = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// True for items Add tagged with alive_granted.
        /// </summary>
        private static bool Marked(ItemDrop.ItemData item)
            => item.m_customData != null && item.m_customData.ContainsKey("alive_granted");
    }
}
