using System;
using System.Collections.Generic;
using System.Linq;

namespace ALIVE.Server.Quests;

/// <summary>
/// How far each player has really walked.
///
/// Only the direct distance from one place a player was seen to the next is counted, in metres. Speed
/// is judged between places that were actually seen, not from the velocity the game reports, so it
/// does not matter whether the game says how fast anybody moved. A jump of more than 25 metres a
/// second is counted as none at all, so that teleporting in is not the same as walking. Five seconds
/// at most is counted between two sightings: paging the world back in puts somebody at its door
/// without having walked to it, and counting that as a long slow walk is exactly what teleporting to
/// it would be.
///
/// Each person's own walks are what a quest that asks for a walk is counting: one person leaving or
/// changing worlds does not take another's way home with them.
/// </summary>
public sealed class PlayerSteps
{
    /// <summary>Faster than this, between two places, and it was not a walk. About ninety kilometres an hour.</summary>
    public const double TeleportMetresPerSecond = 25.0;

    /// <summary>The longest time between two sightings that is counted.</summary>
    public const long MostGapMs = 5_000;

    /// <summary>How far back a player is considered to have been walking.</summary>
    public const long ActivityWindowMs = 60_000;

    /// <summary>How long the newest sample is shared with a quest that has not yet seen it.</summary>
    public const long SharedLookMs = 2_000;

    private readonly Dictionary<string, PlayerWalker> _walkers = new(StringComparer.Ordinal);
    private readonly List<PlayerStepsReader> _readers = new();

    public void Joined(string platformId, long nowMs)
    {
        if (string.IsNullOrEmpty(platformId)) return;
        // Rejoining clears every reader's record too, so a quest cannot carry a count across into
        // the new walker.
        Forget(platformId);
        _walkers[platformId] = new PlayerWalker { JoinedMs = nowMs };
    }

    public void Left(string platformId)
    {
        if (string.IsNullOrEmpty(platformId)) return;
        Forget(platformId);
    }

    /// <summary>
    /// Forgets where somebody was, but not that they are there: where a player changes worlds or
    /// dies, the first place seen afterwards counts no walk, so that changing worlds or dying does
    /// not count as the longest walk in either one. How far they have walked, and how long they have
    /// played, stand.
    /// </summary>
    public void Lost(string platformId)
    {
        if (string.IsNullOrEmpty(platformId)) return;
        // Only the last position goes. JoinedMs, Path and Looks stand.
        if (_walkers.TryGetValue(platformId, out var walker)) walker.Last = null;
    }

    /// <summary>When a player is first seen this run, or null if they have not been.</summary>
    public long? JoinedMs(string platformId)
    {
        // This is null both for an empty id and for a player never seen.
        return !string.IsNullOrEmpty(platformId) && _walkers.TryGetValue(platformId, out var walker) ? walker.JoinedMs : null;
    }

    /// <summary>Checks where somebody is, and how far they walked since they were last seen.</summary>
    public PlayerLook Look(string platformId, double x, double z, long nowMs)
    {
        if (platformId == null) throw new ArgumentNullException(nameof(platformId));
        return Sample(WalkerOf(platformId, nowMs), x, z, nowMs);
    }

    /// <summary>A quest of its own, reading each player's own walking since it last asked.</summary>
    public PlayerStepsReader NewReader()
    {
        var reader = new PlayerStepsReader(this);
        _readers.Add(reader);
        return reader;
    }

    private void Forget(string platformId)
    {
        _walkers.Remove(platformId);
        // Readers also compare walkers by reference, but clearing here stops their dictionaries
        // from growing with departed players.
        foreach (var reader in _readers) reader.Forget(platformId);
    }

    internal PlayerWalker WalkerOf(string platformId, long nowMs)
    {
        if (!_walkers.TryGetValue(platformId, out var walker))
        {
            // A player the server has no join of for - one it found online - is first met at their
            // first poll, which has walked nowhere. Their time played is how long they have been
            // seen for, and at zero it would count for nothing.
            walker = new PlayerWalker { JoinedMs = nowMs };
            // A walker made here is kept, so that player's later polls measure from this one.
            _walkers[platformId] = walker;
        }
        return walker;
    }

    internal static PlayerLook Sample(PlayerWalker walker, double x, double z, long nowMs)
    {
        double metres = 0.0;
        double speed = 0.0;
        var teleported = false;
        // The gap is held between 0 and MostGapMs. A 12-second silence counts as 5 seconds, so 150
        // m over it is 30 m/s, a teleport, and counts nothing.
        long gap = walker.Last.HasValue ? Math.Max(0, Math.Min(MostGapMs, nowMs - walker.LastMs)) : 0;
        // A first sighting, or a gap of zero or less (the same millisecond, or a clock going
        // back), counts no walk and no teleport.
        if (walker.Last.HasValue && gap > 0)
        {
            double dx = x - walker.Last.Value.X;
            double dz = z - walker.Last.Value.Z;
            double between = Math.Sqrt(dx * dx + dz * dz);
            // Example: 20 m over 1 000 ms is 20 m/s, which counts as 20 m walked.
            speed = between / (gap / 1000.0);
            if (speed > TeleportMetresPerSecond)
            {
                // A teleport counts no metres and no speed, but it is still reported as such.
                teleported = true;
                speed = 0.0;
            }
            else metres = between;
        }

        // The position is stored even after a teleport, so the next sighting measures from where
        // the player landed.
        walker.Last = (x, z);
        walker.LastMs = nowMs;
        walker.Path.Enqueue((nowMs, metres));
        walker.PathMetres += metres;
        // Samples older than ActivityWindowMs leave the queue, and their metres leave the running
        // sum with them.
        while (walker.Path.Count > 0 && nowMs - walker.Path.Peek().At > ActivityWindowMs)
        {
            walker.PathMetres -= walker.Path.Dequeue().Metres;
        }
        // Retained, so a quest that looks between polls sees the latest sample rather than
        // sampling again against an unchanged position and concluding nothing happened.
        walker.Looks++;
        // Repeated subtraction of doubles can drift a little below zero, so Moved is floored at 0.
        return walker.Newest = new PlayerLook(metres, teleported, speed, Math.Max(0.0, walker.PathMetres));
    }
}

/// <summary>
/// One player's own walking, kept independently of every quest that reads it - so that three quests
/// each taking their share do not split one walk in three, and each of them sees every poll whatever
/// that other one did.
/// </summary>
internal sealed class PlayerWalker
{
    internal long JoinedMs { get; set; }
    internal (double X, double Z)? Last { get; set; }
    internal long LastMs { get; set; }
    internal Queue<(long At, double Metres)> Path { get; } = new();
    internal double PathMetres { get; set; }
    /// <summary>
    /// This only ever goes up, so a reader's remembered count is behind it exactly when a sample is
    /// new to that reader.
    /// </summary>
    internal long Looks { get; set; }
    internal PlayerLook Newest { get; set; }
}

/// <summary>A player's own walking, since a particular quest last asked.</summary>
public sealed class PlayerStepsReader
{
    private readonly PlayerSteps _steps;
    private readonly Dictionary<string, (PlayerWalker Walker, long Looks)> _read = new(StringComparer.Ordinal);

    internal PlayerStepsReader(PlayerSteps steps) => _steps = steps;

    public PlayerLook Look(string platformId, double x, double z, long nowMs)
    {
        if (platformId == null) throw new ArgumentNullException(nameof(platformId));
        var walker = _steps.WalkerOf(platformId, nowMs);
        // -1 means this reader has never read this walker, including when the player rejoined and
        // got a new one.
        long seen = _read.TryGetValue(platformId, out var last) && ReferenceEquals(last.Walker, walker) ? last.Looks : -1;

        // A poll that comes within a moment of a sample this quest has not yet seen is given that
        // sample again rather than sampling once more, so that every quest sees the same poll.
        bool stood = walker.Looks > 0 && seen != walker.Looks && walker.Last.HasValue
            && nowMs >= walker.LastMs && nowMs - walker.LastMs < PlayerSteps.SharedLookMs;
        // A shared sample is handed back without touching the walker. Only a fresh sample moves
        // the position on.
        var look = stood ? walker.Newest : PlayerSteps.Sample(walker, x, z, nowMs);
        // This is recorded after sampling, so the reader's own new sample counts as seen.
        _read[platformId] = (walker, walker.Looks);
        return look;
    }

    internal void Forget(string platformId) => _read.Remove(platformId);
}

/// <summary>What checking where a player is found. For each quest that asked, not for each check.</summary>
public readonly struct PlayerLook
{
    internal PlayerLook(double metres, bool teleported, double speed, double moved)
    {
        Metres = metres;
        Teleported = teleported;
        Speed = speed;
        Moved = moved;
    }

    /// <summary>How far was walked since the last sighting, in metres.</summary>
    public double Metres { get; }

    /// <summary>Whether the move since the last sighting was a teleport, which is not a walk.</summary>
    public bool Teleported { get; }

    /// <summary>How fast they were moving over the last sighting, in metres per second.</summary>
    public double Speed { get; }

    /// <summary>How far the player has been moving over the last minute, in metres.</summary>
    public double Moved { get; }

    /// <summary>How far was walked since the last sighting, and whether it was a teleport.</summary>
    public void Deconstruct(out double metres, out bool teleported)
    {
        metres = Metres;
        teleported = Teleported;
    }
}
