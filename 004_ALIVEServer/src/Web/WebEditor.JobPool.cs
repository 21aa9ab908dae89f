/*
 * Serves the Job Pool page of the creator web editor as JSON answers built with Newtonsoft's
 * JObject and JArray. PoolLandJson reports the land catalog on the host, either as a summary of
 * every land or with one chosen land's creatures, item lists, uncollected items and pool entries
 * added. PoolReread asks that catalog to read its files again. MakeOneUp previews up to twelve
 * notices for one placed job board, optionally under the Job Pool rules of a posted Economy
 * document. For that board's land it then works out each kind's share of the draw and the
 * creatures and items that no entry asks for. Each handler answers 503 through Problem while the
 * host or the parts it needs are missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Economy;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Content.Validation;
using ALIVE.Core.Protocol;
using ALIVE.Core.Web;
using ALIVE.Server.Jobs;
using ALIVE.Server.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Web
{
    /// <summary>
    /// The creator web editor's JSON endpoints; this part answers the Economy's Job Pool page.
    /// </summary>
    public sealed partial class WebEditor : IDisposable
    {
        // ---- the Economy's Job Pool (server-only: never ships to a player) ------------------

        /// <summary>The lands list: every land with how many creatures, pickups, drops and
        /// chopped-and-mined items it has, and the 'everywhere' list apart. With `land` given, that
        /// land's own list is added: its creatures (what each drops, and its health), its item
        /// piles and single drops, the items no collect entry asks for yet, and its entries.</summary>
        private LocalResponse PoolLandJson(LocalRequest request)
        {
            // Host is read once into a local, so the null checks and every later use see the same
            // host.
            var host = Host;
            if (host?.JobPool == null || host.Lands == null)
            {
                return Problem(503, ErrorCode.ServerRejected, "The server is not ready.");
            }
            var lands = host.Lands;
            // The summary is built first in every case, so a request naming a land gets the full
            // lands list as well as that land's detail.
            var all = new JObject
            {
                ["ready"] = lands.Ready,
                ["read_from"] = lands.ReadFrom,
                ["version"] = lands.Version,
                ["everywhere"] = new JArray(lands.Everywhere.Select(p => (object)p).ToArray()),
                ["lands"] = new JArray(lands.Lands.Select(name =>
                {
                    // ListOf is called once for each land name, and only the counts of its four
                    // lists go into the summary row.
                    var land = lands.ListOf(name);
                    return (object)new JObject
                    {
                        ["land"] = name,
                        ["words"] = PlaceService.LandWords(name),
                        ["creatures"] = land.Creatures.Count,
                        ["pickups"] = land.Pickups.Count,
                        ["drops"] = land.Drops.Count,
                        ["chopped_and_mined"] = land.ChoppedAndMined.Count,
                    };
                }).ToArray()),
            };
            // A missing land key leaves wanted null, and a blank or all-space value is treated the
            // same, so both give only the summary.
            request.Query.TryGetValue("land", out var wanted);
            var picked = (wanted ?? string.Empty).Trim();
            if (picked.Length == 0)
            {
                return LocalResponse.Json(200, all.ToString(Formatting.None));
            }
            var list = lands.ListOf(picked);
            // Detail keys are added to the same object as the summary; the land name is sent
            // trimmed, as it was looked up.
            all["land"] = picked;
            all["words"] = PlaceService.LandWords(picked);
            // Each creature row carries the key it needs and whether the pool reports that key as
            // reached, so the page can show locked creatures.
            all["creatures"] = new JArray(list.Creatures.Select(c => (object)new JObject
            {
                ["prefab"] = c.Prefab,
                ["health"] = Math.Round(c.Health, 1),
                ["required_key"] = c.RequiredKey,
                ["key_reached"] = host.JobPool.KeyReached(c.RequiredKey),
                ["drops"] = new JArray(c.Drops.Select(d => (object)new JObject
                {
                    ["item"] = d.Item,
                    ["min"] = d.Min,
                    ["max"] = d.Max,
                    ["chance"] = Math.Round(d.Chance, 3),
                    ["average"] = Math.Round(d.Average, 2),
                }).ToArray()),
            }).ToArray());
            all["pickups"] = ItemsJson(list.Pickups);
            all["drops"] = ItemsJson(list.Drops);
            all["chopped_and_mined"] = ItemsJson(list.ChoppedAndMined);
            // The collect targets are taken from the entries made under JobPoolRules.Default, so
            // own_items is judged against those rules and not against the entries listed further
            // down.
            var kept = host.JobPool.Entries(picked, JobPoolRules.Default);
            var collected = new HashSet<string>(
                kept.Where(e => e.Kind == "collect").Select(e => e.Target), StringComparer.Ordinal);
            // Own items joins pickups, drops and chopped-and-mined items, drops empty names, keeps
            // only those no collect entry targets and removes repeats with ordinal comparison,
            // keeping first-seen order.
            all["own_items"] = new JArray(list.Pickups.Concat(list.Drops).Concat(list.ChoppedAndMined)
                .Select(i => i.Item).Where(i => i.Length > 0 && !collected.Contains(i)).Distinct(StringComparer.Ordinal)
                .Select(i => (object)i).ToArray());
            // These entries come from the one-argument Entries overload, separate from the
            // default-rules call above; count is sent as a two-number array [From, To].
            all["entries"] = new JArray(host.JobPool.Entries(picked).Select(e => (object)new JObject
            {
                ["kind"] = e.Kind,
                ["target"] = e.Target,
                ["count"] = new JArray(e.From, e.To),
                ["weight"] = e.Weight,
                ["item"] = e.Item,
                ["items_per_kill"] = Math.Round(e.ItemsPerKill, 2),
                ["source"] = e.Source,
                ["required_key"] = e.RequiredKey,
                ["key_reached"] = host.JobPool.KeyReached(e),
            }).ToArray());
            return LocalResponse.Json(200, all.ToString(Formatting.None));
        }

        /// <summary>The shared list rows, each amount rounded to the hundredth.</summary>
        private static JArray ItemsJson(IReadOnlyList<LandItem> items)
        {
            // Amounts are rounded to two places here, so every pickup, drop and chopped-and-mined
            // list has the same shape.
            return new JArray(items.Select(i => (object)new JObject
            {
                ["item"] = i.Item,
                ["amount"] = Math.Round(i.Amount, 2),
            }).ToArray());
        }

        /// <summary>Asks the land catalog to read its files again, and answers whether it was
        /// asked, whether it is ready and its version.</summary>
        private LocalResponse PoolReread()
        {
            var host = Host;
            if (host?.Lands == null)
            {
                return Problem(503, ErrorCode.ServerRejected, "The server is not ready.");
            }
            // Reread answers whether the request was accepted; ready and version are read right
            // after it and may still show the state from before the reread.
            var accepted = host.Lands.Reread();
            return LocalResponse.Json(200, new JObject
            {
                ["asked"] = accepted,
                ["ready"] = host.Lands.Ready,
                ["version"] = host.Lands.Version,
            }.ToString(Formatting.None));
        }

        /// <summary>Makes up to twelve notices for one board, rolled the way the server rolls
        /// them, and lists each kind's chance with why a kind cannot be drawn, and the creatures
        /// and items that are never asked for ('cannot').</summary>
        private LocalResponse MakeOneUp(JObject body)
        {
            var host = Host;
            var jobs = host?.Jobs;
            var pool = host?.JobPool;
            if (host == null || jobs == null || pool == null)
            {
                return Problem(503, ErrorCode.ServerRejected, "The server is not ready.");
            }
            // A missing or non-integer board becomes 0 and is looked up like any other id.
            var board = body["board"]?.Type == JTokenType.Integer ? (long)body["board"] : 0;
            // Count is clamped to the range 1 to 12, so 0 becomes 1 and 50 becomes 12; a missing
            // or non-integer count gives 1.
            var count = body["count"]?.Type == JTokenType.Integer
                ? (int)Math.Max(1, Math.Min(12, (long)body["count"])) : 1;
            // The server's current rules are used unless a posted Economy document replaces them
            // below.
            var starting = pool.Rules();
            var warnings = new JArray();
            // A posted Economy document is read with the same reader, and its Job Pool rules are
            // used instead of the server's; its first warnings are passed on.
            if (body["economy"] is JObject drawn)
            {
                var report = new ValidationReport();
                var read = EconomyReader.Read("editor", "economy.json", drawn.ToString(Formatting.None), report);
                if (read == null)
                {
                    // Only the first error's message is sent back, with a general sentence when
                    // the report holds no error at all.
                    var problem = report.Diagnostics.FirstOrDefault(d => d.Severity == Severity.Error);
                    return Problem(400, ErrorCode.ContentInvalid,
                        problem == null ? "The Economy document cannot be read as it is." : problem.Message);
                }
                starting = read.JobPool;
                // At most eight warnings are passed on, in the order the reader reported them.
                foreach (var diag in report.Diagnostics.Where(d => d.Severity == Severity.Warning).Take(8))
                {
                    warnings.Add(diag.Message);
                }
            }
            // The board must be one of the placed boards; its land and its Board card pool drive
            // both the previews and the kind table.
            var placed = jobs.Placed().FirstOrDefault(p => p.Placed.Id == board);
            if (placed == null)
            {
                return Problem(400, ErrorCode.ContentInvalid, "That is not a job board in this world.");
            }
            var own = placed.Placed;
            var pool_ = placed.Board.Pool;
            var notices = new JArray();
            var taken = new HashSet<string>(StringComparer.Ordinal);
            var refused = string.Empty;
            // Each notice gets its own seed, offset by multiples of 7919 from the tick count; with
            // a tick count of 1000, the third notice (i = 2) uses 16838.
            var seed = Environment.TickCount;
            for (var i = 0; i < count; i++)
            {
                // The taken set holds every target and item rolled so far, and it is passed to
                // each later preview.
                var preview = jobs.PreviewMadeUp(board, seed + (i * 7919), starting, taken, out var why);
                if (preview == null || preview.Rolled == null)
                {
                    // Only the first failure's reason is kept for the refused message; a later
                    // failure just ends the loop and keeps the notices already made.
                    if (i == 0)
                    {
                        refused = why;
                    }
                    break;
                }
                // Empty targets and items are not added to taken, so an empty name is never
                // recorded as used.
                var rolled = preview.Rolled;
                if (rolled.Target.Length > 0)
                {
                    taken.Add(rolled.Target);
                }
                if (rolled.Item.Length > 0)
                {
                    taken.Add(rolled.Item);
                }
                notices.Add(new JObject
                {
                    ["kind"] = JobPoolWords.KindOf(rolled.Kind),
                    ["target"] = rolled.Target,
                    ["count"] = rolled.Count,
                    ["item"] = rolled.Item,
                    ["item_count"] = rolled.ItemCount,
                    ["land"] = rolled.Land,
                    ["coin"] = rolled.Coin,
                    ["pay_items"] = new JArray(rolled.PayItems.Select(p => (object)new JObject
                    {
                        ["prefab"] = p.Prefab,
                        ["count"] = p.Count,
                        ["quality"] = p.Quality,
                    }).ToArray()),
                    ["title"] = preview.Title,
                    ["words"] = preview.Words,
                    ["step"] = preview.Step,
                    ["hand_in"] = preview.HandIn,
                    ["pay"] = preview.Pay,
                    ["note"] = preview.Note,
                    ["kept"] = rolled.ToJson(),
                });
            }
            // Kinds and cannot start empty and are filled only if the checks below pass; refused
            // is set only when no notice was made.
            var answer = new JObject
            {
                ["board"] = board,
                ["land"] = own.Land,
                ["land_words"] = own.Land.Length > 0 ? PlaceService.LandWords(own.Land) : string.Empty,
                ["refused"] = notices.Count == 0
                    ? (refused.Length > 0 ? Sentence(refused) : "Nothing can be made up there.")
                    : string.Empty,
                ["notices"] = notices,
                ["kinds"] = new JArray(),
                ["cannot"] = new JArray(),
                ["warnings"] = warnings,
            };
            // With no pool on the card, a disabled pool, a board with no land or a pool not ready,
            // the answer goes out with kinds and cannot still empty.
            if (pool_ == null || !pool_.Enabled || own.Land.Length == 0 || !pool.Ready)
            {
                return LocalResponse.Json(200, answer.ToString(Formatting.None));
            }
            var entries = pool.Entries(own.Land, starting);
            var lands = host.Lands.ListOf(own.Land);
            var leaveOut = new HashSet<string>(starting.LeaveOutCreatures, StringComparer.Ordinal);
            var leaveOutItems = new HashSet<string>(starting.LeaveOutItems, StringComparer.Ordinal);
            // These are the land's distinct non-empty item names, the candidates for collect and
            // for the cannot list.
            var items = new List<string>(lands.Pickups.Concat(lands.Drops).Concat(lands.ChoppedAndMined)
                .Select(i => i.Item).Where(i => i.Length > 0).Distinct(StringComparer.Ordinal));
            var landWords = PlaceService.LandWords(own.Land);
            var weight = new Dictionary<string, int>(StringComparer.Ordinal);
            var reason = new Dictionary<string, string>(StringComparer.Ordinal);
            long total = 0;
            foreach (var kind in NpcBoardPool.AllKinds)
            {
                var allowed = pool_.Kinds.Contains(kind, StringComparer.Ordinal);
                var have = entries.Any(e => e.Kind == kind);
                // Collect needs at least one item on the land; every other kind needs at least one
                // creature.
                var which = kind == "collect" ? items.Count > 0 : lands.Creatures.Count > 0;
                // The reasons are checked in order: a kind the card does not post; a kind that has
                // entries, which is not blocked; a land list with nothing for it; and otherwise
                // everything left out. For hunt_and_bring, when hunt entries exist, the reason is
                // instead that no creature has a drop that can be asked for.
                var blocked = allowed
                    ? (have ? string.Empty
                        : which
                            ? (kind != "hunt_and_bring" || !entries.Any(e => e.Kind == "hunt")
                                ? "Everything for it is left out."
                                : "No creature here has a drop that can be asked for.")
                            : "The " + landWords + " list has nothing for it.")
                    : "This board does not post this kind (its Board card).";
                // A blocked kind weighs 0; an open kind weighs at least 1, even when its rule
                // weight is 0 or less, so it can always be drawn.
                var mine = blocked.Length > 0 ? 0 : Math.Max(1, starting.KindWeight(kind));
                weight[kind] = mine;
                reason[kind] = blocked;
                total += mine;
            }
            var kinds = (JArray)answer["kinds"];
            foreach (var kind in NpcBoardPool.AllKinds)
            {
                kinds.Add(new JObject
                {
                    ["kind"] = kind,
                    ["chance"] = total <= 0 ? 0d : Math.Round(weight[kind] * 1000d / total, 0) / 10d,
                    ["why"] = reason[kind],
                    ["entries"] = entries.Count(e => e.Kind == kind),
                });
            }
            var cannot = (JArray)answer["cannot"];
            // Whether hunt_and_bring is on decides whether creatures with no hunt_and_bring entry
            // are listed at all.
            var huntOn = pool_.Kinds.Contains("hunt_and_bring", StringComparer.Ordinal);
            foreach (var creature in lands.Creatures)
            {
                // The cannot list stops at CannotMost rows across both loops, and creatures fill
                // it first.
                if (cannot.Count >= CannotMost)
                {
                    break;
                }
                // A left-out creature is listed once with that reason and is not checked for the
                // hunt-only case.
                if (leaveOut.Contains(creature.Prefab))
                {
                    cannot.Add(new JObject { ["prefab"] = creature.Prefab, ["why"] = "left out: unticked on this page" });
                    continue;
                }
                if (huntOn && !entries.Any(e => e.Kind == "hunt_and_bring" && e.Target == creature.Prefab))
                {
                    cannot.Add(new JObject
                    {
                        ["prefab"] = creature.Prefab,
                        ["why"] = creature.Drops.Count == 0
                            ? "hunt only: it drops nothing that can be asked for"
                            : "hunt only: what it drops is left out",
                    });
                }
            }
            // Items are checked in the same first-seen order as the candidate list: left-out items
            // first, then any item with no collect entry.
            foreach (var target in items)
            {
                if (cannot.Count >= CannotMost)
                {
                    break;
                }
                if (leaveOutItems.Contains(target))
                {
                    cannot.Add(new JObject { ["prefab"] = target, ["why"] = "left out: unticked on this page" });
                }
                else if (!entries.Any(e => e.Kind == "collect" && e.Target == target))
                {
                    cannot.Add(new JObject { ["prefab"] = target, ["why"] = "ALIVE's own: money is never asked for" });
                }
            }
            return LocalResponse.Json(200, answer.ToString(Formatting.None));
        }

        /// <summary>The words trimmed, with a capital first letter and a closing full stop.</summary>
        private static string Sentence(string words)
        {
            // Only the first letter is changed, so "nothing here" becomes "Nothing here." and a
            // blank string stays empty.
            var text = words.Trim();
            if (text.Length == 0)
            {
                return text;
            }
            text = text.Remove(0, 1).Insert(0, char.ToUpperInvariant(text[0]).ToString());
            return text.EndsWith('.') ? text : text + ".";
        }
    }
}
