/*
 * Loads content packs from disk, runs them through the pack loader and records the outcome. Reload
 * increments the generation and reads the packs and their hash. It then loads them against
 * whatever Game holds at that moment. Next it logs a summary, failed pack folders and a capped
 * number of warning- and error-level diagnostics. After that it writes the full report file and
 * records a load entry in the store. Only then does it publish the result through Current.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Packs;
using ALIVE.Core.Content.Validation;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Storage;
using ALIVE.Server;
using ALIVE.Server.Platform;
using Newtonsoft.Json;

namespace ALIVE.Server.Content
{
    public sealed class ContentService
    {
        public const int MaxLoggedDiagnostics = 25;

        private readonly AlivePaths _paths;
        private readonly IAliveStore _store;
        private readonly IAliveLog _log;
        private readonly IClock _clock;
        /// <summary>
        /// Increments at the start of each Reload, whether or not that reload completes.
        /// </summary>
        private long _generation;

        /// <summary>
        /// Set before loading, so it can reflect a newer disk read than Current if a later step
        /// throws.
        /// </summary>
        public string ContentHash { get; private set; } = string.Empty;

        public ContentService(AlivePaths paths, IAliveStore store, IAliveLog log, IClock clock)
        {
            _paths = paths ?? throw new ArgumentNullException(nameof(paths));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        public PackLoadResult Current { get; private set; }

        /// <summary>The game's prefab catalog, passed to the pack loader.</summary>
        public IGamePrefabs Game { get; set; }

        public long Generation { get { return Interlocked.Read(ref _generation); } }

        public PackLoadResult Reload()
        {
            // Incremented first, so the generation moves even when the rest of the reload fails.
            Interlocked.Increment(ref _generation);
            var packs = DiskPacks.Read(_paths.Content, _log, out var contentHash);
            ContentHash = contentHash;
            var result = PackLoader.Load(packs, Game);

            var report = result.Report;
            // With two packs this reads like "core 1.2, extras 0.3". With none it reads "none".
            var summary = result.Packs.Count == 0
                ? "none"
                : string.Join(", ", result.Packs.Select(p => p.Id + " " + p.Version));
            _log.Info(string.Format(CultureInfo.InvariantCulture,
                "ALIVE content: {0} pack(s) loaded ({1}); {2} definition(s) published, {3} held back; {4} error(s), {5} warning(s).",
                result.Packs.Count, summary, result.Published.Count, result.Quarantined.Count,
                report.ErrorCount, report.WarningCount));

            foreach (var failed in result.FailedPacks)
            {
                _log.Warning("ALIVE content: the pack in folder '" + failed + "' could not load. See the validation report.");
            }

            // The log gets the first few lines; the full report is the file.
            foreach (var diagnostic in report.Diagnostics.Where(d => d.Severity != Severity.Info).OrderBy(d => d.Severity).Take(MaxLoggedDiagnostics))
            {
                // Multi-line diagnostic text is folded into one log line, with " | " in place of
                // each newline.
                var line = diagnostic.ToString().Replace("\n", " | ", StringComparison.Ordinal);
                // Errors go out at warning level and every other logged severity at info level.
                if (diagnostic.Severity == Severity.Error) _log.Warning(line); else _log.Info(line);
            }
            // The report pointer is logged only when diagnostics exist, but the report file is
            // written either way.
            if (report.Diagnostics.Count > 0)
            {
                _log.Info("ALIVE content: full validation report written to " + _paths.ValidationReport);
            }

            WriteReport(result);

            _store.RecordContentLoad(new ContentLoadRecord(
                _clock.UtcNow,
                result.Packs.Select(p => p.Id + "@" + p.Version).ToList(),
                result.FailedPacks.ToList(),
                result.Published.Count,
                result.Quarantined.Count,
                report.ErrorCount,
                report.WarningCount,
                contentHash));

            // Assigned last, so an exception in logging, report writing or the store leaves the
            // previous result in place.
            Current = result;
            return result;
        }

        private void WriteReport(PackLoadResult result)
        {
            var sb = new StringBuilder();
            // The header carries the UTC load time in the "u" format, followed by the count line.
            // Each diagnostic is then separated by a blank line.
            sb.Append("ALIVE content validation - ").Append(_clock.UtcNow.ToString("u", CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                "{0} error(s), {1} warning(s), {2} note(s). {3} published, {4} held back.\n\n",
                result.Report.ErrorCount, result.Report.WarningCount, result.Report.InfoCount,
                result.Published.Count, result.Quarantined.Count));

            // A run-to-run diff of this report is only useful if the order is a function of the content alone.
            foreach (var diagnostic in result.Report.Diagnostics
                .OrderBy(d => d.Severity)
                .ThenBy(d => d.Pack, StringComparer.Ordinal)
                .ThenBy(d => d.File, StringComparer.Ordinal))
            {
                sb.Append(diagnostic).Append("\n\n");
            }

            // Write to a temp file, then replace the report. Between Delete and Move the report
            // briefly does not exist.
            var temp = _paths.ValidationReport + ".tmp";
            File.WriteAllText(temp, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            if (File.Exists(_paths.ValidationReport)) File.Delete(_paths.ValidationReport);
            File.Move(temp, _paths.ValidationReport);
        }
    }
}
