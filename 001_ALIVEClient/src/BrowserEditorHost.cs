using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// Opens the server's editor in this player's browser, served on this PC through the game.
    /// </summary>
    internal sealed class BrowserEditorHost : IDisposable
    {
        private const string NotConnectedPage = "<!doctype html><meta charset=\"utf-8\"><title>ALIVE editor</title><body style=\"font-family:sans-serif;background:#16130f;color:#e8dcc4;padding:40px;max-width:640px\"><h1 style=\"color:#e6cd93\">Your game is not connected to a server</h1><p>The editor here goes through your game. Join the server, then open the editor again from the admin console (F6).</p></body>";

        /// <summary>
        /// Where the editor page reports which changes it has not saved, so the
        /// game can ask before it quits.
        /// </summary>
        internal const string StateRoute = "/bridge/state";

        /// <summary>
        /// The map drawn on this player's own computer rather than on the
        /// server, for the editor's map page.
        ///
        /// It is this game's own picture of its own map, nothing sent anywhere.
        /// </summary>
        internal const string LocalMapRoute = "/local/map";

        /// <summary>
        /// How far the map drawn here has come, so the page can say how long
        /// and show it the moment it is ready.
        /// </summary>
        internal const string LocalMapStatusRoute = "/local/map-status";

        private readonly EditorBridgeClient _bridge;
        private readonly IAliveLog _log;
        private readonly LocalMap _map;
        private readonly string _key;

        private LocalHttpServer _server;
        /// <summary>
        /// 0 until the first start, and kept after Stop.
        /// </summary>
        private int _port;

        // Set once the admin has said yes to quitting with unsaved changes, so
        // the next check lets the game close.
        private bool _quitConfirmed;
        /// <summary>
        /// True while the quit question is on screen.
        /// </summary>
        private bool _asking;

        internal BrowserEditorHost(EditorBridgeClient bridge, string cacheFolder, IAliveLog log)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _bridge.Cache = new EditorCache(cacheFolder);
            _map = new LocalMap(log);

            // 32 random bytes, written as 64 hex characters. The key is made once per host, so it
            // outlives each Stop and Start.
            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);
            }

            _key = string.Concat(key.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));

            UnityEngine.Application.wantsToQuit += WantsToQuit;
        }

        internal bool Running => _server != null;

        /// <summary>
        /// For example "● Open in your browser · 2 asking". Empty while not running.
        /// </summary>
        internal string Line
        {
            get
            {
                if (_server == null)
                {
                    return string.Empty;
                }

                var waiting = _bridge.Waiting;
                return (_bridge.Connected ? "● Open in your browser" : "● Open, but not connected to the server") +
                       (waiting > 0 ? " · " + waiting.ToString(CultureInfo.InvariantCulture) + " asking" : string.Empty);
            }
        }

        internal void OpenInBrowser()
        {
            // Only a super admin can open the editor. For anyone else this does nothing.
            if (!_bridge.SuperAdmin)
            {
                return;
            }

            try
            {
                if (_server == null)
                {
                    Start();
                }

                UnityEngine.Application.OpenURL(LoopbackGate.Link(_port, _key));
            }
            catch (Exception e)
            {
                _log.Failure("ALIVE editor: could not open the editor in your browser.", e);
            }
        }

        /// <summary>
        /// The port is kept, so the next Start tries the same address. With _server null, quitting
        /// is no longer held.
        /// </summary>
        internal void Stop()
        {
            _map.Stop();
            _server?.Dispose();
            _server = null;
            _log.Info("ALIVE editor: stopped the editor in this game.");
        }

        public void Dispose()
        {
            _map.Stop();
            UnityEngine.Application.wantsToQuit -= WantsToQuit;
            _server?.Dispose();
            _server = null;
        }

        private void Start()
        {
            var server = new LocalHttpServer(Handle, _log);

            try
            {
                // On the first start _port is 0, so the system picks a port. A failure there is
                // not retried and reaches the log in OpenInBrowser.
                server.Start(_port);
            }
            catch (SocketException) when (_port != 0)
            {
                // The address we last used is taken now: pick another rather than
                // fail the button. The key is fixed, so a link already opened
                // still works.
                server = new LocalHttpServer(Handle, _log);
                server.Start(0);
            }

            _server = server;
            _port = server.Port;
            _log.Info("ALIVE editor: running on http://127.0.0.1:" + _port.ToString(CultureInfo.InvariantCulture) + "/ on this PC only, through this game.");
        }

        private LocalResponse Handle(LocalRequest request)
        {
            // Every request passes the gate before any route. Each refusal answers here, and
            // nothing refused reaches the server.
            switch (LoopbackGate.Check(request, _port, _key))
            {
                case LoopbackGate.Verdict.NotThisAddress:
                    return LocalResponse.Text(403, "This editor only answers at http://127.0.0.1:" + _port.ToString(CultureInfo.InvariantCulture) + "/ on this PC.");
                case LoopbackGate.Verdict.ForeignSite:
                    return LocalResponse.Text(403, "Requests from other pages are refused.");
                case LoopbackGate.Verdict.NotTheEditor:
                    return LocalResponse.Text(403, "Changes are only taken from the editor's own page.");
                case LoopbackGate.Verdict.Bootstrap:
                    return LoopbackGate.Opened(_key);
                case LoopbackGate.Verdict.NoKey:
                    return LocalResponse.Html(401, "<!doctype html><meta charset=\"utf-8\"><title>ALIVE editor</title><body style=\"font-family:sans-serif;background:#16130f;color:#e8dcc4;padding:40px\"><h1>Open the editor from the game</h1><p>In the game, open the admin console (F6) and press <b>Open the editor in my browser</b>. The link works only while this game runs.</p></body>");
            }

            // Each route takes only reads or only writes, and the wrong kind gets 405.
            var read = LoopbackGate.IsRead(request);

            // Write only. The page's body goes to the bridge as sent, and the answer is an empty
            // JSON object.
            if (request.Path == StateRoute)
            {
                if (read)
                {
                    return LocalResponse.Text(405, "That cannot be done here.");
                }

                _bridge.ReportUnsavedJson(request.Body);
                return LocalResponse.Json(200, "{}");
            }

            if (request.Path == "/")
            {
                return read ? Page() : LocalResponse.Text(405, "That cannot be done here.");
            }

            if (request.Path.StartsWith("/pictures/", StringComparison.Ordinal))
            {
                if (!read)
                {
                    return LocalResponse.Text(405, "That cannot be done here.");
                }

                request.Query.TryGetValue("t", out var pictureTag);
                // A missing t asks with an empty tag. offline tells a lost connection apart from a
                // picture that does not exist.
                var picture = _bridge.Picture(request.Path.Substring("/pictures/".Length), pictureTag ?? string.Empty, 30000, out var offline);
                if (picture == null)
                {
                    return offline ? Answer(BridgeAnswer.Offline("Your game is not connected to the server.")) : LocalResponse.Text(404, "There is no such picture.");
                }

                var response = new LocalResponse(200, "image/png", picture);
                // 604800 seconds is seven days.
                response.Headers["Cache-Control"] = "private, max-age=604800";
                return response;
            }

            if (request.Path == LocalMapRoute || request.Path == LocalMapStatusRoute)
            {
                // The map drawn in this game, for the editor's map page. Only a
                // read, and only what this game was already told.
                if (!read)
                {
                    return LocalResponse.Text(405, "That cannot be done here.");
                }

                if (request.Path == LocalMapStatusRoute)
                {
                    return LocalResponse.Json(200, MapStatus());
                }

                var drawn = _map.Read();
                if (drawn == null)
                {
                    return LocalResponse.Text(404, "This game has not painted the map yet.");
                }

                var picture = new LocalResponse(200, "image/png", drawn);
                picture.Headers["Cache-Control"] = "private, max-age=604800";
                return picture;
            }

            // Only /api/ paths are passed to the server. Anything else ends here.
            if (!request.Path.StartsWith("/api/", StringComparison.Ordinal))
            {
                return LocalResponse.Text(404, "There is nothing here.");
            }

            // Keep the server's map so the next open can answer it from here.
            // PNG only, under a name made of safe characters: nothing outside
            // the cache's own folder.
            string cacheName = null;
            // The cache name comes from v. For example, v=12 gives "map-12.png".
            if (read && request.Path == "/api/world/map" &&
                request.Query.TryGetValue("v", out var version) && EditorCache.IsSafeName(version))
            {
                cacheName = "map-" + version + ".png";
                var kept = _bridge.Cache?.Read(cacheName);
                if (kept != null)
                {
                    var cached = new LocalResponse(200, "image/png", kept);
                    cached.Headers["Cache-Control"] = "private, max-age=604800";
                    return cached;
                }
            }

            var answer = _bridge.Ask(request.Method, request.Path, request.Query, request.Header("Content-Type"), request.Body, 30000);
            // Only a successful, non-empty map is kept, so an error is never answered from the
            // cache.
            if (cacheName != null && answer.Status == 200 && answer.Body.Length > 0)
            {
                _bridge.Cache?.Write(cacheName, answer.Body);
            }

            if (read && answer.Status == 200 && request.Path == "/api/world")
            {
                answer = WithLocalMap(answer);
            }

            // Which pictures there are rides the same answer: no second poll of
            // the server.
            if (read && answer.Status == 200 && request.Path == "/api/pictures")
            {
                _bridge.FillFromIndex(answer.Body);
            }

            return Answer(answer);
        }

        /// <summary>
        /// The server's world answer, with this game's own map added to the
        /// same object by name: everything else the world answer says is
        /// still there.
        /// </summary>
        private BridgeAnswer WithLocalMap(BridgeAnswer answer)
        {
            // Called before parsing, so it runs even when the body is not JSON.
            _map.Want(_bridge.Cache);

            JObject body;
            try
            {
                body = JObject.Parse(Encoding.UTF8.GetString(answer.Body));
            }
            catch (JsonException)
            {
                // A body that is not JSON is passed on unchanged.
                return answer;
            }

            var millis = _map.DrawnMs;
            // The local map is offered only once it is both ready and timed. The server's progress
            // field is then dropped.
            if (_map.Ready != null && millis > 0)
            {
                // Points the page at the map drawn here.
                body["map_ready"] = true;
                body["map_ms"] = millis;
                body["map_url"] = LocalMapRoute;
                // And says the map is this game's own.
                body["map_local"] = true;
                body.Remove("map_progress");
            }
            else if (_map.Progress is { } fraction)
            {
                // Still drawing: how far it is, so the page can show a moving
                // number until it is done.
                body["map_local_progress"] = fraction;
            }

            return new BridgeAnswer(answer.Status, answer.ContentType, Encoding.UTF8.GetBytes(body.ToString(Formatting.None)), answer.CacheControl);
        }

        /// <summary>
        /// Built by hand in invariant culture, so the decimal point is always a dot. For example:
        /// {"ready":true,"ms":1234,"progress":0.123}, with progress cut to three decimals.
        /// </summary>
        private string MapStatus()
        {
            var fraction = _map.Progress;
            return "{\"ready\":" + (_map.Ready != null ? "true" : "false") +
                   ",\"ms\":" + _map.DrawnMs.ToString(CultureInfo.InvariantCulture) +
                   (fraction.HasValue ? ",\"progress\":" + fraction.Value.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty) + "}";
        }

        /// <summary>
        /// The editor's own page, asked from the server through the game.
        ///
        /// The page is kept here under the server's tag for it, so a page that
        /// has not changed is answered from here without asking the server
        /// for it again.
        /// </summary>
        private LocalResponse Page()
        {
            // The tag first: if the page under it is kept here, the server need
            // not send it again.
            var tag = Ask("/api/page-tag", 15000);
            // A 503 is shown as the not-connected page.
            if (tag.Status == 503)
            {
                return LocalResponse.Html(503, NotConnectedPage);
            }

            // Only a 200 tag names a cache file. Without one, the page is fetched and not kept.
            var name = tag.Status == 200 ? TagOf(tag.Body) : null;
            if (name != null)
            {
                var kept = _bridge.Cache?.Read(name);
                if (kept != null)
                {
                    return new LocalResponse(200, "text/html; charset=utf-8", kept);
                }
            }

            var page = Ask("/", 60000);
            if (page.Status == 503)
            {
                return LocalResponse.Html(503, NotConnectedPage);
            }

            if (page.Status == 200 && name != null)
            {
                _bridge.Cache?.Write(name, page.Body);
            }

            return Answer(page);
        }

        /// <summary>
        /// From {"tag":"ab12"} this gives "page-ab12.html". An empty tag fails end &lt;= at.
        /// </summary>
        private static string TagOf(byte[] json)
        {
            // Reads only the tag out of {"tag":"..."}, and takes it only if it
            // is a safe file name.
            var body = Encoding.UTF8.GetString(json);
            const string prefix = "\"tag\":\"";
            var at = body.IndexOf(prefix, StringComparison.Ordinal);
            if (at < 0)
            {
                return null;
            }

            at += prefix.Length;
            var end = body.IndexOf('"', at);
            if (end <= at)
            {
                return null;
            }

            var tag = body.Substring(at, end - at);
            return EditorCache.IsSafeName(tag) ? "page-" + tag + ".html" : null;
        }

        private static LocalResponse Answer(BridgeAnswer answer)
        {
            // An answer with no content type is sent as application/octet-stream.
            var response = new LocalResponse(answer.Status, answer.ContentType.Length > 0 ? answer.ContentType : "application/octet-stream", answer.Body);
            if (answer.CacheControl.Length > 0)
            {
                response.Headers["Cache-Control"] = answer.CacheControl;
            }

            return response;
        }

        private BridgeAnswer Ask(string path, int timeout)
        {
            return _bridge.Ask("GET", path, new Dictionary<string, string>(), string.Empty, string.Empty, timeout);
        }

        /// <summary>
        /// Asks before the game closes while the browser editor has changes it
        /// has not saved. Which changes those are is reported by the page.
        /// </summary>
        private bool WantsToQuit()
        {
            if (_quitConfirmed)
            {
                return true;
            }

            // No browser editor running: the game cannot be holding its work.
            if (_server == null)
            {
                return true;
            }

            IReadOnlyList<string> unsaved;
            try
            {
                unsaved = _bridge.Unsaved();
                // Nothing unsaved, or no popup to ask with, lets the game quit.
                if (unsaved.Count == 0 || !UnifiedPopup.IsAvailable())
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // A question that cannot be asked does not hold the game open.
                _log.Warning("ALIVE editor: could not ask before quitting: " + e.Message);
                return true;
            }

            // A question is already on screen. The quit stays cancelled, and no second popup is
            // stacked.
            if (_asking)
            {
                return false;
            }

            _asking = true;

            var text = new StringBuilder("The browser editor has changes you have not saved:\n");
            // At most five changes are listed. With 8, five lines are followed by "…and 3 more".
            foreach (var change in unsaved.Take(5))
            {
                text.Append("• ").Append(change).Append('\n');
            }

            if (unsaved.Count > 5)
            {
                text.Append("…and ").Append((unsaved.Count - 5).ToString(CultureInfo.InvariantCulture)).Append(" more\n");
            }

            text.Append("\nQuit anyway and lose them? Choose No, then save them in your browser (Ctrl+S saves a draft).");

            try
            {
                UnifiedPopup.Push(new YesNoPopup(
                    "Unsaved changes in the editor",
                    text.ToString(),
                    () =>
                    {
                        UnifiedPopup.Pop();
                        _asking = false;
                        // Set before Quit, so the wantsToQuit check that Quit brings on lets the
                        // game close.
                        _quitConfirmed = true;
                        _log.Info("ALIVE editor: quitting with unsaved changes in the editor, as the admin chose.");
                        UnityEngine.Application.Quit();
                    },
                    () =>
                    {
                        UnifiedPopup.Pop();
                        // No only closes the popup, and the quit stays cancelled.
                        _asking = false;
                    },
                    false,
                    false));
            }
            catch (Exception e)
            {
                _log.Warning("ALIVE editor: could not ask before quitting, so the game closes: " + e.Message);
                // The flag is cleared, since no popup will ever clear it.
                _asking = false;
                return true;
            }

            return false;
        }
    }
}
