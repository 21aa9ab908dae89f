namespace ALIVE.Server.Runtime;

/// <summary>The quest steps that an authored effect can take.</summary>
public interface IQuestEffects
{
    void Give(string platformId, string questId, bool active, string correlation);

    void Complete(string platformId, string questId, string correlation);

    void Fail(string platformId, string questId, string correlation);

    void Advance(string platformId, string questId, string objectiveId, long delta, string correlation);
}
