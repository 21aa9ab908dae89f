using ALIVE.Core.Storage;

namespace ALIVE.Server.Quests;

/// <summary>
/// The outcome of the single verb path. Denial is a value - it never leaks a
/// hidden quest's identity or mutates state.
/// </summary>
public sealed class QuestResult
{
    internal QuestResult(QuestOutcome outcome, QuestInstanceRecord? instance, string detail)
    {
        Outcome = outcome;
        Instance = instance;
        // Detail is never null. A null detail becomes empty.
        Detail = detail ?? string.Empty;
    }

    public QuestOutcome Outcome { get; }

    public QuestInstanceRecord? Instance { get; }

    public string Detail { get; }

    /// <summary>
    /// Only QuestOutcome.Ok counts as success. Every other outcome is a denial or a failure.
    /// </summary>
    public bool Ok => Outcome == QuestOutcome.Ok;
}
