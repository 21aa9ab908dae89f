namespace ALIVE.Server.Rewards;

/// <summary>The kind of an unlock a reward writes, as <see cref="RewardLocks"/> reads it back.</summary>
public enum ChangeUnlock : byte
{
    Quests = 1,
    Shop = 2,
}
