using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Diagnostics
{
    /// <summary>
    /// Every ALIVE action, on disk, switched on and off by area.
    ///
    /// <para>
    /// Lines are buffered and pushed out once a second, so at most that last second is
    /// ever lost when the game is closed badly. The on/off state is saved to a setup file
    /// in the log folder and restored from it.
    /// </para>
    ///
    /// <para>
    /// When a file reaches its size limit the next opens, and the ten most recent are kept
    /// per side. State lines that repeat unchanged under one key are written only once
    /// every ten minutes.
    /// </para>
    /// </summary>
    public sealed class DebugLog : IDisposable
    {
        /// <summary>One file is this big at most; a line over the limit starts the next.</summary>
        public const long MaxFileBytes = 20L * 1024 * 1024;

        /// <summary>Per side, the most recent files kept.</summary>
        public const int KeepFiles = 10;

        /// <summary>The most a single line may be.</summary>
        public const int MaxLine = 4000;

        /// <summary>A line repeated this soon after the same line for the same key is not written again.</summary>
        public const long SameAgainMs = 10L * 60 * 1000;

        /// <summary>Distinct held lines; past this the memo is cleared, so it stays bounded however many keys there are.</summary>
        public const int MostKeys = 5000;

        /// <summary>This host's log, in the consumer; tests build their own.</summary>
        public static DebugLog Server { get; } = new DebugLog("server");

        /// <summary>This client's log.</summary>
        public static DebugLog Game { get; } = new DebugLog("game");

        /// <summary>Tests pass a fixed one.</summary>
        public Func<long> Clock { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>The mod's version, on a file's first line; the consumer passes the real one, tests pass a fixed one.</summary>
        public string Version { get; set; } = AliveCoreVersion.Value;

        /// <summary>The size at which a new file opens; tests lower it.</summary>
        internal long FileMost { get; set; } = MaxFileBytes;

        private readonly string _side;

        public DebugLog(string side)
        {
            // Anything but exactly "game" becomes "server", so every file name this side makes
            // fits the FileName pattern.
            _side = string.Equals(side, "game", StringComparison.Ordinal) ? "game" : "server";
        }

        /// <summary>
        /// What is already true when writing is switched on, written once after the line naming
        /// the change. A throw from it is caught where it is called, and a null one writes nothing.
        /// </summary>
        public Func<IEnumerable<string>> Snapshot { get; set; }

        /// <summary>
        /// The gate guards the file, folder, memo and timer. _areas is read without it through
        /// Volatile, so a Write for an area that is off takes no lock.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Dictionary<string, (string Text, long AtMs)> _last = new Dictionary<string, (string Text, long AtMs)>(StringComparer.Ordinal);
        /// <summary>
        /// This is an int rather than DebugArea so Volatile.Read and Volatile.Write apply to it.
        /// </summary>
        private int _areas;
        private string _folder = string.Empty;
        private StreamWriter _file;
        private string _fileName = string.Empty;
        /// <summary>
        /// This counts UTF-8 bytes written, including those still in the writer's buffer.
        /// </summary>
        private long _fileBytes;
        private Timer _flusher;
        /// <summary>
        /// Set by each write and cleared by Flush and CloseFile, so an idle timer tick does no disk
        /// work.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Once set, Start refuses; only Reset clears it.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// The folder the setup file and the files live in, or empty before <see cref="UseFolder"/>
        /// is called.
        /// </summary>
        public string Folder { get { lock (_gate) return _folder; } }

        /// <summary>Whether writing has been switched on for anything at all.</summary>
        public bool IsOn => Volatile.Read(ref _areas) != 0;

        /// <summary>What is switched on.</summary>
        public DebugArea Areas => (DebugArea)Volatile.Read(ref _areas);

        /// <summary><see cref="Clock"/> when switched on; 0 when off.</summary>
        public long SinceMs { get; private set; }

        /// <summary>Who switched it on or changed it last; empty when off.</summary>
        public string By { get; private set; } = string.Empty;

        /// <summary>The name of the file being written, or empty when none is open. For the page; never for arithmetic.</summary>
        public string CurrentFile { get { lock (_gate) return _fileName; } }

        /// <summary>How long the file being written is so far, counting what is still buffered. For the page only.</summary>
        public long CurrentBytes { get { lock (_gate) return _fileBytes; } }

        /// <summary>Whether a line for this switch would be written at all; equals <see cref="IsOn"/> for <see cref="DebugArea.All"/>.</summary>
        public bool On(DebugArea area)
        {
            return (Volatile.Read(ref _areas) & (int)area) != 0;
        }

        /// <summary>
        /// Sets the folder the setup file and the files live in, and switches back on whatever
        /// the setup file there says was on.
        /// </summary>
        public void UseFolder(string folder)
        {
            // A null or empty folder keeps the previous folder and state.
            if (string.IsNullOrEmpty(folder)) return;
            JObject saved = null;
            lock (_gate)
            {
                _folder = folder;
                // A setup file that is missing, unreadable or not a JSON object is treated as off.
                try
                {
                    var file = Path.Combine(folder, "debug.json");
                    if (File.Exists(file)) saved = JObject.Parse(File.ReadAllText(file, Encoding.UTF8));
                }
                catch (IOException) { saved = null; }
                catch (UnauthorizedAccessException) { saved = null; }
                catch (JsonException) { saved = null; }
            }

            // Only a saved on-switch turns it back on.
            if (saved == null || saved["on"] == null || saved["on"].Type != JTokenType.Boolean || !(bool)saved["on"]) return;
            // Entries that are not strings become empty and match no area.
            var areas = DebugAreas.Parse((saved["areas"] as JArray)?.Select(t => t.Type == JTokenType.String ? (string)t : string.Empty));
            // An on-switch with no recognised area turns everything on rather than nothing.
            if (areas == DebugArea.None) areas = DebugArea.All;
            var by = saved["by"]?.Type == JTokenType.String ? (string)saved["by"] : string.Empty;

            // Who switched it on, marked once as carried over a restart.
            while (by.EndsWith(" (on before the restart)", StringComparison.Ordinal)) by = by.Substring(0, by.Length - " (on before the restart)".Length);
            // Any number of earlier suffixes is stripped, so repeated restarts leave exactly one,
            // e.g. "X (on before the restart) (on before the restart)" becomes "X (on before the
            // restart)".
            if (string.Equals(by, "on before the restart", StringComparison.Ordinal)) by = string.Empty;
            // If the file cannot be opened the problem is dropped and writing stays off.
            Start(areas, by.Length > 0 ? by + " (on before the restart)" : "on before the restart", out _);
        }

        /// <summary>
        /// Switching on opens a file and writes a header line with the mod's version and the time;
        /// changing the areas while on keeps the same file. Returns false, with
        /// <paramref name="problem"/> saying what, when nothing could be written;
        /// <see cref="DebugArea.None"/> is <see cref="Stop"/>.
        /// </summary>
        public bool Start(DebugArea areas, string by, out string problem)
        {
            problem = string.Empty;
            // Bits outside All are dropped. Nothing left means off, and the result is false even
            // though Stop ran.
            areas &= DebugArea.All;
            if (areas == DebugArea.None) { Stop(by); return false; }
            bool wasOn;
            lock (_gate)
            {
                if (_disposed) { problem = "it is shutting down"; return false; }
                if (_folder.Length == 0) { problem = "it has no folder to write in yet"; return false; }
                // "Was on" is judged by the open file, not by _areas. After a write failure has
                // cleared both, the next Start opens a new file.
                wasOn = _file != null;
                // On failure the areas, By and the setup file are left as they were.
                if (!wasOn && !OpenFile(out problem)) return false;
                Volatile.Write(ref _areas, (int)areas);
                By = by ?? string.Empty;
                // A change of areas keeps the original SinceMs.
                if (!wasOn) SinceMs = Clock();
                SaveState(on: true);
                // The timer is made once per on-period. It first ticks after a second and then
                // every second, and Stop disposes it.
                if (_flusher == null) _flusher = new Timer(_ => Flush(), null, 1000, 1000);
            }

            // Written after _areas is set, since Write drops every line while it is 0. It follows
            // the header in a new file.
            Write(DebugArea.All, (wasOn ? "changed by " : "turned on by ") + (by ?? "?") + "; writing: " + string.Join(", ", DebugAreas.Keys(areas)));
            // The snapshot is only written on a fresh switch-on, not on a change of areas.
            if (!wasOn) WriteSnapshot();
            return true;
        }

        /// <summary>Switches everything off and closes the file, writing a last line into it.</summary>
        public void Stop(string by)
        {
            // Even when already off, the setup file is rewritten as off, so a stale on-switch
            // there is not restored by the next UseFolder.
            if (!IsOn)
            {
                lock (_gate) SaveState(on: false);
                return;
            }

            // Written before _areas is cleared; afterwards Write would drop it.
            Write(DebugArea.All, "turned off by " + (by ?? "?"));
            lock (_gate)
            {
                Volatile.Write(ref _areas, 0);
                SinceMs = 0;
                By = string.Empty;
                CloseFile();
                SaveState(on: false);
                // Cleared so the first state line for each key is written again after the next
                // start.
                _last.Clear();
                _flusher?.Dispose();
                _flusher = null;
            }
        }

        /// <summary>One line, written if its area is on; cheap to call when it is not — one compare, nothing kept.</summary>
        public void Write(DebugArea area, string text)
        {
            // Read once, so the area check and the rest use the same value. All passes whenever
            // anything at all is on.
            var now = Volatile.Read(ref _areas);
            if (now == 0 || (area != DebugArea.All && (now & (int)area) == 0)) return;
            // Formatted outside the lock so the lock is held only for the write itself.
            var line = Line(area, text);
            lock (_gate)
            {
                // The file can have closed between the area check and the lock.
                if (_file == null) return;
                try
                {
                    // The check adds characters while _fileBytes counts UTF-8 bytes, so a file
                    // holding non-ASCII text can end slightly past FileMost.
                    if (_fileBytes + line.Length > FileMost)
                    {
                        CloseFile();
                        // If no new file opens, this line is dropped and later lines stop at the
                        // null check until Start opens one.
                        if (!OpenFile(out _)) return;
                    }
                    _file.Write(line);
                    _fileBytes += Encoding.UTF8.GetByteCount(line);
                    _dirty = true;
                }
                catch (IOException)
                {
                    // A disk that stopped allowing writes must not block the server's tick;
                    // writing is turned off, which the page shows.
                    CloseFile();
                    // The setup file is not rewritten here, so it still says on and the next
                    // UseFolder switches writing back on.
                    Volatile.Write(ref _areas, 0);
                }
                catch (ObjectDisposedException)
                {
                    // The file is already gone; nothing to write to.
                    _file = null;
                }
            }
        }

        /// <summary>
        /// A state line, written only when it says something the log has not seen under this
        /// <paramref name="key"/> in the last ten minutes — so a creature that stops has one line
        /// saying so, and one that starts again has another. The memo is bounded.
        /// </summary>
        public void Changed(DebugArea area, string key, string text)
        {
            // Checked first so nothing is locked or remembered while the area is off.
            if (!On(area)) return;
            var now = Clock();
            lock (_gate)
            {
                // Same text inside ten minutes of the last written line is skipped; other text is
                // always written. For example, "idle" at 0 and again at 5 minutes gives one line,
                // and again at 11 minutes gives a second. A null key throws from the dictionary.
                if (_last.TryGetValue(key, out var last) && string.Equals(last.Text, text, StringComparison.Ordinal) && now - last.AtMs < SameAgainMs)
                    return;
                // Clearing everything at once means that past 5000 keys each key may repeat its
                // line once more.
                if (_last.Count >= MostKeys) _last.Clear();
                _last[key] = (text, now);
            }
            Write(area, text);
        }

        /// <summary>A line the admin typed, named for whoever typed it; one line, whatever the text contains.</summary>
        public void Note(string by, string text)
        {
            // Line breaks become spaces, so a note cannot produce extra entries. The text is kept
            // to 300 characters.
            var clean = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            if (clean.Length == 0) return;
            if (clean.Length > 300) clean = clean.Substring(0, 300);
            Write(DebugArea.All, "---------- note from " + (by ?? "?") + ": " + clean + " ----------");
        }

        /// <summary>
        /// Every debug file in the folder right now, newest first; the current one need not
        /// be among them when nothing has been written yet. For the page's list.
        /// </summary>
        public IReadOnlyList<DebugFileInfo> Files()
        {
            string folder, current;
            // Only the folder and name are taken under the lock; listing the directory happens
            // outside it.
            lock (_gate) { folder = _folder; current = _fileName; }
            if (folder.Length == 0 || !Directory.Exists(folder)) return Array.Empty<DebugFileInfo>();
            try
            {
                // Names sort by their stamp, so descending ordinal order is newest first. The
                // pattern drops names the wildcard also lets through. The current file shows the
                // larger of its disk length and CurrentBytes, since buffered text is not on disk
                // yet.
                return new DirectoryInfo(folder).GetFiles("alive-*-debug-*.log")
                    .Where(f => FileName.IsMatch(f.Name))
                    .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                    .Select(f => new DebugFileInfo
                    {
                        Name = f.Name,
                        Bytes = string.Equals(f.Name, current, StringComparison.Ordinal) ? Math.Max(f.Length, CurrentBytes) : f.Length,
                        UpdatedMs = new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                        Current = string.Equals(f.Name, current, StringComparison.Ordinal),
                    })
                    .ToList();
            }
            catch (IOException) { return Array.Empty<DebugFileInfo>(); }
            catch (UnauthorizedAccessException) { return Array.Empty<DebugFileInfo>(); }
        }

        /// <summary>A file's bytes; only a name that names a debug file is ever opened. Null when it is gone or cannot be read.</summary>
        public byte[] Read(string name)
        {
            // The pattern admits no path separators or "..", so the path stays inside the folder.
            if (string.IsNullOrEmpty(name) || !FileName.IsMatch(name)) return null;
            // Flushed first so the current file's bytes include what was buffered.
            Flush();
            string folder;
            lock (_gate) folder = _folder;
            if (folder.Length == 0) return null;
            var path = Path.Combine(folder, name);
            if (!File.Exists(path)) return null;
            try
            {
                // Sharing ReadWrite and Delete lets this read while the writer holds the file open
                // and while Prune may remove it.
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var copy = new MemoryStream())
                {
                    file.CopyTo(copy);
                    return copy.ToArray();
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>Pushes buffered lines to disk; the once-a-second timer calls this, so a crash loses at most that second.</summary>
        public void Flush()
        {
            lock (_gate)
            {
                if (_file == null || !_dirty) return;
                try
                {
                    _file.Flush();
                    _dirty = false;
                }
                catch (IOException)
                {
                    // A failed flush switches writing off as a failed write does.
                    CloseFile();
                    Volatile.Write(ref _areas, 0);
                }
                catch (ObjectDisposedException) { _file = null; }
            }
        }

        public void Dispose()
        {
            // Written before _disposed is set; the All area passes whenever anything is on.
            if (IsOn) Write(DebugArea.All, "the " + _side + " is stopping");
            lock (_gate)
            {
                _disposed = true;
                Volatile.Write(ref _areas, 0);
                _flusher?.Dispose();
                _flusher = null;
                try { _file?.Dispose(); }
                catch (IOException) { /* the buffer that did not reach disk is the one being lost */ }
                _file = null;
                _fileName = string.Empty;
                // The setup file is not touched, so a log that was on is switched back on by
                // UseFolder after a restart.
                _fileBytes = 0;
            }
        }

        /// <summary>A test takes it back to empty without disposing it for good.</summary>
        internal void Reset()
        {
            lock (_gate)
            {
                // The setup file is left as it is.
                Volatile.Write(ref _areas, 0);
                _flusher?.Dispose();
                _flusher = null;
                CloseFile();
                _folder = string.Empty;
                _last.Clear();
                _disposed = false;
                By = string.Empty;
                SinceMs = 0;
            }
        }

        private void WriteSnapshot()
        {
            // Copied once, so a concurrent set cannot change it between the null check and the
            // call.
            var snapshot = Snapshot;
            if (snapshot == null) return;
            try
            {
                // Lines already written stay when a later one throws. Exceptions of other types
                // reach Start's caller.
                foreach (var line in snapshot()) Write(DebugArea.All, "start: " + line);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is NullReferenceException || ex is ArgumentException || ex is KeyNotFoundException)
            {
                // A snapshot that finds the data mid-change stops there; the file says so.
                Write(DebugArea.All, "start: the state of things could not be read: " + ex.Message);
            }
        }

        private string Line(DebugArea area, string text)
        {
            var body = text ?? string.Empty;
            // Cut before line breaks are indented, so a multi-line entry can end up longer than
            // MaxLine.
            if (body.Length > MaxLine) body = body.Substring(0, MaxLine) + " …";
            // Continuation lines are indented, so each entry reads as one.
            body = body.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\n                                     ");
            // Clock gives UTC milliseconds; the file shows local time.
            var when = DateTimeOffset.FromUnixTimeMilliseconds(Clock()).ToLocalTime();
            // PadRight(11) aligns bodies for keys up to ten characters: "publishing" is ten, so it
            // gets one space.
            var side = area == DebugArea.All ? "debug" : DebugAreas.Key(area);
            return when.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + side.PadRight(11) + body + "\n";
        }

        /// <summary>Caller holds _gate.</summary>
        private bool OpenFile(out string problem)
        {
            problem = string.Empty;
            try
            {
                Directory.CreateDirectory(_folder);
                var when = DateTimeOffset.FromUnixTimeMilliseconds(Clock()).ToLocalTime();
                var stamp = "alive-" + _side + "-debug-" + when.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                var name = stamp + ".log";
                // Stamps have one-second resolution, so files opened in the same second get -2, -3
                // and so on, which the FileName pattern allows.
                for (var n = 2; File.Exists(Path.Combine(_folder, name)); n++) name = stamp + "-" + n.ToString(CultureInfo.InvariantCulture) + ".log";
                // The name was just checked absent, so nothing is overwritten. UTF-8 without BOM;
                // the 64 KiB buffer holds lines until Flush or the buffer fills.
                _file = new StreamWriter(Path.Combine(_folder, name), false, new UTF8Encoding(false), 65536);
                _fileName = name;
                // One header line: enough to tell what produced it.
                var header = "ALIVE " + _side + " debug log · ALIVE " + Version + " · started " + when.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) + " · " + Environment.MachineName + "\n";
                _file.Write(header);
                _fileBytes = Encoding.UTF8.GetByteCount(header);
                _dirty = true;
                // Pruned after the new file exists, so it counts among the KeepFiles kept.
                Prune();
                return true;
            }
            catch (IOException ex) { problem = "its file could not be made in " + _folder + ": " + ex.Message; }
            catch (UnauthorizedAccessException ex) { problem = "its folder may not be written: " + ex.Message; }
            _file = null;
            _fileName = string.Empty;
            return false;
        }

        /// <summary>Caller holds _gate.</summary>
        private void CloseFile()
        {
            // Does nothing when no file is open.
            if (_file == null) return;
            try
            {
                _file.Flush();
                _file.Dispose();
            }
            catch (IOException) { /* the buffer that did not reach disk is the one being lost */ }
            catch (ObjectDisposedException) { /* already gone; below clears it */ }
            _file = null;
            _fileName = string.Empty;
            _fileBytes = 0;
            _dirty = false;
        }

        /// <summary>Caller holds _gate; the names' sort is date order, and an unlisted file is left alone.</summary>
        private void Prune()
        {
            try
            {
                // Only this side's files are pruned; the other side sharing the folder prunes its
                // own.
                var old = new DirectoryInfo(_folder).GetFiles("alive-" + _side + "-debug-*.log")
                    .Where(f => FileName.IsMatch(f.Name))
                    .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                    .Skip(KeepFiles)
                    .ToList();
                // A delete that throws ends pruning for this time; files after it wait for the
                // next open.
                foreach (var file in old) file.Delete();
            }
            catch (IOException) { /* a file being removed is not worth interrupting anything; the next file opened prunes again */ }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>Caller holds _gate; a folder not yet known saves nothing.</summary>
        private void SaveState(bool on)
        {
            if (_folder.Length == 0) return;
            try
            {
                Directory.CreateDirectory(_folder);
                var state = new JObject
                {
                    ["on"] = on,
                    ["areas"] = new JArray(DebugAreas.Keys(on ? (DebugArea)Volatile.Read(ref _areas) : DebugArea.None).Cast<object>().ToArray()),
                    ["by"] = on ? By : string.Empty,
                    ["since"] = on ? SinceMs : 0L,
                };
                File.WriteAllText(Path.Combine(_folder, "debug.json"), state.ToString(Formatting.Indented), new UTF8Encoding(false));
            }
            catch (IOException) { /* nothing to persist to; the next switch writes again */ }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Files and Prune filter wildcard results with this, and Read accepts only names it
        /// matches.
        /// </summary>
        private static readonly Regex FileName = new Regex(@"^alive-(server|game)-debug-\d{8}-\d{6}(-\d+)?\.log$", RegexOptions.CultureInvariant);
    }
}
