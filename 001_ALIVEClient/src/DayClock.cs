using System.Globalization;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Life;

namespace ALIVE.Client
{
    // The game's time of day, fed from the world's time and the day length into a steady clock.
    // When the world's time races (a night slept through, or the clock set or caught up), the
    // clock has no hour and NPCs wait for it.
    internal static class DayClock
    {
        private static readonly SteadyClock Clock = new SteadyClock();
        /// <summary>
        /// -1 never equals a real frame count, so the first Read always feeds the clock.
        /// </summary>
        private static int _frame = -1;

        // The hour of the day, or none while the world's time is racing.
        internal static double? Hour
        {
            get
            {
                Read();
                return Clock.Hour;
            }
        }

        // Feeds the clock at most once a frame, and logs the hour when the clock reports a change.
        internal static void Read()
        {
            // Several readers in one frame share one sample.
            if (UnityEngine.Time.frameCount == _frame) return;
            _frame = UnityEngine.Time.frameCount;
            var env = EnvMan.instance;
            var net = ZNet.instance;
            if (env == null || net == null) return;
            if (!Clock.See(net.GetTimeSeconds(), env.m_dayLengthSec,
                    (double)UnityEngine.Time.realtimeSinceStartup)) return;
            if (!DebugLog.Game.On(DebugArea.DayClock)) return;
            var hour = Clock.Hour;
            if (hour.HasValue)
            {
                // Minutes since midnight, wrapped at 1440: an hour of 13.5 gives 810, shown as
                // 13:30. The checked cast throws on a huge hour rather than wrapping.
                var minute = checked((int)(hour.Value * 60)) % (24 * 60);
                DebugLog.Game.Write(DebugArea.DayClock, "the game's clock reads "
                    + (minute / 60).ToString("00", CultureInfo.InvariantCulture) + ":"
                    + (minute % 60).ToString("00", CultureInfo.InvariantCulture)
                    + "; NPCs go about their day");
            }
            else
            {
                DebugLog.Game.Write(DebugArea.DayClock, "the world's time is racing"
                    + " (a night slept through, or the clock set or caught up); NPCs wait for it");
            }
        }
    }
}
