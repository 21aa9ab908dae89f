/*
 * Adapts a BepInEx ManualLogSource to IAliveLog, sending info, warnings and failures to the
 * matching BepInEx log levels.
 */
using System;
using ALIVE.Core.Abstractions;
using BepInEx.Logging;

namespace ALIVE.Client;

/// <summary>The client's log stream: everything rides BepInEx.</summary>
internal sealed class ClientLog : IAliveLog
{
    private readonly ManualLogSource _source;

    internal ClientLog(ManualLogSource source) { _source = source; }

    public void Info(string message) => _source.LogInfo(message);
    public void Warning(string message) => _source.LogWarning(message);
    /// <summary>
    /// An exception's text is appended after " :: " in the same error entry; with none, only the
    /// message is logged.
    /// </summary>
    public void Failure(string message, Exception? exception = null) => _source.LogError(exception is null ? message : message + " :: " + exception);
}
