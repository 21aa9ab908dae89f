namespace ALIVE.Core.Content.Quests
{
    /// <summary>
    /// How sure the server can be that an objective was done, weakest first: a tier above another
    /// claims more. The names print as the file spells them, but for Attested.
    /// </summary>
    public enum VerificationTier
    {
        C,
        B,
        A,
        Attested,
    }
}
