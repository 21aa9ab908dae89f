namespace ALIVE.Server.Runtime
{
    // Per-call-site run context for the public ExecuteEffects() method.
    // Key == null / empty means no dedupe key is supplied.
    public sealed class EffectContext
    {
        /// <summary>
        /// All properties default to empty strings, not null, and are fixed once the object
        /// initializer finishes.
        /// </summary>
        public string PlatformId { get; init; } = string.Empty;
        public string Key { get; init; } = string.Empty;
        public string QuestId { get; init; } = string.Empty;
        public string NpcId { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public string Correlation { get; init; } = string.Empty;
    }
}
