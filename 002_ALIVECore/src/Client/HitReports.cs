/*
 * Queues the creature uids and (creature, tame) pairs that the player hits. A key hit again within
 * SameAgainMs of being queued is ignored. Tick sends at most 32 of each kind in one CreatureHits
 * message, no more often than every SendEveryMs. The last-queued times and the waiting lists are
 * each capped at MostRemembered. A failed send drops everything that is queued.
 */
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client;

/// <summary>Collects the creatures the player hit and tells ALIVE about them ~once a second, in batches the server will take.</summary>
public sealed class HitReports
{
    public const long SendEveryMs = 1000;
    public const long SameAgainMs = 10000;
    public const int MostRemembered = 512;

    private readonly Func<IWireMessage, bool, uint> _send;
    private readonly List<string> _waiting = new();
    private readonly Dictionary<string, long> _namedAtMs = new(StringComparer.Ordinal);
    private readonly List<(string, string)> _tamesWaiting = new();
    private readonly Dictionary<string, long> _tameNamedAtMs = new(StringComparer.Ordinal);
    /// <summary>
    /// Starting one interval back lets the first Tick send at once. At nowMs 0, 0 - (-1000) = 1000,
    /// which is not under 1000.
    /// </summary>
    private long _sentAtMs = -SendEveryMs;

    public HitReports(Func<IWireMessage, bool, uint> send) => _send = send ?? throw new ArgumentNullException(nameof(send));

    public int Waiting => _waiting.Count;

    public void Hit(string uid, long nowMs)
    {
        if (string.IsNullOrEmpty(uid) || uid.Length > 48) return;
        // For example, a hit at 2000 followed by one at 11000 is ignored, because 9000 is under
        // 10000. A hit at 12000 is queued again.
        if (_namedAtMs.TryGetValue(uid, out var previous) && nowMs - previous < SameAgainMs) return;
        // A full memory first loses the entries that are at least SameAgainMs old, or all of them
        // if none are.
        if (_namedAtMs.Count >= MostRemembered) { Forget(nowMs); }
        if (_waiting.Count >= MostRemembered) return;
        _namedAtMs[uid] = nowMs;
        _waiting.Add(uid);
    }

    public int TamesWaiting => _tamesWaiting.Count;

    public void TameHit(string creature, string tame, long nowMs)
    {
        if (string.IsNullOrEmpty(creature) || creature.Length > 48) return;
        if (string.IsNullOrEmpty(tame) || tame.Length > 48) return;
        // The two parts are joined with the unit separator character into one key, so each pair
        // has its own repeat window.
        var key = creature + "\u001F" + tame;
        if (_tameNamedAtMs.TryGetValue(key, out var previous) && nowMs - previous < SameAgainMs) return;
        if (_tameNamedAtMs.Count >= MostRemembered) { Forget(_tameNamedAtMs, nowMs); }
        if (_tamesWaiting.Count >= MostRemembered) return;
        _tameNamedAtMs[key] = nowMs;
        _tamesWaiting.Add((creature, tame));
    }

    public void Tick(long nowMs)
    {
        if ((_waiting.Count == 0 && _tamesWaiting.Count == 0) || nowMs - _sentAtMs < SendEveryMs) return;
        // For example, with 70 uids waiting, 32 are sent now and 38 remain for later Ticks, at
        // most one batch a second.
        var count = Math.Min(_waiting.Count, 32);
        var batch = _waiting.GetRange(0, count);
        var tameCount = Math.Min(_tamesWaiting.Count, 32);
        var tameBatch = _tamesWaiting.GetRange(0, tameCount);
        _sentAtMs = nowMs;
        if (_send(new CreatureHits { Uids = batch, TameHits = tameBatch }, false) == 0)
        {
            // The queued uids are also forgotten, so the same creatures can be queued again right
            // away instead of waiting out their window.
            foreach (var uid in _waiting) _namedAtMs.Remove(uid);
            _waiting.Clear();
            _tameNamedAtMs.Clear();
            _tamesWaiting.Clear();
            return;
        }
        // Entries leave the front only after a successful send, so the order of the queue is kept.
        _waiting.RemoveRange(0, count);
        _tamesWaiting.RemoveRange(0, tameCount);
    }

    public void Clear()
    {
        _waiting.Clear();
        _namedAtMs.Clear();
        _tamesWaiting.Clear();
        _tameNamedAtMs.Clear();
        _sentAtMs = -SendEveryMs;
    }

    private void Forget(long nowMs) => Forget(_namedAtMs, nowMs);

    private static void Forget(Dictionary<string, long> namedAtMs, long nowMs)
    {
        var stale = namedAtMs.Where(p => nowMs - p.Value >= SameAgainMs).Select(p => p.Key).ToList();
        // With nothing old enough to drop, the whole map is cleared so that new hits still have
        // room.
        if (stale.Count == 0) { namedAtMs.Clear(); return; }
        foreach (var uid in stale) namedAtMs.Remove(uid);
    }
}
