using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Ids;

namespace ALIVE.Core.Content.Npcs
{
    public sealed class NpcBehavior
    {
        /// <summary>
        /// With a stationary profile and no schedule, Moves is false and every part of the day
        /// stands where placed.
        /// </summary>
        public static NpcBehavior Default { get; } = new NpcBehavior(
            AiProfile.Stationary,
            activationRadius: 40,
            wanderRadius: 0,
            patrolRoute: Array.Empty<Offset3>(),
            idleEmotes: Array.Empty<string>(),
            idleEmoteMin: 20,
            idleEmoteMax: 60,
            facePlayerRange: 6);

        internal NpcBehavior(AiProfile aiProfile, double activationRadius, double wanderRadius, IReadOnlyList<Offset3> patrolRoute, IReadOnlyList<string> idleEmotes, int idleEmoteMin, int idleEmoteMax, double facePlayerRange)
        {
            AiProfile = aiProfile;
            ActivationRadius = activationRadius;
            WanderRadius = wanderRadius;
            PatrolRoute = patrolRoute;
            IdleEmotes = idleEmotes;
            IdleEmoteMin = idleEmoteMin;
            IdleEmoteMax = idleEmoteMax;
            FacePlayerRange = facePlayerRange;
        }

        public AiProfile AiProfile { get; }
        public double ActivationRadius { get; }
        public double WanderRadius { get; }
        public IReadOnlyList<Offset3> PatrolRoute { get; }
        public IReadOnlyList<string> IdleEmotes { get; }
        public int IdleEmoteMin { get; }
        public int IdleEmoteMax { get; }
        public double FacePlayerRange { get; }

        /// <summary>Keeps the body in its place even when its profile or schedule would move it.</summary>
        public bool Stay { get; init; }

        /// <summary>
        ///     The plan for each part of the day, in the order of <see cref="DayPart" />, or <see langword="null" />.
        /// </summary>
        public IReadOnlyList<NpcDayPlan>? Day { get; init; }

        /// <summary>A schedule by clock time, in ascending order, or <see langword="null" />.</summary>
        public IReadOnlyList<NpcDayTime>? Times { get; init; }

        public bool StopForPlayers { get; init; }

        public bool FacesPlayers { get; init; }

        /// <summary>What this body says: the lines alone, without their gestures.</summary>
        public IReadOnlyList<string> Chatter => _chatter ??= Lines.Select(l => l.Say).ToList();

        public bool ChatterOnlyGathering { get; init; }
        public const int DefaultChatterEvery = 45;
        public const int DefaultChatterHeard = 20;

        /// <summary>The lines and the gestures beside each, in the order they are chosen among.</summary>
        public IReadOnlyList<NpcLine> Lines { get; init; } = Array.Empty<NpcLine>();
        public int ChatterEvery { get; init; } = DefaultChatterEvery;
        public int ChatterHeard { get; init; } = DefaultChatterHeard;
        private IReadOnlyList<string>? _chatter;

        public bool ChatterAlways { get; init; }

        /// <summary>
        ///     Whether this body ever leaves its place: it does when it has a schedule or a wandering, patrolling or
        ///     sitting profile, unless <see cref="Stay" /> is set.
        /// </summary>
        public bool Moves => !Stay && (Day != null || Times != null ||
                                       AiProfile == AiProfile.Wander || AiProfile == AiProfile.Patrol ||
                                       AiProfile == AiProfile.Sit);

        /// <summary>What this body does with a part of its day, whether it declared a schedule or not.</summary>
        public NpcDayPlan PlanAt(DayPart part)
        {
            // A body that doesn't move ignores Day and Times entirely.
            if (!Moves) return NpcDayPlan.StandWherePlaced;
            // Times takes precedence over Day. Each part looks up an hour just after its start,
            // for example 12.01 for the afternoon.
            if (Times is { Count: > 0 }) return PlanAtHour(DayParts.Starts(part) + 0.01);
            // A Day list shorter than four parts leaves the later parts to the profile fallback
            // below.
            if (Day != null && (int)part < Day.Count) return Day[(int)part];

            // A wander radius of 0 or less falls back to DefaultWander (10).
            return AiProfile switch
            {
                AiProfile.Wander => new NpcDayPlan(DayActivity.Wander, null, WanderRadius > 0 ? WanderRadius : NpcDayPlan.DefaultWander, null),
                AiProfile.Sit => new NpcDayPlan(DayActivity.Sit, null, 0, null),
                AiProfile.Patrol => new NpcDayPlan(DayActivity.Walk, null, 0, null),
                _ => NpcDayPlan.StandWherePlaced
            };
        }

        /// <summary>This body's day as it declared it — its parts mapped down the way <see cref="PlanAt" /> falls back — or just as it stands.</summary>
        public IReadOnlyList<NpcDayTime> Timetable()
        {
            // One entry at 06:00 covers the whole day, because IndexAt wraps earlier hours around
            // to the last entry.
            if (!Moves) return new[] { new NpcDayTime(DayParts.Starts(DayPart.Morning), NpcDayPlan.StandWherePlaced) };
            if (Times is { Count: > 0 }) return Times;
            // With AllDay set, a declared Day is reduced to the morning's plan alone.
            if (Day != null && !AllDay)
                return DayParts.All.Select(p => new NpcDayTime(DayParts.Starts(p), PlanAt(p))).ToList();
            return new[] { new NpcDayTime(DayParts.Starts(DayPart.Morning), PlanAt(DayPart.Morning)) };
        }

        /// <summary>What this body does at this hour: the plan of the interval it falls into.</summary>
        public NpcDayPlan PlanAtHour(double hour) => Timetable()[NpcDayTime.IndexAt(Timetable(), hour)].Plan;
        /// <summary>When set, a declared day counts as the morning's plan for the whole day.</summary>
        public bool AllDay { get; init; }

    }

    /// <summary>
    ///     One interval of a body's day: the plan a body follows from this one's hour until the next one begins.
    /// </summary>
    public sealed class NpcDayTime
    {
        public NpcDayTime(double from, NpcDayPlan plan)
        {
            From = from;
            Plan = plan;
        }

        /// <summary>The hour this interval begins.</summary>
        public double From { get; }

        public NpcDayPlan Plan { get; }

        /// <summary>Which interval a body is in at an hour: the last one starting at or before it, wrapping around midnight.</summary>
        public static int IndexAt(IReadOnlyList<NpcDayTime> times, double hour)
        {
            if (times == null || times.Count == 0) return 0;
            // The hour is brought into the range 0 to 24: 25.5 becomes 1.5, and -1 becomes 23.
            var at = hour % 24;
            if (at < 0) at += 24;

            // Hours before the first entry belong to the last one. With entries at 6, 12 and 22,
            // hour 3 gives the 22 entry.
            var index = times.Count - 1;
            for (var i = 0; i < times.Count; i++)
            {
                // Entries must be in ascending order, because the scan stops at the first one that
                // starts later than the hour.
                if (!(times[i].From <= at)) break;
                index = i;
            }

            return index;
        }

        public const int Most = 24;
        public const double Apart = 0.25;
    }

    /// <summary>What a body says and does with it: one line, and the gesture it shows with it.</summary>
    public sealed class NpcLine
    {
        public NpcLine(string say, string gesture)
        {
            // A null line or gesture is kept as an empty string.
            Say = say ?? string.Empty;
            Gesture = gesture ?? string.Empty;
        }

        public string Say { get; }
        public string Gesture { get; }
    }

    /// <summary>
    ///     The four parts a day is cut into, the hours they start at, and the words for them and for activities.
    /// </summary>
    public static class DayParts
    {
        public static readonly System.Collections.Generic.IReadOnlyList<DayPart> All = new[]
        {
            DayPart.Morning, DayPart.Afternoon, DayPart.Evening, DayPart.Night
        };

        /// <summary>The part an hour falls in, with morning starting at 06:00.</summary>
        public static DayPart At(double hour)
        {
            // The bounds are 6 to 12 morning, 12 to 18 afternoon, 18 to 22 evening, and otherwise
            // night. They must match Starts.
            var h = hour % 24;
            if (h < 0) h += 24;
            if (h >= 6 && h < 12) return DayPart.Morning;
            if (h >= 12 && h < 18) return DayPart.Afternoon;
            if (h >= 18 && h < 22) return DayPart.Evening;
            return DayPart.Night;
        }

        public static double Starts(DayPart part) => part switch
        {
            DayPart.Morning => 6,
            DayPart.Afternoon => 12,
            DayPart.Evening => 18,
            _ => 22
        };

        public static string Word(DayPart part) => part switch
        {
            DayPart.Morning => "morning",
            DayPart.Afternoon => "afternoon",
            DayPart.Evening => "evening",
            _ => "night"
        };

        /// <summary>Every activity's name, numbered from 1 by its place in the list.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> Activities = new[]
        {
            "stand", "wander", "sit", "work", "sleep", "gather", "walk"
        };

        /// <summary>
        /// DayActivity values count from 1 in Activities order. Reordering the list changes every
        /// mapping, and 0 or an unknown value reads as "stand".
        /// </summary>
        public static string Word(DayActivity what) =>
            (int)what is >= 1 && (int)what <= Activities.Count ? Activities[(int)what - 1] : "stand";

        /// <summary>The activity a word names, or <see langword="null" /> for one it doesn't know.</summary>
        public static DayActivity? Activity(string word)
        {
            for (var i = 0; i < Activities.Count; i++)
                if (string.Equals(Activities[i], word, StringComparison.Ordinal)) return (DayActivity)(i + 1);
            return null;
        }
    }

    /// <summary>
    ///     What a body does with a part of its day: where it goes, and what it does when it gets there.
    /// </summary>
    public sealed class NpcDayPlan
    {
        public const double DefaultWander = 10;

        public NpcDayPlan(DayActivity what, AliveId? at, double wander, AliveId? by = null)
        {
            Do = what;
            At = at;
            Wander = wander;
            By = by;
        }

        public DayActivity Do { get; }

        /// <summary>The spot it goes to, or nowhere at all.</summary>
        public AliveId? At { get; }

        /// <summary>How far it roams around the spot it settles at, 0 for not at all.</summary>
        public double Wander { get; }

        public AliveId? By { get; }

        /// <summary>
        /// This one shared instance is returned for every body that stays put.
        /// </summary>
        public static NpcDayPlan StandWherePlaced { get; } = new NpcDayPlan(DayActivity.Stand, null, 0);
    }
}
