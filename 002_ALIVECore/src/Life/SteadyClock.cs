using System;

namespace ALIVE.Core.Life;

/// <summary>
/// Says whether this machine's world clock is believable enough to put an NPC where
/// a plan says it should be.
///
/// The caller samples the world clock now and then with its own real time; the clock
/// is steady once the world time has moved at a believable pace, with an unchanged
/// day length, for <see cref="SteadyFor"/> seconds. <see cref="Hour"/> is only given
/// while steady; <see cref="KnownHour"/> keeps the last steady hour, and
/// <see cref="Sweeps"/> counts how often steadiness was lost.
/// </summary>
public sealed class SteadyClock
{
    /// <summary>
    /// The fastest pace, in world seconds per real second, at which the world clock
    /// still counts as steady.
    /// </summary>
    public const double FastestPace = 4;

    /// <summary>How long, in real seconds, the pace must stay believable before the clock counts as steady.</summary>
    public const double SteadyFor   = 1;

    /// <summary>Samples closer together than this, in real seconds, are ignored.</summary>
    public const double SampleEvery = 0.25;

    /// <summary>
    /// NaN means no sample has been taken yet.
    /// </summary>
    private double _world = double.NaN;
    private long _dayLength;
    private double _lastAt;
    private double _steadySince;
    private bool _wasSteady;
    private double _lastSteadyHour = double.NaN;

    /// <summary>Whether the last sample showed the clock running steady, as of the last <see cref="See"/>.</summary>
    public bool Steady { get; private set; }

    /// <summary>The hour of the day — see <see cref="DayFraction"/> — or null when the clock is not steady.</summary>
    public double? Hour => Steady ? DayFraction(_world, _dayLength) * 24 : (double?)null;
    /// <summary>The hour while steady; otherwise the last hour seen while steady, or null if the clock never was.</summary>
    public double? KnownHour => Steady ? Hour : (double.IsNaN(_lastSteadyHour) ? (double?)null : _lastSteadyHour);

    /// <summary>How many times the clock went from steady to not steady.</summary>
    public int Sweeps { get; private set; }

    /// <summary>
    /// What a world clock at <paramref name="worldSeconds"/> says of the day: the
    /// middle of the day (0.15 to 0.85 of it) maps to 0.25 to 0.75, the rest of the
    /// night to either side; 0.5 when there is no usable clock.
    /// </summary>
    public static double DayFraction(double worldSeconds, long dayLengthSec)
    {
        // With no usable clock the fraction is 0.5, which is hour 12.
        if (dayLengthSec <= 0 || double.IsNaN(worldSeconds) || double.IsInfinity(worldSeconds)) return 0.5;
        // checked makes a huge day length throw OverflowException instead of wrapping.
        long worldMs = checked(dayLengthSec * 1000);
        // A negative world time leaves a negative remainder, which the next line lifts into [0,
        // 1). For example, a 1200 s day at 1500 s gives 0.25, which maps to 0.25 + 0.1/0.7·0.5 ≈
        // 0.321, about hour 7.7.
        float fraction = (float)(((worldSeconds * 1000) % worldMs) / 1000) / dayLengthSec;
        if (fraction < 0) fraction++;
        fraction = Math.Min(1, Math.Max(0, fraction));

        if (fraction >= 0.15f && fraction <= 0.85f)
            return 0.25f + (fraction - 0.15f) / 0.7f * 0.5f;   // daytime
        // Night examples: 0.1 maps to about 0.167, and 0.9 maps to 0.75 + 0.05/0.15·0.25 ≈ 0.833.
        return fraction < 0.5f
            ? fraction / 0.15f * 0.25f                        // before morning
            : 0.75f + (fraction - 0.85f) / 0.15f * 0.25f;     // after evening
    }

    /// <summary>
    /// Record one sample and say whether <see cref="Steady"/> changed.
    /// </summary>
    public bool See(double worldSeconds, long dayLengthSec, double now)
    {
        // A clock that reports nothing usable is not a sample.
        if (double.IsNaN(worldSeconds) || double.IsInfinity(worldSeconds) || dayLengthSec <= 0) return false;
        // The first sample only sets the baseline, so the clock is steady at the earliest
        // SteadyFor after it.
        if (double.IsNaN(_world)) { _world = worldSeconds; _dayLength = dayLengthSec; _lastAt = now; _steadySince = now; return false; }
        double span = now - _lastAt;
        // A sample this close is dropped entirely and does not move the baseline either.
        if (span < SampleEvery) return false;

        // World time moving 2 s in 0.5 s real time is a pace of 4, still steady. Slight backward
        // steps, down to -0.5, are tolerated.
        double pace = (worldSeconds - _world) / span;
        // Too fast, backward or a different day length: start counting again from here.
        if (pace > FastestPace || pace < -0.5 || dayLengthSec != _dayLength) _steadySince = now;
        _world = worldSeconds; _dayLength = dayLengthSec; _lastAt = now;
        Steady = now - _steadySince >= SteadyFor;
        if (Steady) _lastSteadyHour = DayFraction(_world, _dayLength) * 24;

        bool changed = Steady != _wasSteady;
        // Only a change from steady to not steady counts; becoming steady does not.
        if (changed && !Steady) Sweeps++;
        _wasSteady = Steady;
        return changed;
    }
}
