using System;
using ALIVE.Core.Abstractions;

namespace ALIVE.Core.Diagnostics
{
    /// <summary>
    /// Wraps an <see cref="IAliveLog"/>, passing every line through to it unchanged and writing
    /// a copy to the debug file: info lines under the area the line names ("ALIVE &lt;area&gt;:"),
    /// warnings and failures always. No call site had to be re-worded: the whole rule lives
    /// here, chosen by each line's own prefix.
    /// </summary>
    public sealed class DebugMirrorLog : IAliveLog
    {
        private readonly IAliveLog _inner;
        private readonly DebugLog _debug;

        public DebugMirrorLog(IAliveLog inner, DebugLog debug)
        {
            _inner = inner ?? throw new ArgumentNullException("inner");
            _debug = debug ?? throw new ArgumentNullException("debug");
        }

        public void Info(string message)
        {
            // The inner log gets every line first, whether or not the debug log is on.
            _inner.Info(message);
            // Checked here so the line is neither classified nor concatenated while off; Write
            // checks the area again.
            if (_debug.IsOn) _debug.Write(DebugAreas.OfLogLine(message), "log: " + message);
        }

        public void Warning(string message)
        {
            _inner.Warning(message);
            // Warnings go under All, so they are written whenever any area is on.
            if (_debug.IsOn) _debug.Write(DebugArea.All, "WARNING: " + message);
        }

        public void Failure(string message, Exception exception = null)
        {
            _inner.Failure(message, exception);
            // The exception text follows on its own lines, which Line indents as continuations.
            if (_debug.IsOn) _debug.Write(DebugArea.All, "FAILURE: " + message + (exception == null ? string.Empty : "\n" + exception));
        }
    }
}
