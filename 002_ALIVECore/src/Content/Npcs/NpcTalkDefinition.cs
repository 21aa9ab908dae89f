using System.Collections.Generic;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Npcs
{
    /// <summary>
    /// A conversation between NPCs that anyone near can overhear: two to six speakers, each
    /// line naming which of them says it.
    /// </summary>
    public sealed class NpcTalkDefinition : ContentDefinition
    {
        /// <summary>A conversation is not one on its own.</summary>
        public const int LeastSpeakers = 2;

        /// <summary>The most voices one talk may have.</summary>
        public const int MostSpeakers = 6;

        /// <summary>A talk is a scene, not an evening.</summary>
        public const int MostLines = 40;

        /// <summary>She would not say her whole day again to the first person who walks past.</summary>
        public const int DefaultAgainAfter = 600;

        /// <summary>Metres it carries when nothing says otherwise.</summary>
        public const int DefaultHeard = 20;

        /// <summary>
        /// The two values "when_started" accepts. Only AtOnce sets StartedAtOnce.
        /// </summary>
        public const string ForThatPlayer = "for_that_player";
        public const string AtOnce = "at_once";

        /// <summary>
        /// Only the reader builds these, after every check has passed. Null lists throw.
        /// </summary>
        internal NpcTalkDefinition(ContentEnvelope envelope,
            IReadOnlyList<AliveId> speakers, IReadOnlyList<NpcTalkLine> lines) : base(envelope)
        {
            Speakers = speakers ?? throw new System.ArgumentNullException(nameof(speakers));
            Lines = lines ?? throw new System.ArgumentNullException(nameof(lines));
        }

        public IReadOnlyList<AliveId> Speakers { get; }
        public IReadOnlyList<NpcTalkLine> Lines { get; }

        /// <summary>They say it when they come upon each other.</summary>
        public bool WhenTheyMeet { get; internal set; }

        /// <summary>They say it when somebody comes into earshot.</summary>
        public bool WhenAPlayerComesNear { get; internal set; }

        /// <summary>Start it yourself, in front of them.</summary>
        public bool StartedAtOnce { get; internal set; }

        /// <summary>
        /// How long before the same people say it again.
        /// </summary>
        public int AgainAfter { get; internal set; } = DefaultAgainAfter;

        /// <summary>Metres. How far it carries.</summary>
        public int Heard { get; internal set; } = DefaultHeard;
    }

    /// <summary>One thing said, by one of them, to anyone who is near.</summary>
    public sealed class NpcTalkLine
    {
        /// <summary>The longest silence after a line.</summary>
        public const double MostPause = 30;

        /// <summary>
        /// A null say or gesture becomes empty, so neither property is ever null.
        /// </summary>
        public NpcTalkLine(AliveId who, string say, string gesture, double? pause)
        {
            Who = who;
            Say = say ?? string.Empty;
            Gesture = gesture ?? string.Empty;
            Pause = pause;
        }

        /// <summary>Who says it.</summary>
        public AliveId Who { get; }

        /// <summary>
        /// Its length sets Seconds when there is no pause, using integer division. A 44-character
        /// line holds for 2 + 2 = 4 seconds.
        /// </summary>
        public string Say { get; }

        /// <summary>An emote — <c>wave</c>, <c>nod</c>, <c>point</c> and the like.</summary>
        public string Gesture { get; }

        /// <summary>Silence after this line before the next is said.</summary>
        public double? Pause { get; }

        /// <summary>How long this line holds the floor: its pause, or else two seconds and one
        /// more for every fifteen characters said.</summary>
        public double Seconds => Pause ?? (2 + Say.Length / 15);
    }
}
