/*
 * Holds job pay settings: whether coins go out as items, and which prefab.
 */
namespace ALIVE.Server.Rewards
{
    public sealed class JobPayOptions
    {
        public bool PayCoinAsItems { get; init; } = true;
        public string CoinItem { get; init; } = "Coins";
    }
}
