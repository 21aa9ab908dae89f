/*
 * Checks a world save against the server's copy before it is applied, and hands editor work from a
 * request thread to the main thread. WorldStop indexes the rows in now by key, collects every key
 * the save touches (rows with positive ids plus removed keys), and compares each with the client's
 * based_on stamps. It returns null to let the save go ahead, or a 409 listing every conflict.
 * MainWork is a handoff: the request thread waits on it, the main thread calls TryStart and then
 * Finish, and Abandon lets the request take back work not yet started.
 */
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Packs;
using ALIVE.Core.Content.Validation;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Core.Web;
using ALIVE.Server.Content;
using ALIVE.Server.Jobs;
using ALIVE.Server.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace ALIVE.Server.Web;

public sealed partial class WebEditor : IDisposable
{
/// <summary>
/// Returns null when the save may proceed; now is indexed as the reference copy and body is the
/// save being checked.
/// </summary>
private LocalResponse WorldStop(JObject body, JObject now)
{
    // Index what the page loaded, so "still there" (an edit) is told from
    // "gone" (a removal).
    var loaded = new Dictionary<string, (JObject row, string kind)>(StringComparer.Ordinal);
    foreach ((string collection, char letter, string kind) in WorldLists)
    {
        foreach (JObject row in (now[collection] as JArray ?? new JArray()).OfType<JObject>())
        {
            if (row["id"] is JValue id && id.Type == JTokenType.Integer)
            {
                // Rows without an integer id are skipped, and a later row with the same key
                // overwrites an earlier one.
                loaded[WorldKey(letter, (long)id)] = (row, kind);
            }
        }
    }

    var rows = new List<string>();
    foreach ((string collection, char letter, string kind) in WorldLists)
    {
        foreach (JObject row in (body[collection] as JArray ?? new JArray()).OfType<JObject>())
        {
            // Ids of zero or below are not recorded, so such rows are never checked for conflicts.
            if (row["id"] is JValue id && id.Type == JTokenType.Integer && (long)id > 0)
            {
                rows.Add(WorldKey(letter, (long)id));
            }
        }
    }

    var removed = new HashSet<string>(StringComparer.Ordinal);
    foreach (JToken token in body["removed"] as JArray ?? new JArray())
    {
        // A removed key is added once, and only if the body does not also send it as a row, so
        // removals do not repeat row keys.
        if (token.Type == JTokenType.String && removed.Add((string)token) && !rows.Contains((string)token))
        {
            rows.Add((string)token);
        }
    }

    var basedOn = body["based_on"] as JObject ?? new JObject();
    var conflicts = new JArray();

    foreach (string key in rows)
    {
        // Every row a save touches has to say what it was loaded as.
        if (basedOn[key] is not JValue claimValue || claimValue.Type != JTokenType.Integer)
        {
            // One missing or non-integer stamp rejects the whole save with 400, even if earlier
            // keys were fine.
            return Problem(400,
                ErrorCode.ValidationFailed, "This page is older than the server. Reload it.");
        }

        if (!loaded.TryGetValue(key, out (JObject row, string kind) shown))
        {
            // A key absent from now clashes only when the save expects it to exist; removing a row
            // that is already gone is not a conflict.
            if (!removed.Contains(key))
            {
                conflicts.Add(new JObject
                {
                    ["key"] = key, ["kind"] = KindOfWorldKey(key), ["name"] = string.Empty,
                    ["by"] = string.Empty, ["updated_ms"] = 0, ["gone"] = true,
                });
            }
            continue;
        }

        // A missing or non-integer updated_ms counts as 0, so a claim of 0 matches it.
        long updatedMs = shown.row["updated_ms"] is JValue updated && updated.Type == JTokenType.Integer
            ? (long)updated : 0;
        // Equal stamps mean the row is unchanged since it was loaded; for example, a claim of 500
        // against updated_ms 500 passes, while 501 is a conflict.
        if (updatedMs == (long)claimValue)
        {
            continue;
        }
        // Only place rows report who changed them; a non-empty label is shown in preference to
        // name.
        string who = shown.kind == "place" ? Text(shown.row, "by") : string.Empty;
        string label = Text(shown.row, "label");
        conflicts.Add(new JObject
        {
            ["key"] = key, ["kind"] = shown.kind,
            ["name"] = label.Length > 0 ? label : Text(shown.row, "name"),
            ["by"] = who.Length > 0 ? NameOf(who) : string.Empty,
            ["updated_ms"] = updatedMs, ["gone"] = false,
        });
    }

    // The 409 body repeats the same text in error and message and carries code 5002.
    return conflicts.Count == 0
        ? null
        : LocalResponse.Json(409, new JObject
        {
            ["ok"] = false, ["code"] = 5002,
            ["error"] = "Someone changed the world since you opened this page.",
            ["message"] = "Someone changed the world since you opened this page.",
            ["conflicts"] = conflicts,
        }.ToString(Formatting.None));
}

/// <summary>A key for a world row: the collection letter, then the row id.</summary>
private static string WorldKey(char letter, long id) => letter + id.ToString(CultureInfo.InvariantCulture);

/// <summary>
/// Finds the kind from the key's first character; the first WorldLists entry with that letter wins,
/// and an empty or unknown key gives an empty string.
/// </summary>
private static string KindOfWorldKey(string key)
{
    foreach ((_, char letter, string kind) in WorldLists)
    {
        if (key.Length > 0 && key[0] == letter)
        {
            return kind;
        }
    }
    return string.Empty;
}

/// <summary>
/// A piece of work handed to the main thread, and the result the request waits for.
/// </summary>
private sealed class MainWork
{
    /// <summary>
    /// All three flags are read and written only while holding _gate.
    /// </summary>
    private bool _started;
    private bool _abandoned;
    private bool _done;
    private readonly object _gate = new();

    internal MainWork(Func<LocalResponse> run, string who)
    {
        Run = run;
        Who = who;
    }

    internal Func<LocalResponse> Run { get; }
    internal string Who { get; }
    internal LocalResponse? Result { get; private set; }

    /// <summary>
    /// Claims the work for the main thread. Returns false if the request already
    /// gave up on it.
    /// </summary>
    internal bool TryStart()
    {
        lock (_gate)
        {
            if (_abandoned)
            {
                return false;
            }
            // Whichever of TryStart and Abandon takes the lock first decides; after this, Abandon
            // returns false.
            _started = true;
            return true;
        }
    }

    /// <summary>
    /// Gives up on work the main thread has not started. Once the main thread has
    /// claimed it this returns false.
    /// </summary>
    internal bool Abandon()
    {
        lock (_gate)
        {
            if (_started)
            {
                return false;
            }
            _abandoned = true;
            return true;
        }
    }

    /// <summary>
    /// Stores the result and wakes every waiter without checking whether the work was started or
    /// abandoned.
    /// </summary>
    internal void Finish(LocalResponse result)
    {
        lock (_gate)
        {
            Result = result;
            _done = true;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Returns true once Finish has run, or false if the time runs out first. The deadline is fixed
    /// up front, so a wait of 500 ms woken after 200 ms waits at most 300 more.
    /// </summary>
    internal bool Wait(int milliseconds)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        lock (_gate)
        {
            while (!_done)
            {
                TimeSpan left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    return false;
                }
                Monitor.Wait(_gate, left);
            }
            return true;
        }
    }
}


/// <summary>
/// Adds a display name from NameOf next to the raw platform id.
/// </summary>
private object RelationshipJson(RelationshipRow r) => new JObject
{
    ["platform_id"] = r.PlatformId,
    ["name"] = NameOf(r.PlatformId),
    ["value"] = r.Value,
    ["changed_ms"] = r.ChangedMs,
};

private static LocalResponse ContentGetResponse(ContentAuthoring authoring, string? id, bool published)
{
    // A null id is sent as an empty string.
    AdminContentGetResult result = authoring.Get(new AdminContentGetRequest
    {
        Id = id ?? string.Empty,
        PublishedOnly = published,
    }, Context());
    // The numeric kind is turned into its token, and BodyJson is parsed so the body is nested JSON
    // rather than a quoted string.
    return LocalResponse.Json(200, new JObject
    {
        ["id"] = result.Id, ["kind"] = AliveId.KindToken((AliveIdKind)result.Kind),
        ["pack"] = result.PackId, ["file"] = result.File, ["state"] = result.State,
        ["version"] = result.Version, ["draft"] = result.Draft, ["draft_by"] = result.DraftBy,
        ["draft_saved_unix_ms"] = result.DraftSavedUnixMs,
        ["draft_base_version"] = result.DraftBaseVersion,
        ["body"] = JObject.Parse(result.BodyJson),
    }.ToString(Formatting.None));
}
}
