using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;

namespace ALIVE.Server.World;

/// <summary>The NPCs that have been put into the world: which content
/// each one is, where it is, which way it faces.
///
/// A placement's identity is its id. Removing one is a logical delete,
/// so who placed, moved or removed what stays in the store.</summary>
public sealed partial class NpcPlacements
{
    /// <summary>How much further than the talking range somebody may be
    /// standing and still talk.</summary>
    public const double Slack = 3.0;

    /// <summary>The talking range an NPC gets when its definition leaves
    /// it unset.</summary>
    public const double DefaultRange = 4.0;

    /// <summary>How far away an admin may stand and still place or move
    /// an NPC, measured from where they are standing.</summary>
    public const double ToolReach = 30.0;

    /// <summary>What is allowed beyond <see cref="ToolReach"/> before a
    /// placing spot is refused.</summary>
    public const double ToolSlack = 3.0;

    /// <summary>How far below the ground a placing spot may sit before
    /// it is refused.</summary>
    public const double BelowGround = 1.0;

    /// <summary>How far from the origin a placing spot may be; anything
    /// further away is outside the world.</summary>
    public const double WorldRadius = 10500.0;

    /// <summary>An optional check the host can supply for a spot; null
    /// where there is none.</summary>
    public Func<string, double, double, double, bool?>? InPlace { get; set; }

    /// <summary>The spots charted for an NPC kind, by its id, that count
    /// as places to talk to it from.</summary>
    public Func<string, IEnumerable<(double X, double Y, double Z)>>? Spots { get; set; }

    private readonly IAliveStore _store;
    private readonly ContentService _content;
    private readonly IAliveLog _log;
    private readonly IClock _clock;

    /// <summary>
    /// Read and written only through Interlocked, so another thread reading Generation never sees a
    /// torn 64-bit value.
    /// </summary>
    private long _generation;

    public NpcPlacements(IAliveStore store, ContentService content, IAliveLog log, IClock clock)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>What the server knows about where players are and the
    /// ground.</summary>
    public IWorldView? World { get; set; }

    /// <summary>Where a placement actually is now, for NPCs that move
    /// about; null keeps the recorded spot.</summary>
    public Func<NpcPlacementRecord, (double X, double Y, double Z)?>? Now { get; set; }

    /// <summary>Raised when the placements change, so the world view can
    /// go out.</summary>
    public event EventHandler? Changed;

    /// <summary>Rises every time the placements change.</summary>
    public long Generation => Interlocked.Read(ref _generation);

    /// <summary>Bumps the generation and tells the listeners.</summary>
    private void Changing()
    {
        // The generation is bumped before listeners run, so a handler reading Generation sees the
        // new value.
        Interlocked.Increment(ref _generation);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Every NPC the loaded pack offers, so the tool can raise a
    /// list of them; sorted by id.</summary>
    public IReadOnlyList<string> Placeable()
    {
        var result = _content.Current;
        if (result is null)
        {
            return Array.Empty<string>();
        }

        // Ordinal ordering keeps the list the same on every machine, whatever the culture.
        return result.Published.Values
            .Where(l => l.Definition is NpcDefinition)
            .Select(l => l.Definition.Envelope.Id.ToString())
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>True for an NPC whose content says it uses an object that
    /// is already built in the world, so it is never put down; the reason
    /// comes back with its name.</summary>
    private bool BuiltOnly(string npcId, out string refusal)
    {
        var npc = Npc(npcId);
        refusal = string.Empty;
        if (npc is null || !npc.UsePlacedObject)
        {
            return false;
        }

        refusal = $"“{npc.Envelope.DisplayName}” is something already built in the world, so ALIVE does not put it down: aim the ALIVE Admin Tool at what it is built as, right-click, and choose Places & locks, then Make it an object";
        return true;
    }

    /// <summary>The definition an id names, or null when there is none.</summary>
    public NpcDefinition? Npc(string npcId)
    {
        var result = _content.Current;
        if (result is null || !AliveId.TryParse(npcId, out var id, out _))
        {
            return null;
        }

        // An id that names content of another kind gives null, the same as an unknown id.
        return result.Published.TryGetValue(id, out var loaded) && loaded.Definition is NpcDefinition n ? n : null;
    }

    /// <summary>Puts one down where the admin is standing.</summary>
    public NpcPlacementRecord? PlaceAt(string npcId, string label, string admin, out string refusal)
    {
        refusal = string.Empty;
        if (Npc(npcId) is null)
        {
            refusal = "there is no NPC '" + npcId + "' in the loaded content";
            return null;
        }

        // This runs after the existence check because BuiltOnly returns false for an unknown id,
        // which would otherwise hide the "no NPC" refusal.
        if (BuiltOnly(npcId, out refusal))
        {
            return null;
        }

        if (World is null || !World.TryGetPlayer(admin, out var x, out var y, out var z, out var rotY))
        {
            refusal = "the server cannot see where you are standing yet";
            return null;
        }

        // Placed turned away from the admin who put it down.
        var record = _store.AddPlacement(new NewNpcPlacement
        {
            NpcId = npcId,
            Label = label ?? string.Empty,
            X = x,
            Y = y,
            Z = z,
            RotY = (rotY + 180.0) % 360.0,
            PlacedBy = admin,
            PlacedMs = NowMs(),
        });
        _log.Info($"ALIVE npcs: {admin} placed {npcId} (#{record.PlacementId}) at {Where(record)}.");
        Changing();
        return record;
    }

    /// <summary>Puts one down at a spot the admin aimed at with the placing
    /// tool, as long as <see cref="SpotAllowed"/> allows it.
    /// <paramref name="facing"/> is the yaw it is set down with.</summary>
    public NpcPlacementRecord? PlaceAtSpot(string npcId, string label, string admin, double x, double y, double z, double facing, out string refusal)
    {
        if (Npc(npcId) is null)
        {
            refusal = "there is no NPC '" + npcId + "' in the loaded content";
            return null;
        }

        if (BuiltOnly(npcId, out refusal))
        {
            return null;
        }

        // The content checks come first, so an unknown or built-only NPC is refused before the
        // spot is looked at.
        if (!SpotAllowed(admin, x, y, z, out refusal))
        {
            return null;
        }

        var record = _store.AddPlacement(new NewNpcPlacement
        {
            NpcId = npcId,
            Label = label ?? string.Empty,
            X = x,
            Y = y,
            Z = z,
            RotY = Turn(facing),
            PlacedBy = admin,
            PlacedMs = NowMs(),
        });
        _log.Info($"ALIVE npcs: {admin} placed {npcId} (#{record.PlacementId}) at {Where(record)} with the placing tool.");
        Changing();
        return record;
    }

    /// <summary>Moves one that is in the world to a spot, by the same rules
    /// a placing spot has to pass. <paramref name="before"/> is the placement
    /// as it was, or null when there is none.</summary>
    public NpcPlacementRecord? Move(long placementId, string admin, double x, double y, double z, double facing, out NpcPlacementRecord? before, out string refusal)
    {
        // A removed placement is still in the store but disabled, so it counts as absent. Before
        // is cleared so a caller never gets a removed record back.
        before = _store.Placement(placementId);
        if (before is null || !before.Enabled)
        {
            before = null;
            refusal = "no placement " + placementId.ToString(CultureInfo.InvariantCulture) + " in the world";
            return null;
        }

        if (!SpotAllowed(admin, x, y, z, out refusal))
        {
            return null;
        }

        // When the store refuses the move, the answer is the same refusal as for a missing
        // placement.
        if (!_store.MovePlacement(placementId, x, y, z, Turn(facing), NowMs()))
        {
            refusal = "no placement " + placementId.ToString(CultureInfo.InvariantCulture) + " in the world";
            return null;
        }

        // Read back after the move so the caller and the log get what the store now holds.
        var record = _store.Placement(placementId)!;
        _log.Info($"ALIVE npcs: {admin} moved {record.NpcId} (#{placementId}) from {Where(before)} to {Where(record)}.");
        Changing();
        return record;
    }

    /// <summary>The whole of the rules a placing spot has to pass: inside
    /// the world, within reach of the admin, and not under the ground.
    /// Somebody who could stand above a door must still not be able to
    /// put somebody under it, and must not be able to put one somewhere
    /// else in the world just by knowing the numbers.</summary>
    public bool SpotAllowed(string admin, double x, double y, double z, out string refusal)
    {
        refusal = string.Empty;
        // Finiteness is tested first because comparisons with NaN are false, so NaN would slip
        // past the radius test. The radius covers X and Z only, squared to skip a root: 10500
        // squared is 110,250,000.
        if (!Finite(x) || !Finite(y) || !Finite(z) || x * x + z * z > WorldRadius * WorldRadius)
        {
            refusal = "that spot is outside the world";
            return false;
        }

        if (World is null
            || !World.TryGetPlayer(admin, out var ax, out var ay, out var az, out _))
        {
            refusal = "the server cannot see where you are standing yet";
            return false;
        }

        var across = Math.Sqrt((x - ax) * (x - ax) + (z - az) * (z - az));
        // Height and horizontal distance are checked separately, so the reach is a cylinder. A
        // spot 33 m across and 33 m up still passes, though it is about 46.7 m away in a straight
        // line.
        if (Math.Abs(y - ay) > ToolReach + ToolSlack)
        {
            refusal = $"that spot is {(int)Math.Abs(y - ay)} m above or below you; the placing tool reaches {ToolReach.ToString(CultureInfo.InvariantCulture)} m";
            return false;
        }

        if (across > ToolReach + ToolSlack)
        {
            refusal = $"that spot is {(int)across} m from you; the placing tool reaches {ToolReach.ToString(CultureInfo.InvariantCulture)} m";
            return false;
        }

        // When the ground height cannot be read, this check is skipped and the spot passes. A spot
        // at most 1 m under the ground is also allowed.
        if (World.TryGroundHeight(x, z, out var floor) && y < floor - BelowGround)
        {
            refusal = "that spot is under the ground";
            return false;
        }

        return true;
    }

    /// <summary>The yaw brought into the range 0 to 360 degrees.</summary>
    private static double Turn(double degrees)
    {
        // The % operator keeps the sign of the dividend, so -90 gives -90 and the correction makes
        // it 270. For example, 720 gives 0.
        var turn = degrees % 360.0;
        return turn < 0.0 ? turn + 360.0 : turn;
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>Removes one. A logical delete: the record stays in the
    /// store.</summary>
    public NpcPlacementRecord? Remove(long placementId, string admin)
    {
        var record = _store.Placement(placementId);
        // The record is read before removing so the log and the caller get its NPC id. The record
        // returned is as it stood before the removal.
        if (record is null || !_store.RemovePlacement(placementId, NowMs()))
        {
            return null;
        }

        _log.Info($"ALIVE npcs: {admin} removed {record.NpcId} (#{placementId}).");
        Changing();
        return record;
    }

    /// <summary>True when the platform is standing close enough to talk,
    /// by the server's measure: near a placement of the kind, or near one
    /// of the spots charted for it.</summary>
    public bool InReach(string platformId, string npcId) =>
        PlacementInReach(platformId, npcId) is not null || SpotInReach(platformId, npcId);

    /// <summary>Whether somebody is standing within reach of one of the
    /// spots charted for the kind.</summary>
    private bool SpotInReach(string platformId, string npcId)
    {
        var spots = Spots;
        if (spots is null
            || World is null
            || !World.TryGetPlayer(platformId, out var x, out var y, out var z, out _))
        {
            return false;
        }

        // With no range authored, the reach is 4 + 3 = 7 m, compared squared against 49.
        var reach = Range(npcId) + Slack;
        foreach (var spot in spots(npcId))
        {
            var dx = spot.X - x;
            var dy = spot.Y - y;
            var dz = spot.Z - z;
            if (dx * dx + dy * dy + dz * dz <= reach * reach)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The placement of that kind nearest the player, when
    /// there is one close enough; null otherwise.</summary>
    public NpcPlacementRecord? PlacementInReach(string platformId, string npcId)
    {
        if (World is null
            || !World.TryGetPlayer(platformId, out var x, out var y, out var z, out _))
        {
            return null;
        }

        var reach = Range(npcId) + Slack;
        NpcPlacementRecord? nearest = null;
        var best = double.MaxValue;
        foreach (var placement in _store.Placements(false))
        {
            if (!string.Equals(placement.NpcId, npcId, StringComparison.Ordinal))
            {
                continue;
            }

            // A moving placement is measured where Now says it is. When Now is unset or returns
            // null, the recorded spot is used.
            var (ox, oy, oz) = Now?.Invoke(placement) ?? (placement.X, placement.Y, placement.Z);
            var dx = ox - x;
            var dy = oy - y;
            var dz = oz - z;
            var distance = dx * dx + dy * dy + dz * dz;
            // Squared distances are compared throughout. The strict "<" keeps the first of two
            // equally near placements.
            if (distance <= reach * reach && distance < best)
            {
                nearest = placement;
                best = distance;
            }
        }

        return nearest;
    }

    /// <summary>How far the player is from the nearest placement or charted
    /// spot of the kind, for a message rather than a decision:
    /// <see cref="InReach"/> is the only answer that may open the panel. Null
    /// when the player cannot be seen or there is nothing of the kind.</summary>
    public double? DistanceTo(string platformId, string npcId)
    {
        if (World is null
            || !World.TryGetPlayer(platformId, out var x, out var y, out var z, out _))
        {
            return null;
        }

        var best = double.MaxValue;
        foreach (var placement in _store.Placements(false))
        {
            if (!string.Equals(placement.NpcId, npcId, StringComparison.Ordinal))
            {
                continue;
            }

            var (ox, oy, oz) = Now?.Invoke(placement) ?? (placement.X, placement.Y, placement.Z);
            var dx = ox - x;
            var dy = oy - y;
            var dz = oz - z;
            best = Math.Min(best, dx * dx + dy * dy + dz * dz);
        }

        // Unlike InReach, this measures placements and spots regardless of range, so it can report
        // a distance well outside reach.
        foreach (var spot in Spots?.Invoke(npcId) ?? Array.Empty<(double, double, double)>())
        {
            var dx = spot.Item1 - x;
            var dy = spot.Item2 - y;
            var dz = spot.Item3 - z;
            best = Math.Min(best, dx * dx + dy * dy + dz * dz);
        }

        // The double.MaxValue starting value doubles as "nothing of the kind found". The square
        // root is taken once, at the end.
        return best == double.MaxValue ? null : Math.Sqrt(best);
    }

    /// <summary>The biome under somebody; null where the player cannot be
    /// seen.</summary>
    public string? BiomeOf(string platformId)
    {
        // The biome is looked up by X and Z only, so height does not matter.
        return World is not null
               && World.TryGetPlayer(platformId, out var x, out _, out var z, out _)
            ? World.BiomeAt(x, z)
            : null;
    }

    /// <summary>The range a given NPC kind is talked to at, in metres.</summary>
    public double Range(string npcId)
    {
        var npc = Npc(npcId);
        // A zero or negative authored range falls back to 4 m.
        return npc is not null && npc.Interaction.Range > 0.0
            ? npc.Interaction.Range
            : DefaultRange;
    }

    private static string Where(NpcPlacementRecord p) =>
        ((int)p.X).ToString(CultureInfo.InvariantCulture) + ", " +
        ((int)p.Y).ToString(CultureInfo.InvariantCulture) + ", " +
        ((int)p.Z).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Forcing UTC kind keeps DateTimeOffset from treating an unspecified time as local and
    /// shifting it by the machine's offset.
    /// </summary>
    private long NowMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
}
