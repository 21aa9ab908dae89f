namespace ALIVE.Core.Content.Conditions
{
    /// <summary>A condition node: a group of all, any or not, or one test.</summary>
    public enum ConditionNodeKind
    {
        All,
        Any,
        Not,
        Test,
    }
}
