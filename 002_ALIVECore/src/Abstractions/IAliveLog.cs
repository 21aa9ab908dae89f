namespace ALIVE.Core.Abstractions;

/// <summary>Where the mod's log lines go: the host's log, or a mirror of it.</summary>
public interface IAliveLog
{
    void Info(string message);

    void Warning(string message);

    void Failure(string message, Exception? exception = null);
}
