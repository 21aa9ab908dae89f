using System;
using System.Security.Cryptography;

namespace ALIVE.Server.Sessions
{
    /// <summary>
    /// An RPC the player asked for -- everything the boundary vouches for,
    /// everything from here down must check (`dotnet-server.md` §4).
    /// Built straight off a <c>RpcMsg.CallReq</c>.
    /// </summary>
    public sealed class InboundRpc
    {
        /// <summary>Which player's connection this arrived on. Identity comes
        /// from THIS, never a field the client typed.</summary>
        public long SocketPeerId { get; init; }
        /// <summary>What the client claimed (§5.16). Untrusted.</summary>
        public long ClaimedSenderId { get; init; }
        /// <summary><c>toPeerId == 0</c>: a request FOR the server.</summary>
        public bool TargetsServer { get; init; }
        /// <summary>
        /// Channel and Payload start empty, so a builder that never sets them leaves no null
        /// behind.
        /// </summary>
        public string Channel { get; init; } = string.Empty;
        public byte[] Payload { get; init; } = Array.Empty<byte>();
    }

    /// <summary>Refill-on-read token bucket (`net.md` §8). <c>nowMs</c> is
    /// the monotonic clock the caller passes.</summary>
    internal sealed class TokenBucket
    {
        /// <summary>One token costs this many units.</summary>
        private const long UnitsPerToken = 60_000;
        private readonly long _perMinute;
        private readonly long _capacity;
        private long _units;
        private long _lastMs;

        /// <summary>
        /// The bucket starts full, so a new caller may spend perMinute calls at once before any
        /// wait.
        /// </summary>
        internal TokenBucket(int perMinute, long nowMs)
        {
            if (perMinute < 1) throw new ArgumentOutOfRangeException(nameof(perMinute));
            _perMinute = perMinute;
            _capacity = checked(perMinute * UnitsPerToken);
            _units = _capacity;
            _lastMs = nowMs;
        }

        /// <summary>True when a token was available, consuming it; otherwise
        /// the wait in ms until the next one.</summary>
        internal bool TryTake(long nowMs, out uint retryAfterMs)
        {
            // A clock that stands still or steps back adds nothing and keeps the old mark.
            if (nowMs > _lastMs)
            {
                long elapsed = checked(nowMs - _lastMs);
                // A minute or more idle refills to capacity outright, which also keeps elapsed *
                // perMinute small.
                long gained = elapsed >= UnitsPerToken ? _capacity : checked(elapsed * _perMinute);
                _units = Math.Min(_capacity, checked(_units + gained));
                _lastMs = nowMs;
            }
            if (_units >= UnitsPerToken)
            {
                _units -= UnitsPerToken;
                retryAfterMs = 0;
                return true;
            }
            long missing = UnitsPerToken - _units;
            // Rounds up at perMinute units gained per ms. With perMinute 30 and an empty bucket:
            // 60,000 / 30 = 2,000 ms.
            retryAfterMs = (uint)((missing + _perMinute - 1) / _perMinute);
            return false;
        }
    }

    /// <summary>The OS CSPRNG, for sessions (`net.md` §8): nonces and keys
    /// need it.</summary>
    public sealed class CryptoRandom : ISecureRandom
    {
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        public void Fill(byte[] buffer)
        {
            Rng.GetBytes(buffer);
        }
    }
}
