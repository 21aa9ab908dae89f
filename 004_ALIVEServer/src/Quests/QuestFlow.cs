using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.Runtime;

namespace ALIVE.Server.Quests;

/// <summary>
/// How a quest's steps open one after another, for the engine and whoever asks: which steps are
/// live (a map's <c>after</c>, a group's order and <c>requires_group</c>, or <c>objective_mode</c>
/// sequential), which ending a finished quest reached, whom it is handed in to and what it pays.
/// A step's own conditions are read for the player at the moment of asking.
/// </summary>
public sealed class QuestFlow : IQuestFlow
{
    private readonly QuestCatalog _catalog;

    public QuestFlow(ContentService content)
    {
        _catalog = new QuestCatalog(content ?? throw new ArgumentNullException(nameof(content)));
    }

    /// <summary>Reads a step's own conditions; without it a step's conditions always hold.</summary>
    public ConditionEvaluator? Conditions { get; set; }

    /// <summary>A quest by id, published or a board's made-up job; null when there is none.</summary>
    public QuestDefinition? Definition(string questId) => _catalog.Find(questId);

    /// <summary>Why a step's own conditions do not hold for the player now; null when they do, or it has none.</summary>
    public string? Unmet(Objective objective, string platformId)
    {
        if (objective?.Conditions is null || Conditions is null) return null;
        ConditionResult result = Conditions.Evaluate(objective.Conditions, platformId);
        return result.Met ? null : result.Reason.Length > 0 ? result.Reason : "its conditions do not hold yet";
    }

    /// <summary>
    /// Why progress on a step would not count now: it waits on other steps, or its conditions do
    /// not hold. Null when it counts, and when the quest or the step is unknown here.
    /// </summary>
    public string? Refuses(QuestInstanceRecord instance, string objectiveId)
    {
        QuestDefinition? quest = Of(instance);
        Objective? objective = quest?.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
        if (quest is null || objective is null) return null;
        // A step already done has nothing left to wait for.
        if (!Done(instance, objectiveId) && Waits(quest, instance, objective) is { } waits) return waits;
        return Unmet(objective, instance.PlatformId);
    }

    /// <summary>Whether the quest is finished: an ending is reached, or every step it needs is done. Null for an unknown quest.</summary>
    public bool? Finished(QuestInstanceRecord instance)
    {
        QuestDefinition? quest = Of(instance);
        if (quest is null) return null;
        if (quest.Endings.Count > 0) return EndingOf(quest, instance) is not null;
        // With groups, what is needed is every group and loose step that is not optional.
        if (quest.Groups.Count > 0)
            return TopLevel(quest).All(m => Optional(quest, m) || MemberDone(quest, instance, m));
        return instance.Objectives.All(o => o.Optional || o.IsDone);
    }

    /// <summary>Whether the finished quest is handed in to someone, or at the job board it was taken from. Null for an unknown quest.</summary>
    public bool? HandsIn(QuestInstanceRecord instance)
    {
        QuestDefinition? quest = Of(instance);
        return quest is null ? null : HandInNpc(quest, instance) is not null || instance.Job is { HandIn.Length: 0 };
    }

    /// <summary>The steps live now; null for an unknown quest.</summary>
    public HashSet<string>? Live(QuestInstanceRecord instance)
    {
        QuestDefinition? quest = Of(instance);
        return quest is null ? null : LiveSteps(quest, instance);
    }

    /// <summary>The ending the instance reached, or null when it has none (yet).</summary>
    public static QuestEnding? EndingOf(QuestDefinition quest, QuestInstanceRecord instance)
    {
        if (quest is null) throw new ArgumentNullException(nameof(quest));
        return quest.Endings.Count == 0 ? null : QuestPaths.Reached(quest, id => Done(instance, id));
    }

    /// <summary>Whom the instance is handed in to: the quest's turn-in NPC, or the reached ending's.</summary>
    public static AliveId? HandInNpc(QuestDefinition quest, QuestInstanceRecord instance) =>
        QuestPaths.HandInTo(quest, EndingOf(quest, instance));

    /// <summary>What the instance pays on its turn-in: the quest's own rewards plus the reached ending's.</summary>
    public static QuestRewards RewardsOf(QuestDefinition quest, QuestInstanceRecord instance) =>
        QuestPaths.RewardsFor(quest, EndingOf(quest, instance));

    /// <summary>The steps that are not done and wait on nothing.</summary>
    public static HashSet<string> LiveSteps(QuestDefinition quest, QuestInstanceRecord instance)
    {
        if (quest is null) throw new ArgumentNullException(nameof(quest));
        return new HashSet<string>(quest.Objectives
            .Where(o => !Done(instance, o.ObjectiveId) && Waits(quest, instance, o) is null)
            .Select(o => o.ObjectiveId), StringComparer.Ordinal);
    }

    /// <summary>
    /// When a step became live, in unix ms: when the steps it waited on were done, and never
    /// before the quest was accepted.
    /// </summary>
    public static long LiveSince(QuestDefinition quest, QuestInstanceRecord instance, string objectiveId)
    {
        if (quest is null) throw new ArgumentNullException(nameof(quest));
        long since = instance.AcceptedMs ?? instance.OfferedMs ?? 0;
        Objective? objective = quest.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
        if (objective is null) return since;

        var opened = new List<long?>();
        if (quest.ByMap && objective.After.Count > 0)
        {
            // "any" opens with the first of its steps done; otherwise with the last.
            var done = objective.After.Select(a => DoneAt(instance, a)).Where(t => t is not null).ToList();
            opened.Add(done.Count == 0 ? null : objective.AfterAny ? done.Min() : done.Max());
        }
        else if (quest.Groups.Count > 0)
        {
            for (ObjectiveGroup? group = GroupOf(quest, objectiveId), inner = null; group is not null; inner = group, group = GroupOf(quest, group.GroupId))
            {
                string member = inner?.GroupId ?? objectiveId;
                if (group.RequiresGroup is { } needs) opened.Add(MemberDoneAt(quest, instance, needs));
                if (string.Equals(group.Mode, "sequence", StringComparison.Ordinal))
                    opened.AddRange(group.Members.TakeWhile(m => !string.Equals(m, member, StringComparison.Ordinal)).Select(m => MemberDoneAt(quest, instance, m)));
            }
        }
        else if (Sequential(quest))
        {
            opened.AddRange(quest.Objectives.TakeWhile(o => o != objective).Where(o => !o.Optional).Select(o => DoneAt(instance, o.ObjectiveId)));
        }

        foreach (long? at in opened)
            if (at is long t && t > since) since = t;
        return since;
    }

    /// <summary>The job's own view of the instance's quest, or null when it is unknown here.</summary>
    private QuestDefinition? Of(QuestInstanceRecord instance) =>
        instance is null ? null : JobViews.ForJob(Definition(instance.QuestId), instance);

    /// <summary>
    /// What a step waits on before it is live, in the player's words; null when it waits on
    /// nothing. A map's <c>after</c> comes first, then groups, then a sequential quest's order.
    /// </summary>
    private static string? Waits(QuestDefinition quest, QuestInstanceRecord instance, Objective objective)
    {
        if (quest.ByMap)
        {
            return QuestPaths.Opens(objective.After, objective.AfterAny, id => Done(instance, id))
                ? null
                : "it comes after " + string.Join(objective.AfterAny ? " or " : " and ", objective.After.Where(a => !Done(instance, a)));
        }

        if (quest.Groups.Count > 0)
        {
            // Each group around the step must be open, from the step's own outwards.
            string member = objective.ObjectiveId;
            for (ObjectiveGroup? group = GroupOf(quest, member); group is not null; member = group.GroupId, group = GroupOf(quest, group.GroupId))
            {
                if (group.RequiresGroup is { } needs && !MemberDone(quest, instance, needs))
                    return "it waits for " + needs;
                if (string.Equals(group.Mode, "sequence", StringComparison.Ordinal)
                    && group.Members.TakeWhile(m => !string.Equals(m, member, StringComparison.Ordinal)).Any(m => !MemberDone(quest, instance, m) && !Optional(quest, m)))
                    return "the step before it is not done";
            }
            return null;
        }

        // Sequential: every step before it that is not optional must be done.
        return Sequential(quest) && quest.Objectives.TakeWhile(o => o != objective).Any(o => !o.Optional && !Done(instance, o.ObjectiveId))
            ? "the step before it is not done"
            : null;
    }

    private static bool Sequential(QuestDefinition quest) =>
        quest.Settings.TryGetValue("objective_mode", out object? mode) && string.Equals(mode as string, "sequential", StringComparison.Ordinal);

    /// <summary>The group a step or group is a member of; null when it stands on its own.</summary>
    private static ObjectiveGroup? GroupOf(QuestDefinition quest, string member) =>
        quest.Groups.FirstOrDefault(g => g.Members.Contains(member, StringComparer.Ordinal));

    /// <summary>The groups and steps that are members of no group.</summary>
    private static IEnumerable<string> TopLevel(QuestDefinition quest) =>
        quest.Groups.Select(g => g.GroupId).Concat(quest.Objectives.Select(o => o.ObjectiveId))
            .Where(m => GroupOf(quest, m) is null);

    private static ObjectiveGroup? Group(QuestDefinition quest, string id) =>
        quest.Groups.FirstOrDefault(g => string.Equals(g.GroupId, id, StringComparison.Ordinal));

    private static bool Optional(QuestDefinition quest, string member) =>
        Group(quest, member) is { } group ? group.Optional
            : quest.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, member, StringComparison.Ordinal))?.Optional ?? false;

    /// <summary>Whether a step, or a group, is done: an any_of group once enough of its members are, any other once all it needs are.</summary>
    private static bool MemberDone(QuestDefinition quest, QuestInstanceRecord instance, string member)
    {
        if (Group(quest, member) is not { } group) return Done(instance, member);
        return string.Equals(group.Mode, "any_of", StringComparison.Ordinal)
            ? group.Members.Count(m => MemberDone(quest, instance, m)) >= group.Required
            : group.Members.All(m => Optional(quest, m) || MemberDone(quest, instance, m));
    }

    /// <summary>When a step or a group was done; null while it is not.</summary>
    private static long? MemberDoneAt(QuestDefinition quest, QuestInstanceRecord instance, string member)
    {
        if (Group(quest, member) is not { } group) return DoneAt(instance, member);
        if (!MemberDone(quest, instance, member)) return null;
        var times = group.Members.Select(m => MemberDoneAt(quest, instance, m)).OfType<long>().OrderBy(t => t).ToList();
        // An any_of group was done when its last needed member was; any other with its last member.
        if (string.Equals(group.Mode, "any_of", StringComparison.Ordinal))
            return group.Required == 0 || times.Count == 0 ? null : times[Math.Min(group.Required, times.Count) - 1];
        return times.Count == 0 ? null : times[^1];
    }

    private static bool Done(QuestInstanceRecord instance, string objectiveId) => DoneAt(instance, objectiveId) is not null;

    private static long? DoneAt(QuestInstanceRecord instance, string objectiveId) =>
        instance.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal))?.CompletedMs;
}
