using System.Collections.Generic;

namespace ALIVE.Core.Content.Effects
{
    /// <summary>
    /// One author-named effect: a type and its args, in the author's shape.
    /// </summary>
    public sealed class Effect
    {
        internal Effect(string type, IReadOnlyDictionary<string, object?> args)
        {
            Type = type;
            Args = args;
        }

        public string Type { get; }
        public IReadOnlyDictionary<string, object?> Args { get; }

        /// <summary>Every typed id this effect names, as arg name to id.</summary>
        public IEnumerable<KeyValuePair<string, ALIVE.Core.Content.Ids.AliveId>> References()
        {
            // Yields only arg values held as AliveId, in Args order; an id stored as a string is
            // not reported. The iterator runs afresh each time it is enumerated.
            foreach (var kv in Args)
            {
                if (kv.Value is ALIVE.Core.Content.Ids.AliveId id)
                    yield return new KeyValuePair<string, ALIVE.Core.Content.Ids.AliveId>(kv.Key, id);
            }
        }
    }
}
