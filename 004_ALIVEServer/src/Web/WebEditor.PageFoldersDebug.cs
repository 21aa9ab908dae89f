/*
 * Answers the local editor's routes and records its API traffic in the debug log. The editor page
 * is read fresh from the web config folder on each request when a file is there, and otherwise
 * comes from an embedded resource. The content list and folder reads build JSON from the current
 * pack and from Host.Authoring; folder reads go through OnMain, and folder changes go through Post
 * to FolderChange. The debug route sends log files whole or in byte slices, reports status through
 * DebugJson, and takes on/off/note requests. DebugWeb looks at each finished /api/ request and
 * writes a one-line summary built by Query, Asked, Answered and Clip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Protocol;
using ALIVE.Core.Web;
using ALIVE.Server.Content;
using ALIVE.Server.Platform;
using ALIVE.Server.Sessions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Web
{
    /// <summary>
    /// How the server serves its own editor (<c>web/editor.html</c>).
    /// Replacing the file in <c>&lt;BepInEx&gt;/config/ALIVE/web/</c>
    /// replaces the editor.
    /// </summary>
    public sealed partial class WebEditor : IDisposable
    {
        private LocalResponse ContentJson()
        {
            // With no pack loaded, the answer is still 200 with an empty array. Entries are sorted
            // by id string using ordinal comparison, so their order does not depend on culture.
            var pack = _content.Current;
            var payload = pack == null
                ? new JArray()
                : new JArray(pack.Published.Values.OrderBy(l => l.Definition.Envelope.Id.ToString(), StringComparer.Ordinal)
                    .Select(l => (object)new JObject
                    {
                        ["id"] = l.Definition.Envelope.Id.ToString(),
                        ["kind"] = ALIVE.Core.Content.Ids.AliveId.KindToken(l.Definition.Envelope.Id.Kind),
                        ["name"] = l.Definition.Envelope.DisplayName,
                        ["pack"] = l.PackId,
                        ["version"] = l.Definition.Envelope.ContentVersion
                    }).ToArray());
            // The array is wrapped as {"definitions": [...]}, not sent bare.
            return LocalResponse.Json(200, new JObject { ["definitions"] = payload }.ToString(Formatting.None));
        }

        private string Page()
        {
            // The file is read again on every call, so a replaced editor.html shows on the next
            // page load. If it is missing, the page falls back to the embedded resource.
            var overrideFile = Path.Combine(_paths.Web, PageFileName);
            if (File.Exists(overrideFile))
            {
                return File.ReadAllText(overrideFile, System.Text.Encoding.UTF8);
            }

            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PageResource))
            {
                if (stream == null)
                {
                    // When the build carries no resource, the browser still gets a small valid
                    // page instead of an error status.
                    return "<!doctype html><title>ALIVE</title><p>This build has no editor page.</p>";
                }
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private string LinkPage()
        {
            var link = "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + "/?key=" + _key;
            // A refresh delay of 0 redirects at once, and the anchor covers browsers that ignore
            // meta refresh.
            return "<!doctype html>\n" +
                   "<meta charset=\"utf-8\">\n" +
                   "<title>ALIVE editor</title>\n" +
                   "<meta http-equiv=\"refresh\" content=\"0; url=" + link + "\">\n" +
                   "<p>Opening the ALIVE editor… If nothing happens, <a href=\"" + link + "\">open it here</a>.</p>\n" +
                   "<p>This link works only on this machine, and only until the server restarts; it is written again each start.</p>\n";
        }

        /// <summary>
        /// What a browser sees without the editor's key: how to open
        /// the editor from its link.
        /// </summary>
        private static LocalResponse Locked()
        {
            // Status 401 marks the missing key, while the body still tells a person where to find
            // the link file.
            return LocalResponse.Html(401,
                "<!doctype html><meta charset=\"utf-8\"><title>ALIVE editor</title>" +
                "<body style=\"font-family:sans-serif;background:#16130f;color:#e8dcc4;padding:40px\">" +
                "<h1>Open the editor from its link</h1>" +
                "<p>On the server machine, open <code>BepInEx/config/ALIVE/web/open-editor.html</code> in a browser. " +
                "The link changes each time the server starts.</p></body>");
        }

        private static LocalResponse NotAllowed()
        {
            // DebugRoute uses this when something other than a read is sent to the file path.
            return LocalResponse.Text(405, "That cannot be done here.");
        }

        /// <summary>
        /// The content folders: a read lists them on the main thread,
        /// a <c>POST</c> changes them.
        /// </summary>
        private LocalResponse FoldersRoute(LocalRequest request, bool reads)
        {
            // Reads and changes take separate paths. Only the change path passes the request body,
            // parsed by Post, to FolderChange.
            return reads ? OnMain(FoldersJson) : Post(request, reads, FolderChange);
        }

        /// <summary>
        /// The folders the content authoring knows of.
        /// </summary>
        private LocalResponse FoldersJson()
        {
            // Either Host or its Authoring may be null before the server is ready, and both cases
            // give 503.
            var authoring = Host?.Authoring;
            if (authoring == null)
            {
                return Problem(503, ErrorCode.Internal, "The server is not ready to edit content.");
            }
            return LocalResponse.Json(200, new JObject
            {
                ["folders"] = new JArray(authoring.Folders().Cast<object>())
            }.ToString(Formatting.None));
        }

        /// <summary>
        /// Creates, names or empties a folder, and puts definitions
        /// where they were dragged to.
        /// </summary>
        private LocalResponse FolderChange(JObject body)
        {
            var authoring = Host?.Authoring;
            if (authoring == null)
            {
                return Problem(503, ErrorCode.Internal, "The server is not ready to edit content.");
            }
            // One context is taken up front and passed to whichever authoring call the action
            // picks.
            var context = Context();
            bool ok;
            // Only "move" reports a count, so every other action answers with moved = 0.
            int moved = 0;
            List<string> said;
            // An unknown or missing action returns 400 before anything in authoring is touched.
            switch (Text(body, "action"))
            {
                case "make":
                    (ok, _, said) = authoring.MakeFolder(Text(body, "folder"), context);
                    break;
                case "move":
                    // A missing or non-array "ids" becomes an empty list, and non-string entries
                    // are dropped. For example, ["a", 3, null, "b"] becomes ["a", "b"].
                    var ids = ((body["ids"] as JArray) ?? new JArray()).OfType<JValue>()
                        .Where(v => v.Type == JTokenType.String).Select(v => (string)v ?? string.Empty).ToList();
                    (ok, moved, said) = authoring.MoveToFolder(ids, Text(body, "folder"), context);
                    break;
                case "rename":
                    (ok, said) = authoring.RenameFolder(Text(body, "folder"), Text(body, "to"), context);
                    break;
                case "remove":
                    (ok, said) = authoring.RemoveFolder(Text(body, "folder"), context);
                    break;
                default:
                    return Problem(400, ErrorCode.BadRequest, "A folder change is make, move, rename or remove.");
            }
            if (ok)
            {
                // Only successful changes are logged, using the first line authoring returned or a
                // generic line.
                _log.Info("ALIVE web editor: " + (said.Count > 0 ? said[0] : "folders changed."));
            }
            // Success and failure both send the fresh folder list, so the editor can redraw either
            // way. A failure answers 400, and its error is the first returned line or "Nothing
            // changed.".
            return LocalResponse.Json(ok ? 200 : 400, new JObject
            {
                ["ok"] = ok,
                ["moved"] = moved,
                ["lines"] = new JArray(said.Cast<object>()),
                ["error"] = ok ? string.Empty : (said.FirstOrDefault() ?? "Nothing changed."),
                ["folders"] = new JArray(authoring.Folders().Cast<object>())
            }.ToString(Formatting.None));
        }

        /// <summary>
        /// The debug log itself: a read says what it is doing, or sends
        /// one of its files, whole or one slice of it; a <c>POST</c>
        /// turns it on or off or adds a note to it.
        /// </summary>
        private LocalResponse DebugRoute(LocalRequest request, bool reads)
        {
            // The file path is checked first, so a POST to it gets 405 and never reaches the
            // on/off/note handler.
            if (request.Path == "/api/debug/file")
            {
                if (!reads)
                {
                    return NotAllowed();
                }
                // A missing name is passed on as an empty string. A null result from Read, for any
                // reason, becomes 404.
                var name = request.Query.TryGetValue("name", out var asked) ? asked : string.Empty;
                var whole = DebugLog.Server.Read(name);
                if (whole == null)
                {
                    return LocalResponse.Text(404, "There is no debug log file of that name.");
                }
                // Without "from", the whole file is sent as a download named after the request's
                // name.
                if (!request.Query.TryGetValue("from", out var from))
                {
                    return new LocalResponse(200, "text/plain; charset=utf-8", whole)
                    {
                        Headers = { ["Content-Disposition"] = "attachment; filename=\"" + name + "\"" }
                    };
                }
                // NumberStyles.None refuses signs, spaces and separators, so "-5" or "1,000"
                // become -1 and are answered with 416.
                var at = long.TryParse(from, NumberStyles.None, CultureInfo.InvariantCulture, out var offset) ? offset : -1;
                // The slice size is clamped to the range 1 to DebugSliceMost, and a missing or
                // unparsable "most" means DebugSliceMost. For example, most=0 gives 1.
                var most = request.Query.TryGetValue("most", out var cap) && long.TryParse(cap, NumberStyles.None, CultureInfo.InvariantCulture, out var askedMost)
                    ? Math.Min(DebugSliceMost, Math.Max(1, askedMost))
                    : DebugSliceMost;
                // from equal to the file length passes and returns an empty slice, which tells a
                // reader it has reached the end.
                if (at < 0 || at > whole.Length)
                {
                    return LocalResponse.Text(416, "That part of the file is not there.");
                }
                // This takes whatever is left, up to the cap. For example, a 1000-byte file with
                // from=900 and most=500 gives 100 bytes. The checked casts throw instead of
                // wrapping.
                var length = checked((int)Math.Min(most, whole.Length - at));
                var slice = new byte[length];
                Buffer.BlockCopy(whole, checked((int)at), slice, 0, length);
                var piece = new LocalResponse(200, "application/octet-stream", slice);
                // Slices of a growing file must not be cached, or a later read at the same offset
                // could return stale bytes.
                piece.Headers["Cache-Control"] = "no-store";
                return piece;
            }
            if (reads)
            {
                // A read of any other debug path answers with the status and no message lines.
                return LocalResponse.Json(200, DebugJson(string.Empty).ToString(Formatting.None));
            }
            // A note is tested before "on", so a body carrying both only adds the note.
            return Post(request, false, body =>
            {
                if (body["note"] != null && body["note"].Type == JTokenType.String)
                {
                    if (!DebugLog.Server.IsOn)
                    {
                        // 409 tells the editor that the request was valid but the log's state
                        // refuses it.
                        return Problem(409, ErrorCode.BadRequest, "The debug log is off: turn it on first.");
                    }
                    DebugLog.Server.Note(Who, (string)body["note"]);
                    return LocalResponse.Json(200, DebugJson("Noted in the debug log.").ToString(Formatting.None));
                }
                if (body["on"] != null && body["on"].Type == JTokenType.Boolean && (bool)body["on"])
                {
                    // A non-string entry in the areas array is parsed as an empty string. Leaving
                    // "areas" out entirely asks for everything, but an array that yields no known
                    // area gives 0 and is refused below.
                    var areas = body["areas"] is JArray wanted
                        ? DebugAreas.Parse(wanted.Select(t => t.Type == JTokenType.String ? (string)t : string.Empty))
                        : DebugArea.Everything;
                    if (areas == 0)
                    {
                        return Problem(400, ErrorCode.BadRequest, "Choose at least one thing for it to write.");
                    }
                    // The state before Start decides the wording: a log that was already on had
                    // its areas changed, while a log that was off has just been turned on.
                    var was = DebugLog.Server.IsOn;
                    if (!DebugLog.Server.Start(areas, "the browser editor", out var why))
                    {
                        return Problem(500, ErrorCode.Internal, "Not turned on: " + why + ".");
                    }
                    var said = was
                        ? "The debug log now writes: " + string.Join(", ", DebugAreas.Each.Where(a => (areas & a) != 0).Select(DebugAreas.Words)) + "."
                        : "The debug log is on, writing to " + DebugLog.Server.CurrentFile + ".";
                    _log.Info("ALIVE web editor: debug log " + (was ? "changed" : "turned on") + " (" + string.Join(", ", DebugAreas.Keys(areas)) + ").");
                    return LocalResponse.Json(200, DebugJson(said).ToString(Formatting.None));
                }
                // Reaching here means "on" is false. Stop is called even when the log is already
                // off, and only the reply differs.
                if (body["on"] != null && body["on"].Type == JTokenType.Boolean)
                {
                    var was = DebugLog.Server.IsOn;
                    DebugLog.Server.Stop("the browser editor");
                    if (was)
                    {
                        _log.Info("ALIVE web editor: debug log turned off.");
                    }
                    return LocalResponse.Json(200, DebugJson(was ? "The debug log is off. Its files are kept." : "The debug log was already off.").ToString(Formatting.None));
                }
                // A body with neither a string "note" nor a boolean "on" ends here.
                return Problem(400, ErrorCode.BadRequest, "Say \"on\": true or false, or a \"note\".");
            });
        }

        /// <summary>
        /// Where the editor window decides what to draw: whether the
        /// debug log is on, what it writes, and which files are there
        /// to send.
        /// </summary>
        private static JObject DebugJson(string said)
        {
            // Areas are reported as empty while the log is off, whatever log.Areas still holds.
            // all_areas always lists every area, so the editor can draw choices in both states.
            var log = DebugLog.Server;
            return new JObject
            {
                ["ok"] = true,
                ["on"] = log.IsOn,
                ["areas"] = new JArray(DebugAreas.Keys(log.IsOn ? log.Areas : 0).Cast<object>()),
                ["all_areas"] = new JArray(DebugAreas.Each.Select(a => (object)new JObject
                {
                    ["key"] = DebugAreas.Key(a),
                    ["words"] = DebugAreas.Words(a)
                }).ToArray()),
                ["since_unix_ms"] = log.SinceMs,
                ["by"] = log.By,
                ["folder"] = log.Folder,
                ["file"] = log.CurrentFile,
                ["files"] = new JArray(log.Files().Select(f => (object)new JObject
                {
                    ["name"] = f.Name,
                    ["bytes"] = f.Bytes,
                    ["updated_unix_ms"] = f.UpdatedMs,
                    ["current"] = f.Current
                }).ToArray()),
                ["lines"] = new JArray(said.Length > 0 ? new object[] { said } : Array.Empty<object>())
            };
        }

        private static void DebugWeb(LocalRequest request, LocalResponse response)
        {
            // Requests to /api/debug are skipped so that reading or changing the log never writes
            // into it.
            if (!DebugLog.Server.IsOn || !request.Path.StartsWith("/api/", StringComparison.Ordinal) ||
                request.Path.StartsWith("/api/debug", StringComparison.Ordinal))
            {
                return;
            }
            // Successful reads are not logged, so only changes and failed reads are recorded.
            var read = request.Method == "GET" || request.Method == "HEAD";
            if (read && response.Status < 400)
            {
                return;
            }
            // The area follows the path: world routes and /api/protection go to Worlds, memory
            // routes and /api/switch go to Reputation, and everything else goes to Web.
            var area = request.Path.StartsWith("/api/world", StringComparison.Ordinal) || request.Path == "/api/protection"
                ? DebugArea.Worlds
                : request.Path.StartsWith("/api/memory", StringComparison.Ordinal) || request.Path == "/api/switch" ? DebugArea.Reputation : DebugArea.Web;
            // If the chosen area is off but Audit is on, the line is still written, under Audit
            // instead.
            if (!DebugLog.Server.On(area) && !DebugLog.Server.On(DebugArea.Audit))
            {
                return;
            }
            if (!DebugLog.Server.On(area))
            {
                area = DebugArea.Audit;
            }
            // A read shows its query string, and anything else shows a summary of its body. Both
            // are followed by the status and a summary of the answer.
            DebugLog.Server.Write(area, "web " + request.Method + " " + request.Path + (read ? Query(request) : " " + Asked(request.Body)) +
                " → " + response.Status.ToString(CultureInfo.InvariantCulture) + " " + Answered(response));
        }

        private static string Query(LocalRequest request)
        {
            // Pairs are joined in the order Query enumerates them, without escaping. For example,
            // name=a and from=0 give "?name=a&from=0".
            return request.Query.Count == 0 ? string.Empty : "?" + string.Join("&", request.Query.Select(kv => kv.Key + "=" + kv.Value));
        }

        /// <summary>
        /// What a person asked, compactly: the body's plain fields and
        /// the id of its inner body, not the whole body.
        /// </summary>
        private static string Asked(string body)
        {
            if (string.IsNullOrEmpty(body))
            {
                return "(empty)";
            }
            try
            {
                var parsed = JObject.Parse(body);
                // Only top-level strings, integers, booleans and floats are kept, so objects,
                // arrays and nulls are left out. Values keep their JSON form, so strings show with
                // their quotes.
                var words = parsed.Properties()
                    .Where(p => p.Value.Type == JTokenType.String || p.Value.Type == JTokenType.Integer || p.Value.Type == JTokenType.Boolean || p.Value.Type == JTokenType.Float)
                    .Select(p => p.Name + "=" + Clip(p.Value.ToString(Formatting.None), AuditedPathMost));
                var idBody = parsed["body"]?["id"];
                var asked = idBody is JValue v && v.Type == JTokenType.String ? " body.id=" + (string)v : string.Empty;
                // For {"action":"make","folder":"x"}, this gives { action="make", folder="x" } (30
                // bytes).
                return "{ " + string.Join(", ", words) + asked + " } (" + System.Text.Encoding.UTF8.GetByteCount(body).ToString(System.Globalization.CultureInfo.InvariantCulture) + " bytes)";
            }
            catch (JsonException)
            {
                // A body that is not a JSON object, such as an array or plain text, is logged as
                // clipped raw text.
                return Clip(body, DebugBodyMost);
            }
        }

        /// <summary>
        /// What came back, compactly: a refusal says why; an <c>ok</c>
        /// answer says so, with the lines it carried.
        /// </summary>
        private static string Answered(LocalResponse response)
        {
            var text = System.Text.Encoding.UTF8.GetString(response.Bytes);
            // Non-JSON answers such as HTML or plain text are logged as clipped raw text.
            if (!response.ContentType.StartsWith("application/json", StringComparison.Ordinal))
            {
                return Clip(text, DebugBodyMost);
            }
            try
            {
                var parsed = JObject.Parse(text);
                var said = new System.Text.StringBuilder();
                // Answers are summed up from ok, error and lines. For example,
                // {"ok":false,"error":"No such folder."} gives ok=false; error: "No such folder.",
                // with the quotes kept.
                if (parsed["ok"] != null)
                {
                    said.Append("ok=").Append(parsed["ok"].ToString(Formatting.None));
                }
                if (parsed["error"] != null)
                {
                    said.Append(said.Length > 0 ? "; " : string.Empty).Append("error: ").Append(Clip(parsed["error"].ToString(Formatting.None), 300));
                }
                if (parsed["lines"] is JArray lines && lines.Count > 0)
                {
                    said.Append(said.Length > 0 ? "; " : string.Empty).Append(string.Join(" | ", lines.Select(l => Clip(l.Type == JTokenType.String ? (string)l : l.ToString(Formatting.None), 300))));
                }
                // JSON carrying none of the three keys falls back to the clipped raw text.
                return said.Length > 0 ? said.ToString() : Clip(text, DebugBodyMost);
            }
            catch (JsonException)
            {
                return Clip(text, DebugBodyMost);
            }
        }

        private static string Clip(string s, int most)
        {
            // Length is counted in UTF-16 characters, and a cut string ends with "…", so the
            // result can be one character longer than most.
            return s.Length <= most ? s : s.Substring(0, most) + "…";
        }
    }
}
