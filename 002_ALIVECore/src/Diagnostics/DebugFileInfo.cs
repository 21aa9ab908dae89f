namespace ALIVE.Core.Diagnostics
{
    /// <summary>
    /// One debug log file, as the page lists it.
    /// </summary>
    public sealed class DebugFileInfo
    {
        /// <summary>
        /// Set only in an initializer; Files builds each instance.
        /// </summary>
        public string Name { get; init; } = string.Empty;
        public long Bytes { get; init; }
        public long UpdatedMs { get; init; }
        public bool Current { get; init; }
    }
}
