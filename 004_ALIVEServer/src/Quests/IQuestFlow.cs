using System.Collections.Generic;
using ALIVE.Core.Storage;

namespace ALIVE.Server.Quests;

/// <summary>The order a quest's steps run in: which step counts now, and when the quest is done.</summary>
public interface IQuestFlow
{
    /// <summary>Why the step does not count now, or null when it counts.</summary>
    string? Refuses(QuestInstanceRecord instance, string objectiveId);

    /// <summary>Whether the quest is finished, or null when the flow does not say.</summary>
    bool? Finished(QuestInstanceRecord instance);

    /// <summary>Whether it is handed in to someone, or null when the flow does not say.</summary>
    bool? HandsIn(QuestInstanceRecord instance);

    /// <summary>The steps live now, or null when there is nothing to say.</summary>
    HashSet<string>? Live(QuestInstanceRecord instance);
}
