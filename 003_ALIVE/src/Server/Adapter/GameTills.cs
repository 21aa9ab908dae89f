/*
 * Reads and edits a till's contents straight from the server's copy of the object that holds it,
 * without keeping any inventory in memory. TillOf turns a placement id into a TillRef naming that
 * object. Contents, Describe and Take each rebuild a temporary inventory from the object's saved
 * items string through Load. Take writes the changed inventory back to the same string and pushes
 * the object out. Revision reads the object's data revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Server.Tills;
using ALIVE.Server.World;

namespace ALIVE.Server.Adapter;

/// <summary>
/// A till, read through the server's copy of the object that holds it.
/// </summary>
internal sealed class GameTills : ITillPort
{
    private readonly NpcSpawner _spawner;
    private readonly IAliveLog _log;

    internal GameTills(NpcSpawner spawner, IAliveLog log)
    {
        _spawner = spawner;
        _log = log;
    }

    /// <summary>
    /// These three are set after construction. While one is null, TillOf returns null for tills of
    /// that kind.
    /// </summary>
    internal AliveCreatures Altars { get; set; }

    internal LockTills Locks { get; set; }

    internal BoardTills Boards { get; set; }

    public TillRef TillOf(long placementId)
    {
        // Precedence is board, then lock, then a negative id as an altar, and only then the
        // spawner. For example, -5 with no board or lock asks Altars for 5; the checked negation
        // throws on long.MinValue.
        var board = PlaceService.BoardOfTill(placementId);
        var chest = PlaceService.LockOfTill(placementId);

        var zdo = board > 0
            ? Boards?.TillOf(board)
            : chest > 0
                ? Locks?.TillOf(chest)
                : placementId < 0
                    ? Altars?.TillOf(checked(0 - placementId))
                    : _spawner.TillOf(placementId);
        return zdo == null ? null : new TillRef(zdo.Value.UserID, zdo.Value.ID);
    }

    public IReadOnlyDictionary<string, int> Contents(TillRef till)
    {
        // Null means the till could not be read, which differs from an empty dictionary for an
        // empty till.
        var inventory = Load(till, out _);
        if (inventory == null)
        {
            return null;
        }

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in inventory.GetAllItems())
        {
            var prefab = PrefabOf(item);
            // Stacks with no resolvable prefab are left out, and stacks of one prefab add up: 20
            // and 30 of the same item give 50.
            if (prefab.Length > 0)
            {
                counts[prefab] = (counts.TryGetValue(prefab, out var have) ? have : 0) + item.m_stack;
            }
        }

        return counts;
    }

    public uint Revision(TillRef till)
    {
        if (till == null)
        {
            return 0;
        }

        // Gives 0 when there is no till or the server no longer holds the object.
        var zdo = ZDOMan.instance?.GetZDO(new ZDOID(till.User, till.Id));
        return zdo?.DataRevision ?? 0;
    }

    public string Describe(TillRef till)
    {
        if (till == null)
        {
            return "No till.";
        }

        var zdo = ZDOMan.instance?.GetZDO(new ZDOID(till.User, till.Id));
        if (zdo == null)
        {
            return "The server holds no object " + till + ".";
        }

        var data = zdo.GetString(ZDOVars.s_items, string.Empty);
        var report = new List<string>
        {
            "object " + till + " prefab " + zdo.GetPrefab(),
            "owner " + zdo.GetOwner() + (zdo.GetOwner() == ZNet.GetUID() ? " (the server)" : string.Empty),
            "owner revision " + zdo.OwnerRevision,
            "data revision " + zdo.DataRevision,
            "saved items " + data.Length + " chars",
        };
        var inventory = Load(till, out _);
        if (inventory != null)
        {
            foreach (var item in inventory.GetAllItems())
            {
                report.Add(item.m_shared.m_name + " x" + item.m_stack + " at " + item.m_gridPos.x + "," + item.m_gridPos.y + " prefab " + (item.m_dropPrefab == null ? "(none)" : item.m_dropPrefab.name) + " -> " + PrefabOf(item));
            }
        }

        return "Till: " + string.Join("; ", report) + ".";
    }

    // Which ledger entry an item is: its drop prefab, or, where that was
    // lost, the registered item that carries the same name.
    private static string PrefabOf(ItemDrop.ItemData item)
    {
        // The drop prefab's name is passed through Utils.GetPrefabName before it is used as the
        // ledger key.
        if (item.m_dropPrefab != null)
        {
            return Utils.GetPrefabName(item.m_dropPrefab.name);
        }

        var objects = ObjectDB.instance;
        if (objects == null)
        {
            return string.Empty;
        }

        // The first registered item whose shared name equals this one wins, so items sharing a
        // name token resolve to the earliest in ObjectDB.
        foreach (var prefab in objects.m_items)
        {
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return prefab.name;
            }
        }

        return string.Empty;
    }

    public bool Take(TillRef till, IReadOnlyDictionary<string, int> items)
    {
        if (till == null || items == null)
        {
            return false;
        }

        var inventory = Load(till, out var zdo);
        if (inventory == null || zdo == null)
        {
            return false;
        }

        // Every request is checked before anything is removed, so a shortfall leaves the till
        // untouched. Wanting 5 with stacks of 3 and 1 returns false here.
        var all = inventory.GetAllItems();
        foreach (var want in items)
        {
            var have = all.Where(i => PrefabOf(i) == want.Key).Sum(i => i.m_stack);
            if (have < want.Value)
            {
                return false;
            }
        }

        foreach (var want in items)
        {
            var left = want.Value;
            // ToList copies the matches because RemoveItem changes the inventory while it is
            // walked. Wanting 25 from stacks of 20 and 10 takes 20, then 5.
            foreach (var item in all.Where(i => PrefabOf(i) == want.Key).ToList())
            {
                if (left <= 0)
                {
                    break;
                }

                var take = Math.Min(left, item.m_stack);
                inventory.RemoveItem(item, take);
                left -= take;
            }
        }

        // Every item left gets its drop prefab back before the till is saved.
        foreach (var item in inventory.GetAllItems())
        {
            // Puts back a drop prefab found by name, so after saving, PrefabOf can match the item
            // by prefab instead of scanning by name.
            if (item.m_dropPrefab == null)
            {
                item.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(PrefabOf(item));
            }
        }

        var package = new ZPackage();
        inventory.Save(package);
        // Writes to the same key Load reads, and ForceSendZDO sends the changed object out at
        // once.
        zdo.Set(ZDOVars.s_items, package.GetBase64());
        ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
        return true;
    }

    private Inventory Load(TillRef till, out ZDO zdo)
    {
        zdo = null;
        if (till == null)
        {
            return null;
        }

        try
        {
            zdo = ZDOMan.instance?.GetZDO(new ZDOID(till.User, till.Id));
            if (zdo == null)
            {
                return null;
            }

            // A new 8 by 4 inventory is built on every call; an empty saved string leaves it
            // empty.
            var inventory = new Inventory("ALIVE till", null, 8, 4);
            var data = zdo.GetString(ZDOVars.s_items, string.Empty);
            if (data.Length > 0)
            {
                inventory.Load(new ZPackage(data));
            }

            return inventory;
        }
        catch (Exception exception)
        {
            // On failure zdo is cleared as well, so Take reports false instead of writing.
            _log.Warning("ALIVE tills: could not read till " + till + ": " + exception.Message);
            zdo = null;
            return null;
        }
    }
}
