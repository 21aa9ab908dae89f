/*
 * Answers the story editor page's HTTP API: Authoring picks a handler by request path, and the
 * reads flag decides whether read routes answer or refuse. POST bodies are checked and parsed as
 * JSON by Post before the handler runs. Most handlers are wrapped in OnMain, and content handlers
 * wrap their work in Answer. Reads come from the host's store, drafts, notes and the current
 * content set; writes go through ContentAuthoring's Preview, Upsert, SaveDraft, DiscardDraft and
 * Delete. Host may be unset, so each handler either answers 503 or returns empty lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client.Editing;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Core.Web;
using ALIVE.Server.Admin;
using ALIVE.Server.Content;
using ALIVE.Server.Platform;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;

namespace ALIVE.Server.Web
{
    /// <summary>
    /// The web story editor. The page draws the lists and forms and sends its
    /// ideas as JSON over HTTP; this class parses them, consults ContentAuthoring
    /// and the host, writes through the same pipeline as every other edit
    /// (Preview, Drafts.Save, Upsert, Delete) and answers as JSON.
    /// </summary>
    public sealed partial class WebEditor : IDisposable
    {
        /// <summary>The body kinds: everything the story is ABOUT.</summary>
        private static readonly AliveIdKind[] BodyKinds = new AliveIdKind[]
            { AliveIdKind.Story, AliveIdKind.Being, AliveIdKind.Species, AliveIdKind.Spawner,
              AliveIdKind.Trigger, AliveIdKind.Encounter, AliveIdKind.Session, AliveIdKind.Quest };

        public const string Actor = "server-machine";

        /// <summary>The editor's own cookie.</summary>
        public const string KeyCookie = "alive_key";

        /// <summary>The editor page, shipped as an embedded resource.</summary>
        private const string PageResource = "ALIVE.Server.Web.editor.html";

        public const string LinkFileName = "open-editor.html";

        public const string PageFileName = "editor.html";

        public const int MainThreadWaitMs = 10000;

        /// <summary>
        /// ThreadStatic gives each thread its own copy of this field, so a value set on one thread
        /// is never seen by another.
        /// </summary>
        [ThreadStatic] private static string _who;

        private readonly AlivePaths _paths;
        private readonly ContentService _content;
        private readonly IAliveLog _log;
        private LocalHttpServer _server;
        private WebCatalog _catalog;
        private int _catalogStamp;
        /// <summary>
        /// Volatile makes a write from one thread visible to reads on other threads without a lock.
        /// </summary>
        private volatile bool _stopped;

        private const int DebugBodyMost = 600;
        private const long DebugSliceMost = 524288L;
        private const int MadeUpMost = 12;
        private const int CannotMost = 80;
        private const int ReputationNoteMost = 200;
        private const int AuditedPathMost = 120;

        /// <summary>
        /// Each entry pairs a plural list name with a one-letter tag and a singular name, for
        /// example places, 'p' and place.
        /// </summary>
        private static readonly (string, char, string)[] WorldLists = { ("places", 'p', "place"), ("locks", 'l', "lock"), ("objects", 'o', "object"), ("spots", 's', "spot") };

        /// <summary>
        /// Settable and possibly null; every handler below reads it through a null-conditional or
        /// checks it before use.
        /// </summary>
        public ServerHost Host { get; set; }

        // ------------------------------------------------------------------ //
        // Routing.
        // ------------------------------------------------------------------ //

        private LocalResponse Authoring(LocalRequest request, bool reads)
        {

            // Read routes answer only when reads is true and otherwise call NotAllowed; write
            // routes go through Post, which refuses when reads is true. /api/memory is the one
            // path with both: a read returns MemoryJson, anything else posts SetNote.
            switch (request.Path)
            {
                case "/api/schema":
                    // The schema is built on the calling thread, not wrapped in OnMain like the
                    // other reads.
                    return reads ? LocalResponse.Json(200, Schema().ToString(Formatting.None)) : NotAllowed();
                case "/api/bodies":
                    return reads ? OnMain(() => Bodies()) : NotAllowed();
                case "/api/definition":
                    return reads ? OnMain(() => Definition(request)) : NotAllowed();
                case "/api/history":
                    return reads ? OnMain(() => History(request)) : NotAllowed();
                case "/api/placements":
                    return reads ? OnMain(PlacementsJson) : NotAllowed();
                case "/api/check":
                    // Check and publish share Upsert: true asks for a Preview only, false
                    // publishes.
                    return Post(request, reads, body => Upsert(body, true));
                case "/api/publish":
                    return Post(request, reads, body => Upsert(body, false));
                case "/api/draft":
                    // Save and discard share Draft; true means discard, which needs only the id.
                    return Post(request, reads, body => Draft(body, false));
                case "/api/discard":
                    return Post(request, reads, body => Draft(body, true));
                case "/api/delete":
                    return Post(request, reads, body => Delete(body));
                case "/api/switches":
                    return reads ? OnMain(SwitchesJson) : NotAllowed();
                case "/api/switch":
                    return Post(request, reads, body => SetSwitch(body));
                case "/api/memory":
                    return reads ? OnMain(MemoryJson) : Post(request, reads, body => SetNote(body));
                case "/api/memory/uses":
                    return reads ? OnMain(UsesJson) : NotAllowed();
                case "/api/memory/holders":
                    return reads ? OnMain(() => HoldersJson(request)) : NotAllowed();
                case "/api/memory/delete":
                    return Post(request, reads, body => DeleteName(body));
                case "/api/players/reputation":
                    return reads ? OnMain(() => ReputationJson(request)) : NotAllowed();
                case "/api/players/reputation/set":
                    return Post(request, reads, body => SetReputation(body));
                case "/api/jobs/pool/land":
                    return reads ? OnMain(() => PoolLandJson(request)) : NotAllowed();
                case "/api/jobs/pool/reread":
                    return Post(request, reads, body => PoolReread());
                case "/api/problems":
                    return reads ? OnMain(ProblemsJson) : NotAllowed();
                case "/api/folders":
                    return FoldersRoute(request, reads);
                case "/api/changes":
                    // Changes are answered directly, without OnMain.
                    return reads ? ChangesJson() : NotAllowed();
                default:
                    // This is an ordinal prefix test, so /api/world, /api/world/anything and even
                    // /api/worlds all reach World, while protection must match exactly.
                    if (request.Path.StartsWith("/api/world", StringComparison.Ordinal)
                        || request.Path == "/api/protection")
                    {
                        return World(request, reads);
                    }
                    // The unknown path is echoed in the 404 text.
                    return LocalResponse.Text(404, "There is nothing at " + request.Path + ".");
            }
        }

        /// <summary>
        /// Checks run in a fixed order: method first, then media type (415), then parsing (400),
        /// and only then the handler. The type test is a case-insensitive prefix, so
        /// "application/json; charset=utf-8" passes.
        /// </summary>
        private LocalResponse Post(LocalRequest request, bool reads, Func<JObject, LocalResponse> run)
        {
            if (reads) return NotAllowed();
            if (!request.Header("Content-Type").StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                return LocalResponse.Text(415, "Changes are sent as JSON.");
            }
            JObject body;
            // Text that does not parse as a JSON object raises a JsonException here and becomes a
            // 400 with the parser's message.
            try { body = JObject.Parse(request.Body); }
            catch (JsonException ex)
            {
                return Problem(400, ErrorCode.Validation_MalformedJson, "That was not JSON: " + ex.Message);
            }
            // Parsing has already happened on the calling thread; only the handler itself is
            // wrapped in OnMain.
            return OnMain(() => run(body));
        }

        // ------------------------------------------------------------------ //
        // The model, for the page.
        // ------------------------------------------------------------------ //

        /// <summary>Everything the page needs to draw the story: every published
        /// body (definition + stamped version) and every open draft, in one read.
        /// Unreadable bodies are skipped, not fatal.</summary>
        private LocalResponse Bodies()
        {
            // Both values are read once, so the loop below works on a single snapshot of the
            // content set.
            var authoring = Host?.Authoring;
            PackLoadResult set = _content.Current;
            var published = new JArray();
            // Without authoring or a loaded set, definitions stays empty, but drafts are still
            // listed below.
            if (authoring != null && set != null)
            {
                // Only body kinds are sent, ordered by the ordinal text of their id so the page
                // gets a stable order on every call.
                foreach (LoadedDefinition loaded in set.Published.Values
                    .Where(l => BodyKinds.Contains(l.Definition.Envelope.Id.Kind))
                    .OrderBy(l => l.Definition.Envelope.Id.ToString(), StringComparer.Ordinal))
                {
                    AliveId id = loaded.Definition.Envelope.Id;
                    try
                    {
                        // PublishedOnly asks for the published body, so an open draft of the same
                        // id does not replace it here.
                        AdminContentGetResult body = authoring.Get(
                            new AdminContentGetRequest { Id = id.ToString(), PublishedOnly = true }, Context());
                        published.Add(new JObject
                        {
                            ["id"] = id.ToString(),
                            ["kind"] = AliveId.KindToken(id.Kind),
                            ["pack"] = loaded.PackId,
                            ["version"] = body.Version,
                            ["body"] = JObject.Parse(body.BodyJson)
                        });
                    }
                    catch (Exception ex) when (ex is RequestRefusedException || ex is JsonException)
                    {
                        // Only refusals and bad JSON are logged and skipped; any other exception
                        // leaves this method.
                        _log.Warning("ALIVE web editor: could not read " + id + " for the browser: " + ex.Message);
                    }
                }
            }

            var drafts = new JArray();
            // If Host is null the whole chain yields null and the loop runs over an empty array.
            foreach (ContentDraft draft in Host?.Drafts.List() ?? Array.Empty<ContentDraft>())
            {
                JToken body;
                // A draft whose body does not parse is skipped silently, without the log line
                // published bodies get.
                try { body = JObject.Parse(draft.Body); }
                catch (JsonException) { continue; }
                drafts.Add(new JObject
                {
                    ["id"] = draft.Id.ToString(),
                    ["kind"] = AliveId.KindToken(draft.Id.Kind),
                    ["pack"] = draft.PackId,
                    ["base_version"] = draft.BaseVersion,
                    ["saved_by"] = draft.SavedBy,
                    ["saved_unix_ms"] = draft.SavedUnixMs,
                    ["body"] = body
                });
            }
            // The page receives one object with two arrays: definitions and drafts.
            return LocalResponse.Json(200, new JObject { ["definitions"] = published, ["drafts"] = drafts }.ToString(Formatting.None));
        }

        // ------------------------------------------------------------------ //
        // The ideas the page sends.
        // ------------------------------------------------------------------ //



        private LocalResponse Definition(LocalRequest request)
        {
            ContentAuthoring authoring = Host?.Authoring;
            if (authoring == null) return Problem(503, ErrorCode.Server_OperationFailed, "The server is not ready to edit content.");
            // A missing id leaves id null, and it is passed on as is; ContentGetResponse decides
            // what that means.
            request.Query.TryGetValue("id", out string id);
            // Only the exact value "1" asks for the published copy; "true", "yes" or a missing
            // value read the current one.
            bool published = request.Query.TryGetValue("published", out string v) && v == "1";
            return Answer(() => ContentGetResponse(authoring, id, published));
        }

        /// <summary>Preview when dry_run, Upsert when publishing.</summary>
        private LocalResponse Upsert(JObject body, bool dryRun)
        {
            ContentAuthoring authoring = Host?.Authoring;
            if (authoring == null) return Problem(503, ErrorCode.Server_OperationFailed, "The server is not ready to edit content.");
            // Parsed yields the id and definition or a ready refusal, which is returned untouched.
            if (!Parsed(body, out AliveId id, out JObject definition, out LocalResponse refusal)) return refusal;
            var with = new List<AliveId>();
            // A missing "with", or one that is not an array, becomes an empty list, so a wrong
            // type there is ignored rather than refused.
            foreach (JToken widened in body["with"] as JArray ?? new JArray())
            {
                // The first entry that is not a string holding a valid id refuses the whole
                // request, and nothing is previewed.
                if (widened.Type != JTokenType.String || !AliveId.TryParse((string)widened ?? string.Empty, out AliveId other, out _))
                    return Problem(400, ErrorCode.Validation_RequiredFieldMissing, "\"with\" lists content ids: " + widened);
                with.Add(other);
            }
            // The widened ids reach only Preview; publishing sends just the id and the compact
            // body text.
            return Answer(() => Outcome(dryRun
                ? authoring.Preview(id, definition, with)
                : authoring.Upsert(new AdminContentUpsertRequest { Id = id.ToString(), BodyJson = definition.ToString(Formatting.None) }, Context())));
        }

        /// <summary>Draft save (or discard when discard is set). Optimistic
        /// concurrency via expected_draft_ms.</summary>
        private LocalResponse Draft(JObject body, bool discard)
        {
            ContentAuthoring authoring = Host?.Authoring;
            if (authoring == null) return Problem(503, ErrorCode.Server_OperationFailed, "The server is not ready to edit content.");
            JObject definition = null;
            AliveId id;
            if (discard)
            {
                if (!AliveId.TryParse(Text(body, "id"), out id, out string idError))
                    return Problem(400, ErrorCode.Validation_RequiredFieldMissing, idError);
            }
            else
            {
                if (!Parsed(body, out id, out definition, out LocalResponse refusal)) return refusal;
            }
            // Expected is set only for a JSON integer: 1700000000000 is used, while
            // "1700000000000" as a string or 1.5 gives null.
            JValue expectedValue = body["expected_draft_ms"] as JValue;
            long? expected = expectedValue != null && expectedValue.Type == JTokenType.Integer ? (long)expectedValue : (long?)null;
            return Answer(() =>
                {
                    if (discard) return Outcome(authoring.DiscardDraft(id, expected));
                    // The unsaveable check runs inside Answer, so its refusal is reported the same
                    // way as a failing save.
                    authoring.RefuseIfUnsaveable(id, definition);
                    return Outcome(authoring.SaveDraft(new AdminContentDraftRequest { Id = id.ToString(), BodyJson = definition.ToString(Formatting.None) }, Context(), expected));
                });
        }

        private LocalResponse Delete(JObject body)
        {
            ContentAuthoring authoring = Host?.Authoring;
            if (authoring == null) return Problem(503, ErrorCode.Server_OperationFailed, "The server is not ready to edit content.");
            if (!AliveId.TryParse(Text(body, "id"), out AliveId id, out string idError))
                return Problem(400, ErrorCode.Validation_RequiredFieldMissing, idError);
            JValue dryValue = body["dry_run"] as JValue;
            // Deleting for real needs an explicit JSON false. A missing key, a string "false" or
            // any other non-boolean all count as a dry run, like true.
            bool dryRun = dryValue == null || dryValue.Type != JTokenType.Boolean || (bool)dryValue;
            return Answer(() => Outcome(authoring.Delete(id, dryRun, Context())));
        }


        // ------------------------------------------------------------------ //
        // The switches box (the page's "Switches" dialog).
        // ------------------------------------------------------------------ //

        private LocalResponse SwitchesJson()
        {
            var rows = new JArray();
            // With no host this answers 200 with an empty list, not 503.
            foreach (ServerSwitchRecord row in Host?.Store.ServerSwitches() ?? Array.Empty<ServerSwitchRecord>())
            {
                rows.Add(new JObject
                {
                    ["switch"] = row.SwitchId,
                    ["on"] = row.On,
                    ["changed_unix_ms"] = row.ChangedMs,
                    ["changed_by"] = row.ChangedBy
                });
            }
            return LocalResponse.Json(200, new JObject { ["switches"] = rows }.ToString(Formatting.None));
        }

        private LocalResponse SetSwitch(JObject body)
        {
            StoryTools tools = Host?.Story;
            if (tools == null) return Problem(503, ErrorCode.Server_OperationFailed, "The server is not ready.");
            string name = Text(body, "switch");
            // The name is checked before "on", so a request that is wrong in both reports only the
            // name.
            if (!StoryTools.IsSwitchName(name))
                return Problem(400, ErrorCode.Validation_RequiredFieldMissing, "A switch's name is 1 to 64 lower-case letters, digits, '_' or '-'.");
            // "on" is a JSON bool.
            JValue onValue = body["on"] as JValue;
            if (onValue == null || onValue.Type != JTokenType.Boolean)
                return Problem(400, ErrorCode.Validation_RequiredFieldMissing, "Say \"on\": true or false.");
            // A fresh D-format GUID is made on every call, so a resent request carries a different
            // one.
            IReadOnlyList<string> lines = tools.SetSwitch(Who, name, (bool)onValue, Text(body, "reason"), Guid.NewGuid().ToString("D"));
            // The lines come back from SetSwitch and are sent to the page as a JSON array of
            // strings.
            return LocalResponse.Json(200, new JObject { ["ok"] = true, ["lines"] = new JArray(lines.Cast<object>().ToArray()) }.ToString(Formatting.None));
        }

        // ------------------------------------------------------------------ //
        // The story's memory (the page's "Story memory" dialog).
        // ------------------------------------------------------------------ //

        private LocalResponse MemoryJson()
        {
            StoryNotes notes = Host?.Notes;
            if (notes == null) return Problem(503, ErrorCode.Server_OperationFailed, "The server is not ready.");
            // Read returns a JSON token that is sent as it is, compacted.
            return LocalResponse.Json(200, notes.Read().ToString(Formatting.None));
        }



        private LocalResponse SetNote(JObject body)
        {
            StoryNotes notes = Host?.Notes;
            if (notes == null) return Problem(503, ErrorCode.Server_OperationFailed, "The server is not ready.");
            // Only a literal JSON true removes; "true" as a string or 1 counts as false.
            bool remove = body["remove"] is JValue rv && rv.Type == JTokenType.Boolean && (bool)rv;
            string kind = Text(body, "kind");
            string name = Text(body, "name");
            // Start is passed only when it is a JSON string and is null otherwise.
            string start = body["start"] is JValue sv && sv.Type == JTokenType.String ? (string)sv : null;
            // A note that is missing or not a string is sent as an empty string, never null.
            string error = notes.Set(kind, name, body["note"] is JValue nv && nv.Type == JTokenType.String ? (string)nv ?? string.Empty : string.Empty, remove, start);
            // Set reports a problem by returning its text; null means the change was made.
            if (error != null) return Problem(400, ErrorCode.Validation_RequiredFieldMissing, error);
            _log.Info("ALIVE web editor: " + (remove ? "took " + kind + " " + name + " off the story's memory list." : "noted " + kind + " " + name + " on the story's memory list."));
            // The answer is the whole memory list after the change, so the page can redraw from it
            // directly.
            return LocalResponse.Json(200, notes.Read().ToString(Formatting.None));
        }


        // ------------------------------------------------------------------ //
        // A row's history, from the audit trail the server already recorded.
        // ------------------------------------------------------------------ //



        /// <summary>One row's history: the recent audit entries for its id.</summary>
        private LocalResponse History(LocalRequest request)
        {
            // With no store or an empty id this answers 200 with no rows, not an error.
            IAliveStore store = Host?.Store;
            request.Query.TryGetValue("id", out string id);
            var rows = new JArray();
            if (store != null && !string.IsNullOrEmpty(id))
            {
                // Only entries in the result of RecentAudit(1000) are searched, matched to the id
                // by ordinal string, in that result's order, keeping at most 50.
                foreach (AuditRecord record in store.RecentAudit(1000)
                             .Where(r => string.Equals(r.Entry.SubjectId, id, StringComparison.Ordinal))
                             .Take(50))
                {
                    rows.Add(new JObject
                    {
                        ["audit_id"] = record.AuditId,
                        ["at_unix_ms"] = new DateTimeOffset(DateTime.SpecifyKind(record.Entry.AtUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
                        ["actor"] = record.Entry.Actor,
                        ["actor_name"] = NameOf(record.Entry.Actor),
                        ["action"] = record.Entry.Action,
                        ["reason"] = record.Entry.Reason,
                        ["after"] = record.Entry.After
                    });
                }
            }
            return LocalResponse.Json(200, new JObject { ["rows"] = rows }.ToString(Formatting.None));
        }

        // ------------------------------------------------------------------ //
        // The live-map placement markers.
        // ------------------------------------------------------------------ //

        /// <summary>Every placement, disabled ones included, with its live position
        /// when the creature stands away from its home, and its sentry state when
        /// there is one; then every spawner placement in the same shape.</summary>
        private LocalResponse PlacementsJson()
        {
            // With no store the array stays empty and the route still answers 200.
            var placements = new JArray();
            IAliveStore store = Host?.Store;
            if (store != null)
            {
                foreach (NpcPlacementRecord row in store.Placements(false))
                {
                    var obj = new JObject
                    {
                        ["placement_id"] = row.PlacementId,
                        ["npc"] = row.NpcId,
                        ["label"] = row.Label,
                        ["x"] = Math.Round(row.X, 1),
                        ["y"] = Math.Round(row.Y, 1),
                        ["z"] = Math.Round(row.Z, 1),
                        ["enabled"] = row.Enabled,
                        ["placed_by"] = row.PlacedBy,
                        ["placed_unix_ms"] = row.PlacedMs
                    };
                    // Where it is right now, when that is away from its home.
                    (double x, double y, double z)? at = Host?.Life?.WhereNow(row);
                    // Only x and z are compared, so a climb or fall alone never adds "now". For
                    // example, home (10, 0, 10) and live (10.4, 5, 10.3) differ by at most 0.4 on
                    // the map plane, so no "now" is added.
                    if (at.HasValue && (Math.Abs(at.Value.x - row.X) > 0.5 || Math.Abs(at.Value.z - row.Z) > 0.5))
                    {
                        // The live position is a two-number [x, z] array, each rounded to one
                        // decimal.
                        obj["now"] = new JArray(Math.Round(at.Value.x, 1), Math.Round(at.Value.z, 1));
                    }
                    // The delegate itself may be unset, and then no placement gets a sentry
                    // object.
                    SentryNow sentry = Host?.SentryNow?.Invoke(row.PlacementId);
                    if (sentry != null)
                    {
                        var liveSentry = new JObject { ["now"] = sentry.Now };
                        // Optional sentry fields are left out rather than sent empty: no "with"
                        // for an empty list, no "health" without a value and no "back_ms" unless
                        // it is positive.
                        if (sentry.With.Length > 0) liveSentry["with"] = sentry.With;
                        if (sentry.Health.HasValue) liveSentry["health"] = Math.Round(sentry.Health.Value, 2);
                        if (sentry.BackUnixMs > 0) liveSentry["back_ms"] = sentry.BackUnixMs;
                        obj["sentry"] = liveSentry;
                    }
                    placements.Add(obj);
                }
            }
            // The spawner placements ride the same route, in the same marker shape.
            if (store != null)
            {
                // Spawner markers carry the same id under both "id" and "placement_id", use
                // "spawner" where NPC rows use "npc", add "spot" and never carry "now" or
                // "sentry".
                foreach (SpawnerPlacementRecord spawn in store.SpawnerPlacements())
                {
                    placements.Add(new JObject
                    {
                        ["id"] = spawn.PlacementId,
                        ["placement_id"] = spawn.PlacementId,
                        ["spawner"] = spawn.SpawnerId,
                        ["label"] = spawn.Label,
                        ["x"] = Math.Round(spawn.X, 1),
                        ["y"] = Math.Round(spawn.Y, 1),
                        ["z"] = Math.Round(spawn.Z, 1),
                        ["enabled"] = spawn.Enabled,
                        ["placed_by"] = spawn.PlacedBy,
                        ["placed_unix_ms"] = spawn.PlacedMs,
                        ["spot"] = spawn.SpotKey
                    });
                }
            }
            return LocalResponse.Json(200, new JObject { ["placements"] = placements }.ToString(Formatting.None));
        }

        private JObject Schema()
        {
            // The static schema from EditorSchema.Describe is extended with a "mods" object
            // describing this server.
            JObject schema = EditorSchema.Describe();
            ICreatureWorld world = Host?.Creatures?.World;
            schema["mods"] = new JObject
            {
                ["cllc"] = world?.Cllc ?? false,
                ["cllc_off"] = new JArray((world != null && world.Cllc ? world.CllcOff : Array.Empty<string>()).Cast<object>().ToArray()),
                ["pov"] = PovSchema(Host?.Pov),
                ["elite"] = Host?.EliteHere ?? false
            };
            // A new schema object is built and returned on every call; nothing is cached here.
            return schema;
        }
    }
}
