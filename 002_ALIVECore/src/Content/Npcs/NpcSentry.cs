using System;
using System.Globalization;

namespace ALIVE.Core.Content.Npcs
{
    /// <summary>
    /// How easily a soldier goes on the watch: how near something has to come before they
    /// engage it, and how far away at the most they will chase it. It round-trips as a key, so
    /// a saved watch puts the same soldier back on exactly the same one.
    /// </summary>
    public sealed class NpcSentry
    {
        /// <summary>How near something has to get before they engage it, when nothing says otherwise.</summary>
        public const double DefaultEngage = 20;

        /// <summary>How far off is still something a sentry notices at all.</summary>
        public const double MinEngage = 5;

        /// <summary>The farthest off something may be and still stir them.</summary>
        public const double MaxEngage = 60;

        /// <summary>How far beyond their engage distance they give up a pursuit when nothing
        /// says how far a chase reaches.</summary>
        public const double GiveUpMargin = 15;

        /// <summary>The farthest they may be set to chase.</summary>
        public const double MaxGiveUp = 120;

        /// <summary>Toughness when nothing is said.</summary>
        public const double DefaultHealth = 300;
        public const double MinHealth = 50;
        public const double MaxHealth = 10000;

        /// <summary>How hard their hits land, as a multiplier.</summary>
        public const double MinDamage = 0.1;
        public const double MaxDamage = 10;

        /// <summary>How long they stand where they fell when nothing says otherwise.</summary>
        public const int DefaultBackMinutes = 5;
        public const int MinBackMinutes = 1;

        /// <summary>Two hours at the most.</summary>
        public const int MaxBackMinutes = 120;

        /// <summary>
        /// Every value is clamped into its range rather than rejected, so any numbers give a usable
        /// sentry. For example, an engage distance of 2 becomes 5 and one of 100 becomes 60.
        /// </summary>
        public NpcSentry(double engagesWithin, double? givesUpBeyond, double health, double damage, int backAfterMinutes)
        {
            EngagesWithin = Math.Max(MinEngage, Math.Min(MaxEngage, engagesWithin));

            // A leash closer than their own notice of something is no watch at all — they
            // would chase it already at the moment they noticed it.
            double leash = givesUpBeyond ?? (EngagesWithin + GiveUpMargin);
            // The leash is capped at MaxGiveUp first and then raised to EngagesWithin, so it is
            // never below the engage distance. With engage 20 and no leash given, it is 35. A
            // leash of 10 with engage 20 becomes 20.
            GivesUpBeyond = Math.Max(EngagesWithin, Math.Min(MaxGiveUp, leash));

            Health = Math.Max(MinHealth, Math.Min(MaxHealth, health));
            Damage = Math.Max(MinDamage, Math.Min(MaxDamage, damage));
            BackAfterMinutes = Math.Max(MinBackMinutes, Math.Min(MaxBackMinutes, backAfterMinutes));
        }

        /// <summary>How near something has to come before they engage it.</summary>
        public double EngagesWithin { get; }

        /// <summary>How far they chase before they give up and walk back.</summary>
        public double GivesUpBeyond { get; }

        /// <summary>Their hit points.</summary>
        public double Health { get; }

        /// <summary>Their damage, as a multiplier.</summary>
        public double Damage { get; }

        /// <summary>
        /// Kept in minutes, but the key stores it in seconds.
        /// </summary>
        public int BackAfterMinutes { get; }

        /// <summary>A sentry stands or walks.</summary>
        public static bool Does(DayActivity activity)
            => activity == DayActivity.Stand || activity == DayActivity.Walk;

        /// <summary>
        /// Five comma-separated fields, always in invariant culture, so a decimal comma cannot
        /// split a field. The default sentry gives "20,35,300,1,300". Values with more decimals
        /// than the format keeps do not round-trip exactly.
        /// </summary>
        public string ToKey() => string.Join(",",
            EngagesWithin.ToString("0.##", CultureInfo.InvariantCulture),
            GivesUpBeyond.ToString("0.##", CultureInfo.InvariantCulture),
            Health.ToString("0.##", CultureInfo.InvariantCulture),
            Damage.ToString("0.###", CultureInfo.InvariantCulture),
            (BackAfterMinutes * 60).ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// On failure the result is Default, never null. A last field too large for int after
        /// dividing by 60 makes the checked cast throw OverflowException instead of returning
        /// false.
        /// </summary>
        public static bool TryParse(string key, out NpcSentry sentry)
        {
            sentry = Default;
            if (string.IsNullOrEmpty(key)) return false;

            string[] parts = key.Split(',');
            // Exactly five fields, in the order ToKey writes them.
            if (parts.Length != 5) return false;

            var n = new double[5];
            for (int i = 0; i < 5; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])
                    || double.IsNaN(n[i]) || double.IsInfinity(n[i])) return false;
            }

            // Minutes, stored exactly to the minute: 90 s means 2, and two sentries whose
            // watch reads the same way must then be the same sentry.
            sentry = new NpcSentry(n[0], n[1], n[2], n[3],
                checked((int)Math.Round(n[4] / 60.0, MidpointRounding.AwayFromZero)));
            return true;
        }

        /// <summary>
        /// Damage 1.0 and no leash, so it gives up at 20 + 15 = 35.
        /// </summary>
        public static NpcSentry Default { get; } = new NpcSentry(
            DefaultEngage, null, DefaultHealth, 1.0, DefaultBackMinutes);
    }
}
