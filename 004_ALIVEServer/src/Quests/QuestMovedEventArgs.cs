using System;
using System.Collections.Generic;
using ALIVE.Core.Storage;

namespace ALIVE.Server.Quests;

/// <summary>One quest move, as <see cref="QuestEngine.Moved"/> tells it once it is written.</summary>
public sealed class QuestMovedEventArgs : EventArgs
{
    /// <summary>
    /// A quest that has just come to exist has no state before it and no finished list; the list
    /// then reads as empty.
    /// </summary>
    public QuestMovedEventArgs(QuestInstanceRecord instance, QuestEventKind kind, string objectiveId,
        QuestState? previous, IReadOnlyList<string>? finished)
    {
        Instance = instance;
        Kind = kind;
        ObjectiveId = objectiveId ?? string.Empty;
        Previous = previous;
        Finished = finished ?? Array.Empty<string>();
    }

    /// <summary>The instance as it now stands.</summary>
    public QuestInstanceRecord Instance { get; }
    public QuestEventKind Kind { get; }
    /// <summary>The objective that moved, or empty.</summary>
    public string ObjectiveId { get; }
    /// <summary>The state before the move; null for a new quest.</summary>
    public QuestState? Previous { get; }
    /// <summary>The objectives done by this move and not before it.</summary>
    public IReadOnlyList<string> Finished { get; }

    /// <summary>Completed now and not before.</summary>
    public bool BecameComplete => Instance.State == QuestState.Completed && Previous != QuestState.Completed;
}
