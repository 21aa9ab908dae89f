namespace ALIVE.Core.Protocol;

/// <summary>
/// Tracks recently seen envelope sequence numbers per peer so a replayed datagram is dropped
/// (Protocol §6). Sequence 0 never arrives on an application message, so it is rejected outright;
/// datagrams may arrive out of order, so the window is a 64-bit bitmask rather than a single number.
/// </summary>
public sealed class ReplayWindow
{
    /// <summary>How far behind the highest-seen number a datagram may arrive and still be accepted.</summary>
    public const int Width = 64;

    /// <summary>
    /// Bit k set means sequence Highest − k was accepted, so bit 0 is always Highest itself once
    /// anything is accepted.
    /// </summary>
    private ulong _seen;

    /// <summary>The highest sequence number accepted so far. Zero until the first one.</summary>
    public uint Highest { get; private set; }

    /// <summary>Datagrams dropped so far, for the server's diagnostics.</summary>
    public long Rejected { get; private set; }

    /// <summary>
    /// Records <paramref name="seq"/> and reports whether the datagram carrying it should be
    /// processed. False means it is a replay, a sequence number of zero, or older than the window.
    /// </summary>
    public bool Accept(uint seq)
    {
        if (seq == 0)
        {
            Rejected++;
            return false;
        }

        if (seq > Highest)
        {
            uint ahead = seq - Highest;
            // C# masks a ulong shift count to its low six bits, so shifting by 64 would leave the
            // mask unchanged; the explicit check clears it instead. Example: Highest 10 and seq 12
            // shift by 2, moving 10 to bit 2.
            _seen = ahead >= Width ? 0UL : _seen << (int)ahead;
            _seen |= 1UL;
            Highest = seq;
            return true;
        }

        uint behind = Highest - seq;
        // Behind 63 is the oldest number still tracked; 64 or more is dropped.
        if (behind >= Width)
        {
            Rejected++;
            return false;
        }

        ulong bit = 1UL << (int)behind;
        if ((_seen & bit) != 0)
        {
            Rejected++;
            return false;
        }

        _seen |= bit;
        return true;
    }
}
