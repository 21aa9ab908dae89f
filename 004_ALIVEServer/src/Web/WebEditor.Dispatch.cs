using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Packs;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Core.Web;
using ALIVE.Server.Content;
using ALIVE.Server.Platform;
using ALIVE.Server.Sessions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SA = ALIVE.Core.Content.Mods;

namespace ALIVE.Server.Web
{
    /// <summary>
    /// The world editor in a browser: a small page the server serves on this machine.
    ///
    /// It answers at http://127.0.0.1:port/ on the server machine and <b>only</b> there.
    ///
    /// Every route that hands back real data is open only to someone who loaded the page first. The page carries a
    /// hard-to-guess key, and a request must prove it holds the key: as a header, or as a cookie the browser stored
    /// when the page was opened through the link file the server writes (<see cref="LinkFileName" />).
    /// </summary>
    public sealed partial class WebEditor : IDisposable
    {
        /// <summary>
        /// Filled by request threads in OnMain and drained on the game thread by Pump and, at the
        /// end, by Dispose.
        /// </summary>
        private readonly ConcurrentQueue<MainWork> _queue = new ConcurrentQueue<MainWork>();
        // platform id -> character name for reputation notes, with a short safety bound.
        private readonly ConcurrentDictionary<string, string> _names = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        private string _key = string.Empty;

        private WebEditor(AlivePaths paths, ContentService content, IAliveLog log)
        {
            _paths = paths;
            _content = content;
            _log = log;
        }

        /// <summary>The port the page answers on, or zero while it is not.</summary>
        public int Port
        {
            get
            {
                return _server == null ? 0 : _server.Port;
            }
        }

        /// <summary>Whether the page is up right now.</summary>
        public bool Listening
        {
            get
            {
                return _server != null;
            }
        }

        /// <summary>Who a change made right now is attributed to.</summary>
        internal static string Who
        {
            get
            {
                return _who ?? Actor;
            }
        }

        /// <summary>
        /// Whether the change being made right now came to the server through a game (carrying its who) rather than
        /// this machine's own page.
        /// </summary>
        internal static bool ThroughAGame
        {
            get
            {
                return _who != null;
            }
        }

        /// <summary>
        /// The file a person opens to open the editor: a page of their own that points the browser at the editor.
        /// </summary>
        public string LinkFile
        {
            get
            {
                return Path.Combine(_paths.Web, LinkFileName);
            }
        }

        /// <summary>Where the page's own catalogue comes from.</summary>
        public Func<WebCatalog> Catalog
        {
            get;
            set;
        }

        /// <summary>
        /// What the catalogue was built from last, so a changed one is picked up.
        /// </summary>
        public Func<int> CatalogStamp
        {
            get;
            set;
        }

        /// <summary>The world's name, for the page to title itself with.</summary>
        public Func<string> WorldName
        {
            get;
            set;
        }

        /// <summary>The pictures a keeper has asked for, if any have been.</summary>
        public WebPictures Pictures
        {
            get;
            set;
        }

        /// <summary>Starts the editor's page on its own port.</summary>
        public static WebEditor Start(AlivePaths paths, ContentService content, int port, IAliveLog log, ISecureRandom random)
        {
            WebEditor editor = Create(paths, content, log);
            try
            {
                // Dispose on failure releases whatever Listen acquired before it threw. The bare
                // throw keeps the original exception and its stack.
                editor.Listen(port, random);
            }
            catch
            {
                editor.Dispose();
                throw;
            }
            return editor;
        }

        /// <summary>A still editor, answering nothing until <see cref="Listen"/> is asked.</summary>
        public static WebEditor Create(AlivePaths paths, ContentService content, IAliveLog log)
        {
            if (paths == null)
            {
                throw new ArgumentNullException("paths");
            }

            if (content == null)
            {
                throw new ArgumentNullException("content");
            }

            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            return new WebEditor(paths, content, log);
        }

        /// <summary>Opens the page on its port.</summary>
        public void Listen(int port, ISecureRandom random)
        {
            if (random == null)
            {
                throw new ArgumentNullException("random");
            }

            if (_server != null)
            {
                throw new InvalidOperationException("The editor is already listening.");
            }

            // 32 random bytes give a 64-character key. "x2" pads each byte to two lowercase hex
            // digits, so 0x0a becomes "0a" and 255 becomes "ff". A new key is made on every
            // Listen, so a link file or cookie from an earlier run no longer matches.
            byte[] raw = new byte[32];
            random.Fill(raw);
            var hex = new StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                hex.Append(raw[i].ToString("x2", CultureInfo.InvariantCulture));
            }

            _key = hex.ToString();
            LocalHttpServer server = new LocalHttpServer(Handle, _log);
            server.Start(port);
            // Set only after Start returns, so a port that fails to open leaves Listening false
            // and Listen can be tried again.
            _server = server;
            Directory.CreateDirectory(_paths.Web);
            // Written only once the server is listening, so a port that failed to open leaves no
            // new link file. The encoding writes UTF-8 without a byte-order mark.
            File.WriteAllText(LinkFile, LinkPage(), new UTF8Encoding(false));
            _log.Info("ALIVE web editor: listening on http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture)
                + "/ for this machine only. Open " + LinkFile + " in a browser on this machine to use it.");
        }

        /// <summary>
        /// Serves what the page waited for, on the game's own thread. Runs from the game's tick. Returns how many
        /// were served.
        /// </summary>
        public int Pump(int most = 8)
        {
            var done = 0;
            MainWork work;
            while (done < most && _queue.TryDequeue(out work))
            {
                // The request was given up on before the game's thread reached it, so nobody waits for its answer.
                if (work.TryStart() == false)
                {
                    continue;
                }

                // Only claimed work counts toward most, so abandoned entries skipped in the queue
                // do not use up a tick's budget.
                done++;
                LocalResponse answer;
                // The previous who is restored in finally, so a throwing request cannot leave its
                // attribution on later work. Finish runs after the restore, outside the try.
                string was = _who;
                _who = work.Who;
                try
                {
                    answer = work.Run();
                }
                catch (Exception e)
                {
                    _log.Failure("ALIVE web editor: a request failed.", e);
                    answer = LocalResponse.Text(500, "Something went wrong on the server; its log says what.");
                }
                finally
                {
                    _who = was;
                }

                work.Finish(answer);
            }

            return done;
        }

        /// <summary>Closes the page.</summary>
        public void Dispose()
        {
            // Set before the queue is drained, so a later OnMain that sees it answers 503 instead
            // of queueing.
            _stopped = true;
            if (_server != null)
            {
                _server.Dispose();
            }

            MainWork leftOver;
            while (_queue.TryDequeue(out leftOver))
            {
                // Only the ones still to be claimed are answered here.
                if (leftOver.TryStart())
                {
                    leftOver.Finish(LocalResponse.Text(503, "The server is stopping."));
                }
            }
        }

        internal LocalResponse Handle(LocalRequest request)
        {
            LocalResponse answer = HandleCore(request);
            DebugWeb(request, answer);
            return answer;
        }

        /// <summary>
        /// Answers one request a game passed on, run with who is asking so the change is attributed to them.
        /// Throws if the request arrived without a launching person.
        /// </summary>
        internal LocalResponse HandleBridged(LocalRequest request, string platformId)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (string.IsNullOrEmpty(platformId))
            {
                throw new ArgumentException("A request through a game is someone's.", "platformId");
            }

            // No LoopbackGate.Check runs on this path, so a bridged request is not held to the
            // host, origin or key rules the page's own requests face. Only whether it reads or
            // changes is judged.
            string was = _who;
            _who = platformId;
            try
            {
                LocalResponse answer = Dispatch(request, LoopbackGate.IsRead(request));
                DebugWeb(request, answer);
                return answer;
            }
            finally
            {
                _who = was;
            }
        }

        /// <summary>
        /// The character name for a platform id, for the reputation notes; a system actor is its own name.
        /// Cached per server process, at most 1000 names.
        /// </summary>
        internal string NameOf(string platformId)
        {
            // A null id gives an empty string, and Actor names itself without a store lookup.
            if (string.IsNullOrEmpty(platformId) || platformId == Actor)
            {
                return platformId ?? string.Empty;
            }

            string cached;
            if (_names.TryGetValue(platformId, out cached))
            {
                return cached;
            }

            // Falls back to the platform id itself when no player is found or the record has no
            // character name.
            string name = platformId;
            try
            {
                IReadOnlyList<PlayerRecord> found = Host?.Store.SearchPlayers(new PlayerQuery
                {
                    Kind = PlayerQueryKind.PlatformId,
                    Text = platformId,
                    Limit = 1,
                });
                PlayerRecord record = found == null || found.Count == 0 ? null : found[0];
                if (record != null && string.IsNullOrEmpty(record.CharacterName) == false)
                {
                    name = record.CharacterName;
                }
            }
            catch (Exception e)
            {
                _log.Warning("ALIVE web editor: could not read " + platformId + "'s name: " + e.Message);
                // A failed read is returned but not cached, so the next call tries the store
                // again.
                return name;
            }

            // Once 1000 names are held, further ids are still answered but looked up in the store
            // on every call.
            if (_names.Count < 1000)
            {
                _names[platformId] = name;
            }

            return name;
        }

        private LocalResponse HandleCore(LocalRequest request)
        {
            string port = Port.ToString(CultureInfo.InvariantCulture);
            // The current port and key are passed for each request, and only the default verdict
            // reaches Dispatch.
            switch (LoopbackGate.Check(request, Port, _key))
            {
                case LoopbackGate.Verdict.ElsewhereHost:
                    return LocalResponse.Text(403, "This editor only answers at http://127.0.0.1:" + port + "/ on the server machine.");
                case LoopbackGate.Verdict.ElsewhereOrigin:
                    return LocalResponse.Text(403, "Requests from other pages are refused.");
                case LoopbackGate.Verdict.ChangeOverGet:
                    return LocalResponse.Text(403, "Changes are only taken from the editor's own page.");
                case LoopbackGate.Verdict.OpenPage:
                    return LoopbackGate.Opened(_key);
                case LoopbackGate.Verdict.NeedsKey:
                    // What follows is real work, so it is only brought to whoever loaded the page first.
                    return Locked();
                default:
                    return Dispatch(request, LoopbackGate.IsRead(request));
            }
        }

        /// <summary>
        /// Answers a request that has passed its door.
        /// </summary>
        private LocalResponse Dispatch(LocalRequest request, bool reads)
        {
            // Picture files are matched by prefix before the exact-path switch, since their names
            // vary.
            if (request.Path.StartsWith("/pictures/", StringComparison.Ordinal))
            {
                if (reads == false)
                {
                    return NotAllowed();
                }

                // Everything after "/pictures/" is handed on as the file name. With no Pictures
                // set, every name answers 404.
                byte[] found = Pictures == null ? null : Pictures.Read(request.Path.Substring("/pictures/".Length));
                if (found == null)
                {
                    return LocalResponse.Text(404, "There is no such picture.");
                }

                LocalResponse picture = new LocalResponse(200, "image/png", found);
                // 604800 seconds is seven days. "private" keeps the picture out of shared caches.
                picture.Headers["Cache-Control"] = "private, max-age=604800";
                return picture;
            }

            switch (request.Path)
            {
                case "/api/pictures":
                    if (reads == false)
                    {
                        return NotAllowed();
                    }

                    return PicturesJson();
                case "/api/pictures/many":
                    // The same pictures in one trip, for a list that shows several at a time.
                    return ManyPictures(request, reads);
                case "/api/page-tag":
                    if (reads == false)
                    {
                        return NotAllowed();
                    }

                    return PageTag();
                case "/api/pictures/ask":
                    return Post(request, reads, AskForPictures);
                case "/api/pictures/npc":
                    return Post(request, reads, NpcPicture);
                case "/":
                    if (reads == false)
                    {
                        return NotAllowed();
                    }

                    return LocalResponse.Html(200, Page());
                case "/api/status":
                    if (reads == false)
                    {
                        return NotAllowed();
                    }

                    return OnMain(Status);
                case "/api/catalog":
                    if (reads == false)
                    {
                        return NotAllowed();
                    }

                    return OnMain(CatalogJson);
                case "/api/content":
                    if (reads == false)
                    {
                        return NotAllowed();
                    }

                    return OnMain(ContentJson);
                case "/api/debug":
                case "/api/debug/file":
                    return DebugRoute(request, reads);
                default:
                    // Every path not listed here goes to Authoring, unknown ones included.
                    return Authoring(request, reads);
            }
        }

        /// <summary>
        /// Runs a read on the game's own thread and answers once it has, so whatever world state it reads is read
        /// by the thread it belongs to. Waits a bounded while, then says so rather than holding the browser.
        /// </summary>
        private LocalResponse OnMain(Func<LocalResponse> run)
        {
            // Dispose raises this flag before draining. A request that sees it is refused here
            // rather than queued behind a stopping server.
            if (_stopped)
            {
                return LocalResponse.Text(503, "The server is stopping.");
            }

            var work = new MainWork(run, _who);
            _queue.Enqueue(work);
            // The request is bounded at MainThreadWaitMs. Then it gives up so the game no longer serves it;
            // a run that was already in flight is waited out once more.
            if (work.Wait(MainThreadWaitMs))
            {
                // A finished run that produced no response still answers, with 500.
                return work.Result ?? LocalResponse.Text(500, "No answer.");
            }

            // Abandon succeeds only while the game thread has not claimed the work, so success
            // means Run will never happen and 503 can go out at once. Failure means Pump has
            // already claimed it, so the answer is waited for once more. The longest a browser is
            // held is therefore about twice MainThreadWaitMs.
            if (work.Abandon())
            {
                return LocalResponse.Text(503, "The game is busy (still loading the world?). Try again in a moment.");
            }

            if (work.Wait(MainThreadWaitMs) == false)
            {
                return LocalResponse.Text(503, "The game is busy. Try again in a moment.");
            }

            return work.Result ?? LocalResponse.Text(500, "No answer.");
        }

        /// <summary>What is authored and what the server is holding: counts only, nothing unpublished by name.</summary>
        private LocalResponse Status()
        {
            PackLoadResult current = _content.Current;
            var published = new JObject();
            if (current != null)
            {
                // Grouped by kind token and sorted ordinally, so the counts come out in the same
                // order on every call.
                foreach (IGrouping<string, AliveId> group in current.Published.Keys
                    .GroupBy(k => AliveId.KindToken(k.Kind))
                    .OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    published[group.Key] = group.Count();
                }
            }

            var status = new JObject
            {
                ["version"] = ALIVE.Core.AliveCoreVersion.Value,
                ["world"] = WorldName?.Invoke() ?? string.Empty,
                ["packs"] = new JArray((current == null ? new PackManifest[0] : current.Packs)
                    .Select(p => new JObject { ["id"] = p.Id, ["name"] = p.Name, ["version"] = p.Version.ToString() }).ToArray()),
                ["published"] = published,
                ["held_back"] = (current == null ? 0 : current.Quarantined.Count) + ContentProblems.FilesThatDidNotLoad(current),
                ["errors"] = current == null ? 0 : current.Report.ErrorCount,
                ["warnings"] = current == null ? 0 : current.Report.WarningCount,
                ["debug_on"] = DebugLog.Server.IsOn,
            };
            // Present only for requests a game passed on, never for this machine's own page.
            if (ThroughAGame)
            {
                // The account a change made right now is attributed to, with the world it lands in.
                status["via"] = new JObject
                {
                    ["id"] = Who,
                    ["who"] = NameOf(Who),
                    ["server"] = WorldName?.Invoke() ?? string.Empty
                };
            }
            return LocalResponse.Json(200, status.ToString(Formatting.None));
        }

        /// <summary>The editor's own catalogue: the loaded prefabs, with the names they ship under.</summary>
        private LocalResponse CatalogJson()
        {
            int stamp = CatalogStamp == null ? 0 : CatalogStamp();
            // Rebuilt only when the stamp moves or nothing is held yet. With no CatalogStamp the
            // stamp stays 0, so the first catalogue built is kept. A null result is not held, so
            // each request tries again until the prefabs load.
            if (_catalog == null || stamp != _catalogStamp)
            {
                _catalog = Catalog == null ? null : Catalog();
                _catalogStamp = stamp;
            }

            WebCatalog built = _catalog;
            if (built == null)
            {
                return LocalResponse.Text(503, "The game has not loaded its prefabs yet. Try again once the world is up.");
            }

            var entries = new JArray(built.Entries.Select(e => new JObject
            {
                ["kind"] = e.Kind,
                ["prefab"] = e.Prefab,
                ["name"] = e.Name,
                ["detail"] = e.Detail,
                ["source"] = e.Source,
            }).ToArray());
            return LocalResponse.Json(200, new JObject
            {
                ["built_unix_ms"] = built.BuiltUnixMs,
                ["entries"] = entries,
            }.ToString(Formatting.None));
        }

        /// <summary>
        /// The confirmed pictures, listed by name, for anyone who can already use this page.
        /// </summary>
        private LocalResponse PicturesJson()
        {
            IReadOnlyList<WebPicture> pictures = Pictures == null ? new WebPicture[0] : Pictures.All();
            JArray all = new JArray(pictures.Select(p => new JObject
            {
                ["prefab"] = p.Prefab,
                ["kind"] = p.Kind,
                ["file"] = p.File,
                ["taken_unix_ms"] = p.TakenUnixMs,
            }).ToArray());

            return LocalResponse.Json(200, new JObject
            {
                ["count"] = pictures.Count,
                ["pictures"] = all,
            }.ToString(Formatting.None));
        }

        /// <summary>
        /// Several pictures in one body: ask with {"files":["a.png", ...]} and the answer is every asked-for
        /// picture that exists, as little-endian chunks in the order asked - 2 bytes of file-name length, the
        /// name's UTF-8, 4 bytes of picture length, the picture. The response is application/x-alive-pictures.
        /// Up to 64 names; the names that do not exist are skipped.
        /// </summary>
        private LocalResponse ManyPictures(LocalRequest request, bool reads)
        {
            // Only non-read requests are served, since the asked-for names travel in the body.
            if (reads)
            {
                return NotAllowed();
            }

            JObject asked;
            try
            {
                asked = JObject.Parse(request.Body);
            }
            catch (JsonException e)
            {
                return LocalResponse.Text(400, "That was not JSON: " + e.Message);
            }

            JArray files = asked["files"] as JArray;
            // An empty list passes this check and yields a 200 with an empty body.
            if (files == null || files.Count > 64)
            {
                return LocalResponse.Text(400, "Ask for 1 to 64 pictures by their file names.");
            }

            using (MemoryStream stream = new MemoryStream())
            {
                foreach (JToken item in files)
                {
                    JValue value = item as JValue;
                    // Entries that are not strings are skipped without an error.
                    if (value == null || value.Type != JTokenType.String)
                    {
                        continue;
                    }

                    string name = (string)value ?? string.Empty;
                    byte[] nameBytes = Encoding.UTF8.GetBytes(name);
                    // Names are capped at 255 bytes even though the 2-byte length field could hold
                    // more. Empty and oversized names are skipped, not refused.
                    if (nameBytes.Length == 0 || nameBytes.Length > 255)
                    {
                        continue;
                    }

                    byte[] pictureBytes = Pictures == null ? null : Pictures.Read(name);
                    if (pictureBytes == null)
                    {
                        continue;
                    }

                    // Example: "a.png" writes 05 00 and the five name bytes. A 1000-byte picture
                    // then follows as e8 03 00 00 and its data.
                    stream.WriteByte((byte)(nameBytes.Length & 0xFF));
                    stream.WriteByte((byte)((nameBytes.Length >> 8) & 0xFF));
                    stream.Write(nameBytes, 0, nameBytes.Length);
                    // Reversed on a big-endian machine, so the length is little-endian on any
                    // host.
                    byte[] pictureLength = BitConverter.IsLittleEndian
                        ? BitConverter.GetBytes(pictureBytes.Length)
                        : BitConverter.GetBytes(pictureBytes.Length).Reverse().ToArray();
                    stream.Write(pictureLength, 0, 4);
                    stream.Write(pictureBytes, 0, pictureBytes.Length);
                }

                return new LocalResponse(200, "application/x-alive-pictures", stream.ToArray());
            }
        }

        /// <summary>A short tag of the page as it is served now, with the version.</summary>
        private LocalResponse PageTag()
        {
            byte[] page = Encoding.UTF8.GetBytes(Page());
            using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
            {
                // The first 8 bytes of the SHA-256 give a 16-character hex tag. Any change in the
                // page as served changes the tag.
                string tag = string.Concat(hash.ComputeHash(page).Take(8).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
                return LocalResponse.Json(200, new JObject
                {
                    ["tag"] = tag,
                    ["version"] = ALIVE.Core.AliveCoreVersion.Value,
                }.ToString(Formatting.None));
            }
        }

        /// <summary>What a mod's facts say about itself and the terms it knows, or null when there are none.</summary>
        private static JToken PovSchema(SA.PovFacts pov)
        {
            if (pov == null)
            {
                return JValue.CreateNull();
            }

            return new JObject
            {
                ["version"] = pov.ModVersion,
                ["api"] = pov.ApiVersion,
                ["features"] = new JArray(pov.Features.Cast<object>().ToArray()),
                ["modifiers"] = new JArray(pov.Modifiers.Select(m => new JObject
                {
                    ["id"] = m.Id,
                    ["title"] = m.Title,
                    ["about"] = m.About,
                }).ToArray()),
                ["professions"] = new JArray(pov.Professions.Cast<object>().ToArray()),
                ["paths"] = new JArray(SA.PovTerms.Paths.Select(p => new JObject
                {
                    ["id"] = p.Key,
                    ["title"] = p.Value,
                }).ToArray()),
                ["kinds"] = new JArray(SA.PovTerms.XpKinds.Cast<object>().ToArray()),
            };
        }

        /// <summary>Reads the id and a copy of the definition a change carries, or the refusal to answer with.</summary>
        private static bool Parsed(JObject body, out AliveId id, out JObject definition, out LocalResponse refusal)
        {
            definition = null;
            refusal = null;
            string error;
            if (AliveId.TryParse(Text(body, "id"), out id, out error) == false)
            {
                refusal = Problem(400, ErrorCode.InvalidRequest, error);
                return false;
            }

            JObject carried = body["body"] as JObject;
            if (carried == null)
            {
                refusal = Problem(400, ErrorCode.InvalidRequest, "The change carries no definition.");
                return false;
            }

            // Copied so later edits to the definition leave the request body untouched.
            definition = (JObject)carried.DeepClone();
            return true;
        }

        private static LocalResponse Outcome(AdminMutationResult result)
        {
            return LocalResponse.Json(200, OutcomeJson(result).ToString(Formatting.None));
        }

        private static JObject OutcomeJson(AdminMutationResult result)
        {
            return new JObject
            {
                ["ok"] = result.Ok,
                ["lines"] = new JArray(result.Warnings.Cast<object>().ToArray()),
                ["audit_id"] = result.AuditId,
                ["after"] = result.AfterJson,
            };
        }

        /// <summary>Runs a change and turns a refusal or an unreadable definition into an answer.</summary>
        private LocalResponse Answer(Func<LocalResponse> run)
        {
            try
            {
                return run();
            }
            catch (RequestRefusedException refused)
            {
                int status;
                switch (refused.Code)
                {
                    case ErrorCode.NotFound:
                        status = 404;
                        break;
                    case ErrorCode.Conflict:
                        status = 409;
                        break;
                    case ErrorCode.TooLarge:
                        status = 413;
                        break;
                    default:
                        status = 400;
                        break;
                }

                return Problem(status, refused.Code, refused.Message);
            }
            catch (JsonException e)
            {
                // An unreadable definition is answered as a server error (500, Internal), not as a
                // refused request.
                _log.Warning("ALIVE web editor: a definition could not be read: " + e.Message);
                return Problem(500, ErrorCode.Internal, "A definition on disk is not valid JSON: " + e.Message);
            }
        }

        private static LocalResponse Problem(int status, ErrorCode code, string message)
        {
            return LocalResponse.Json(status, new JObject
            {
                ["ok"] = false,
                ["code"] = (int)code,
                ["error"] = message,
            }.ToString(Formatting.None));
        }

        /// <summary>The request a change is made under: who is asking, as an admin, right now.</summary>
        private static RequestContext Context()
        {
            // Each change gets a fresh Guid and the current Unix time in milliseconds. It always
            // runs as Admin and is attributed to Who.
            return new RequestContext(Who, ClientRole.Admin, 0u, Guid.NewGuid().ToString("D"),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ByteString.Empty);
        }

        /// <summary>A string field, trimmed, or empty when it is missing or not a string.</summary>
        private static string Text(JObject o, string name)
        {
            JValue value = o[name] as JValue;
            if (value == null || value.Type != JTokenType.String)
            {
                return string.Empty;
            }

            // Trimmed, so "  x " and "x" are treated alike. A number such as 5 gives an empty
            // string rather than "5".
            return ((string)value ?? string.Empty).Trim();
        }

        /// <summary>A whole-number field, or zero when it is missing or not a whole number.</summary>
        private static long Whole(JObject o, string name)
        {
            JValue value = o[name] as JValue;
            // A JSON float such as 3.0 is not Integer and gives 0, as does a numeric string like
            // "3".
            if (value == null || value.Type != JTokenType.Integer)
            {
                return 0L;
            }

            return (long)value;
        }

        /// <summary>How far each kind of data has moved on, so the page knows what to read again.</summary>
        private LocalResponse ChangesJson()
        {
            ServerHost host = Host;
            long content = _content.Generation;
            // problems reuses the content generation, so any content change tells the page to read
            // problems again too.
            var changes = new JObject
            {
                ["content"] = content,
                ["problems"] = content,
            };
            changes["drafts"] = host?.Drafts.Generation ?? 0L;
            changes["world"] = host?.Places?.Generation ?? 0L;
            changes["placements"] = host?.Placements.Generation ?? 0L;
            // Notes and story generations are summed, and a missing host or part counts as 0.
            // Example: notes at 4 and story at 7 give 11.
            changes["memory"] = (host?.Notes.Generation ?? 0L) + (host?.Story?.Generation ?? 0L);
            changes["pictures"] = Pictures?.Generation ?? 0L;
            return LocalResponse.Json(200, changes.ToString(Formatting.None));
        }
    }
}
