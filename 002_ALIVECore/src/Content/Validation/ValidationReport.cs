using System;
using System.Collections.Generic;
using System.Linq;

namespace ALIVE.Core.Content.Validation
{
    /// <summary>
    /// Everything one folder of content taught the server.
    ///
    /// There is no way to say "first error only": that is exactly how a modder spends a
    /// day fixing one problem per reload. A report carries the WHOLE list.
    ///
    /// Diagnostics are kept in the order they were found and never re-sorted here. The
    /// caller decides presentation.
    /// </summary>
    public sealed class ValidationReport
    {
        private readonly List<Diagnostic> _diagnostics = new List<Diagnostic>();

        /// <summary>
        /// The live list behind a read-only interface: diagnostics added later appear in it.
        /// </summary>
        public IReadOnlyList<Diagnostic> Diagnostics { get { return _diagnostics; } }

        /// <summary>
        /// Each count scans the whole list on every read, and Verdict may read two of them.
        /// </summary>
        public int ErrorCount { get { return _diagnostics.Count(d => d.Severity == Severity.Error); } }
        public int WarningCount { get { return _diagnostics.Count(d => d.Severity == Severity.Warning); } }
        public int InfoCount { get { return _diagnostics.Count(d => d.Severity == Severity.Info); } }

        /// <summary>
        /// Errors outrank warnings; a report with only info diagnostics is clean.
        /// </summary>
        public ValidationVerdict Verdict
        {
            get
            {
                return ErrorCount > 0 ? ValidationVerdict.Errors
                    : WarningCount > 0 ? ValidationVerdict.Warnings
                    : ValidationVerdict.Clean;
            }
        }

        public void Add(Diagnostic diagnostic)
        {
            // A null is refused before it is stored, so the counts and ToString can dereference
            // every entry.
            _diagnostics.Add(diagnostic
                ?? throw new ArgumentNullException(nameof(diagnostic)));
        }

        /// <summary>
        /// Diagnostics whose rule is <paramref name="code"/>, in the order they were
        /// found. This is what tests assert against: a code survives a rewording
        /// of the title.
        /// </summary>
        public IReadOnlyList<Diagnostic> WithCode(string code)
        {
            // Ordinal, so the code must match exactly, case included. ToList returns a snapshot
            // that later Adds do not change.
            return _diagnostics
                .Where(d => string.Equals(d.Code, code, StringComparison.Ordinal))
                .ToList();
        }

        /// <summary>
        /// Every diagnostic, in the order they were found, separated by a blank line.
        /// </summary>
        public override string ToString()
        {
            return string.Join(
                "\n\n",
                _diagnostics.Select(d => d.ToString()));
        }
    }
}
