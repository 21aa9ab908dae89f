namespace ALIVE.Core.Content.Dialogue;

/// <summary>What a dialogue node does: says a line, offers answers, runs effects, or ends.</summary>
public enum NodeType
{
    Say,
    Choice,
    Action,
    End,
}

/// <summary>How often an answer is offered once chosen.</summary>
public enum AnswerRepeat
{
    Always,
    /// <summary>Once per player, ever.</summary>
    OnceEver,
    /// <summary>Once in each conversation.</summary>
    ThisConversation,

    Once = OnceEver,
    OncePerTalk = ThisConversation,
}

/// <summary>How a node picks among its variant lines.</summary>
public enum VariantsMode
{
    /// <summary>One after another, going round.</summary>
    InTurn,
    Random,
    /// <summary>Each once in order, then the last from then on.</summary>
    OncePerConversation,

    Sequence = OncePerConversation,
}
