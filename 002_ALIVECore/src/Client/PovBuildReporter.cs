using System;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client
{
    /// <summary>
    /// Tells the server which POV build this game is wearing (ALIVE.md, "Trees").
    ///
    /// One report, saying what is worn, whenever that changes and the server asked for it, and never more than
    /// once every <see cref="EveryMs"/>.
    /// </summary>
    public sealed class PovBuildReporter
    {
        /// <summary>The least time between two reports.</summary>
        public const long EveryMs = 5000;

        private readonly Func<IWireMessage, bool, uint> _send;
        private readonly Func<PovBuildReport?> _read;
        private bool _asked;
        private bool _dirty;
        private long _next;
        private string _last = string.Empty;

        public PovBuildReporter(Func<IWireMessage, bool, uint> send, Func<PovBuildReport?> read)
        {
            _send = send ?? throw new ArgumentNullException(nameof(send));
            _read = read ?? throw new ArgumentNullException(nameof(read));
        }

        /// <summary>A session is here again: when the server asks for reports, the first one is a change worth saying.</summary>
        public void SessionReady(uint featureFlags)
        {
            // Reports are sent only when the session's flags have the 2 bit set.
            _asked = (featureFlags & 2u) != 0u;
            _dirty = _asked;
            // The first report of a session may go at once.
            _next = 0;
            _last = string.Empty;
        }

        public void Changed()
        {
            // Has no effect while the server has not asked.
            _dirty = _asked;
        }

        public void Clear()
        {
            _asked = false;
            _dirty = false;
            _last = string.Empty;
        }

        public void Tick(long now)
        {
            if (!_dirty || now < _next)
            {
                return;
            }
            var r = _read();
            if (r == null)
            {
                // Stays dirty, so the read is retried next Tick.
                return;
            }
            string key = Key(r);
            _dirty = false;
            // An unchanged build is not sent and does not use up the five-second window.
            if (string.Equals(key, _last, StringComparison.Ordinal))
            {
                return;
            }
            // Set before sending, so a failed send is retried no sooner than EveryMs later.
            _next = now + EveryMs;
            if (_send(r, false) == 0)
            {
                _dirty = true; // Not connected: try again once there is a connection.
                return;
            }
            _last = key;
        }

        private static string Key(PovBuildReport r)
        {
            // Example: "1|42|path|asc|3,7". Any change in any part counts as a new build.
            return (r.HasPov ? "1|" : "0|") + r.Level.ToString(CultureInfo.InvariantCulture) + "|" + r.Path + "|" + r.Ascendancy + "|" + string.Join(",", r.Nodes);
        }
    }
}
