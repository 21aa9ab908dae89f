using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Quests;
using ALIVE.Server.Content;

namespace ALIVE.Server.Quests;

/// <summary>
/// How a quest named where a job is taken up is looked up.
/// </summary>
public sealed class QuestCatalog
{
    private readonly ContentService _content;

    public QuestCatalog(ContentService content) => _content = content ?? throw new System.ArgumentNullException(nameof(content));

    public QuestDefinition? Find(string questId)
    {
        // Text that does not parse as an id finds nothing.
        if (!AliveId.TryParse(questId, out var id, out _)) return null;
        return Find(id);
    }

    public QuestDefinition? Find(AliveId questId)
    {
        // A published quest wins over a generated one with the same id.
        if (Published(questId) is { } found) return found;

        // A generated job has no pack behind it.
        string text = questId.ToString();
        // Only ids that MadeUpIds recognises are rebuilt by JobRolls. Any other unknown id is
        // null.
        return MadeUpIds.IsMadeUp(text) ? JobRolls.MadeUp(text) : null;
    }

    /// <summary>A quest as the pack it belongs to wrote it, or null when nothing in the running packs does.</summary>
    public QuestDefinition? Published(AliveId questId)
    {
        var packs = _content.Current;
        // A published entry under this id that is not a quest also gives null.
        return packs != null && packs.Published.TryGetValue(questId, out var loaded)
            ? loaded.Definition as QuestDefinition
            : null;
    }
}
