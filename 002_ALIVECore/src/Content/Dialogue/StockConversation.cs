using System;
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Effects;
using ALIVE.Core.Content.Ids;

namespace ALIVE.Core.Content.Dialogue;

/// <summary>
/// One quest an NPC gives or takes, for the conversation menu the game does not author.
/// </summary>
public sealed class StockQuest
{
    /// <summary>Title shown on the menu.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Lines skips a quest whose id is empty, in both the turn-in loop and the offer loop.
    /// </summary>
    public AliveId Quest { get; set; }

    /// <summary>
    /// What the NPC says about it on the way in. If empty the title stands.
    /// </summary>
    public string Pitch { get; set; } = string.Empty;

    /// <summary>
    /// What the NPC says when told you will do it. Empty = "Good. Come back when it is done."
    /// </summary>
    public string Accepted { get; set; } = string.Empty;

    /// <summary>
    /// Named endings which ready this, any one of them being enough.
    /// </summary>
    public IReadOnlyList<string> Endings { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Shown on the turn-in option while the quest is not yet completed.
    /// </summary>
    /// <remarks>
    /// When empty, the turn-in option is hidden until the quest is ready to turn in.
    /// </remarks>
    public string Waits { get; set; } = string.Empty;

    /// <summary>True when this NPC gives <see cref="Quest"/>.</summary>
    public bool Gives { get; set; }

    /// <summary>True when this NPC takes <see cref="Quest"/>.</summary>
    public bool Takes { get; set; }
}

/// <summary>
/// What the game's quests hang off a conversation as.
/// </summary>
/// <remarks>
/// Both collections are empty when no quest involves the speaker, in which case nothing
/// of them belongs in the tree.
/// </remarks>
public sealed class StockLines
{
    internal StockLines( IReadOnlyList<DialogueOption> options, IReadOnlyList<DialogueNode> nodes )
    {
        Options = options;
        Nodes = nodes;
    }

    /// <summary>Options for the greeting node.</summary>
    /// <category>present, possibly empty</category>
    public IReadOnlyList<DialogueOption> Options { get; }

    /// <summary>Nodes for those options to go to.</summary>
    /// <category>present, possibly empty</category>
    public IReadOnlyList<DialogueNode> Nodes { get; }

    /// <summary>
    /// Shared instance holding two empty arrays. Lines returns it for an empty quest list and when
    /// no quest produced an option.
    /// </summary>
    public static StockLines None { get; } = new StockLines(
        Array.Empty<DialogueOption>(),
        Array.Empty<DialogueNode>() );
}

/// <summary>
/// Fixed farewell conversations giving and taking quests.
/// </summary>
/// <remarks>
/// <para>simplifiedspecs.md §9.4.5 is the contract. Taking a quest starts it and turning
/// it in completes it.
/// </para>
/// <para>
/// As simple as possible: if a quest cannot be given or completed here, no option is
/// authored for it.
/// </para>
/// </remarks>
public static class StockConversation
{
    /// <summary>
    /// Shared empty effect list.
    /// </summary>
    private static readonly IReadOnlyList<Effect> NoEffects = Array.Empty<Effect>();

    /// <summary>Shared empty text-variant list.</summary>
    private static readonly IReadOnlyList<string> NoVariants = Array.Empty<string>();

    /// <summary>
    /// The id of the greeting node of a plain conversation.
    /// </summary>
    public const string GreetingNode = "alive_greeting";

    /// <summary>
    /// The greeting when no other line is authored (simplifiedspecs.md §6.3
    /// onEnterText).
    /// </summary>
    /// <remarks>
    /// An authored greeting is always the one spoken here; the setting only decides what
    /// to say to an NPC which has none.
    /// </remarks>
    public const string DefaultGreeting = "Well met, traveller.";

    /// <summary>Prefix of the option and node ids that describe a quest.</summary>
    public const string AboutPrefix = "alive_about_";

    /// <summary>“I will do it.”</summary>
    public const string TakePrefix = "alive_take_";

    /// <summary>“It is done.”</summary>
    public const string DonePrefix = "alive_done_";

    /// <summary>
    /// Option id on an offer node. It returns to the caller's hub without starting the quest.
    /// </summary>
    public const string BackPrefix = "alive_back_";

    /// <summary>
    /// End node reached after taking a quest. Its line is the quest's Accepted text, or the stock
    /// line when that is empty.
    /// </summary>
    public const string AcceptedPrefix = "alive_accepted_";

    /// <summary>
    /// One end node shared by every turn-in option, added at most once per Lines call.
    /// </summary>
    public const string ThanksNode = "alive_thanks";

    /// <summary>
    /// Farewell() and Close() both use this id, so a node carries one of them, not both.
    /// </summary>
    public const string FarewellOption = "alive_farewell";

    /// <summary>
    /// The farewell choice when the setting calls for one in words rather than
    /// whatever the menu does on its own.
    /// </summary>
    public const string FarewellLabel = "Farewell.";

    /// <summary>
    /// The label of the closing option.
    /// </summary>
    public const string CloseLabel = "Close.";

    /// <summary>
    /// The conversation an NPC with no authored one has.
    /// </summary>
    public static DialogueTree Plain( AliveId npc, string greeting )
    {
        // Without a name, "npc" is used for both the id path and the envelope name.
        string name = npc.Name ?? "npc";

        // Builds "alive:" + the dialogue kind token + "/" + name. If that does not parse, the id
        // falls back to default and the error is dropped, but the tree is still built.
        if( !AliveId.TryParse(
            "alive:" + AliveId.KindToken(AliveIdKind.Dialogue) + "/" + name,
            out AliveId id,
            out string? error ) )
            id = default;

        ContentEnvelope envelope = new ContentEnvelope(
            id,
            1,
            1,
            name,
            true,
            Array.Empty<string>(),
            string.Empty,
            false,
            new Dictionary<string, IReadOnlyDictionary<string, string>>( StringComparer.Ordinal ),
            "" );

        // A blank or whitespace-only greeting gives DefaultGreeting. Otherwise surrounding spaces
        // are trimmed, so "  Hello " becomes "Hello".
        string text = string.IsNullOrWhiteSpace( greeting ) ? DefaultGreeting : greeting.Trim();

        // Same id as the tree's root, so the conversation opens on this line. The node has no
        // options of its own here.
        DialogueNode start = new DialogueNode(
            GreetingNode,
            null,
            text,
            NoVariants,
            NodeType.Choice,
            null,
            null,
            NoEffects,
            Array.Empty<DialogueOption>(),
            null,
            0,
            null,
            false );

        // No default speaker, first-meeting node or fallback node. Distance and timeout are passed
        // as zero.
        return new DialogueTree(
            envelope,
            GreetingNode,
            new DialogueNode[] { start },
            null, null, null,
            0.0,
            0 );
    }

    /// <summary>
    /// An option that ends the conversation with a farewell.
    /// </summary>
    public static DialogueOption Farewell()
    {
        // int.MaxValue as Order places it after every option built with a lower order. With no
        // conditions it is always offered.
        return new DialogueOption(
            FarewellOption,
            FarewellLabel,
            null,
            true,
            null,
            null,
            true,
            NoEffects,
            int.MaxValue );
    }

    /// <summary>
    /// The conversation is over; the single word the menu is ended with.
    /// </summary>
    public static DialogueOption Close()
    {
        return new DialogueOption(
            FarewellOption,
            CloseLabel,
            null,
            true,
            null,
            null,
            true,
            NoEffects,
            int.MaxValue );
    }

    /// <summary>
    /// The offers and dialogues these quests are given or taken by.
    /// </summary>
    public static StockLines Lines( IReadOnlyList<StockQuest> quests, string hub )
    {
        // A null list throws. An empty one returns the shared StockLines.None.
        if( quests == null ) throw new ArgumentNullException( nameof(quests) );

        if( quests.Count == 0 )
            return StockLines.None;

        List<DialogueOption> options = new List<DialogueOption>();
        List<DialogueNode> nodes = new List<DialogueNode>();
        bool any = false;
        // Order runs across both loops, so turn-ins sort before offers. Two takers and one giver
        // give orders 0 and 1 to the turn-ins and 2 to the offer.
        int order = 0;

        // Turn-ins come first.
        for( int i = 0; i < quests.Count; i = checked(i + 1) )
        {
            StockQuest q = quests[i];

            if( !q.Takes )
                continue;

            if( q.Quest.IsEmpty )
                continue;

            // With waiting text the option stays visible, greyed out, until the quest is
            // completed; without it the option is hidden until the quest is ready.
            bool waiting = q.Waits.Length > 0;
            bool turnInSought = !waiting;
            // This value fills the unavailable-text slot, not navigation. The option's Goto is
            // always ThanksNode.
            string? turnInGoto = waiting ? q.Waits : null;

            // Ids use the quest's list index, not its order. The quest at index 3 gets
            // "alive_done_3" however many quests were skipped before it.
            options.Add(
                new DialogueOption(
                    DonePrefix + i.ToString( CultureInfo.InvariantCulture ),
                    "◆ " + q.Title + " — it is done.",
                    waiting ? QuestIs( q.Quest, "completed" ) : ReadyHere( q ),
                    turnInSought,
                    turnInGoto,
                    ThanksNode,
                    false,
                    new Effect[] { QuestEffect( "complete_quest", q.Quest ) },
                    order++ ) );

            any = true;
        }

        for( int i = 0; i < quests.Count; i = checked(i + 1) )
        {
            StockQuest q = quests[i];

            if( !q.Gives )
                continue;

            if( q.Quest.IsEmpty )
                continue;

            // The same index string ties together the offer option, its about node, the take and
            // back options, and the accepted node.
            string n = i.ToString( CultureInfo.InvariantCulture );

            options.Add(
                new DialogueOption(
                    AboutPrefix + n,
                    "◆ " + q.Title,
                    QuestIs( q.Quest, "available" ),
                    true,
                    null,
                    AboutPrefix + n,
                    false,
                    NoEffects,
                    order++ ) );

            DialogueOption take = new DialogueOption(
                TakePrefix + n,
                "I will do it.",
                null,
                true,
                null,
                AcceptedPrefix + n,
                false,
                new Effect[] { QuestEffect( "start_quest", q.Quest ) },
                0 );

            // hub is used as given. Nothing here checks that such a node exists.
            DialogueOption think = new DialogueOption(
                BackPrefix + n,
                "Not now.",
                null,
                true,
                null,
                hub,
                false,
                NoEffects,
                1 );

            // An empty Pitch falls back to the Title.
            nodes.Add(
                new DialogueNode(
                    AboutPrefix + n,
                    null,
                    q.Pitch.Length == 0 ? q.Title : q.Pitch,
                    NoVariants,
                    NodeType.Choice,
                    null,
                    null,
                    NoEffects,
                    new DialogueOption[] { take, think },
                    null,
                    0,
                    null,
                    false ) );

            nodes.Add(
                new DialogueNode(
                    AcceptedPrefix + n,
                    null,
                    q.Accepted.Length == 0 ? "Good. Come back when it is done." : q.Accepted,
                    NoVariants,
                    NodeType.End,
                    null,
                    null,
                    NoEffects,
                    Array.Empty<DialogueOption>(),
                    null,
                    0,
                    null,
                    false ) );

            any = true;
        }

        // any is set by either loop, so the thanks node is added whenever at least one turn-in or
        // offer was built.
        if( any )
            nodes.Add(
                new DialogueNode(
                    ThanksNode,
                    null,
                    "My thanks. That was well done.",
                    NoVariants,
                    NodeType.End,
                    null,
                    null,
                    NoEffects,
                    Array.Empty<DialogueOption>(),
                    null,
                    0,
                    null,
                    false ) );

        // Reached with no options when every quest neither gives nor takes, or has an empty id.
        // The thanks node is then not added either.
        if( options.Count == 0 )
            return StockLines.None;

        return new StockLines( options, nodes );
    }

    /// <summary>
    /// The quest is ready to turn in and, when it names endings, one of them has been met.
    /// </summary>
    private static Condition ReadyHere( StockQuest q )
    {
        // Without named endings, being ready to turn in is enough.
        Condition active = QuestIs( q.Quest, "ready_to_turn_in" );

        if( q.Endings.Count == 0 )
            return active;

        List<Condition> named = new List<Condition>();

        foreach( string ending in q.Endings )
            named.Add(
                Condition.Test(
                    "quest_ending",
                    new Dictionary<string, object?>( StringComparer.Ordinal )
                    {
                        [ "quest" ] = q.Quest,
                        [ "ending" ] = ending,
                    } ) );

        // One ending gives All(ready, that ending). Several give All(ready, Any(endings)).
        return Condition.Combinator( ConditionNodeKind.All, new Condition[]
        {
            active,
            named.Count == 1 ? named[ 0 ] : Condition.Combinator( ConditionNodeKind.Any, named ),
        } );
    }

    /// <summary>
    /// Condition test keyed "quest" and "state", with ordinal key comparison. In this file, state
    /// is one of "available", "completed" or "ready_to_turn_in".
    /// </summary>
    private static Condition QuestIs( AliveId quest, string state )
    {
        return Condition.Test(
            "quest_state",
            new Dictionary<string, object?>( StringComparer.Ordinal )
            {
                [ "quest" ] = quest,
                [ "state" ] = state,
            } );
    }

    private static Effect QuestEffect( string type, AliveId quest )
    {
        return new Effect(
            type,
            new Dictionary<string, object?>( StringComparer.Ordinal )
            {
                [ "quest" ] = quest,
            } );
    }
}
