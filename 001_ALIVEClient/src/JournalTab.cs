namespace ALIVE.Client
{
    /// <summary>What the journal lists: quests, jobs from the boards, or mail.</summary>
    internal enum JournalTab { Quests, Jobs, Mail }
}
