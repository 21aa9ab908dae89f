namespace ALIVE.Core.Economy;

/// <summary>Which clock the daily selling limits reset on.</summary>
public enum SellClock
{
    Real,
    Game,

    GameDay = Game,
}

/// <summary>Which way <see cref="Money.ApplyRate"/> rounds a remainder.</summary>
public enum RoundingDirection
{
    /// <summary>Up, so the player pays the part.</summary>
    AgainstPlayerWhenPaying,
}
