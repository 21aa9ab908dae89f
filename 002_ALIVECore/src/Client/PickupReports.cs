/*
 * Buffers named pickups and sends them in QuestPickups messages of up to 64 items. A batch goes
 * once GatherMs has passed since the first buffered pickup, or sooner when 64 are waiting.
 */
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client;

/// <summary>Collects named pickups for a short window, so a fast grab of several lists once instead of once each.</summary>
public sealed class PickupReports
{
    public const long GatherMs = 1000;
    public const int MostWaiting = 256;

    private readonly Func<IWireMessage, bool, uint> _send;
    private readonly List<PickupItem> _waiting = new();
    private long _firstAtMs = -1;

    public PickupReports(Func<IWireMessage, bool, uint> send) => _send = send ?? throw new ArgumentNullException(nameof(send));

    public int Waiting => _waiting.Count;

    public void PickedUp(string uid, string prefab, int stack, long nowMs)
    {
        if (string.IsNullOrEmpty(uid) || uid.Length > 48) return;
        if (string.IsNullOrEmpty(prefab) || prefab.Length > 64 || stack <= 0) return;
        // When the buffer is full the oldest pickup is dropped to make room.
        if (_waiting.Count >= MostWaiting) _waiting.RemoveAt(0);
        _waiting.Add(new PickupItem { Uid = uid, Prefab = prefab, Stack = Math.Min(9999, stack) });
        if (_firstAtMs < 0) _firstAtMs = nowMs;
    }

    public void Tick(long nowMs)
    {
        if (_waiting.Count == 0) return;
        // For example, with the first pickup at 5000 and 3 waiting, a Tick at 5600 waits and a
        // Tick at 6000 sends.
        if (nowMs - _firstAtMs < GatherMs && _waiting.Count < 64) return;

        var take = _waiting.Take(64).ToList();
        // A send result of 0 drops the whole buffer rather than keeping it for a retry.
        if (_send(new QuestPickups { Items = take }, false) == 0) _waiting.Clear();
        else _waiting.RemoveRange(0, take.Count);
        // Pickups left over start a fresh window from now; an empty buffer waits for the next
        // pickup to set it.
        _firstAtMs = _waiting.Count > 0 ? nowMs : -1;
    }
}
