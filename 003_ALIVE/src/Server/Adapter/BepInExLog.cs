/*
 * Passes the core's log messages to a BepInEx log source, with info, warning and failure each
 * going to the matching BepInEx level.
 */
using System;
using ALIVE.Core.Abstractions;
using BepInEx.Logging;

namespace ALIVE.Server.Adapter
{
    /// <summary>What the core wrote, into the one log a Valheim player reads.</summary>
    internal sealed class BepInExLog : IAliveLog
    {
        private readonly ManualLogSource _source;

        internal BepInExLog(ManualLogSource source)
        {
            _source = source;
        }

        public void Info(string message)
            => _source.LogInfo(message);

        public void Warning(string message)
            => _source.LogWarning(message);

        /// <summary>
        /// When an exception is given, its text is joined to the message with " :: "; otherwise the
        /// message is logged as it is.
        /// </summary>
        public void Failure(string message, Exception? exception = null)
            => _source.LogError(exception == null ? message : message + " :: " + exception);
    }
}
