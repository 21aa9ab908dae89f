namespace ALIVE.Server.World
{
    public sealed partial class CreatureService
    {
        /// <summary>
        /// Whether <paramref name="who"/> still has <paramref name="questId"/> open, so the creatures
        /// made for it may stay. Nobody, or no such quest, is not running.
        /// </summary>
        bool QuestRunning(string who, string questId)
        {
            if (string.IsNullOrEmpty(who) || string.IsNullOrEmpty(questId))
            {
                return false;
            }

            return _store.OpenQuestInstance(who, questId) != null;
        }
    }
}
