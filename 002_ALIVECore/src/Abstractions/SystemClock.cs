using System;

namespace ALIVE.Core.Abstractions
{
    /// <summary>Wall-clock time, for modules that take an <see cref="IClock"/>;
    /// tests can hand them one they hold still instead.</summary>
    public sealed class SystemClock : IClock
    {
        private SystemClock()
        {
        }

        public DateTime UtcNow => DateTime.UtcNow;

        /// <summary>
        /// One shared instance; the constructor is private, so no other can be made.
        /// </summary>
        public static SystemClock Instance { get; } = new SystemClock();
    }
}
