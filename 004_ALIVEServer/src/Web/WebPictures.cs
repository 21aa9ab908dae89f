using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ALIVE.Core.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Web
{
    /// <summary>
    /// The pictures worlds have sent back for their prefabs, kept on disk
    /// beside an index so the browser editor can show them
    ///
    /// Each picture is read back as a PNG before it is written down, and it is
    /// refused when it is not one, when its longest side is larger than
    /// <see cref="MaxSide"/>, or when the cache is full. A file name is only
    /// ever looked for by the exact shape this class gives it, so
    /// "<c>../secret</c>" cannot be named into a read or a write
    ///
    /// The index is written whole every time, through a file that is then
    /// moved into place, so a failure leaves the older index rather than half
    /// of a new one
    /// </summary>
    public sealed class WebPictures
    {
        /// <summary>
        /// A picture's longest side is refused when it is larger than this
        /// </summary>
        public const int MaxSide = 512;

        /// <summary>
        /// At most this many pictures are kept, one per prefab; a picture for
        /// a new prefab beyond it is refused
        /// </summary>
        public const int MaxPictures = 20000;

        /// <summary>
        /// The pictures' files are kept up to this, and a picture that would
        /// go over it is refused rather than room being made for it
        /// </summary>
        public const long MaxTotalBytes = 256L * 1024 * 1024;

        /// <summary>
        /// Where the index is, beside the picture files
        /// </summary>
        public const string IndexFileName = "index.json";

        /// <summary>
        /// Keys are compared ordinally, so prefab names that differ only in case are separate
        /// pictures with separate files.
        /// </summary>
        private readonly Dictionary<string, WebPicture> _byPrefab =
            new Dictionary<string, WebPicture>(StringComparer.Ordinal);
        private readonly IAliveLog _log;

        /// <summary>
        /// The sum of Bytes over every entry. It is kept under the gate together with the
        /// dictionary.
        /// </summary>
        private long _totalBytes;
        private bool _dirty;
        /// <summary>
        /// Read and raised with Interlocked, outside the gate.
        /// </summary>
        private long _generation;
        private readonly object _gate = new object();

        /// <param name="folder">Where the picture files and the index are</param>
        public WebPictures(string folder, IAliveLog log)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                throw new ArgumentException("A folder is required.", nameof(folder));
            }

            // Resolved once here, so a later change of the working directory does not move where
            // pictures are read and written.
            Folder = Path.GetFullPath(folder);
            _log = log ?? throw new ArgumentNullException(nameof(log));
            // A missing index starts the cache empty. An unreadable one is logged rather than
            // thrown.
            Load();
        }

        /// <summary>Where the picture files and the index are</summary>
        public string Folder { get; }

        /// <summary>How many pictures are known</summary>
        public int Count { get { lock (_gate) return _byPrefab.Count; } }

        /// <summary>
        /// Every picture, in prefab order. A snapshot, taken under the gate,
        /// so a request that holds it cannot be raced by one that saves a
        /// picture a moment later
        /// </summary>
        public IReadOnlyList<WebPicture> All()
        {
            lock (_gate)
            {
                return _byPrefab.Values
                    .OrderBy(p => p.Prefab, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>The picture for a prefab, or null when there is none</summary>
        public WebPicture Find(string prefab)
        {
            lock (_gate)
            {
                // A null prefab is looked up as the empty string. That is never a key, because
                // IsPrefabName refuses blank names, so it finds nothing.
                return _byPrefab.TryGetValue(prefab ?? string.Empty, out WebPicture picture)
                    ? picture : null;
            }
        }

        /// <summary>
        /// The next page of prefab names after the given one (empty to begin),
        /// and whether there is another page behind it, so the list can be
        /// handed out a page at a time
        /// </summary>
        public IReadOnlyList<string> Page(string after, int most, out bool more)
        {
            lock (_gate)
            {
                // Paging is by name rather than by position, so a picture added between two
                // requests does not shift later pages. One more than asked is taken only to learn
                // whether more follow: with most = 50 and 51 names left, 50 are returned and more
                // is true.
                var page = _byPrefab.Keys
                    .Where(k => string.CompareOrdinal(k, after ?? string.Empty) > 0)
                    .OrderBy(k => k, StringComparer.Ordinal)
                    .Take(most + 1).ToList();
                more = page.Count > most;
                if (more)
                {
                    page.RemoveAt(page.Count - 1);
                }

                return page;
            }
        }

        /// <summary>
        /// A number that grows each time a picture is kept or replaced, so a
        /// browser's cached copy of the list can tell it is out of date
        /// </summary>
        public long Generation => Interlocked.Read(ref _generation);

        /// <summary>
        /// Keeps a picture a world sent back and answers whether it is kept.
        /// The bytes are read back as a PNG before anything is written down,
        /// so what the editor downloads later really is one, and a newer
        /// picture of a prefab replaces the older one
        /// </summary>
        /// <param name="refusal">Why a picture is not kept, when it is not</param>
        public bool Save(string prefab, string kind, byte[] png, string takenBy,
            long nowUnixMs, out string refusal)
        {
            // Stays empty whenever the picture is kept.
            refusal = string.Empty;
            if (!IsPrefabName(prefab))
            {
                refusal = "\"" + Clip(prefab) + "\" is not a prefab name";
                return false;
            }

            if (png == null)
            {
                refusal = Clip(prefab) + ": no picture";
                return false;
            }

            // The PNG is checked before the gate is taken, so the check holds up no other request.
            if (!IsPng(png, out int width, out int height, out string why))
            {
                refusal = Clip(prefab) + ": " + why;
                return false;
            }

            if (width > MaxSide || height > MaxSide)
            {
                refusal = Clip(prefab) + ": " + width + "×" + height + " is larger than " +
                          MaxSide + "×" + MaxSide;
                return false;
            }

            // The file name depends only on the prefab, so a newer picture of a prefab is written
            // over the older one's file.
            string file = FileName(prefab);
            string path = Path.Combine(Folder, file);
            lock (_gate)
            {
                _byPrefab.TryGetValue(prefab, out WebPicture replaced);
                // The total as it would be after this save. Replacing a 40,000-byte picture with a
                // 60,000-byte one raises it by 20,000, while a new prefab raises it by the whole
                // length.
                long total = _totalBytes - (replaced?.Bytes ?? 0) + png.Length;
                if (replaced == null && _byPrefab.Count >= MaxPictures)
                {
                    // A new prefab is refused when the index is full; no
                    // older entry is dropped to make room
                    refusal = "the server keeps at most " +
                              MaxPictures.ToString("N0", CultureInfo.InvariantCulture) +
                              " pictures";
                    return false;
                }

                // The byte limit applies to replacements too, so a larger picture of a known
                // prefab can be refused while its smaller one stays kept.
                if (total > MaxTotalBytes)
                {
                    refusal = "the server keeps at most " +
                              (MaxTotalBytes / (1024 * 1024)) + " MB of pictures";
                    return false;
                }

                // The files are written under the gate because the temporary name comes from the
                // prefab. Two saves of one prefab at once would otherwise write the same .tmp
                // file.
                Directory.CreateDirectory(Folder);
                string temp = path + ".tmp";
                // The picture goes to a side file first, so its final name never holds part of
                // one. If this or the move throws, the exception leaves Save with the entry and
                // the total as they were.
                File.WriteAllBytes(temp, png);
                // File.Move does not replace an existing file on .NET Standard 2.1, so the older
                // picture is removed first.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                File.Move(temp, path);
                // The entry and the total change only once the file is in place.
                _byPrefab[prefab] = new WebPicture(prefab, kind ?? string.Empty, file,
                    png.Length, nowUnixMs, takenBy ?? string.Empty);
                _totalBytes = total;
                _dirty = true;
            }

            Interlocked.Increment(ref _generation);
            return true;
        }

        /// <summary>
        /// Writes the index down if anything changed, in one piece, through a
        /// file that is then moved into place: a failure leaves the older
        /// index where it was and the files it names, which are on disk first
        /// of all, still there
        /// </summary>
        public void Flush()
        {
            string json;
            lock (_gate)
            {
                // Nothing is written when no picture was kept since the last successful write.
                if (!_dirty)
                {
                    return;
                }

                // Sorted by prefab, so the same pictures always give the same index text.
                var array = new JArray(_byPrefab.Values
                    .OrderBy(p => p.Prefab, StringComparer.Ordinal)
                    .Select(p => (object)new JObject
                    {
                        ["prefab"] = p.Prefab,
                        ["kind"] = p.Kind,
                        ["file"] = p.File,
                        ["bytes"] = p.Bytes,
                        ["taken_unix_ms"] = p.TakenUnixMs,
                        ["taken_by"] = p.TakenBy,
                    }).ToArray());
                json = new JObject { ["pictures"] = array }.ToString(Formatting.Indented);
                // Cleared before the write so saves can go on meanwhile. A save during the write,
                // or a failed write below, marks it dirty again, and the next Flush writes the
                // whole index once more.
                _dirty = false;
            }

            try
            {
                Directory.CreateDirectory(Folder);
                string path = Path.Combine(Folder, IndexFileName);
                // Written as UTF-8 without a byte order mark. Load reads it back with
                // Encoding.UTF8, which takes it with or without one.
                File.WriteAllText(path + ".tmp", json, new UTF8Encoding(false));
                // As in Save, the move cannot replace an existing index.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                File.Move(path + ".tmp", path);
            }
            catch (IOException reason)
            {
                _log.Warning("ALIVE pictures: could not write the index: " +
                             reason.Message);
                lock (_gate) { _dirty = true; }
            }
            catch (UnauthorizedAccessException reason)
            {
                _log.Warning("ALIVE pictures: could not write the index: " +
                             reason.Message);
                lock (_gate) { _dirty = true; }
            }
        }

        /// <summary>
        /// The bytes of a picture file, or null when the name is not one
        /// <see cref="FileName"/> gives or the file cannot be read
        /// </summary>
        public byte[] Read(string file)
        {
            // Only this shape is looked for, so a half-written ".png.tmp" file is never served:
            // its name does not end in ".png".
            if (!IsFileName(file))
            {
                return null;
            }

            // The name is not looked up in the index, so any file of this shape in the folder can
            // be read.
            string path = Path.Combine(Folder, file);
            try
            {
                // A file removed between the check and the read raises an IOException and gives
                // null as well.
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// The file a picture is given, named from the prefab and a short hash
        /// of it so two prefabs that only differ past the cut-off cannot share
        /// one: a prefab name is given by a world that is not trusted, so the
        /// file is never made to mean anything the name does not
        /// </summary>
        public static string FileName(string prefab)
        {
            var safe = new StringBuilder();
            foreach (char ch in prefab ?? string.Empty)
            {
                // The readable part is cut at 60 characters, but the hash below is still taken
                // over the whole name.
                if (safe.Length >= 60)
                {
                    break;
                }

                // Only ASCII letters, digits, '_' and '-' are kept, and anything else becomes '_'.
                // "Crate.Big" and "Crate/Big" both give "Crate_Big" and are told apart by the hash
                // alone.
                bool ordinary = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') ||
                                (ch >= '0' && ch <= '9') || ch == '_' || ch == '-';
                safe.Append(ordinary ? ch : '_');
            }

            using (SHA256 sha = SHA256.Create())
            {
                // The hash is over the UTF-8 bytes of the full prefab.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(prefab ?? string.Empty));
                var token = new StringBuilder(8);
                // The first four bytes of the hash become eight lowercase hex digits.
                for (int i = 0; i < 4; i++)
                {
                    token.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }

                // "p" is used only for a null or empty prefab, and IsPrefabName lets neither
                // through. Names run from 14 characters (one character, '_', eight hex digits,
                // ".png") to 73.
                return (safe.Length == 0 ? "p" : safe.ToString()) + "_" + token + ".png";
            }
        }

        /// <summary>
        /// Whether a name is one <see cref="FileName"/> gives: what is served
        /// back is looked for only by this shape, so "index.json", a path with
        /// a separator in it and a ".." can never be named by a request
        /// </summary>
        public static bool IsFileName(string file)
        {
            if (file == null || file.Length < 14 || file.Length > 75 ||
                !file.EndsWith(".png", StringComparison.Ordinal))
            {
                return false;
            }

            // The stem may hold no '.', so the only dot in an accepted name is the one in ".png".
            string stem = file.Substring(0, file.Length - 4);
            foreach (char ch in stem)
            {
                bool ordinary = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') ||
                                (ch >= '0' && ch <= '9') || ch == '_' || ch == '-';
                if (!ordinary)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Whether a prefab name is worth keeping a picture of: not blank,
        /// with no control characters, and no longer than 128 bytes in UTF-8
        /// </summary>
        public static bool IsPrefabName(string prefab)
        {
            // The limit is in bytes, not characters: 64 copies of 'é' are 128 bytes and pass,
            // while 65 do not.
            if (string.IsNullOrWhiteSpace(prefab) ||
                Encoding.UTF8.GetByteCount(prefab) > 128)
            {
                return false;
            }

            foreach (char ch in prefab)
            {
                if (char.IsControl(ch))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Whether a file is a PNG and how big it is: the eight signature
        /// bytes, then chunks with proper types and right checksums, the first
        /// of them an IHDR, ending with an IEND and nothing after it
        /// </summary>
        public static bool IsPng(byte[] png, out int width, out int height, out string why)
        {
            width = height = 0;
            why = "not a PNG picture";
            // 45 bytes is the smallest file that can pass. That is the 8-byte signature, an IHDR
            // of 12 bytes of framing and 13 of data, and an empty IEND of 12.
            if (png == null || png.Length < 8 + 12 + 13 + 12)
            {
                return false;
            }

            for (int i = 0; i < Signature.Length; i++)
            {
                if (png[i] != Signature[i])
                {
                    return false;
                }
            }

            // Only the chunk framing and the IHDR size are checked; the image data itself is not
            // inflated.
            int offset = 8;
            int chunks = 0;
            bool header = false;
            // Every chunk is 12 bytes of framing (its length, type and CRC) around its data. The
            // loop stops when fewer than 12 bytes are left.
            while (offset + 12 <= png.Length)
            {
                uint length = BigEndian(png, offset);
                // The length is compared unsigned against what is left, so one near 4 GB is
                // refused here before it is ever cast to int.
                if (length > (uint)(png.Length - offset - 12))
                {
                    why = "a chunk runs past the end of the file";
                    return false;
                }

                string type = Encoding.ASCII.GetString(png, offset + 4, 4);
                // Each of the four type bytes must be an ASCII letter, upper or lower case.
                foreach (char ch in type)
                {
                    if (ch < 'a' || ch > 'z')
                    {
                        if (ch < 'A' || ch > 'Z')
                        {
                            why = "a chunk has no proper type";
                            return false;
                        }
                    }
                }

                // The CRC covers the type and the data, starting just after the length.
                uint crc = Crc(png, offset + 4, (int)length + 4);
                if (crc != BigEndian(png, offset + 8 + (int)length))
                {
                    why = "a chunk's checksum is wrong";
                    return false;
                }

                if (chunks == 0)
                {
                    if (type != "IHDR" || length != 13)
                    {
                        why = "the header is missing";
                        return false;
                    }

                    // IHDR's data starts 8 bytes into the chunk, the width first and then the
                    // height, both big-endian.
                    uint w = BigEndian(png, offset + 8);
                    uint h = BigEndian(png, offset + 12);
                    // Refusing zero and anything over 100,000 also keeps the casts to int below
                    // from going negative.
                    if (w == 0 || h == 0 || w > 100000 || h > 100000)
                    {
                        why = "its size makes no sense";
                        return false;
                    }

                    width = (int)w;
                    height = (int)h;
                    header = true;
                }

                chunks++;
                offset += 12 + (int)length;
                // IEND must be the last bytes of the file.
                if (type == "IEND")
                {
                    if (offset != png.Length)
                    {
                        why = "there is something after its end";
                        return false;
                    }

                    if (!header)
                    {
                        return false;
                    }

                    why = string.Empty;
                    return true;
                }

                // After 256 chunks that are not IEND the file is refused, though an IEND as the
                // 257th still ends it.
                if (chunks > 256)
                {
                    why = "it has too many chunks";
                    return false;
                }
            }

            // The bytes ran out, or fewer than 12 remained, before any IEND.
            why = "it has no end";
            return false;
        }

        private void Load()
        {
            string path = Path.Combine(Folder, IndexFileName);
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                JObject root = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                if (!(root["pictures"] is JArray array))
                {
                    return;
                }

                foreach (JObject item in array.OfType<JObject>())
                {
                    string prefab = (string)item["prefab"] ?? string.Empty;
                    string file = (string)item["file"] ?? string.Empty;
                    // An entry is dropped when its prefab would not be accepted, when its file is
                    // not the one FileName gives that prefab, or when the file is gone. An edited
                    // index therefore cannot point at another file in the folder.
                    if (!IsPrefabName(prefab) || !IsFileName(file) ||
                        !string.Equals(file, FileName(prefab), StringComparison.Ordinal) ||
                        !File.Exists(Path.Combine(Folder, file)))
                    {
                        continue;
                    }

                    // The size is taken from the index, not from the file on disk. A negative size
                    // adds nothing to the total.
                    int bytes = ((int?)item["bytes"]) ?? 0;
                    _byPrefab[prefab] = new WebPicture(prefab, (string)item["kind"] ?? string.Empty,
                        file, bytes, (long?)item["taken_unix_ms"] ?? 0L,
                        (string)item["taken_by"] ?? string.Empty);
                    _totalBytes += Math.Max(0, bytes);
                }

                _log.Info("ALIVE pictures: " +
                          _byPrefab.Count.ToString(CultureInfo.InvariantCulture) +
                          " picture(s) for the browser editor.");
            }
            catch (JsonException reason)
            {
                // Entries read before the failure stay loaded; the rest are dropped.
                _log.Warning("ALIVE pictures: the index could not be read, so the " +
                             "pictures are not shown until they are taken again: " +
                             reason.Message);
            }
            catch (IOException reason)
            {
                _log.Warning("ALIVE pictures: the index could not be read: " +
                             reason.Message);
            }
            catch (InvalidCastException reason)
            {
                _log.Warning("ALIVE pictures: the index could not be read: " +
                             reason.Message);
            }
        }

        private static string Clip(string text)
        {
            string value = text ?? string.Empty;
            // Refusals quote at most 64 characters of a name, then an ellipsis.
            return value.Length > 64 ? value.Substring(0, 64) + "…" : value;
        }

        private static uint BigEndian(byte[] b, int at)
        {
            // Big-endian, the order PNG stores its numbers in.
            return ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) |
                   ((uint)b[at + 2] << 8) | b[at + 3];
        }

        private static uint Crc(byte[] data, int offset, int count)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++)
            {
                crc = CrcTable[((int)crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }

            return crc ^ 0xFFFFFFFFu;
        }

        /// <summary>
        /// Each entry is the CRC of its index as a single byte, worked out one bit at a time, so
        /// Crc can take a byte per lookup.
        /// </summary>
        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }

                table[n] = c;
            }

            return table;
        }

        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly uint[] CrcTable = MakeCrcTable();
    }
}
