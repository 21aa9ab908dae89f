namespace ALIVE.Server.Rewards;

/// <summary>
/// Why a grant was made: the reason byte a grant is stored and offered under. Shops, the bank,
/// effects, job parcels and creature drops write theirs as their own constants (3, 4, 5, 7, 8).
/// </summary>
public static class GrantReason
{
    public const byte Reward = 1;
    public const byte TillReturn = 2;
    public const byte BankWithdraw = 5;
    public const byte MailSend = 6;
}
