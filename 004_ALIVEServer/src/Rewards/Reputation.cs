using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Storage;

namespace ALIVE.Server.Rewards;

/// <summary>
/// A player's reputation with somebody: a signed number with no limits, told to the player when it
/// changes and kept for as long as they play. What reputation a place gives out is made somewhere
/// else, so that there is one way the server arrives at a result.
/// </summary>
public sealed class Reputation
{
    /// <summary>How many of the server's problems are kept at once. Keeping them all only fills the disk.</summary>
    public const int MostProblems = 200;

    /// <summary>
    /// Every reputation read and write goes through this store, so what a player is told is what
    /// the store ended up with.
    /// </summary>
    private readonly IAliveStore _store;
    private readonly IAliveLog _log;
    private readonly Func<long> _nowMs;
    private readonly object _gate = new();
    private readonly List<string> _problems = new();

    public Reputation(IAliveStore store, IAliveLog log, Func<long>? nowMs = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>Whether players are told when their reputation changes.</summary>
    public bool TellPlayers { get; set; } = true;

    /// <summary>Whether the place a reputation is with keeps reputation, or null when the world does not have the place.</summary>
    public Func<string, bool?>? KeepsReputation { get; set; }

    /// <summary>What to call the place a reputation is with, or null to call it by its id.</summary>
    public Func<string, string>? NameOf { get; set; }

    /// <summary>Tells a player somewhere a line, or null to keep quiet.</summary>
    public Action<string, string>? Tell { get; set; }

    /// <summary>The problems that have happened this run. A plain list, which says nothing about what to do about them.</summary>
    public IReadOnlyList<string> Problems
    {
        // A copy is taken under the lock, so a caller can walk it while Problem adds more.
        get { lock (_gate) { return _problems.ToList(); } }
    }

    /// <summary>Reads some stored lines, for showing them to somebody.</summary>
    public static IEnumerable<KeyValuePair<string, long>> Lines(IEnumerable<KeyValuePair<AliveId, long>> lines)
    {
        if (lines == null) throw new ArgumentNullException(nameof(lines));
        // Only the key is turned into text; the number is passed on as it is.
        return lines.Select(l => new KeyValuePair<string, long>(l.Key.ToString(), l.Value));
    }

    /// <summary>One line of what a change to a reputation says to the player about it.</summary>
    public static string ChangedLine(string name, long change, long now) =>
        $"Reputation with {name} {(change > 0 ? "+" : string.Empty)}{change.ToString(CultureInfo.InvariantCulture)} (now {now.ToString(CultureInfo.InvariantCulture)})";

    /// <summary>Adds to reputations as something happened. Zeros and blanks are dropped, and one the server will not keep is reported and left out on its own.</summary>
    public bool Apply(string platformId, IEnumerable<KeyValuePair<string, long>> lines, string reason)
    {
        if (string.IsNullOrEmpty(platformId)) throw new ArgumentException("Reputation is somebody's.", nameof(platformId));
        // Every call gets a group id of its own, so two calls never land as one change.
        var change = new PlayerStateChange { GroupId = $"reputation/{Guid.NewGuid():N}", PlatformId = platformId, AtMs = _nowMs() };
        return Apply(change, lines, reason);
    }

    /// <summary>Adds to reputations as part of a change to the player that has to land whole.</summary>
    public bool Apply(PlayerStateChange change, IEnumerable<KeyValuePair<string, long>> lines, string reason)
    {
        if (change == null) throw new ArgumentNullException(nameof(change));
        if (lines == null) throw new ArgumentNullException(nameof(lines));

        // A blank reason still gives problem lines a subject, as in "Something changes reputation
        // with ...".
        string because = string.IsNullOrWhiteSpace(reason) ? "Something" : reason.Trim();
        var order = new List<string>();
        var adds = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            // Zero changes and blank ids are skipped before Writes, so they never raise a problem.
            if (line.Value == 0 || string.IsNullOrEmpty(line.Key) || !Writes(line.Key, because)) continue;
            // Only the first sighting of an id is added to the order, so players are told in the
            // order the lines came.
            if (!adds.TryGetValue(line.Key, out long before)) order.Add(line.Key);
            // Repeated ids are summed into one change: +5 and +3 for the same place give one +8
            // and one message. An overflow of long throws instead of wrapping.
            adds[line.Key] = checked(before + line.Value);
        }

        // Read before writing, so that a player is told what changed and not just what is there now.
        var previous = new Dictionary<string, int>(StringComparer.Ordinal);
        // Only ids that survived the filter are read, one read each.
        foreach (string id in order) previous[id] = _store.Relationship(change.PlatformId, id);

        // A change with no time of its own (zero or less) is stamped with now.
        long now = change.AtMs > 0 ? change.AtMs : _nowMs();
        // Everything from the caller's change is passed on except Relationships, which is replaced
        // by the sums built here.
        bool done = _store.ApplyPlayerState(new PlayerStateChange
        {
            GroupId = change.GroupId,
            PlatformId = change.PlatformId,
            Flags = change.Flags,
            ClearFlags = change.ClearFlags,
            Counters = change.Counters,
            Relationships = adds,
            Unlocks = change.Unlocks,
            Rolls = change.Rolls,
            AtMs = now
        });
        // If the store refused the change, nobody is told anything.
        if (!done) return false;
        foreach (string id in order) Changed(change.PlatformId, id, previous[id]);
        return true;
    }

    /// <summary>Sets a reputation, for give and clear. Who sets one is the caller's to check.</summary>
    public (int Was, int Is) Set(string platformId, string id, int value)
    {
        // Whether this caller may set a reputation is not checked here.
        int was = _store.Relationship(platformId, id);
        _store.SetRelationship(platformId, id, value, _nowMs());
        // This is read back rather than taken from value, so Is shows what the store actually
        // kept.
        return (was, _store.Relationship(platformId, id));
    }

    /// <summary>Remembers that something went wrong, and says so.</summary>
    public void Problem(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        lock (_gate)
        {
            // A repeated problem is neither stored again nor logged again, so the same bad line
            // seen every poll logs once.
            if (_problems.Contains(line, StringComparer.Ordinal)) return;
            // The oldest problem gives way once MostProblems are held.
            if (_problems.Count >= MostProblems) _problems.RemoveAt(0);
            _problems.Add(line);
        }
        // This logs outside the lock, so a slow log never holds up readers of Problems.
        _log.Warning("ALIVE reputation: " + line);
    }

    private bool Writes(string id, string asked)
    {
        // Only ids that parse as relationships are checked. Anything else passes straight through
        // to the store.
        if (!AliveId.TryParse(id, out AliveId parsed, out _) || parsed.Kind != AliveIdKind.Relationship) return true;

        // The board does not have one of its own.
        if (ALIVE.Core.Content.Quests.JobInfo.IsBoardPlace(parsed))
        {
            Problem($"{asked} changes reputation with \"the place the board stands in\", but it was not taken from a job board. Nothing was changed.");
            return false;
        }
        // With no KeepsReputation set, keeps is null, so every relationship line is reported as a
        // place the world lacks.
        bool? keeps = KeepsReputation?.Invoke(id);

        if (keeps == true) return true;
        Problem(keeps == null
            ? $"{asked} changes reputation with the place '{parsed.Name}', which this world does not have. Nothing was changed."
            : $"{asked} changes reputation with {Name(id)}, which does not keep reputation. Nothing was changed. Switch on \"Keeps reputation\" for the place on the World page.");
        return false;
    }

    private void Changed(string platformId, string id, int before)
    {
        // Tell is copied once, so the null check and the call use the same delegate.
        var tell = Tell;
        if (!TellPlayers || tell == null) return;
        int now = _store.Relationship(platformId, id);
        // If the store's value did not move, nothing is said, even though a change was asked for.
        if (now == before) return;
        try
        {
            // The difference is taken in long, so two ints at opposite ends cannot overflow:
            // int.MaxValue - int.MinValue is 4294967295.
            tell(platformId, ChangedLine(Name(id), checked((long)now - before), now));
        }
        catch (Exception ex)
        {
            // The change is already stored, so a failed message is only logged.
            _log.Warning($"ALIVE reputation: could not tell {platformId} of a change: {ex.Message}");
        }
    }

    private string Name(string id)
    {
        string? name = NameOf?.Invoke(id);
        if (!string.IsNullOrEmpty(name)) return name;
        // Without a name, the part after the first slash is used: "place/inn" shows as "inn".
        int slash = id.IndexOf('/');
        return slash < 0 ? id : id.Substring(slash + 1);
    }
}
