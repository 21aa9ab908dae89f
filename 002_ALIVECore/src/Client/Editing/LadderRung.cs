namespace ALIVE.Core.Client.Editing
{
    /// <summary>
    /// One rung of a dialogue reward ladder. Item is an item prefab name; Vu
    /// the amount given at the rung.
    /// </summary>
    public sealed class LadderRung
    {
        public string Item { get; set; } = string.Empty;
        /// <summary>
        /// A new rung starts at one, not zero.
        /// </summary>
        public long Vu { get; set; } = 1;
    }
}
