namespace ALIVE.Core.Storage
{
    /// <summary>One named server switch and who last changed it.</summary>
    public sealed class ServerSwitchRecord
    {
        public string SwitchId { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to false, so a switch built without On reads as off.
        /// </summary>
        public bool On { get; init; }
        public long ChangedMs { get; init; }
        public string ChangedBy { get; init; } = string.Empty;
    }
}
