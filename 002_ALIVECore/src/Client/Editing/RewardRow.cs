namespace ALIVE.Core.Client.Editing
{
    /// <summary>
    /// One thing a quest hands over: something, how many, and a spare for what kind of
    /// thing it is — a prefab with its strength, a currency's amount, a skill's levels, a hair.
    /// </summary>
    public sealed class RewardRow
    {
        /// <summary>The reward's id — the prefab, the currency, the skill, or the hair.</summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to one. It is the count, the currency's amount or the skill's levels, by the
        /// kind of reward.
        /// </summary>
        public long Amount { get; set; } = 1;

        /// <summary>The spare, for the kinds that need one: a strength between 0 and 1, or a hair's colour.</summary>
        public string Extra { get; set; } = string.Empty;
    }
}
