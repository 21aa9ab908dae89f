using System.Globalization;
using System.Linq;
using ALIVE.Core.Content.Dialogue;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;

namespace ALIVE.Server.Runtime;

// The stock of creator words as one answerable question: a chance name to its present
// text, given the player being dealt with. Live speech stops at its first gap and tours
// answer the whole stock of it, so the two ask the same ledger rather than each
// re-deriving a question neither of them owns.
//
// Each kind reads the record the rest of the engine keeps, and keeps none of its own: a
// counter is the counter its predicates read, a quest is the instance a request validates
// against, a line is the dialogue the client is drawing, and an answer is what the player
// said. A name that resolves to nothing says so.
public sealed class StoryWords
{
    private readonly ContentService _content;
    private readonly IAliveStore _store;

    public StoryWords(ContentService content, IAliveStore store)
    {
        _content = content ?? throw new System.ArgumentNullException(nameof(content));
        _store = store ?? throw new System.ArgumentNullException(nameof(store));
    }

    // What a variable reads as before it has been written for a player.
    public System.Func<string, string> VarStart { get; set; }

    // An answer is written where the rest of a player's story lives, under a key shaped
    // from what the server must already know to ask after it.
    public static string AnswerKey(string dialogueId, string nodeId)
    {
        // For example, tree id T and node "n2" give "answer|T|n2". Callers pass the tree's full
        // id, not its short name.
        return "answer|" + dialogueId + "|" + nodeId;
    }

    // A variable the ledger has no record of falls back to its starting value, if any.
    public string Var(string platformId, string varId)
    {
        // An empty platform id skips the store and goes straight to the starting value. With
        // VarStart unset, the result is null.
        return (string.IsNullOrEmpty(platformId)
            ? null
            : _store.PlayerVar(platformId, varId)) ?? VarStart?.Invoke(varId);
    }

    // The whole question. A null is no, to the caller rather than to this method.
    public string Lookup(string kind, string name, string platformId)
    {
        switch (kind)
        {
            case "counter":
            {
                // A name that does not make a valid id answers null, not "0".
                var id = Id(AliveIdKind.Counter, name);
                return id == null
                    ? null
                    : _store.Counter(platformId, id).ToString(CultureInfo.InvariantCulture);
            }
            case "var":
            {
                var id = Id(AliveIdKind.Var, name);
                return id == null ? null : Var(platformId, id);
            }
            case "quest":
                return Quest(name, platformId);
            case "line":
                // A line reads the same for every player. The platform id plays no part in it.
                var node = Line(name);
                return node == null ? null : node.Text;
            case "answer":
                return Answer(name, platformId);
            default:
                return null;
        }
    }

    // The same shape the clause evaluator builds its ids from, so the spelling cannot
    // drift between what a rule reads and what a dialogue says.
    private static string Id(AliveIdKind kind, string name)
    {
        return AliveId.TryParse(
            "alive:" + AliveId.KindToken(kind) + "/" + name, out var id, out _)
            ? id.ToString()
            : null;
    }

    // A bare name is where the creator stands; adding a step is the step's standing.
    private string Quest(string name, string platformId)
    {
        // The split is at the first slash: "hunt/kills" asks after step "kills", while "hunt" and
        // "hunt/" both ask for the standing.
        int slash = name.IndexOf('/');
        string questName = slash < 0 ? name : name.Substring(0, slash);
        string step = slash < 0 ? string.Empty : name.Substring(slash + 1);

        string questId = Id(AliveIdKind.Quest, questName);
        var result = _content.Current;
        // Null when the name makes no id, no content is loaded, the id is unpublished, or it names
        // something other than a quest.
        if (questId == null || result == null
            || !AliveId.TryParse(questId, out var id, out _)
            || !result.Published.TryGetValue(id, out var loaded)
            || !(loaded.Definition is QuestDefinition quest))
        {
            return null;
        }

        // At most one live instance per character, by the character shape the store
        // enforces, so this names the quest's place with this player rather than one
        // of two of a repeatable.
        var instance = _store.SearchQuestInstances(new QuestInstanceQuery
        {
            PlatformId = platformId,
            QuestId = questId,
            Limit = 1,
        });

        if (step.Length == 0)
        {
            // With no instance, NotOffered falls to the default and reads "not taken".
            return Stands(instance.Count > 0 ? instance[0].State : QuestState.NotOffered);
        }

        // A step the creator wrote that the quest does not have is nothing to say.
        var objective = quest.Objectives.FirstOrDefault(o =>
            string.Equals(o.ObjectiveId, step, System.StringComparison.Ordinal));
        if (objective == null)
        {
            return null;
        }

        // A step with no record on the instance counts as none done, against the
        // objective's own requirement.
        var counter = instance.Count > 0
            ? instance[0].Objectives.FirstOrDefault(o =>
                string.Equals(o.ObjectiveId, step, System.StringComparison.Ordinal))
            : null;
        // The instance's own requirement wins over the definition's. Progress is clamped, so 7
        // recorded against 5 reads "5 of 5".
        long required = counter?.Required ?? ObjectiveSupport.Required(objective);
        long current = System.Math.Min(required, counter?.Current ?? 0);
        return current.ToString(CultureInfo.InvariantCulture)
            + " of " + required.ToString(CultureInfo.InvariantCulture);
    }

    // "Under way" covers every living standing; the rest each have their own word.
    public static string Stands(QuestState state)
    {
        // NotOffered and any state not listed read "not taken".
        switch (state)
        {
            case QuestState.Offered:
                return "offered";
            case QuestState.Accepted:
                return "under way";
            case QuestState.Ready:
                return "ready to hand in";
            case QuestState.TurnedIn:
                return "done";
            case QuestState.Failed:
                return "failed";
            case QuestState.Declined:
                return "given up";
            default:
                return "not taken";
        }
    }

    // A line is a tree's short name and the node it says, joined by a slash.
    private DialogueNode Line(string name)
    {
        int slash = name.IndexOf('/');
        // Both sides of the slash must be non-empty, so "/n" and "tree/" are nothing. Later
        // slashes belong to the node: "a/b/c" is node "b/c" of tree "a".
        if (slash <= 0 || slash >= name.Length - 1)
        {
            return null;
        }
        DialogueTree tree = Tree(name.Substring(0, slash));
        string node = name.Substring(slash + 1);
        return tree == null
            ? null
            : tree.Nodes.FirstOrDefault(n => string.Equals(n.NodeId, node, System.StringComparison.Ordinal));
    }

    private DialogueTree Tree(string shortName)
    {
        string dialogueId = Id(AliveIdKind.Dialogue, shortName);
        var result = _content.Current;
        return dialogueId != null
            && result != null
            && AliveId.TryParse(dialogueId, out var id, out _)
            && result.Published.TryGetValue(id, out var loaded)
                ? loaded.Definition as DialogueTree
                : null;
    }

    // The text kept when the line was answered, or else the first option, in the order
    // the creator offered them, that this player has chosen. None chosen is nothing.
    private string Answer(string name, string platformId)
    {
        int slash = name.IndexOf('/');
        if (slash <= 0 || slash >= name.Length - 1)
        {
            return null;
        }
        DialogueTree tree = Tree(name.Substring(0, slash));
        if (tree == null)
        {
            return null;
        }
        // Keys and counters are built from the tree's full id, not the short name the creator
        // wrote.
        string treeId = tree.Envelope.Id.ToString();
        string node = name.Substring(slash + 1);

        // The text kept when it was said is what a later line built from it should
        // read back, since the option may no longer be the way the tree offers it.
        string kept = _store.PlayerVar(platformId, AnswerKey(treeId, node));
        if (kept != null)
        {
            return kept;
        }

        var line = tree.Nodes.FirstOrDefault(n => string.Equals(n.NodeId, node, System.StringComparison.Ordinal));
        if (line == null)
        {
            return null;
        }
        // When several options have been chosen, the earliest in the creator's order wins,
        // regardless of which was chosen last.
        foreach (var option in line.Options)
        {
            if (_store.Counter(platformId, StoryMemory.Chose(treeId, node, option.OptionId)) > 0)
            {
                return option.Text;
            }
        }
        return null;
    }
}
