using System;
using System.Collections.Generic;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Effects;

namespace ALIVE.Core.Content.Dialogue;

/// <summary>
/// An opening pulled onto an NPC's conversation menu while its <c>when</c> holds.
/// The pull-case in simplifiedspecs.md §6.
/// </summary>
public sealed class DialogueOpening
{
    /// <summary>
    /// Internal, so openings are only created inside this assembly. When, Goto and Note are all
    /// optional.
    /// </summary>
    internal DialogueOpening( Condition? when, string? go, string? note )
    {
        When = when;
        Goto = go;
        Note = note;
    }

    /// <summary>When the opening is on the menu. Null when it is always there.</summary>
    public Condition? When { get; }

    /// <summary>The node it opens.</summary>
    public string? Goto { get; }

    /// <summary>Why it is listed where it is.</summary>
    public string? Note { get; }
}

/// <summary>
/// One player-selectable answer: what is said, what must hold for it to be offered,
/// what it does, where it goes. See simplifiedspecs.md §6.3.
/// </summary>
public sealed class DialogueOption
{
    /// <summary>
    /// Once is not a constructor argument. It keeps its default value until internal code sets it
    /// after construction.
    /// </summary>
    internal DialogueOption( string optionId, string text, Condition? conditions, bool hiddenWhenUnavailable, string? unavailableText, string? go, bool close, IReadOnlyList<Effect> effects, int order )
    {
        OptionId = optionId;
        Text = text;
        Conditions = conditions;
        HiddenWhenUnavailable = hiddenWhenUnavailable;
        UnavailableText = unavailableText;
        Goto = go;
        Close = close;
        Effects = effects;
        Order = order;
    }

    /// <summary>Stable within the node.</summary>
    public string OptionId { get; }

    /// <summary>Resolved for the player.</summary>
    public string Text { get; }

    /// <summary>What must hold for the option to be available.</summary>
    public Condition? Conditions { get; }

    /// <summary>Hidden rather than greyed-out when the conditions fail.</summary>
    public bool HiddenWhenUnavailable { get; }

    /// <summary>Text shown with the option while it is unavailable.</summary>
    public string? UnavailableText { get; }

    /// <summary>Navigation after the effects run.</summary>
    public string? Goto { get; }

    /// <summary>Ends the conversation after the effects run.</summary>
    public bool Close { get; }

    /// <summary>Effects that run when the option is selected.</summary>
    public IReadOnlyList<Effect> Effects { get; }

    /// <summary>How often the option may be chosen.</summary>
    public AnswerRepeat Once { get; internal set; }

    /// <summary>Position of the option among the node's options.</summary>
    public int Order { get; }
}

/// <summary>
/// One node of a dialogue tree: who speaks, what is said, what runs on entering it and
/// which options follow (simplifiedspecs.md §6.3).
/// </summary>
public sealed class DialogueNode
{
    /// <summary>
    /// VariantsMode, WhenNoAnswers and Scene are not taken here and are set after construction.
    /// answersFrom defaults to null, so callers such as the stock nodes can leave it out.
    /// </summary>
    internal DialogueNode( string nodeId, string? speaker, string? text, IReadOnlyList<string> textVariants, NodeType nodeType, Condition? conditions, string? elseGo, IReadOnlyList<Effect> onEnter, IReadOnlyList<DialogueOption> options, string? autoAdvance, int autoAdvanceDelayMs, string? portraitEmote, bool activityLog, string? answersFrom = null )
    {
        NodeId = nodeId;
        Speaker = speaker;
        Text = text;
        TextVariants = textVariants;
        NodeType = nodeType;
        Conditions = conditions;
        ElseGoto = elseGo;
        OnEnter = onEnter;
        Options = options;
        AutoAdvance = autoAdvance;
        AutoAdvanceDelayMs = autoAdvanceDelayMs;
        PortraitEmote = portraitEmote;
        ActivityLog = activityLog;
        AnswersFrom = answersFrom;
    }

    /// <summary>
    /// The id that option Goto targets, AutoAdvance and the tree's RootNode refer to. In the stock
    /// conversations an option and the node it opens share the same string, e.g. "alive_about_2".
    /// </summary>
    public string NodeId { get; }

    /// <summary>The speaker's subject id; falls back to the tree's default speaker.</summary>
    public string? Speaker { get; }

    /// <summary>Literal line of the node (simplifiedspecs.md §6.10).</summary>
    public string? Text { get; }

    /// <summary>Literal candidate lines of a varying node.</summary>
    public IReadOnlyList<string> TextVariants { get; }

    public NodeType NodeType { get; }

    /// <summary>How the node's text variants are chosen.</summary>
    public VariantsMode VariantsMode { get; internal set; }

    public bool ActivityLog { get; }

    public string? AnswersFrom { get; }

    /// <summary>The node deferred to when no answer fits (simplifiedspecs.md §6.10).</summary>
    public string? WhenNoAnswers { get; internal set; }

    /// <summary>Optional stage direction for the node's line.</summary>
    public string? Scene { get; internal set; }

    public Condition? Conditions { get; }
    public string? ElseGoto { get; }
    public IReadOnlyList<Effect> OnEnter { get; }
    public IReadOnlyList<DialogueOption> Options { get; }

    /// <summary>The node advanced to automatically, if any.</summary>
    public string? AutoAdvance { get; }

    /// <summary>Delay in milliseconds before the automatic advance.</summary>
    public int AutoAdvanceDelayMs { get; }

    /// <summary>The emote shown with this node's line.</summary>
    public string? PortraitEmote { get; }
}

/// <summary>
/// A conversation: a root node plus the nodes it leads to (simplifiedspecs.md §6.3).
/// </summary>
public sealed class DialogueTree : ContentDefinition
{
    /// <summary>Openings pulled onto the conversation menu (simplifiedspecs.md §6, the pull-case).</summary>
    public IReadOnlyList<DialogueOpening> Openings { get; internal set; } = Array.Empty<DialogueOpening>();

    /// <summary>
    /// Openings is not a constructor argument. It starts as a shared empty array and is replaced
    /// after construction.
    /// </summary>
    internal DialogueTree( ContentEnvelope envelope, string rootNode, IReadOnlyList<DialogueNode> nodes, string defaultSpeaker, string? onFirstMeeting, string? fallbackNode, double abortOnDistance, int sessionTimeoutSeconds )
        : base( envelope )
    {
        RootNode = rootNode;
        Nodes = nodes;
        DefaultSpeaker = defaultSpeaker;
        OnFirstMeeting = onFirstMeeting;
        FallbackNode = fallbackNode;
        AbortOnDistance = abortOnDistance;
        SessionTimeoutSeconds = sessionTimeoutSeconds;
    }

    /// <summary>
    /// Expected to match the NodeId of one of Nodes. The plain conversation uses GreetingNode for
    /// both.
    /// </summary>
    public string RootNode { get; }
    public IReadOnlyList<DialogueNode> Nodes { get; }
    public string DefaultSpeaker { get; }
    public string? OnFirstMeeting { get; }
    public string? FallbackNode { get; }
    public double AbortOnDistance { get; }
    public int SessionTimeoutSeconds { get; }
}
