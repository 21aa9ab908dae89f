using System.Linq;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Quests;
using ALIVE.Server.Sessions;

namespace ALIVE.Server.Runtime;

public static partial class PlayerRequests
{
    /// <summary>How many of a player's instances the journal reads, newest first.</summary>
    private const int JournalReads = 1000;

    /// <summary>
    /// The caller's quest journal: every open quest, and under the town's scope the most recently
    /// finished ones after them, newest first, at most <see cref="QuestListResult.MaxQuests"/>.
    /// </summary>
    internal static QuestListResult ListFor(RequestContext ctx, QuestEngine quests, QuestViews views, byte scope)
    {
        var mine = quests.Search(new QuestInstanceQuery { PlatformId = ctx.PlatformId, Limit = JournalReads });
        // Open quests come first, so a long history never pushes one off the list.
        var listed = mine.Where(i => i.IsOpen);
        if (scope == (byte)QuestListScope.Town)
        {
            listed = listed.Concat(mine.Where(i => !i.IsOpen));
        }

        return new QuestListResult
        {
            InReplyToSeq = ctx.Seq,
            Scope = scope,
            Quests = views.Render(listed.Take(QuestListResult.MaxQuests)),
        };
    }
}
