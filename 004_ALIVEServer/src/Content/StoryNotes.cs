using System;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Content
{
    /// <summary>
    /// The story's memory list: what each flag, counter, switch and variable is for, in the writer's own words, and
    /// for a variable the value it reads as before anything sets it. Kept in story-memory.json as
    /// { "flag": { name: { "note": …, "start": … } }, "counter": {…}, "switch": {…}, "var": {…} }.
    /// </summary>
    public sealed class StoryNotes
    {
        public const int MaxNameLength = 192;
        public const int MaxNoteLength = 1000;

        private static readonly string[] Kinds = { "flag", "counter", "switch", "var" };

        private readonly string _path;
        private readonly object _gate = new object();
        private JObject _notes;
        private long _generation;

        public StoryNotes(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("The story memory needs a file.", nameof(path));
            _path = Path.GetFullPath(path);
        }

        /// <summary>Rises with every change, so the editor knows to read the list again.</summary>
        public long Generation { get { return Interlocked.Read(ref _generation); } }

        /// <summary>A copy of the whole list, every kind present even when empty.</summary>
        public JObject Read()
        {
            lock (_gate)
            {
                return (JObject)Notes().DeepClone();
            }
        }

        /// <summary>
        /// Notes a name, or takes it off the list when <paramref name="remove"/> is set. <paramref name="start"/> is a
        /// variable's starting value; null leaves none. Returns null when done, else what is wrong, for the writer.
        /// </summary>
        public string Set(string kind, string name, string note, bool remove, string start)
        {
            if (Array.IndexOf(Kinds, kind ?? string.Empty) < 0) return "A note is about a flag, counter, switch or var.";
            if (string.IsNullOrEmpty(name)) return "Say which " + kind + " the note is about.";
            if (name.Length > MaxNameLength) return "A name is at most " + MaxNameLength + " characters.";
            note = note ?? string.Empty;
            if (note.Length > MaxNoteLength) return "A note is at most " + MaxNoteLength + " characters.";
            if (start != null && kind != "var") return "Only a variable has a starting value.";
            if (start != null && start.Length > MaxNoteLength) return "A starting value is at most " + MaxNoteLength + " characters.";

            lock (_gate)
            {
                JObject notes = Notes();
                var names = (JObject)notes[kind];
                if (remove)
                {
                    // Taking off a name that is not there changes nothing.
                    if (names.Remove(name)) Save(notes);
                    return null;
                }
                var entry = new JObject { ["note"] = note };
                if (start != null) entry["start"] = start;
                names[name] = entry;
                Save(notes);
                return null;
            }
        }

        /// <summary>What a variable reads as before it is set for a player, or null when the list gives none.</summary>
        public string StartOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_gate)
            {
                return Notes()["var"]?[id]?["start"] is JValue start && start.Type == JTokenType.String ? (string)start : null;
            }
        }

        /// <summary>The list, read from the file once and kept. A missing or unreadable file is an empty list.</summary>
        private JObject Notes()
        {
            if (_notes != null) return _notes;
            JObject read = null;
            try
            {
                if (File.Exists(_path)) read = JObject.Parse(File.ReadAllText(_path, Encoding.UTF8));
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is UnauthorizedAccessException)
            {
                read = null;
            }
            read = read ?? new JObject();
            // Every kind is an object, whatever the file held there.
            foreach (string kind in Kinds)
                if (!(read[kind] is JObject)) read[kind] = new JObject();
            _notes = read;
            return _notes;
        }

        /// <summary>Written to a .tmp file first, so a failed write leaves the previous list in place.</summary>
        private void Save(JObject notes)
        {
            Interlocked.Increment(ref _generation);
            string folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            string temp = _path + ".tmp";
            File.WriteAllText(temp, notes.ToString(Formatting.Indented), new UTF8Encoding(false));
            if (File.Exists(_path)) File.Delete(_path);
            File.Move(temp, _path);
        }
    }
}
