namespace ALIVE.Server.Rewards;

// The grant channel's policy: a timeout, an effort cap, and the window a reward waits
// before it expires. Constructed rather than constants so a test proves a heavier
// policy does what it says.
public sealed class GrantOptions
{
    // Fifteen seconds is comfortably past any ordinary round trip and its retries.
    public long AckTimeoutMs { get; init; } = 15_000;

    // The initial send plus two retransmissions: an ack that misses all three is a
    // dead client, and a fourth send would only queue a reward for a character
    // nobody is connected as.
    public int MaxAttempts { get; init; } = 3;

    // Thirty days: sized for someone who disconnected with a delayed grant in flight
    // and comes back at the end of the month.
    public long ExpiryMs { get; init; } = 30L * 24 * 3600 * 1000;
}
