using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Places;

/// <summary>
/// The places under protection, as the server's notes have it.
/// </summary>
public sealed class ProtectionView
{
    /// <summary>
    /// Each place is kept with its area, worked out once per Apply rather than on every lookup.
    /// </summary>
    private readonly List<(PlaceItem Item, PlaceArea Area)> _places = new();
    private readonly Dictionary<string, LockItem> _locks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ObjectItem> _objects = new(StringComparer.Ordinal);
    private List<SpotItem> _spots = new();

    public bool Known { get; private set; }

    /// <summary>Permission for this character is with the server's say-so.</summary>
    public bool Admin { get; private set; }

    public IReadOnlyList<PlaceItem> Places => _places.Select(p => p.Item).ToList();

    public IReadOnlyList<PlaceItem> PlacesAt(double x, double y, double z) =>
        _places.Where(p => p.Item2.Contains(x, y, z)).Select(p => p.Item).ToList();

    public IReadOnlyCollection<LockItem> Locks => _locks.Values;

    public IReadOnlyCollection<ObjectItem> Objects => _objects.Values;

    /// <summary>
    /// _spots is only ever replaced, never edited, so a list handed out here keeps its old contents
    /// after Apply or Clear.
    /// </summary>
    public IReadOnlyList<SpotItem> Spots => _spots;

    public SpotItem SpotOn(string uid) =>
        string.IsNullOrEmpty(uid) ? null : _spots.FirstOrDefault(s => string.Equals(s.Uid, uid, StringComparison.Ordinal));

    /// <summary>Raised by one each time it changes its mind.</summary>
    public int Version { get; private set; }

    /// <summary>What the places under protection bear on creature comings
    /// and goings, as each place's rules speak.</summary>
    public ushort CreatureRules { get; private set; }

    public void Apply(ProtectionState state)
    {
        if (state == null)
        {
            throw new ArgumentNullException(nameof(state));
        }

        _places.Clear();
        ushort creatures = 0;
        foreach (var item in state.Places)
        {
            _places.Add((item, item.Area()));
            // CreatureRules gathers bits 8 to 13 (16128 is 0x3F00) over all places; a bit clear
            // here lets NoSpawning and KeepsOut skip the scan.
            creatures |= (ushort)(item.Rules & 16128);
        }
        CreatureRules = creatures;

        _locks.Clear();
        foreach (var item in state.Locks)
        {
            // Locks without a uid are dropped; with a repeated uid the last wins.
            if (!string.IsNullOrEmpty(item.Uid))
            {
                _locks[item.Uid] = item;
            }
        }

        Admin = state.Admin;
        _spots = state.Spots.ToList();
        // Known turns true only after a full state; Version rises on every Apply, even an
        // unchanged one.
        Known = true;
        Version++;
    }

    /// <summary>What one place's objects hold, wholesale.</summary>
    public void ApplyObjects(ObjectsState state)
    {
        if (state == null)
        {
            throw new ArgumentNullException(nameof(state));
        }

        _objects.Clear();
        foreach (var item in state.Objects)
        {
            // Objects lacking a uid or an NpcId are dropped; a repeated uid keeps the last.
            if (!string.IsNullOrEmpty(item.Uid) && !string.IsNullOrEmpty(item.NpcId))
            {
                _objects[item.Uid] = item;
            }
        }
        Version++;
    }

    /// <summary>The object with one uid, if there is one.</summary>
    public ObjectItem ObjectOn(string uid) =>
        uid != null && _objects.TryGetValue(uid, out var o) ? o : null;

    /// <summary>Nothing is protected between one session and the next.</summary>
    public void Clear()
    {
        _places.Clear();
        _locks.Clear();
        _objects.Clear();
        _spots = new List<SpotItem>();
        CreatureRules = 0;
        Admin = false;
        Known = false;
        Version++;
    }

    /// <summary>The place in whose rules standing is written, if one bars
    /// this character there.</summary>
    public PlaceItem HeldBack(ushort rule, double x, double y, double z)
    {
        // An admin is never held back. The test is against Holds, not Rules, and the first place
        // in list order wins.
        if (Admin)
        {
            return null;
        }

        foreach (var (item, area) in _places)
        {
            if ((item.Holds & rule) != 0 && area.Contains(x, y, z))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>The place whose rules a protected creature is under, if
    /// one whose rules say so lies over the place.</summary>
    public PlaceItem Protects(ushort rule, double x, double y, double z)
    {
        // No admin exemption applies here; the first matching place in list order is returned.
        foreach (var (item, area) in _places)
        {
            if ((item.Rules & rule) != 0 && area.Contains(x, y, z))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>The place whose rules hold a spawning creature back, if
    /// one will not have it.</summary>
    public PlaceItem NoSpawning(CreatureKind kind, double x, double y, double z)
    {
        var rule = PlaceRules.Spawn(kind);
        return rule != 0 && (CreatureRules & rule) != 0 ? Protects(rule, x, y, z) : null;
    }

    /// <summary>Whether a place's rules forbid a creature to pass the goal
    /// where it stands, and the point one such a place points it toward.</summary>
    public bool KeepsOut(CreatureKind kind, double fx, double fy, double fz, double tx, double ty, double tz, out (double X, double Z) away)
    {
        away = (0, 0);
        var rule = PlaceRules.Enter(kind);
        if (rule == 0 || (CreatureRules & rule) == 0)
        {
            return false;
        }

        foreach (var (item, area) in _places)
        {
            // Only a crossing is barred: goal inside, start outside. A creature already inside
            // moves freely; away stays (0, 0) on false.
            if ((item.Rules & rule) != 0 && area.Contains(tx, ty, tz) && !area.Contains(fx, fy, fz))
            {
                away = area.Outward(fx, fz);
                return true;
            }
        }
        return false;
    }

    public bool TargetKeptAway(CreatureKind kind, double fx, double fy, double fz, double tx, double ty, double tz) =>
        KeepsOut(kind, fx, fy, fz, tx, ty, tz, out _);

    public LockItem LockOn(string uid) =>
        uid != null && _locks.TryGetValue(uid, out var locked) ? locked : null;

    public bool IsLocked(string uid) => LockOn(uid)?.Locked ?? false;

    /// <summary>Whether the door's latch opens to this character now.</summary>
    public LockAnswer TryOpen(string uid, Func<string, int> carried, out LockItem lockItem) =>
        TryOpen(uid, carried, out lockItem, null, null);

    /// <summary>The latch's answer to this step.</summary>
    public LockAnswer TryOpen(string uid, Func<string, int> carried, out LockItem lockItem, double? x, double? z)
    {
        lockItem = LockOn(uid);
        // Order matters: a missing lock, an unlocked one or an admin opens before any other test.
        if (lockItem == null || !lockItem.Locked || Admin)
        {
            return LockAnswer.Open;
        }

        // A closed kind-1 LetOut lock opens to someone inside it; x and z must both be given, so
        // the three-argument overload never takes this path.
        if (lockItem.Closed && lockItem.LetOut && lockItem.Kind == 1
            && x is double ox && z is double oz && lockItem.IsInside(ox, oz))
        {
            return LockAnswer.Open;
        }
        if (lockItem.Open)
        {
            // A key is demanded only in key mode 1 with a key item named; a null carried counts as
            // none held.
            if (lockItem.KeyMode != 1 || lockItem.KeyItem.Length == 0)
            {
                return LockAnswer.Open;
            }
            if ((carried?.Invoke(lockItem.KeyItem) ?? 0) < lockItem.KeyCount)
            {
                return LockAnswer.Shut;
            }
            return LockAnswer.Open;
        }
        // Handing over is offered only in key mode 2, when ready and with a key item named.
        return lockItem.KeyMode == 2 && lockItem.Ready && lockItem.KeyItem.Length > 0
            ? LockAnswer.HandOver
            : LockAnswer.Shut;
    }
}
