namespace ALIVE.Core.Protocol.Messages;

/// <summary>Which quests a <see cref="QuestListRequest"/> asks for; travels as its Scope byte.</summary>
public enum QuestListScope : byte
{
    /// <summary>Open quests only (<see cref="QuestListRequest.ScopeOpen"/>).</summary>
    Hint = QuestListRequest.ScopeOpen,

    /// <summary>The whole journal: open and recently finished (<see cref="QuestListRequest.ScopeAll"/>).</summary>
    Town = QuestListRequest.ScopeAll,
}
