using ALIVE.Core.Content.Quests;
using ALIVE.Core.Storage;

namespace ALIVE.Server.Quests;

/// <summary>
/// The definition a job is shown and run to, which for an open job is the off-pack one it was
/// rolled into. Everything that is about one taken job - its steps, its rewards, the text of a
/// reminder - comes from here, and every place that fires those rewards has to ask for them the
/// same way. A roulette place is only a place to be handed out; the job wears the name of what
/// was rolled, like any other.
/// </summary>
internal static class JobViews
{
    internal static QuestDefinition? ForJob(this QuestDefinition? quest, QuestInstanceRecord? instance)
    {
        // The rolled view is used only when the quest has a roll and the instance rolled
        // something. Otherwise the quest comes back as given, including null.
        return quest?.Roll != null && instance?.Job != null && instance.Job.Rolled.Length > 0
            ? JobRolls.View(quest, instance.Job.Rolled)
            : quest;
    }
}
