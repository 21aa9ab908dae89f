using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Content.Validation;
using ALIVE.Server.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Web
{
    /// <summary>
    /// Characters' faces: the look an NPC's definition gives, as the portrait key the pictures are kept under, and
    /// which looks someone has asked an admin's game to draw. A drawn look arrives as an upload; it is kept only while
    /// somebody is waiting for it.
    /// </summary>
    public sealed class NpcPortraits
    {
        /// <summary>How long an ask waits for its picture: a game draws in seconds, so ten minutes is plenty.</summary>
        public const long WantedForMs = 10L * 60 * 1000;

        private readonly IClock _clock;
        private readonly object _gate = new object();
        // look key -> when it was last asked for
        private readonly Dictionary<string, long> _wanted = new Dictionary<string, long>(StringComparer.Ordinal);

        public NpcPortraits(IClock clock)
        {
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>
        /// The look a character's definition gives. A character shaped like a creature has no portrait, only its
        /// shape; a definition the server cannot read says why in Problem.
        /// </summary>
        public static (NpcPortrait Portrait, string Problem, string Shape) Of(JObject npc)
        {
            if (npc == null) return (null, "Send the character to picture.", string.Empty);
            var report = new ValidationReport();
            NpcDefinition definition = NpcReader.Read("web", "npc.json", npc.ToString(Formatting.None), report);
            if (definition == null)
            {
                Diagnostic first = report.Diagnostics.FirstOrDefault(d => d.Severity == Severity.Error);
                return (null, first != null ? first.Message : "This character cannot be read.", string.Empty);
            }
            NpcLook look = NpcLook.For(definition);
            if (!look.Person)
                return (null, string.Empty, look.Shape.Length > 0 ? "'" + look.Shape + "'" : "nothing the game has");
            NpcPortrait portrait = NpcPortrait.Of(look.Model, look.Hair, look.Beard, look.Skin, look.HairColor, look.Equipment, look.Colors);
            return (portrait, string.Empty, look.Model == 1 ? "a woman" : "a man");
        }

        /// <summary>Someone is waiting for a picture of this look.</summary>
        public void Want(string key)
        {
            if (!NpcPortrait.IsKey(key)) return;
            lock (_gate)
            {
                _wanted[key] = NowMs();
            }
        }

        /// <summary>Whether a picture of this look was asked for, and not so long ago that nobody waits any more.</summary>
        public bool IsWanted(string key)
        {
            if (key == null) return false;
            lock (_gate)
            {
                Forget(NowMs());
                return _wanted.ContainsKey(key);
            }
        }

        /// <summary>The picture came: nobody waits for it any more, and the next asker finds it in the store.</summary>
        public void Arrived(string key)
        {
            if (key == null) return;
            lock (_gate)
            {
                _wanted.Remove(key);
            }
        }

        private void Forget(long now)
        {
            foreach (string stale in _wanted.Where(w => now - w.Value > WantedForMs).Select(w => w.Key).ToList())
                _wanted.Remove(stale);
        }

        private long NowMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
    }
}
