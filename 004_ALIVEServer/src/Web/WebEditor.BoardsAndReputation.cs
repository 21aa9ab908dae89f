using System;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using ALIVE.Core;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Content.Validation;
using ALIVE.Core.Protocol;
using ALIVE.Core.Storage;
using ALIVE.Core.Web;
using ALIVE.Server.Content;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Web
{
    /// <summary>The server's own browser editor: content, the player roster, debug.</summary>
    public sealed partial class WebEditor : IDisposable
    {
        /// <summary>The permission a request needs through a <see cref="SessionGateway"/>.</summary>
        internal static string PermissionFor(string method, string path)
        {
            // Only GET and HEAD count as reading, and only in upper case.
            var read = method == "GET" || method == "HEAD";
            switch (path)
            {
                // These exact paths need the same permission whatever the method.
                case "/api/delete":
                    return "content.delete";
                case "/api/switch":
                    return "content.write";
                case "/api/memory/holders":
                    return "flag.read";
                case "/api/players/reputation":
                    return "player.read";
                case "/api/players/reputation/set":
                    return "grant.write";
                case "/api/jobs/pool/land":
                    return "content.read";
                case "/api/jobs/pool/reread":
                    return "content.write";
                case "/api/debug":
                case "/api/debug/file":
                    // Reading debug needs the log permission; any other method on it needs content
                    // write.
                    return read ? "log.read" : "content.write";
                case "/api/world":
                case "/api/protection":
                case "/api/placements":
                    return read ? "npc.read" : "npc.write";
                default:
                    // Anything under /api/world/ goes with the world's own permissions.
                    if (path.StartsWith("/api/world/", StringComparison.Ordinal))
                        return read ? "npc.read" : "npc.write";
                    // Any path not listed, including an unknown /api/ path, falls to content
                    // permissions by method. Matching here and in the switch is ordinal and
                    // case-sensitive, so "/API/delete" also lands here.
                    return read ? "content.read" : "content.write";
            }
        }

        /// <summary>
        /// The permission answers for this editor's requests (<see cref="Who"/>) before they run.
        /// A browser that holds what it asks is not audited (it is not acting "through a game");
        /// one that does not is asked, and a refusal is audited like any other refused act.
        /// Null when the request is welcome; otherwise the response to send.
        /// </summary>
        internal static LocalResponse RefusalThroughAGame(SessionGateway gateway, string method, string path, string platformId, string correlationId)
        {
            // A null gateway is an error in the caller, not a refusal.
            if (gateway == null) throw new ArgumentNullException(nameof(gateway));
            var permission = PermissionFor(method, path);
            var holds = gateway.Holds;
            // A gateway with its own answer decides here, and nothing is audited. When that answer
            // is no, Authorize is still called below so the refusal gets audited, but its grant is
            // then ignored and the request is always refused.
            if (holds != null && holds(platformId, permission))
                return null;
            // The audited detail carries the path cut to at most AuditedPathMost characters.
            var detail = path.Length <= AuditedPathMost ? path : path.Substring(0, AuditedPathMost);
            // Without an Authorize callback the answer counts as no.
            var granted = gateway.Authorize?.Invoke(platformId, permission, "editor.browser " + detail, correlationId) ?? false;
            // Only a gateway without its own answer lets the asking decide.
            if (holds == null && granted)
                return null;
            return Problem(403, ErrorCode.NotAllowed,
                "You are not allowed to do that from the editor: it needs the permission \"" + permission + "\".");
        }

        /// <summary>Jobs and their rules, with totals of what has been handed in.</summary>
        private LocalResponse BoardsJson()
        {
            // Host is read once, so the checks and the uses below see the same value.
            var host = Host;
            // A host or job list that is not there yet gives 503.
            if (host?.Jobs is null) return Problem(503, ErrorCode.Unavailable, "The server is not ready.");
            var rules = host.Jobs.Rules();
            var boards = new JArray();
            foreach (var board in host.Jobs.Placed())
            {
                var record = board.Placed;
                boards.Add(new JObject
                {
                    // id is the live scene's numbering, for placing and moving against this run.
                    ["id"] = record.Id,
                    // uid is the world file's numbering, which is what an "object" effect aims at.
                    ["uid"] = record.Uid,
                    ["name"] = record.Name,
                    ["prefab"] = record.Prefab,
                    ["board"] = record.NpcId,
                    ["board_name"] = board.BoardName,
                    ["x"] = Math.Round(record.X, 1),
                    ["z"] = Math.Round(record.Z, 1),
                    ["on"] = record.Holds,
                    ["hand_in"] = record.HandIn,
                    // Who hands in and who drops what in: their own quests in a drop box, this board's pool elsewhere.
                    ["villager"] = board.Villager,
                    ["drop_box"] = board.DropBox,
                    // What is pinned to this object, and what its board might add.
                    ["notices"] = record.Notices,
                    ["board_notices"] = board.Board.Notices,
                    ["key"] = record.Key,
                    // Whose ground this object notices, and whether that is its own declaration.
                    ["land"] = record.Land,
                    ["land_set"] = record.LandSet,
                    // A villager's board shows no pay of its own.
                    ["uses_pool"] = board.Board.UsesPool,
                    ["pay"] = board.Villager || record.Pay is null ? null : record.Pay.ToJson(),
                    ["posting"] = board.Posting?.Number ?? 0L,
                    ["posted_ms"] = board.Posting?.PostedMs ?? 0L,
                    ["up"] = new JArray((board.Posting?.Notices ?? Array.Empty<string>()).Select(n => (object)n).ToArray()),
                    ["why_nothing"] = board.WhyNothing,
                    ["takers"] = new JArray(board.Takers.Select(t => (object)new JObject
                    {
                        // A taker with no player record is shown with the platform id as the name.
                        ["platform_id"] = t.Key,
                        ["name"] = host.Store.FindPlayer(t.Key)?.CharacterName ?? t.Key,
                        ["quest"] = t.Value,
                    }).ToArray()),
                });
            }
            var body = new JObject
            {
                ["boards"] = boards,
                ["rules"] = new JObject
                {
                    ["most_open"] = rules.MostOpen,
                    ["most_handed_in"] = rules.MostHandedIn,
                    ["over_mornings"] = rules.OverMornings,
                },
            };
            return LocalResponse.Json(200, body.ToString(Formatting.None));
        }

        /// <summary>
        /// Puts the board up on demand. It picks, prices and prints exactly as its morning would
        /// (the same draw, the same seed, the same openings), so what gets put up is what the
        /// players will meet; the caller only says when, which is the whole point of asking.
        /// </summary>
        private LocalResponse PostBoard(JObject body)
        {
            var jobs = Host?.Jobs;
            if (jobs is null) return Problem(503, ErrorCode.Unavailable, "The server is not ready.");
            // A missing or non-integer id is sent as 0. A null posting is answered with PostNow's
            // reason.
            var board = body["id"] is { Type: JTokenType.Integer } ? (long)body["id"] : 0L;
            // Each post carries a fresh correlation id.
            var posting = jobs.PostNow(Who, board, Guid.NewGuid().ToString("D"), out var reason);
            if (posting is null) return Problem(400, ErrorCode.InvalidInput, reason);
            return LocalResponse.Json(200, new JObject
            {
                ["posting"] = posting.Number,
                ["up"] = new JArray(posting.Notices.Select(n => (object)n).ToArray()),
                // An empty up with no reason is the book having nothing to offer today; the reason is why.
                ["why_nothing"] = posting.Notices.Count == 0 ? jobs.WhyNothing(board) : string.Empty,
            }.ToString(Formatting.None));
        }

        /// <summary>
        /// Runs the quest as it is typed, without saving anything. Made-up jobs are handled
        /// separately; a template that would not pass a save is refused the same way.
        /// </summary>
        private LocalResponse RollOne(JObject body)
        {
            var jobs = Host?.Jobs;
            if (jobs is null) return Problem(503, ErrorCode.Unavailable, "The server is not ready.");
            // Only a JSON true counts. The string "true" or the number 1 falls through to a
            // template preview.
            if (body["made_up"] is { Type: JTokenType.Boolean } && (bool)body["made_up"])
                return MakeOneUp(body);
            if (!(body["body"] is JObject quest)) return Problem(400, ErrorCode.InvalidInput, "Send the template's body.");
            // A missing or non-integer board is sent as 0.
            var board = body["board"] is { Type: JTokenType.Integer } ? (long)body["board"] : 0L;

            // The same reader a template goes through publishing is the reader this preview uses,
            // so the preview runs exactly what would be served and refuses exactly what a save
            // would refuse.
            var problems = new ValidationReport();
            var definition = QuestReader.Read("editor", "template.json", quest.ToString(Formatting.None), problems);
            // A body that failed to read or has no roll block is refused with its first error. If
            // there is no error, the roll-block message is used.
            if (definition?.Roll is null)
                return Problem(400, ErrorCode.InvalidInput,
                    problems.Diagnostics.FirstOrDefault(d => d.Severity == Severity.Error) is { } first
                        ? first.Message
                        : "It is not a template yet: it needs a roll block.");
            // Environment.TickCount seeds the roll, so two previews of the same template can roll
            // differently.
            var run = jobs.Preview(definition, board, Environment.TickCount, out var reason);
            if (run is null) return Problem(400, ErrorCode.InvalidInput, reason);
            var rolled = run.Rolled;
            return LocalResponse.Json(200, new JObject
            {
                ["rolled"] = rolled is null ? null : new JObject
                {
                    ["kind"] = rolled.Kind, ["target"] = rolled.Target, ["count"] = rolled.Count,
                    ["land"] = rolled.Land, ["parcel"] = rolled.Parcel, ["parcel_count"] = rolled.ParcelCount,
                    ["distance"] = rolled.Distance,
                    ["coin"] = rolled.Coin, ["currency"] = rolled.Currency,
                    ["item"] = rolled.Item, ["item_count"] = rolled.ItemCount,
                    ["flat_coin"] = rolled.FlatCoin, ["coin_per_100m"] = rolled.CoinPer100m,
                },
                ["words"] = run.Words,
                ["step"] = run.Step,
                ["hand_in"] = run.HandIn,
                ["pay"] = run.Pay,
                ["entries"] = new JArray(run.Entries.Select(e => (object)new JObject
                {
                    // Chance is sent as a percentage with one decimal. For example, 0.12345
                    // becomes 123.45, rounds to 123, and is sent as 12.3.
                    ["chance"] = Math.Round(e.Chance * 1000) / 10, ["why"] = e.Why,
                    ["land"] = e.Land, ["distance"] = e.Distance,
                }).ToArray()),
                ["warnings"] = new JArray(problems.Diagnostics
                    .Where(d => d.Severity == Severity.Warning).Take(8).Select(d => (object)d.Message).ToArray()),
            }.ToString(Formatting.None));
        }

        /// <summary>Sets what a board takes on its hand-in, its notices, name, land, pay and notes.</summary>
        private LocalResponse SetBoard(JObject body)
        {
            var places = Host?.Places;
            if (places is null) return Problem(503, ErrorCode.Unavailable, "The server is not ready.");
            // A missing or non-integer id is sent as 0 and left to SetBoard to judge.
            var id = body["id"] is JToken { Type: JTokenType.Integer } idToken ? (long)idToken : 0L;
            // A missing or non-string hand_in is sent as the empty string, not null, with
            // surrounding spaces dropped.
            var handIn = body["hand_in"] is JToken { Type: JTokenType.String } text ? ((string)text).Trim() : string.Empty;
            // The value is clamped to 0..12 while still a long and only then cast: 20 becomes 12
            // and -3 becomes 0. A missing or non-integer value is 0.
            var notices = body["notices"] is JToken { Type: JTokenType.Integer } count
                ? (int)Math.Max(0L, Math.Min(12L, (long)count)) : 0;
            NpcBoardPay pay = null;
            // A pay property sent as null still sets SetPay, with Pay left null. An absent
            // property leaves SetPay false, so the board's pay is not touched.
            var sendsPay = body.Property("pay") is JProperty;
            // Only a non-null pay is read, and a pay that does not read is refused with its own
            // message.
            if (sendsPay && body["pay"].Type != JTokenType.Null
                && !NpcBoardPay.TryRead(body["pay"], out pay, out var badPay))
                return Problem(400, ErrorCode.InvalidInput, badPay);
            // Only what the client sent is changed: an older editor's request, which leaves a
            // field out, does not wipe it, and a field sent as empty is a deliberate clearing.
            var change = new BoardChange
            {
                Name = body["name"] is JToken { Type: JTokenType.String } n ? (string)n : null,
                Land = body["land"] is JToken { Type: JTokenType.String } l ? (string)l : null,
                SetPay = sendsPay,
                Pay = pay,
                Notes = body["notes"] is JToken { Type: JTokenType.String } notes ? (string)notes : null,
            };
            var record = places.SetBoard(Who, id, handIn, notices, change, Guid.NewGuid().ToString("D"), out var reason);
            // A null record means nothing was changed, and the reason comes from SetBoard.
            if (record is null) return Problem(400, ErrorCode.InvalidInput, reason);
            // Every field there is, so what comes back is the board now, whatever was sent.
            return LocalResponse.Json(200, new JObject
            {
                ["id"] = record.Id, ["hand_in"] = record.HandIn, ["notices"] = record.Notices,
                ["name"] = record.Label,
                ["key"] = record.Key, ["land"] = record.Land, ["land_set"] = record.LandSet,
                ["pay"] = record.Pay?.ToJson(),
                ["notes"] = record.Body["notes"]?.DeepClone() ?? string.Empty,
            }.ToString(Formatting.None));
        }

        /// <summary>What this server knows of a place's reputation, per player.</summary>
        private LocalResponse ReputationJson(LocalRequest request)
        {
            var host = Host;
            if (host is null) return Problem(503, ErrorCode.Unavailable, "The server is not ready.");

            // A missing "with" becomes the empty string, which fails to parse and is refused.
            request.Query.TryGetValue("with", out var raw);
            var culprit = (raw ?? string.Empty).Trim();
            // && binds tighter than ||, so any id that is neither a landmark nor an NPC is
            // refused. So are board places and board NPCs, even though they are landmarks or NPCs.
            if (!AliveId.TryParse(culprit, out var parsed, out _)
                || parsed.Kind != AliveIdKind.Landmark && parsed.Kind != AliveIdKind.Npc
                || JobInfo.IsBoardPlace(parsed) || JobInfo.IsBoardNpc(parsed))
                return Problem(400, ErrorCode.InvalidInput,
                    "Say whose reputation: a place (alive:landmark/…) or an NPC (alive:npc/…).");

            // A place's record carries its name; otherwise the NPC's declaration or the id's own name.
            var place = parsed.Kind == AliveIdKind.Landmark ? host.Places.Place(culprit) : null;
            var rows = host.Store.RelationshipsWith(culprit);
            var everyone = host.Store.CountRelationshipsWith(culprit);
            var body = new JObject
            {
                ["with"] = culprit,
                // Named in the world file, or by the NPC's own declaration.
                ["name"] = place?.Name
                    ?? (_content.Current is not null && _content.Current.Published.TryGetValue(parsed, out var named)
                        ? named.Definition.Envelope.DisplayName
                        : parsed.Name ?? string.Empty),
                // How many players this server knows any reputation for; the list below may stop short of that.
                ["count"] = everyone,
                ["capped"] = everyone > rows.Count,
                ["players"] = new JArray(rows.Select(r => (object)new JObject
                {
                    ["platform_id"] = r.PlatformId,
                    ["name"] = NameOf(r.PlatformId),
                    ["value"] = r.Value,
                    ["changed_ms"] = r.ChangedMs,
                }).ToArray()),
            };
            // "keeps" is sent only for a place; for an NPC the field is absent.
            if (place is not null) body["keeps"] = place.KeepsReputation;
            return LocalResponse.Json(200, body.ToString(Formatting.None));
        }

        /// <summary>Sets one player's reputation with a place — the only way a number is given outright.</summary>
        private LocalResponse SetReputation(JObject body)
        {
            var host = Host;
            if (host is null) return Problem(503, ErrorCode.Unavailable, "The server is not ready.");

            var culprit = Text(body, "with");
            var player = Text(body, "platform_id");
            var note = Text(body, "note");
            // A note longer than ReputationNoteMost is cut, not refused.
            if (note.Length > ReputationNoteMost) note = note.Substring(0, ReputationNoteMost);

            // An NPC or a place, both stored by their reference; only a place needs to exist as a
            // record and keep reputation.
            if (!AliveId.TryParse(culprit, out var culpritId, out _) || (
                    culpritId.Kind != AliveIdKind.Landmark && culpritId.Kind != AliveIdKind.Npc ||
                    JobInfo.IsBoardPlace(culpritId) || JobInfo.IsBoardNpc(culpritId)))
                return Problem(400, ErrorCode.InvalidInput,
                    "Say whose reputation: a place (alive:landmark/…) or an NPC (alive:npc/…).");
            var isPlace = culpritId.Kind == AliveIdKind.Landmark;
            var place = isPlace ? host.Places.Place(culprit) : null;
            // A landmark id with no place record is refused before the player and value are looked
            // at.
            if (isPlace && place is null)
                return Problem(400, ErrorCode.InvalidInput, "This world has no place '" + culpritId.Name + "'.");
            if (place is not null && !place.KeepsReputation)
                return Problem(400, ErrorCode.InvalidInput,
                    place.Name + " does not keep reputation. Switch \"Keeps reputation\" on for it first.");

            // Only a player this server has a record of.
            if (player.Length == 0 || player.Length > 64
                || host.Store.FindPlayer(player) is null)
                return Problem(400, ErrorCode.InvalidInput, "This server has never seen that player.");

            // A whole number only, from -100 to 100.
            if (!(body["value"] is JValue value) || value.Type != JTokenType.Integer
                || (long)value < -100L || (long)value > 100L)
                return Problem(400, ErrorCode.InvalidInput, "Reputation is a whole number from -100 to 100.");

            // The change is made before any audit is attempted, so every refusal above must come
            // first. An audit row that fails below leaves the new value in place.
            var (before, after) = host.Reputation.Set(player, culprit, (int)(long)value);

            // An audit row that cannot be written does not undo the change; it is said on the log.
            try
            {
                // The permission written here matches what PermissionFor asks of
                // /api/players/reputation/set. Only InvalidOperationException, ArgumentException
                // and DbException are caught. Any other exception escapes after the reputation has
                // already changed.
                host.Store.AppendAudit(new AuditEntry
                {
                    AtUtc = DateTime.UtcNow,
                    Actor = Who,
                    Tier = AuditTier.Server,
                    Action = isPlace ? "place.reputation_set" : "npc.reputation_set",
                    Permission = "grant.write",
                    Granted = true,
                    SubjectKind = isPlace ? "place" : "npc",
                    SubjectId = culprit,
                    Before = new JObject { ["platform_id"] = player, ["value"] = before }.ToString(Formatting.None),
                    After = new JObject { ["platform_id"] = player, ["value"] = after }.ToString(Formatting.None),
                    Reason = note.Length > 0 ? note : "set on the World page",
                    CorrelationId = Guid.NewGuid().ToString("D"),
                });
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or DbException)
            {
                // This warning stands in for the lost audit row. The info line below is written
                // either way.
                _log.Warning("ALIVE web editor: could not write the audit row for setting "
                    + player + "'s reputation with " + culprit + ": " + ex.Message);
            }

            // This is written whether or not the audit row went in.
            _log.Info("ALIVE reputation: " + Who + " set " + player + "'s reputation with " + culprit
                + " from " + before.ToString(CultureInfo.InvariantCulture) + " to "
                + after.ToString(CultureInfo.InvariantCulture) + (note.Length > 0 ? " (" + note + ")" : string.Empty) + ".");

            return LocalResponse.Json(200, new JObject
            {
                ["ok"] = true,
                ["with"] = culprit,
                ["platform_id"] = player,
                ["before"] = before,
                ["value"] = after,
                ["said"] = "Set " + NameOf(player) + "'s reputation with " + (place?.Name ?? culpritId.Name ?? culprit) + " to "
                    + after.ToString(CultureInfo.InvariantCulture) + ".",
            }.ToString(Formatting.None));
        }

        /// <summary>
        /// The problem list as data: which content files failed and why, and what of the
        /// reputation data was set aside as not understood.
        /// </summary>
        private LocalResponse ProblemsJson()
        {
            // The host is read once, so the check and the use below see the same value.
            var host = Host;
            if (host is null) return Problem(503, ErrorCode.Unavailable, "The server is not ready.");
            return LocalResponse.Json(200, new JObject
            {
                ["problems"] = ContentProblems.Describe(_content.Current, host.Paths.Content),
                // The reputation file too, when something in it was set aside as not understood.
                ["reputation"] = new JArray(host.Reputation.Problems.Select(p => (object)p).ToArray()),
            }.ToString(Formatting.None));
        }
    }
}
