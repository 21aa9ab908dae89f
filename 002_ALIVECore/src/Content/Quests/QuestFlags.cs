using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Effects;
using ALIVE.Core.Content.Ids;

namespace ALIVE.Core.Content.Quests;

/// <summary>
/// Which flags a quest's data references. The set is derived from the quest
/// itself (<see cref="QuestDefinition"/>).
/// </summary>
public static class QuestFlags
{
    /// <summary>
    /// The quest's flags in first-reference order: the gate and failure
    /// conditions (when <paramref name="fromTheStart"/> is set), then every
    /// objective's conditions, arguments and completion effects.
    /// </summary>
    /// <param name="fromTheStart">
    /// Whether the prerequisites and the failure conditions are included.
    /// </param>
    public static IReadOnlyList<AliveId> Of(QuestDefinition quest, bool fromTheStart)
    {
        if (quest is null)
        {
            throw new ArgumentNullException(nameof(quest));
        }

        // A list rather than a set keeps first-reference order. Contains makes each add linear in
        // the flags found so far.
        var found = new List<AliveId>();

        if (fromTheStart)
        {
            Add(found, quest.Prerequisites);
            if (quest.Failure is not null)
            {
                foreach (var condition in quest.Failure.On)
                {
                    Add(found, condition);
                }
            }
        }

        foreach (var objective in quest.Objectives)
        {
            // A null condition is skipped by the Condition overload, and so is a null
            // Prerequisites.
            Add(found, objective.Conditions);
            foreach (var argument in objective.Args.Values)
            {
                Add(found, argument);
            }

            foreach (var effect in objective.OnComplete)
            {
                Add(found, effect);
            }
        }

        return found;
    }

    private static void Add(List<AliveId> found, Condition? condition)
    {
        if (condition is null)
        {
            return;
        }

        foreach (var reference in condition.References())
        {
            // The cast picks the object overload, which keeps only flag ids.
            Add(found, (object)reference.Value);
        }
    }

    private static void Add(List<AliveId> found, Effect effect)
    {
        foreach (var argument in effect.Args.Values)
        {
            Add(found, argument);
        }
    }

    private static void Add(List<AliveId> found, object? value)
    {
        // Any other value, an id of another kind, or a repeat is dropped.
        if (value is AliveId id
            && id.Kind == AliveIdKind.Flag
            && !found.Contains(id))
        {
            found.Add(id);
        }
    }
}
