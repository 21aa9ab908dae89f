/*
 * Answers the browser editor's requests about story names, pictures, the world map and protected
 * places, each as a compact JSON (or PNG) LocalResponse. Each handler first reads Host or Atlas
 * and answers 503 through Problem when what it needs is not there yet. World dispatches the map
 * routes by path: the reads flag sends read-only routes to OnMain or NotAllowed, while write
 * routes go through Post. The two picture handlers push a request to the admins whose games are
 * new enough, through the gateway, and tell the editor whose games were asked. Story edits and
 * spawner placements pass Who as the actor, and their audit records get a fresh GUID.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ALIVE.Core;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Core.Web;
using ALIVE.Server;
using ALIVE.Server.Content;
using ALIVE.Server.Quests;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;

namespace ALIVE.Server.Web
{
    public sealed partial class WebEditor : IDisposable
    {
        /// <summary>
        /// Builds the name-use report from the content folder and the drafts, then adds how many
        /// players hold each flag and each counter.
        /// </summary>
        private ALIVE.Core.Web.LocalResponse UsesJson()
        {
            // Host is read once into a local so the null check and every later use see the same
            // instance.
            var host = Host;
            if (host == null)
            {
                return Problem(503, ErrorCode.Internal, "The server is not ready.");
            }
            // The scan is done again on every call, so the answer reflects the content and drafts
            // as they are on disk now.
            var json = StoryUses.OnServer(host.Paths.Content, host.Drafts, _log).ToJson();
            // The store's holder counts sit under "held" beside the scan's own keys; counters are
            // asked for with the "alive:counter/" prefix as it stands, and each entry carries a
            // name and its holders.
            json["held"] = new JObject
            {
                ["flag"] = new JArray(System.Linq.Enumerable.Select(host.Store.HeldFlags(), h => (object)new JObject { ["name"] = h.Name, ["holders"] = h.Holders })),
                ["counter"] = new JArray(System.Linq.Enumerable.Select(host.Store.HeldCounters("alive:counter/"), h => (object)new JObject { ["name"] = h.Name, ["holders"] = h.Holders })),
            };
            return ALIVE.Core.Web.LocalResponse.Json(200, json.ToString(Formatting.None));
        }

        /// <summary>How many players hold one flag, counter or variable. <c>GET /api/names/holders?kind=flag&amp;name=...</c>.</summary>
        private ALIVE.Core.Web.LocalResponse HoldersJson(ALIVE.Core.Web.LocalRequest request)
        {
            // Store is null both when Host is missing and when Host has no store; either way the
            // answer is 503.
            var store = Host?.Store;
            if (store == null)
            {
                return Problem(503, ErrorCode.Internal, "The server is not ready.");
            }
            // A missing query parameter leaves its variable null; a missing name is counted as the
            // empty string.
            request.Query.TryGetValue("kind", out var kind);
            request.Query.TryGetValue("name", out var name);
            // Any kind other than flag, counter or var, including a missing one, answers 0 holders
            // rather than an error, e.g. kind=quest gives {"holders":0}.
            var at = kind switch
            {
                "flag" => store.CountFlagHolders(name ?? string.Empty),
                "counter" => store.CountCounterHolders(name ?? string.Empty),
                "var" => store.CountVarHolders(name ?? string.Empty),
                _ => 0,
            };
            return ALIVE.Core.Web.LocalResponse.Json(200, new JObject { ["holders"] = at }.ToString(Formatting.None));
        }

        /// <summary>Asks the admins' games for pictures of the kinds named. <c>POST /api/pictures/ask</c>.</summary>
        private ALIVE.Core.Web.LocalResponse AskForPictures(JObject body)
        {
            // Only the gateway is needed here, since the request goes straight out to games.
            var gateway = Host?.Gateway;
            if (gateway == null)
            {
                return Problem(503, ErrorCode.Internal, "The server is not ready.");
            }
            // what the editor asks for: 1 creatures, 2 characters, 3 items, 4 pieces, 5 objects
            byte? KindOf(string kind)
            {
                switch (kind)
                {
                    case "creature":
                        return (byte)1;
                    case "character":
                        return (byte)2;
                    case "item":
                        return (byte)3;
                    case "piece":
                        return (byte)4;
                    case "object":
                        return (byte)5;
                }
                return null;
            }
            // The list keeps first-seen order and drops repeats: ["item","creature","item"]
            // becomes [3,1].
            var kinds = new System.Collections.Generic.List<byte>();
            // A body with no "kinds" array gives an empty list, which is still sent to the admins.
            foreach (var name in (body["kinds"] as JArray)?.Values<string>() ?? System.Linq.Enumerable.Empty<string>())
            {
                var kind = KindOf(name);
                // One unknown name rejects the whole request with 400 before anything is pushed.
                if (kind == null)
                {
                    return Problem(400, ErrorCode.InvalidPackage, "Pictures are of creatures, characters, items, pieces or objects.");
                }
                if (!kinds.Contains(kind.Value))
                {
                    kinds.Add(kind.Value);
                }
            }
            // an admin who cannot take them stays silent, and an old game would do something it does not know: send to the ones that will do it
            var asked = gateway.PushToAdmins(new AdminPicturesWanted { Kinds = kinds }, new Version(0, 46));
            // The returned collection names the admins reached; its count picks the message and is
            // joined into it.
            var line = asked.Count == 0
                ? "Nobody who can take pictures is in the game now: an admin (SuperAdmin) running ALIVE 0.46 or later. Ask again when one is."
                : "Asked " + string.Join(", ", asked) + "'s game: it asks there, then sends the pictures. They appear here as they arrive.";
            _log.Info("ALIVE web editor: asked for pictures; " + (asked.Count == 0 ? "nobody could take them." : "asked " + string.Join(", ", asked) + "."));
            // Reaching nobody is still a 200 answer, with ok false and asked 0, so the editor
            // shows the line instead of an error.
            return ALIVE.Core.Web.LocalResponse.Json(200, new JObject
            {
                ["ok"] = asked.Count > 0,
                ["asked"] = asked.Count,
                ["lines"] = new JArray(line),
            }.ToString(Formatting.None));
        }

        /// <summary>Works the look the editor sent for a character into a portrait, and asks an admin's game to draw a look the store has no picture of. <c>POST /api/pictures/npc</c>.</summary>
        private ALIVE.Core.Web.LocalResponse NpcPicture(JObject body)
        {
            var host = Host;
            if (host == null)
            {
                return Problem(503, ErrorCode.Internal, "The server is not ready.");
            }
            // Of works out the portrait from the editor's "npc" object; a non-empty Problem marks
            // it unusable, and a null Portrait means there is no key to look up.
            var shape = NpcPortraits.Of(body["npc"] as JObject);
            // The answer starts as not ready with nobody asked; the branches below fill in
            // picture, asked and lines.
            var answer = new JObject
            {
                ["ok"] = shape.Problem.Length == 0,
                ["key"] = shape.Portrait?.Key ?? string.Empty,
                ["shape"] = shape.Shape,
                ["ready"] = false,
                ["asked"] = 0,
            };
            // Without a portrait the answer stops here: the line is the problem when there is one,
            // otherwise a description of the shape, so ok can be true with nothing to show.
            if (shape.Portrait == null)
            {
                answer["lines"] = new JArray(shape.Problem.Length > 0 ? shape.Problem : "They look like " + shape.Shape + ".");
                return ALIVE.Core.Web.LocalResponse.Json(200, answer.ToString(Formatting.None));
            }
            // the store has the picture: it goes out now, stamped with when the game took it
            var pictures = host.Pictures.Find(shape.Portrait.Key);
            if (pictures != null)
            {
                answer["ready"] = true;
                answer["picture"] = new JObject
                {
                    ["prefab"] = pictures.Prefab,
                    ["kind"] = pictures.Kind,
                    ["file"] = pictures.File,
                    ["taken_unix_ms"] = pictures.TakenUnixMs,
                };
                // An empty lines array is still sent, so the client can always read lines.
                answer["lines"] = new JArray();
                return ALIVE.Core.Web.LocalResponse.Json(200, answer.ToString(Formatting.None));
            }
            // the game has to draw it first: only when the editor asks for it
            if (!(body["ask"] is JValue ask && ask.Type == JTokenType.Boolean && (bool)ask))
            {
                answer["lines"] = new JArray("No picture of this look yet.");
                return ALIVE.Core.Web.LocalResponse.Json(200, answer.ToString(Formatting.None));
            }
            // The gateway is checked only at this point, so a look the store already has is served
            // even while the gateway is missing.
            var games = host.Gateway;
            if (games == null)
            {
                return Problem(503, ErrorCode.Internal, "The server is not ready.");
            }
            // so a picture that arrives is kept for the next asker too
            host.Portraits.Want(shape.Portrait.Key);
            // Each request asks for exactly one look, sent as its key and its look JSON.
            var wanted = new AdminPortraitsWanted
            {
                Looks = new[] { new PortraitWanted { Key = shape.Portrait.Key, Look = shape.Portrait.Json } },
            };
            // a game that cannot draw waits for something else: send to the ones that will do it
            var asked = games.PushToAdmins(wanted, new Version(0, 47));
            // The count and the message follow the same pattern as AskForPictures, but with 0.47
            // as the lowest game version.
            answer["asked"] = asked.Count;
            answer["lines"] = new JArray(asked.Count == 0
                ? "Nobody who can draw them is in the game now: an admin (SuperAdmin) running ALIVE 0.47 or later. Ask again when one is."
                : "Asked " + string.Join(", ", asked) + "'s game to draw them. The picture appears here in a few seconds.");
            _log.Info("ALIVE web editor: asked for a picture of the look " + shape.Portrait.Key + "; "
                + (asked.Count == 0 ? "nobody could draw it." : "asked " + string.Join(", ", asked) + "."));
            return ALIVE.Core.Web.LocalResponse.Json(200, answer.ToString(Formatting.None));
        }

        /// <summary>Deletes a flag, counter or variable from the story's memory: <c>POST /api/names/delete</c> with <c>kind</c>, <c>name</c>, <c>reason</c>.</summary>
        private ALIVE.Core.Web.LocalResponse DeleteName(JObject body)
        {
            var host = Host;
            if (host == null)
            {
                return Problem(503, ErrorCode.Internal, "The server is not ready.");
            }
            // The current name-use scan is handed to DeleteName along with the kind, name and
            // reason taken from the body.
            var uses = StoryUses.OnServer(host.Paths.Content, host.Drafts, _log);
            // DeleteName returns whether it went through, the lines to show and the audit id; a
            // new GUID is made for each call.
            var (through, lines, auditId) = host.Story.DeleteName(Who, Text(body, "kind"), Text(body, "name"), Text(body, "reason"), uses, host.Notes, Guid.NewGuid().ToString("D"));
            if (!through)
            {
                // A refusal whose first line starts with "Read by" or "Set by" answers 409, any
                // other refusal 400; with no lines the message is "Not deleted.".
                return Problem(lines.Count > 0 && (lines[0].StartsWith("Read by", StringComparison.Ordinal)
                    || lines[0].StartsWith("Set by", StringComparison.Ordinal)) ? 409 : 400, ErrorCode.InvalidPackage, lines.Count > 0 ? lines[0] : "Not deleted.");
            }
            // The log line is written only after a successful delete.
            _log.Info("ALIVE web editor: deleted " + Text(body, "kind") + " " + Text(body, "name") + " from the story's memory.");
            return ALIVE.Core.Web.LocalResponse.Json(200, new JObject
            {
                ["ok"] = true,
                ["lines"] = new JArray(lines.Cast<object>().ToArray()),
                ["audit_id"] = auditId,
            }.ToString(Formatting.None));
        }

        /// <summary>The world the map viewer shows: <c>GET /api/world</c> is its places, buildings, players and spawners, <c>GET /api/world/map</c> the picture itself.</summary>
        public IWorldAtlas Atlas { get; set; }

        /// <summary>
        /// reads is true for a GET. Read-only routes answer NotAllowed to anything else, and write
        /// routes hand reads to Post, which decides. /api/protection is both, and any other path
        /// gets a plain-text 404.
        /// </summary>
        private ALIVE.Core.Web.LocalResponse World(LocalRequest request, bool reads)
        {
            switch (request.Path)
            {
                case "/api/world":
                    return reads ? OnMain(WorldJson) : NotAllowed();
                case "/api/world/players":
                    return reads ? OnMain(PlayersJson) : NotAllowed();
                case "/api/world/map":
                    return reads ? MapPicture() : NotAllowed();
                case "/api/world/redraw":
                    // Redraw ignores the body it is given.
                    return Post(request, reads, _ => Redraw());
                case "/api/protection":
                    return reads ? OnMain(ProtectionJson) : Post(request, reads, SaveProtection);
                case "/api/world/spawner-on-spot":
                    return Post(request, reads, SpawnerOnSpot);
                case "/api/world/boards":
                    return reads ? OnMain(BoardsJson) : NotAllowed();
                case "/api/world/boards/post":
                    return Post(request, reads, PostBoard);
                case "/api/world/boards/set":
                    return Post(request, reads, SetBoard);
                case "/api/world/boards/roll":
                    return Post(request, reads, RollOne);
                default:
                    return ALIVE.Core.Web.LocalResponse.Text(404, "There is nothing at " + request.Path + ".");
            }
        }

        /// <summary>
        /// Both Atlas and Host are needed: the atlas gives the map and places, and the store gives
        /// spawners and known players.
        /// </summary>
        private ALIVE.Core.Web.LocalResponse WorldJson()
        {
            var atlas = Atlas;
            var host = Host;
            if (atlas == null || host == null)
            {
                return Problem(503, ErrorCode.Internal, "The world is not loaded yet. Try again once the server has started its world.");
            }
            var map = atlas.Map;
            var json = new JObject
            {
                ["name"] = atlas.WorldName,
                ["seed"] = atlas.Seed,
                ["radius"] = atlas.Radius,
                ["map_ready"] = map.Ready,
                ["map_ms"] = map.DrawnMs,
                ["map_url"] = "/api/world/map",
                ["building_cell"] = atlas.CellSize,
            };
            // map_progress and map_problem appear only when there is something to report, so the
            // client checks whether they are there rather than reading defaults.
            if (map.Progress.HasValue)
            {
                json["map_progress"] = map.Progress.Value;
            }
            if (map.Problem.Length > 0)
            {
                json["map_problem"] = map.Problem;
            }
            json["locations"] = new JArray(System.Linq.Enumerable.Select(atlas.Locations(), l => Location(l)));
            // Buildings come as counts per grid cell, x, z and n, and building_cell gives the cell
            // size to draw them with.
            json["buildings"] = new JArray(System.Linq.Enumerable.Select(atlas.Buildings(), b => (object)new JObject { ["x"] = b.X, ["z"] = b.Z, ["n"] = b.Count }));
            json["players"] = Players(atlas);
            // Coordinates are rounded to one decimal, e.g. 103.456 becomes 103.5; the spot key
            // ties a placement to its creature spot.
            json["spawners"] = new JArray(System.Linq.Enumerable.Select(host.Store.SpawnerPlacements(), s => (object)new JObject
            {
                ["id"] = s.PlacementId,
                ["spawner"] = s.SpawnerId,
                ["label"] = s.Label,
                ["x"] = Math.Round(s.X, 1),
                ["z"] = Math.Round(s.Z, 1),
                ["spot"] = s.SpotKey,
            }));
            // The recent-players search with empty text is capped at ReputationNoteMost entries,
            // giving the editor names and platform ids to pick from.
            json["known_players"] = new JArray(System.Linq.Enumerable.Select(host.Store.SearchPlayers(new PlayerQuery { Kind = PlayerQueryKind.Recent, Text = string.Empty, Limit = ReputationNoteMost }), p => (object)new JObject { ["name"] = p.CharacterName, ["platform_id"] = p.PlatformId }));
            return ALIVE.Core.Web.LocalResponse.Json(200, json.ToString(Formatting.None));
        }

        /// <summary>
        /// Boss is added only when non-empty, so places without one carry no boss key.
        /// </summary>
        private static object Location(AtlasLocation l)
        {
            var json = new JObject
            {
                ["name"] = l.Prefab,
                ["label"] = l.Label,
                ["x"] = Math.Round(l.X, 1),
                ["z"] = Math.Round(l.Z, 1),
                ["r"] = Math.Round(l.R, 1),
                ["dungeon"] = l.Dungeon,
                ["placed"] = l.Placed,
            };
            if (l.Boss.Length > 0)
            {
                json["boss"] = l.Boss;
            }
            return json;
        }

        /// <summary>
        /// Shared by WorldJson and PlayersJson, so the full map and the frequent position updates
        /// give players in the same shape.
        /// </summary>
        private static JArray Players(IWorldAtlas atlas)
        {
            return new JArray(System.Linq.Enumerable.Select(atlas.Players(), p => (object)new JObject
            {
                ["name"] = p.Name,
                ["platform_id"] = p.PlatformId,
                ["x"] = Math.Round(p.X, 1),
                ["z"] = Math.Round(p.Z, 1),
            }));
        }

        /// <summary>Just who is where, a few times a second while the map is open: the rest of the map is asked for once when it opens, but where people stand changes all day.</summary>
        private ALIVE.Core.Web.LocalResponse PlayersJson()
        {
            var atlas = Atlas;
            if (atlas == null)
            {
                return Problem(503, ErrorCode.Internal, "The world is not loaded yet. Try again once the server has started its world.");
            }
            // at_ms stamps each answer with the server's current time in Unix milliseconds.
            return ALIVE.Core.Web.LocalResponse.Json(200, new JObject { ["players"] = Players(atlas), ["at_ms"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }.ToString(Formatting.None));
        }

        /// <summary>The map as a picture: an editor through their game gets the small one. A map not drawn yet is answered with 404.</summary>
        private ALIVE.Core.Web.LocalResponse MapPicture()
        {
            // A missing Atlas makes the file null, which answers the same 404 as a map not yet
            // drawn.
            var file = ThroughAGame ? Atlas?.SmallMapFile : Atlas?.MapFile;
            if (file == null || !File.Exists(file))
            {
                return ALIVE.Core.Web.LocalResponse.Text(404, ThroughAGame ? "The map for editors through their games is still being drawn." : "The map has not been drawn yet.");
            }
            byte[] picture;
            try
            {
                // Only an IOException is turned into a 503 here; other failures are not caught in
                // this method.
                picture = File.ReadAllBytes(file);
            }
            catch (IOException thrown)
            {
                return ALIVE.Core.Web.LocalResponse.Text(503, "The map is being written; try again in a moment. (" + thrown.Message + ")");
            }
            var response = new ALIVE.Core.Web.LocalResponse(200, "image/png", picture);
            // The picture may be cached privately for 604800 seconds, which is seven days.
            response.Headers["Cache-Control"] = "private, max-age=604800";
            return response;
        }

        private ALIVE.Core.Web.LocalResponse Redraw()
        {
            var atlas = Atlas;
            if (atlas == null)
            {
                return Problem(503, ErrorCode.Internal, "The world is not loaded yet.");
            }
            // The answer is ok as soon as atlas.Redraw returns; the map's state afterwards shows
            // through map_ready, map_progress and map_problem in /api/world.
            atlas.Redraw();
            return ALIVE.Core.Web.LocalResponse.Json(200, new JObject { ["ok"] = true }.ToString(Formatting.None));
        }

        private ALIVE.Core.Web.LocalResponse ProtectionJson()
        {
            var places = Host?.Places;
            if (places == null)
            {
                return Problem(503, ErrorCode.Internal, "The server is not ready.");
            }
            // The protected places go out exactly as places.Json gives them, and SaveProtection
            // compares a save against that same JSON.
            return ALIVE.Core.Web.LocalResponse.Json(200, places.Json().ToString(Formatting.None));
        }

        /// <summary>Places a spawner on a creature spot, so it moves with the spot, and records it in the audit. <c>POST /api/world/spawner-on-spot {spawner, spot, label}</c>.</summary>
        private ALIVE.Core.Web.LocalResponse SpawnerOnSpot(JObject body)
        {
            var creatures = Host?.Creatures;
            var host = Host;
            if (creatures == null || host == null)
            {
                return Problem(503, ErrorCode.Internal, "The server is not ready.");
            }
            // A field that is missing or not a string becomes empty and is left for PlaceOnSpot to
            // judge.
            var spawner = body["spawner"]?.Type == JTokenType.String ? (string)body["spawner"] : string.Empty;
            var spot = body["spot"]?.Type == JTokenType.String ? (string)body["spot"] : string.Empty;
            var label = body["label"]?.Type == JTokenType.String ? (string)body["label"] : string.Empty;
            // The label is cut to its first 64 characters rather than rejected.
            if (label.Length > 64)
            {
                label = label.Substring(0, 64);
            }
            // A null placement means refused; the reason PlaceOnSpot gives goes back as the 400
            // message.
            var placed = creatures.PlaceOnSpot(Who, spawner, spot, label, out var reason);
            if (placed == null)
            {
                return Problem(400, ErrorCode.InvalidPackage, reason);
            }
            var after = "{\"spawner\":\"" + placed.SpawnerId + "\",\"spot\":\"" + placed.SpotKey + "\"}";
            // A failed audit write of these three kinds is only logged: the placement stands and
            // the answer is still 200.
            try
            {
                host.Store.AppendAudit(new AuditEntry
                {
                    AtUtc = DateTime.UtcNow,
                    Actor = Who,
                    Tier = AuditTier.Admin,
                    Action = "spawner.place",
                    Permission = "web.editor",
                    Granted = true,
                    SubjectKind = "spawner_placement",
                    SubjectId = placed.PlacementId.ToString(CultureInfo.InvariantCulture),
                    Before = string.Empty,
                    After = after,
                    Reason = "placed on a creature spot from the browser editor",
                    CorrelationId = Guid.NewGuid().ToString("D"),
                });
            }
            catch (Exception thrown) when (thrown is InvalidOperationException || thrown is ArgumentException || thrown is System.Data.Common.DbException)
            {
                _log.Warning("ALIVE web editor: could not write the audit row for placing " + spawner + ": " + thrown.Message);
            }
            // The message names the day spot when Places knows it and falls back to the raw spot
            // key.
            var where = host.Places.DaySpot(placed.SpotKey)?.Name ?? placed.SpotKey;
            return ALIVE.Core.Web.LocalResponse.Json(200, new JObject
            {
                ["placement_id"] = placed.PlacementId,
                ["spawner"] = placed.SpawnerId,
                ["spot"] = placed.SpotKey,
                ["x"] = Math.Round(placed.X, 1),
                ["y"] = Math.Round(placed.Y, 1),
                ["z"] = Math.Round(placed.Z, 1),
                ["said"] = "Placed it on " + where + " (#" + placed.PlacementId.ToString(CultureInfo.InvariantCulture) + "). It moves with the spot.",
            }.ToString(Formatting.None));
        }

        /// <summary>Saves the protected places: <c>POST /api/protection</c>. Unless the body asks to overwrite, a save over a copy that changed since it was read is stopped.</summary>
        private ALIVE.Core.Web.LocalResponse SaveProtection(JObject body)
        {
            var places = Host?.Places;
            if (places == null)
            {
                return Problem(503, ErrorCode.Internal, "The server is not ready.");
            }
            // Unless "overwrite" is JSON true, WorldStop compares the body with the current places
            // and any response it returns stops the save.
            if (!(body["overwrite"] is JValue overwrite && overwrite.Type == JTokenType.Boolean && (bool)overwrite))
            {
                var stale = WorldStop(body, places.Json());
                if (stale != null)
                {
                    return stale;
                }
            }

            // Save returns null with a reason when it refuses; otherwise its JSON result is sent
            // back as is.
            var saved = places.Save(body, Who, Guid.NewGuid().ToString("D"), out var reason);
            if (saved == null)
            {
                return Problem(400, ErrorCode.InvalidPackage, reason);
            }
            return ALIVE.Core.Web.LocalResponse.Json(200, saved.ToString(Formatting.None));
        }
    }
}
