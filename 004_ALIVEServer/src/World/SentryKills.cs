using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Diagnostics;

namespace ALIVE.Server.World;

/// <summary>
/// Remembers, for a short while, the creatures a sentry said it killed, so that such a kill counts for nobody.
/// </summary>
public sealed class SentryKills
{
    /// <summary>How long a kill is remembered.</summary>
    public const long KeepMs = 60_000;

    public const float JudgeAfterSeconds = 2;

    readonly IAliveLog _log;
    readonly IClock _clock;
    readonly Dictionary<string, (long Ms, string Platform, string Prefab)> _kills = new(StringComparer.Ordinal);

    public static readonly Version Since = new(0, 54);

    public SentryKills(IAliveLog log, IClock clock)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>A sentry said it killed one of <paramref name="platformId"/>'s creatures; good only until that creature is judged, a minute on.</summary>
    public void Told(string uid, string prefab, string platformId)
    {
        if (string.IsNullOrEmpty(uid)) { return; }
        var now = NowMs();
        // Old kills are swept only once more than 2000 are held. Below that, stale entries stay
        // until Killed reads them.
        if (_kills.Count > 2000) {
            foreach (var k in _kills.Where(k => now - k.Value.Ms > KeepMs).Select(k => k.Key).ToList()) { _kills.Remove(k); }
        }
        // A second report for the same uid replaces the first and restarts its minute.
        _kills[uid] = (now, platformId ?? string.Empty, prefab ?? string.Empty);
        if (DebugLog.Server.On(DebugArea.Sentries)) {
            DebugLog.Server.Write(DebugArea.Sentries, (prefab ?? "a creature") + " " + uid + " killed by a sentry (said by " + platformId + "'s game)");
        }
    }

    /// <summary>Was <paramref name="uid"/> killed by a sentry, and still in time? Removes it either way.</summary>
    public bool Killed(string uid)
    {
        if (string.IsNullOrEmpty(uid) || !_kills.TryGetValue(uid, out var k)) { return false; }
        // It is removed before the time check, so each uid is judged once and a later call returns
        // false.
        _kills.Remove(uid);
        // The check is inclusive, so a kill exactly 60 000 ms old still counts.
        var ok = NowMs() - k.Ms <= KeepMs;
        if (ok) {
            _log.Info("ALIVE kills: " + (k.Prefab.Length > 0 ? k.Prefab : "a creature") + " " + uid + " was killed by a sentry; it counts for nobody and drops nothing.");
        }
        return ok;
    }

    /// <summary>
    /// The warnings SentryKit gives about the kit an NPC wears as a sentry, for moderators.
    /// </summary>
    public static IEnumerable<string> Warnings(NpcDefinition? npc, Func<string, (string Label, string Slot)?>? item)
    {
        // This is an iterator, so nothing below runs until the result is enumerated.
        if (npc?.Sentry is null || npc.Appearance is null) { yield break; }
        if (item is null) { yield break; }
        var worn = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var e in npc.Appearance.Equipment)
        {
            // Hidden equipment is not passed to SentryKit.
            if (!npc.Appearance.EquipmentHidden.Contains(e.Key)) { worn[e.Key] = e.Value; }
        }
        var kitWarnings = new List<string>();
        SentryKit.From(worn, item, npc.Sentry.Health, npc.Sentry.Damage, kitWarnings);
        foreach (var w in kitWarnings) { yield return "Warning /sentry: " + w; }
    }

    /// <summary>
    /// The clock's value is taken as UTC whatever its Kind.
    /// </summary>
    long NowMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
}
