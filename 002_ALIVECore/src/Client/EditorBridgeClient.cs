using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client
{
    // Carries the editor's web asks across the connection the game already holds.
    //
    // The game keeps working over a connection that carries nothing else - no second
    // port, no extra login, nothing a firewall has to be persuaded about. Every ask
    // is one request/response pair on the server's own socket.
    //
    // The server enforces access again when the request arrives there, where it
    // cannot be bypassed; the client only carries the asks and their answers.
    public sealed class EditorBridgeClient
    {
        // How long to wait for one answer. A large spreadsheet is the longest thing
        // either side does, and still well under this.
        public const int TimeoutMs = 30_000;

        // How many asks may be waiting on the game at once. Each is answered on its
        // own when the game can spare the time, so a slow one does not hold fast ones
        // back - and the game is never asked things no one on the site is waiting for.
        public const int MostInFlight = 6;

        // A ceiling on how often the game is asked at all, whatever is waiting or
        // however many sites are open.
        public const int MostPerMinute = 120;

        // Pictures gather here until there is a batch of them - or the gather time
        // passes - and ride one trip.
        public const int PictureBatch = 24;
        public const int PictureGatherMs = 60;

        // How long a tab's unsaved changes keep vetoing the game's own saves. The
        // editor tab says when it lets go; this only answers for tabs that went away
        // without saying, so the lock releases rather than holding forever.
        public const long UnsavedHoldsMs = 12L * 60L * 60L * 1000L;

        // The route a gathered batch of pictures is asked on, as one POST whose list
        // of names rides in the body, because the list is too long for a query.
        public const string PicturesRoute = "/api/pictures/many";

        // How long after an index is taken, and between batches, the fill queue waits
        // before offering its pictures, so they never ride ahead of a web click.
        public const int FillEveryMs = 10_000;

        // How long after a lost link an ask still waits for it to come back rather
        // than failing at once.
        public const long ReconnectGraceMs = 120L * 1000L;

        /// <summary>
        /// This lock guards every queue and dictionary below. Answers are always finished outside
        /// it.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Queue<Pending> _queued = new Queue<Pending>();
        private readonly Queue<long> _sentAt = new Queue<long>();
        private readonly Dictionary<uint, Pending> _inFlight
            = new Dictionary<uint, Pending>();
        private readonly Dictionary<string, PictureWait> _pictures
            = new Dictionary<string, PictureWait>(StringComparer.Ordinal);
        private readonly Dictionary<string, (int Count, string[] Names, long Since)> _unsaved
            = new Dictionary<string, (int Count, string[] Names, long Since)>(StringComparer.Ordinal);

        /// <summary>
        /// Ids start below 2^30 and are never zero, so ++ stays far from wrapping back to 0. An Id
        /// of 0 means the ask was never sent. For example, a TickCount of 0x7fffffff masks to
        /// 0x3fffffff, giving a first Id of 0x40000001.
        /// </summary>
        private uint _nextId = unchecked((uint)Environment.TickCount & 0x3fffffff) + 1;
        /// <summary>
        /// A value of -1 means no picture batch is due.
        /// </summary>
        private long _picturesDueMs = -1;
        private readonly Queue<(string File, string Keep)> _fill
                    = new Queue<(string File, string Keep)>();
        private long _fillDueMs;
        /// <summary>
        /// A value of -1 means the link has not been lost since this client was made.
        /// </summary>
        private long _lostMs = -1;
        /// <summary>
        /// Volatile, because Ask and Picture read it without the lock.
        /// </summary>
        private volatile bool _connected;
        private long _bytesIn;

        private readonly Func<IWireMessage, bool, uint> _send;
        private readonly Func<long> _now;

        public string ServerName { get; set; } = string.Empty;

        // How long an ask waits out a dropped link before it reports one.
        public int ReconnectWaitMs { get; set; } = 10_000;

        // send goes through the one place the client's socket is owned. now is the
        // mod timer's own clock, so the deadlines below are the game's, not the OS's.
        public EditorBridgeClient(Func<IWireMessage, bool, uint> send, Func<long> nowMs)
        {
            _send = send ?? throw new ArgumentNullException(nameof(send));
            _now = nowMs ?? throw new ArgumentNullException(nameof(nowMs));
        }

        // Whether the server has signed the session in, and whether it grants
        // super-admin rights.
        public bool Connected => _connected;
        public bool SuperAdmin { get; private set; }

        // The game's view caches. The mod sets this once they exist, so a picture the
        // game has loaded comes from memory and the rest ride one gathered trip.
        public EditorCache Cache { get; set; }

        // How many asks are queued or waiting on an answer.
        public int Waiting
        {
            get { lock (_gate) return _queued.Count + _inFlight.Count; }
        }

        // How many pictures are waiting to be asked for or answered.
        internal int PicturesWaiting
        {
            get { lock (_gate) return _pictures.Count; }
        }

        // How many asks have been sent, and how many files are left to fetch from
        // the list a character's level last rode across.
        public long Asked => Interlocked.Read(ref _asked);
        public int ToFill { get { lock (_gate) return _fill.Count; } }

        // How many answer bytes have come back through the game.
        public long BytesIn => Interlocked.Read(ref _bytesIn);

        // Ask the server through the game, and wait out its answer.
        public BridgeAnswer Ask(string method, string path,
                                IReadOnlyDictionary<string, string> query,
                                string contentType, string body,
                                int timeoutMs = TimeoutMs)
        {
            // The link drops now and then - the far end times it out and the mod
            // reconnects a moment later. Across that gap an ask reporting the link
            // down makes the editor look broken when a second try would have worked.
            if (!_connected && !WaitForReconnect())
            {
                return BridgeAnswer.Offline(
                    "Your game is not connected to the server, so it cannot ask it anything.");
            }

            var body_bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
            // The limit is 204,800 UTF-8 bytes, not characters, so multi-byte text reaches it
            // sooner.
            if (body_bytes.Length > 204_800)
            {
                return BridgeAnswer.Json(413,
                    "{\"error\":\"That change is too large to send through the game.\"}");
            }

            var pending = new Pending(method ?? "GET", path ?? "/",
                query ?? new Dictionary<string, string>(),
                contentType ?? string.Empty, body_bytes, null);

            lock (_gate) { _queued.Enqueue(pending); }

            // On a timeout, Expire marks the ask abandoned and drops it from the in-flight set.
            // Tick then skips it if it is still queued, and Handle ignores its late parts.
            return pending.Wait(timeoutMs) ?? Expire(pending);
        }

        // Fetch the picture one of the game's own levels keeps, and wait out its
        // answer. An empty answer with no error means the game has none under that
        // name, or could not turn it into a picture - an image missing is not an
        // error. taken - the SAVES timestamp the client's name should carry.
        public byte[] Picture(string file, string taken, int timeoutMs, out bool offline)
        {
            offline = false;

            // A name the game cannot hold, or whose picture is already on the client,
            // costs nothing and waits for nothing.
            if (!EditorCache.IsSafeName(file)) { return null; }

            // A SAVES picture is not safe to keep under the file name alone: the
            // timestamp is what tells two pictures of the same name apart.
            var keep = KeepName(file, taken);

            var cached = Cache?.Read(keep);
            if (cached != null) { return cached; }
            // Unlike Ask, a picture does not wait out a reconnect. It reports offline at once.
            if (!_connected)    { offline = true; return null; }

            // Asking again for a picture already on its way shares its answer rather
            // than asking twice.
            PictureWait wait;
            lock (_gate)
            {
                // The wait is keyed by file, not by keep name. A second caller for the same file
                // shares the first caller's wait, including its keep name.
                if (!_pictures.TryGetValue(file, out wait) || wait == null)
                {
                    wait = new PictureWait { Keep = keep };
                    _pictures[file] = wait;
                }
                // Only the first picture opens the window; later ones do not push it back. For
                // example, a first picture at 1000 ms makes the batch due at 1060 ms.
                if (_picturesDueMs < 0) { _picturesDueMs = _now() + PictureGatherMs; }
            }
            // A caller that times out still leaves its picture waiting. When the picture arrives
            // it is cached for next time.
            if (!wait.Done.Wait(timeoutMs)) { return null; }
            offline = wait.Offline;
            return wait.Png;
        }

        // Turn the index the mod just fetched into the fill queue: the pictures that
        // are not already on the client's disk, each under the name it will carry.
        public int FillFromIndex(byte[] json)
        {
            var cache = Cache;
            if (cache == null || json == null || json.Length == 0) { return 0; }

            var files = new List<(string File, string Keep)>();
            try
            {
                var doc = JObject.Parse(Encoding.UTF8.GetString(json));
                // A missing or non-array "pictures" gives no entries, so the waiting list is
                // cleared.
                foreach (var entry in (doc["pictures"] as JArray ?? new JArray())
                                      .OfType<JObject>())
                {
                    var file = (entry["file"] as JValue)?.Type == JTokenType.String
                                    ? (string)entry["file"] ?? string.Empty
                                    : string.Empty;
                    var taken = (entry["taken_unix_ms"] as JValue)?.Type == JTokenType.Integer
                                    ? ((long)entry["taken_unix_ms"])
                                      .ToString(CultureInfo.InvariantCulture)
                                    : string.Empty;
                    if (!EditorCache.IsSafeName(file)) { continue; }

                    var keep = KeepName(file, taken);
                    if (!cache.Has(keep)) { files.Add((file, keep)); }
                }
            }
            catch (JsonException) { return ToFill; }

            lock (_gate)
            {
                // A newer character's list replaces the one still waiting.
                _fill.Clear();
                foreach (var f in files) { _fill.Enqueue(f); }
                // A new index restarts the wait, so its first batch goes out FillEveryMs later.
                _fillDueMs = _now() + FillEveryMs;
                return _fill.Count;
            }
        }

        // The name a cached picture keeps on the client's disk: the game's own file
        // name, prefixed, and carrying the SAVES timestamp when the game sent one.
        private static string KeepName(string file, string taken)
        {
            // For example, file "a.png" with taken "123" keeps as "pic-123-a.png".
            return "pic-" + (EditorCache.IsSafeName(taken) ? taken + "-" : string.Empty) + file;
        }

        // How many asks have been put to the server over the connection. Pictures
        // served from the cache never count.
        private long _asked;

        // The server sends these whenever the stance changes, and once they land the
        // session is established. Every write re-checks them there.
        public void SessionReady(bool superAdmin)
        {
            SuperAdmin = superAdmin;
            _connected = true;
        }

        public void SuperAdminChanged(bool superAdmin)
        {
            // A change arriving after the session ended cannot bring rights back.
            if (_connected) { SuperAdmin = superAdmin; }
        }

        // The editor tab reports its unsaved changes through the one hook the game
        // consults before it writes a file, so the game's own saves do not write over
        // work the page has not shipped yet. The veto and message live in the mod;
        // this holds them, keyed by tab, since several editors may be open at once.
        public void ReportUnsaved(string tab, int count, IEnumerable<string> names)
        {
            if (string.IsNullOrEmpty(tab) || tab.Length > 64) { return; }

            lock (_gate)
            {
                if (count <= 0) { _unsaved.Remove(tab); return; }
                // At most 20 names are kept, each cut to 80 characters, and the report time is
                // stamped for the expiry in Unsaved.
                _unsaved[tab] = (count,
                    (names ?? Array.Empty<string>()).Take(20).Select(
                        n => n.Length > 80 ? n.Substring(0, 80) : n).ToArray(),
                    _now());
            }
        }

        // Read the body the editor's hook sends. A body that will not parse reports
        // nothing rather than leaving a stale entry standing.
        public void ReportUnsavedJson(string json)
        {
            try
            {
                var doc = JObject.Parse(json ?? "{}");
                var tab = (doc["tab"] as JValue)?.Type == JTokenType.String
                                ? (string)doc["tab"] ?? string.Empty
                                : string.Empty;
                var count = (doc["unsaved"] as JValue)?.Type == JTokenType.Integer
                                ? (int)Math.Max(0L, Math.Min(1000L, (long)doc["unsaved"]))
                                : 0;
                var names = (doc["names"] as JArray)?.OfType<JValue>()
                            .Where(x => x.Type == JTokenType.String)
                            .Select(x => (string)x ?? string.Empty)
                            .Where(x => x.Length > 0).ToList() ?? new List<string>();
                ReportUnsaved(tab, count, names);
            }
            catch (JsonException) { }
        }

        // The names a save is blocked on, for the game to show. Entries a tab walked
        // away from without saying quietly expire rather than holding the lock forever.
        public IReadOnlyList<string> Unsaved()
        {
            lock (_gate)
            {
                var now = _now();
                // The keys are copied with ToList before removal, so the dictionary is not changed
                // while it is being enumerated.
                foreach (var tab in _unsaved.Where(
                        u => now - u.Value.Since > UnsavedHoldsMs)
                                    .Select(u => u.Key).ToList())
                {
                    _unsaved.Remove(tab);
                }

                var names = new List<string>();
                foreach (var u in _unsaved.Values)
                {
                    // A tab that sent a count but no names shows as a line such as "3 unsaved
                    // changes" or "1 unsaved change".
                    if (u.Names.Length == 0)
                    {
                        names.Add(u.Count.ToString(CultureInfo.InvariantCulture)
                                  + " unsaved change" + (u.Count == 1 ? string.Empty : "s"));
                    }
                    else { names.AddRange(u.Names); }
                }
                // Duplicates across tabs are removed before the cap of 20.
                return names.Distinct(StringComparer.Ordinal).Take(20).ToList();
            }
        }

        // The link to the server went away. The asks in flight are answered now
        // rather than when their clock runs out, and anything still arriving from
        // the dead socket is ignored.
        public void SessionEnded()
        {
            // The loss time is stamped only on the connected-to-lost change, so repeated calls do
            // not restart the grace window.
            if (_connected) { Interlocked.Exchange(ref _lostMs, _now()); }
            _connected = false;
            SuperAdmin = false;

            List<Pending> aborted;
            List<PictureWait> waiting;
            lock (_gate)
            {
                aborted = _queued.Concat(_inFlight.Values).ToList();
                _queued.Clear();
                _inFlight.Clear();
                waiting = _pictures.Values.ToList();
                _pictures.Clear();
                _picturesDueMs = -1;
            }
            // Asks and pictures are answered outside the lock. Follow-ups such as the picture
            // batch's take _gate themselves.
            foreach (var pending in aborted)
            {
                pending.Finish(BridgeAnswer.Offline(
                    "Your game left the server before the answer came."));
            }
            foreach (var wait in waiting) { wait.Finish(null, offline: true); }
        }

        // Called from the mod between waits. Also where the asks queued since the
        // last call are put to the server, and where waiting pictures are gathered
        // into one trip.
        public void Tick()
        {
            if (!_connected) { return; }

            var now = _now();
            List<string> gather = null;
            lock (_gate)
            {
                // Offer the list's waiting files only while nothing else is waiting.
                if (_fill.Count > 0 && now >= _fillDueMs && _queued.Count == 0
                    && _inFlight.Count == 0 && _pictures.Count == 0)
                {
                    _fillDueMs = now + FillEveryMs;
                    var offered = 0;
                    while (_fill.Count > 0 && offered < PictureBatch)
                    {
                        var item = _fill.Dequeue();
                        // With no cache set, fill items are dropped rather than fetched. Files
                        // already cached are skipped and do not count toward the batch.
                        if (Cache?.Has(item.Keep) ?? true) { continue; }
                        _pictures[item.File] = new PictureWait { Keep = item.Keep };
                        offered++;
                    }
                    // A due time of now sends the offered batch in this same tick.
                    if (offered > 0) { _picturesDueMs = now; }
                }

                // A batch leaves once its gather window has passed, or as soon as a full batch of
                // unasked names is waiting, whichever comes first.
                if (_picturesDueMs >= 0 && (now >= _picturesDueMs
                    || _pictures.Count(p => !p.Value.Asked) >= PictureBatch))
                {
                    // The first names not yet asked ride this trip.
                    gather = _pictures.Where(p => !p.Value.Asked).Select(p => p.Key)
                                .Take(PictureBatch).ToList();
                    foreach (var file in gather!) { _pictures[file].Asked = true; }

                    // Names left over get another gather window.
                    _picturesDueMs = _pictures.Any(p => !p.Value.Asked) ? now + PictureGatherMs : -1;
                }
            }
            // The picture trip is queued as an ordinary ask. The loop below sends it under the
            // same in-flight and per-minute limits.
            if (gather != null && gather.Count > 0) { AskPictures(gather); }

            while (true)
            {
                Pending next;
                lock (_gate)
                {
                    if (_inFlight.Count >= MostInFlight || _queued.Count == 0) { break; }

                    // The clock of asks sent in the last minute. The ones that passed
                    // it leave first, then a full count holds the rest until one does.
                    while (_sentAt.Count > 0 && now - _sentAt.Peek() >= 60_000) { _sentAt.Dequeue(); }
                    if (_sentAt.Count >= MostPerMinute) { break; }

                    next = _queued.Dequeue();
                    // An abandoned ask is dropped without taking a rate slot or an Id.
                    if (next.Abandoned) { continue; } // Its reader already stopped waiting.

                    _sentAt.Enqueue(now);
                    // Ids are given only at send time, which is what lets Expire tell queued asks
                    // from sent ones.
                    next.Id = ++_nextId;
                    // The ask is registered before it is sent, so parts that come back at once
                    // already find it.
                    _inFlight[next.Id] = next;
                }

                var message = new AdminWebRequest
                {
                    Id = next.Id,
                    Method = next.Method,
                    Path = next.Path,
                    Query = next.Query.Take(32).ToList(),
                    ContentType = next.ContentType,
                    Body = ByteString.CopyFrom(next.Body),
                };

                // The send happens outside the lock. A sequence of 0 means nothing went out, so
                // the ask is answered as offline right away.
                var seq = _send(message, false);
                // The count includes sends that returned 0.
                Interlocked.Increment(ref _asked);
                if (seq == 0)
                {
                    lock (_gate) { _inFlight.Remove(next.Id); }
                    next.Finish(BridgeAnswer.Offline("Your game is not connected to the server."));
                    continue;
                }

                next.Seq = seq;
            }
        }

        // Feed an inbound wire message to the client. Returns false for anything
        // that is not its own.
        public bool Handle(ushort type, ByteString payload)
        {
            // 265 is the admin web part message.
            if (type != 265) { return false; }

            if (!WireMessage.TryParse<AdminWebPart>(
                    payload, AdminWebPart.Read, out var part, out _, out _))
            {
                // A part that will not parse is still claimed as this client's type, and then
                // dropped.
                return true;
            }

            Pending pending;
            lock (_gate)
            {
                // A part for an unknown id is dropped. Its ask was already answered, expired, or
                // belonged to an earlier session.
                if (!_inFlight.TryGetValue(part.Id, out pending)) { return true; }
            }

            Interlocked.Add(ref _bytesIn, part.Slice.Length);

            if (!pending.Add(part))
            {
                lock (_gate) { _inFlight.Remove(part.Id); }
                pending.Finish(BridgeAnswer.Json(502,
                    "{\"error\":\"The server's answer came back damaged through the game. Try again.\"}"));
                return true;
            }

            if (pending.Complete)
            {
                lock (_gate) { _inFlight.Remove(part.Id); }
                pending.Finish(pending.Answer());
            }
            return true;
        }

        // The server turned the game's ask away at the connection. It names which
        // ask, and why - and answering it here spares that ask its wait.
        public bool Refused(uint seq, int status, string why)
        {
            Pending pending;
            lock (_gate)
            {
                pending = _inFlight.Values
                                   .FirstOrDefault(p => p.Seq == seq && seq != 0);
                if (pending == null) { return false; }
                _inFlight.Remove(pending.Id);
            }
            pending.Finish(BridgeAnswer.Json(status,
                "{\"error\":" + BridgeAnswer.Quote(why) + "}"));
            return true;
        }

        // Wait out a link that has gone down and come back again.
        private bool WaitForReconnect()
        {
            var lost = Interlocked.Read(ref _lostMs);
            // Fail at once if the link was never lost, or if it was lost more than 120 s ago.
            // Otherwise the calling thread polls every 50 ms for up to ReconnectWaitMs.
            if (lost < 0 || _now() - lost > ReconnectGraceMs)
            {
                return false;
            }

            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (!_connected && waited.ElapsedMilliseconds < ReconnectWaitMs)
            {
                Thread.Sleep(50);
            }
            return _connected;
        }

        private BridgeAnswer Expire(Pending pending)
        {
            pending.Abandoned = true;
            // An Id of 0 means the ask never left the queue, so there is nothing in flight to
            // remove.
            lock (_gate) { if (pending.Id != 0) { _inFlight.Remove(pending.Id); } }

            if (!_connected)
            {
                return BridgeAnswer.Offline("Your game is not connected to the server.");
            }
            return BridgeAnswer.Json(504,
                "{\"error\":\"The server did not answer through your game in time. Try again.\"}");
        }

        // Ask the game for all the waiting pictures together, and spread the answer
        // back over their waits, keeping each picture found in the cache.
        private void AskPictures(List<string> names)
        {
            var body = "{\"files\":[" + string.Join(",",
                names.Select(BridgeAnswer.Quote)) + "]}";
            var pending = new Pending("POST", PicturesRoute,
                new Dictionary<string, string>(), "application/json",
                Encoding.UTF8.GetBytes(body),
                answer =>
                {
                    // Any status other than 200 leaves every name with no picture. Only 503 marks
                    // them offline.
                    var found = answer.Status == 200 ? ReadPictures(answer.Body)
                                : new Dictionary<string, byte[]>();
                    var offline = answer.Status == 503;

                    foreach (var file in names)
                    {
                        found.TryGetValue(file, out var png);
                        PictureWait wait;
                        lock (_gate)
                        {
                            if (_pictures.TryGetValue(file, out wait)) { _pictures.Remove(file); }
                        }
                        // The cache is written even when no one is still waiting, for example for
                        // fill-queue items or timed-out callers. Without a wait, the plain "pic-"
                        // name is used.
                        if (png != null) { Cache?.Write(wait?.Keep ?? "pic-" + file, png); }
                        wait?.Finish(png, offline);
                    }
                });

            lock (_gate) { _queued.Enqueue(pending); }
        }

        // The envelope's body: pairs of name length, name, byte count, then the PNG.
        public static Dictionary<string, byte[]> ReadPictures(byte[] body)
        {
            var found = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            if (body == null) { return found; }

            int offset = 0;
            while (offset + 2 <= body.Length)
            {
                // The name length is two little-endian bytes. For example, bytes 05 00 mean a
                // five-byte UTF-8 name.
                int nameLength = body[offset] | (body[offset + 1] << 8);
                offset += 2;
                // A zero length ends the read. The + 4 makes sure the size field also fits before
                // it is read.
                if (nameLength == 0 || offset + nameLength + 4 > body.Length) { break; }

                var name = Encoding.UTF8.GetString(body, offset, nameLength);
                offset += nameLength;
                // The four size bytes are little-endian and read as unsigned before widening, so a
                // set top bit gives a large positive size instead of a negative one. For example,
                // bytes 00 00 00 80 read as 2147483648, which the next check rejects.
                long size = (uint)(body[offset] | (body[offset + 1] << 8)
                    | (body[offset + 2] << 16) | (body[offset + 3] << 24));
                offset += 4;
                // The size is compared against the bytes left rather than offset + size, so the
                // sum cannot overflow. A size running past the body ends the read, and every entry
                // already read is kept.
                if (size > body.Length - offset) { break; }

                var png = new byte[size];
                Buffer.BlockCopy(body, offset, png, 0, (int)size);
                offset += (int)size;
                found[name] = png;
            }
            return found;
        }

        // One ask on its way: what was asked, the answer's parts as they arrive,
        // and the wait its asker sits in.
        private sealed class Pending
        {
            private readonly Action<BridgeAnswer> _then;
            private readonly OneTime _done = new OneTime();
            private readonly List<(long Offset, byte[] Slice)> _parts
                = new List<(long Offset, byte[] Slice)>();
            private long _total = -1;
            private long _received;
            private ushort _status;
            private string _type = string.Empty;
            private string _cache = string.Empty;
            private BridgeAnswer _answer;
            private int _finished;

            // Set once the asker stopped waiting, so the ask is never sent.
            internal volatile bool Abandoned;

            internal Pending(string method, string path,
                             IReadOnlyDictionary<string, string> query,
                             string contentType, byte[] body,
                             Action<BridgeAnswer> then)
            {
                Method = method;
                Path = path;
                // The pairs are copied into a list, so later changes to the caller's dictionary do
                // not reach the queued ask.
                Query = query.Select(q => new KeyValuePair<string, string>(q.Key, q.Value)).ToList();
                ContentType = contentType;
                Body = body;
                _then = then;
            }

            internal uint Id { get; set; }
            internal uint Seq { get; set; }
            internal string Method { get; }
            internal string Path { get; }
            internal List<KeyValuePair<string, string>> Query { get; }
            internal string ContentType { get; }
            internal byte[] Body { get; }

            /// <summary>
            /// An announced total of zero completes on its first part.
            /// </summary>
            internal bool Complete => _total >= 0 && _received >= _total;

            // Take one part of the answer. A part that does not fit the answer the
            // first part announced is refused.
            internal bool Add(AdminWebPart part)
            {
                if (_total < 0)
                {
                    var announced = (long)part.TotalBytes;
                    // The whole answer is later copied into one byte[(int)_total], so an announced
                    // size above int.MaxValue is refused here.
                    if (announced < 0 || announced > int.MaxValue) { return false; }
                    _total = announced;
                    _status = part.Status;
                    _type = part.ContentType;
                    _cache = part.CacheControl;
                }

                var offset = (long)part.Offset;
                // Every part must repeat the total the first part announced and must fit inside
                // it. For example, with a total of 100, a 40-byte slice at offset 70 is refused.
                if ((long)part.TotalBytes != _total
                    || offset < 0
                    || offset + part.Slice.Length > _total)
                {
                    return false;
                }

                // The parts are kept as they arrive and put together only once they
                // cover the announced size, so memory follows what actually came.
                var slice = part.Slice.ToArray();
                _parts.Add((offset, slice));
                _received += slice.Length;
                return true;
            }

            internal BridgeAnswer Answer()
            {
                if (_total < 0)
                {
                    // This runs only when no part ever arrived, and gives an empty body.
                    return new BridgeAnswer(_status, _type, Array.Empty<byte>(), _cache);
                }

                var buffer = new byte[(int)_total];
                foreach (var p in _parts)
                {
                    Buffer.BlockCopy(p.Slice, 0, buffer, (int)p.Offset, p.Slice.Length);
                }
                return new BridgeAnswer(_status, _type, buffer, _cache);
            }

            // Only the first answer counts; a follow-up that fails is not the
            // finisher's problem.
            internal void Finish(BridgeAnswer answer)
            {
                // Handle, Refused, SessionEnded and a late answer can all race to finish the same
                // ask. Only the first one to swap the flag sets the answer and runs the follow-up.
                if (Interlocked.Exchange(ref _finished, 1) != 0) { return; }

                // The answer is stored before the signal is set, so a waiter released by Set
                // always reads it.
                _answer = answer;
                _done.Set();
                // The follow-up runs on the finisher's thread. Its exceptions are swallowed so
                // that the finisher, often a loop over many asks, goes on.
                try { _then?.Invoke(answer); }
                catch (Exception) { }
            }

            internal BridgeAnswer Wait(int timeoutMs)
            {
                // A zero or negative timeout still gets a one-millisecond wait. A null return
                // means timed out, not a null answer.
                if (!_done.Wait(Math.Max(1, timeoutMs))) { return null; }
                return _answer;
            }
        }

        // A signal that is set once and stays set.
        private sealed class OneTime
        {
            private readonly object _gate = new object();
            private bool _set;

            internal void Set()
            {
                lock (_gate)
                {
                    _set = true;
                    Monitor.PulseAll(_gate);
                }
            }

            internal bool Wait(int timeoutMs)
            {
                var waited = System.Diagnostics.Stopwatch.StartNew();
                lock (_gate)
                {
                    while (!_set)
                    {
                        // The time left is worked out again after every wake, because Monitor.Wait
                        // can return before the signal is set.
                        var left = timeoutMs - waited.ElapsedMilliseconds;
                        if (left <= 0) { return false; }
                        Monitor.Wait(_gate, (int)left);
                    }
                    return true;
                }
            }
        }

        // One picture waiting to ride a gathered trip.
        private sealed class PictureWait
        {
            internal string Keep { get; init; } = string.Empty;
            internal bool Asked { get; set; }
            internal OneTime Done { get; } = new OneTime();
            internal byte[] Png { get; private set; }
            internal bool Offline { get; private set; }

            internal void Finish(byte[] png, bool offline)
            {
                Png = png;
                Offline = offline;
                Done.Set();
            }
        }
    }
}
