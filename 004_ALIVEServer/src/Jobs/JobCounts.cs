using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Dialogue;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.Quests;
using ALIVE.Server.World;

namespace ALIVE.Server.Jobs
{
    /// <summary>
    /// What the boards remember.
    /// <para>
    /// A board counts a job when its <b>hand-in</b> is claimed, and the count is stored per player
    /// on the board the job came from.
    /// </para>
    /// <para>
    /// A counted job steps what asks for it: a board's jobs progress the active jobs that ask for
    /// that board, and a place's jobs progress the active jobs that ask for jobs done in that place.
    /// The step runs through <see cref="QuestEngine.Progress"/>.
    /// </para>
    /// </summary>
    public sealed class JobCounts
    {
        /// <summary>The states of a job that still runs.</summary>
        private static readonly QuestState[] Running =
        {
            QuestState.Active,
        };

        /// <summary>
        /// Only the store's job counts and the quest instance search are used here; quest state
        /// changes go through _quests.
        /// </summary>
        private readonly IAliveStore _store;
        private readonly QuestEngine _quests;
        private readonly QuestCatalog _catalog;
        private readonly PlaceService _places;
        private readonly IAliveLog _log;
        private readonly Func<long> _clock;

        public JobCounts(
            IAliveStore store,
            QuestEngine quests,
            ContentService content,
            PlaceService places,
            IAliveLog log,
            Func<long>? clock = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _quests = quests ?? throw new ArgumentNullException(nameof(quests));
            // The catalog is built once, so the step phrases use the definitions the content
            // service gives it at construction.
            _catalog = new QuestCatalog(content ?? throw new ArgumentNullException(nameof(content)));
            _places = places ?? throw new ArgumentNullException(nameof(places));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            // The clock gives the hand-in time as Unix milliseconds in UTC unless a test clock is
            // passed in.
            _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        /// <summary>
        /// Resolves the board a hand-in came from by its placed id.
        /// <para>
        /// Left unset, the board is looked up among the current placed objects.
        /// </para>
        /// </summary>
        public Func<long, ObjectRecord?>? Board { get; set; }

        /// <summary>
        /// Every board the service knows about, so a villager's noticeboard is counted the same way
        /// a placed board is.
        /// </summary>
        public Func<IReadOnlyList<ObjectRecord>>? Boards { get; set; }

        /// <summary>
        /// Sends a message to a player by platform id.
        /// </summary>
        public Func<string, IWireMessage, int>? Push { get; set; }

        /// <summary>
        /// Counts a <b>hand-in</b> and steps the jobs that asked for it. Safe to call on every
        /// claim: it ignores an instance that is not a job.
        /// </summary>
        public void Handed(QuestInstanceRecord instance)
        {
            // A null instance or one with no job is ignored, so every claim can be passed in.
            if (instance?.Job is null)
            {
                return;
            }

            // Failures of these three kinds are logged and not thrown back to the caller. Any
            // other exception still propagates.
            try
            {
                var board = BoardOf(instance.Job.PlacedId);
                // A hand-in from an unknown board, or from a board with an empty key, is neither
                // counted nor stepped.
                if (board is null || board.Key.Length == 0)
                {
                    return;
                }

                // The count is stored before any job is stepped. If storing throws, no job
                // advances.
                _store.AddJobDone(instance.PlatformId, board.Key, _clock());
                Step(instance, board);
            }
            catch (Exception ex) when (
                ex is InvalidOperationException or ArgumentException or DbException)
            {
                _log.Failure(
                    "ALIVE jobs: could not count the job " + instance.QuestId + " handed in by "
                    + instance.PlatformId + ".", ex);
            }
        }

        /// <summary>Jobs this player has put in on one board.</summary>
        public int Count(string platformId, string boardKey)
        {
            // Empty ids return 0 without reaching the store.
            if (string.IsNullOrEmpty(platformId) || string.IsNullOrEmpty(boardKey))
            {
                return 0;
            }

            return _store.JobsDone(platformId, boardKey);
        }

        /// <summary>
        /// The jobs a player has done on the boards that stand <b>in this place</b>.
        /// <para>
        /// Whether a board stands in the place is read fresh each time. A board counted twice is
        /// counted once.
        /// </para>
        /// </summary>
        public int CountInPlace(string platformId, string placeKey)
        {
            if (string.IsNullOrEmpty(platformId) || string.IsNullOrEmpty(placeKey))
            {
                return 0;
            }

            // The sum is kept in a long and clamped to int.MaxValue at the end. For example, two
            // boards at int.MaxValue each return int.MaxValue instead of overflowing.
            long n = 0;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var board in AllBoards())
            {
                // An unknown answer from Inside (null) counts as outside. The key is added to the
                // set last, so a record outside the place does not block a later record with the
                // same key that stands inside.
                if (board.Key.Length == 0
                    || _places.Inside(placeKey, board.X, board.Y, board.Z) != true
                    || !seen.Add(board.Key))
                {
                    continue;
                }

                n += _store.JobsDone(platformId, board.Key);
            }

            return (int)Math.Min(int.MaxValue, n);
        }

        /// <summary>Whether a reference names a board this service knows.</summary>
        public bool HasBoard(string? boardKey)
        {
            return ByKey(boardKey) is not null;
        }

        /// <summary>
        /// What an objective asks for, as a plain phrase, or empty when the objective is not a
        /// board's or its board or place is unknown.
        /// </summary>
        public string StepWords(Objective? objective)
        {
            if (objective is null || !string.Equals(objective.Type, "complete_jobs", StringComparison.Ordinal))
            {
                return string.Empty;
            }

            // A count below 1 reads as 1. For example, 0 gives "1 job" and 3 gives "3 jobs".
            var needed = Math.Max(1, objective.Count);
            var howMany = needed == 1 ? "1 job" : needed.ToString(CultureInfo.InvariantCulture) + " jobs";

            // When an objective names both a board and a place, the board is used, as in Asks.
            if (objective.JobsAtBoard is { } boardId)
            {
                var board = ByKey(boardId.ToString())?.Label;
                if (string.IsNullOrEmpty(board))
                {
                    return string.Empty;
                }

                // Only labels that already end in " board" get "the". For example, "Mill board"
                // gives "Complete 2 jobs from the Mill board".
                var thatBoard = board.EndsWith(" board", StringComparison.OrdinalIgnoreCase) ? "the " : string.Empty;
                return "Complete " + howMany + " from " + thatBoard + board;
            }

            if (objective.JobsAtPlace is { } placeId)
            {
                var place = _places.Place(placeId.ToString())?.Name;
                return string.IsNullOrEmpty(place) ? string.Empty : "Complete " + howMany + " in " + place;
            }

            return string.Empty;
        }

        private void Step(QuestInstanceRecord handed, ObjectRecord board)
        {
            // Every progress step from one hand-in shares this correlation id.
            var correlationId = Guid.NewGuid().ToString("D");
            // Only this player's active instances are searched, at most 200. Any beyond that are
            // not stepped.
            var running = _store.SearchQuestInstances(new QuestInstanceQuery
            {
                PlatformId = handed.PlatformId,
                States = Running,
                Limit = 200,
            });

            foreach (var active in running)
            {
                // The handed-in job is not stepped by its own hand-in.
                if (active.InstanceId == handed.InstanceId)
                {
                    continue;
                }

                // The definition as this job instance sees it.
                var definition = JobViews.ForJob(_catalog.Find(active.QuestId), active);
                if (definition is null)
                {
                    continue;
                }

                // The instance is replaced after each step, so later objectives work on the
                // updated record.
                var instance = active;
                foreach (var objective in definition.Objectives)
                {
                    if (!string.Equals(objective.Type, "complete_jobs", StringComparison.Ordinal)
                        || !Asks(objective, board)
                        || !_quests.Counts(instance, objective.ObjectiveId))
                    {
                        continue;
                    }

                    // Each matching objective steps by exactly one per hand-in. A job with two
                    // matching objectives gets both.
                    var result = _quests.Progress(
                        instance.InstanceId,
                        objective.ObjectiveId,
                        1,
                        definition.TurnInNpc.HasValue,
                        correlationId);
                    // A failed step is skipped silently, and no message is sent for it.
                    if (!result.Ok || result.Instance is null)
                    {
                        continue;
                    }

                    instance = result.Instance;
                    Say(instance, objective);

                    // Stop stepping a job that no longer runs.
                    if (instance.State != QuestState.Active)
                    {
                        break;
                    }
                }
            }
        }

        private bool Asks(Objective objective, ObjectRecord board)
        {
            // Board keys are compared ordinally. A board reference wins over a place reference.
            if (objective.JobsAtBoard is { } boardId)
            {
                return string.Equals(boardId.ToString(), board.Key, StringComparison.Ordinal);
            }

            if (objective.JobsAtPlace is { } placeId)
            {
                // Here too, an unknown answer from Inside counts as no.
                return _places.Inside(placeId.ToString(), board.X, board.Y, board.Z) == true;
            }

            return false;
        }

        private void Say(QuestInstanceRecord instance, Objective objective)
        {
            // Push is read once, so a change to the property between the check and the call cannot
            // drop the message.
            var push = Push;
            var progress = System.Linq.Enumerable.FirstOrDefault(
                instance.Objectives,
                o => string.Equals(o.ObjectiveId, objective.ObjectiveId, StringComparison.Ordinal));
            if (push is null || progress is null)
            {
                return;
            }

            var where = objective.JobsAtPlace is { } placeId
                ? _places.Place(placeId.ToString())?.Name ?? string.Empty
                : objective.JobsAtBoard is { } boardId
                    ? ByKey(boardId.ToString())?.Label ?? string.Empty
                    : string.Empty;
            // The " board" ending is removed only if something is left. "Mill board" becomes
            // "Mill", while a label that is just " board" is kept.
            if (where.EndsWith(" board", StringComparison.OrdinalIgnoreCase) && where.Length > " board".Length)
            {
                where = where[..^" board".Length];
            }

            // For example: "Job done for Mill: 2 of 5". Without a known name: "Job done: 2 of 5".
            var line = "Job done" + (where.Length > 0 ? " for " + where : string.Empty) + ": "
                       + progress.Current.ToString(CultureInfo.InvariantCulture) + " of "
                       + progress.Required.ToString(CultureInfo.InvariantCulture);

            // A failed send is only a warning. The count and the progress are already stored.
            try
            {
                // A banner at the top left rather than a line in the log.
                push(
                    instance.PlatformId,
                    new Notice
                    {
                        Severity = 0,
                        MessageKey = "alive.say",
                        Params = new[] { WireText.Clip(line, 512), "top_left" },
                    });
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.IO.IOException)
            {
                _log.Warning(
                    "ALIVE jobs: could not tell " + instance.PlatformId
                    + " that a job was counted: " + ex.Message);
            }
        }

        private ObjectRecord? BoardOf(long placedId)
        {
            // A set resolver is final. When it returns null, the placed objects are not searched.
            var byCopy = Board;
            if (byCopy is not null)
            {
                return byCopy(placedId);
            }

            // The fallback takes the first placed object with this id and accepts it only if it is
            // a board.
            var copy = System.Linq.Enumerable.FirstOrDefault(_places.PieceObjects, o => o.Id == placedId);
            return copy is null || !_places.IsBoard(copy) ? null : copy;
        }

        private IReadOnlyList<ObjectRecord> AllBoards()
        {
            // A list from Boards is used as given, even when empty, with no board or removal
            // check.
            var boards = Boards?.Invoke();
            if (boards is not null)
            {
                return boards;
            }

            // The fallback skips removed objects and anything that is not a board.
            var placed = new List<ObjectRecord>();
            foreach (var o in _places.PieceObjects)
            {
                if (!o.Gone && _places.IsBoard(o))
                {
                    placed.Add(o);
                }
            }

            return placed;
        }

        /// <summary>
        /// A board named by its stable reference: a villager's noticeboard among all known boards,
        /// anything else by the placed object's own reference.
        /// </summary>
        private ObjectRecord? ByKey(string? boardKey)
        {
            if (string.IsNullOrEmpty(boardKey))
            {
                return null;
            }

            // Villager noticeboards are found only among all boards. Other keys go through the
            // place service and must still be boards.
            if (boardKey.StartsWith("alive:board/villager_", StringComparison.Ordinal))
            {
                return System.Linq.Enumerable.FirstOrDefault(
                    AllBoards(),
                    b => string.Equals(b.Key, boardKey, StringComparison.Ordinal));
            }

            var found = _places.BoardByKey(boardKey);
            return found is null || !_places.IsBoard(found) ? null : found;
        }

        /// <summary>A warning for every job reference that names a board or a place this world lacks.</summary>
        public IEnumerable<string> WorldLines(LoadedDefinition? loaded)
        {
            if (loaded is null)
            {
                yield break;
            }

            // Warnings are produced lazily, one per reference that does not resolve.
            foreach (var referenced in PackLoader.JobsNamed(loaded))
            {
                // A reference that does not parse, or is neither a board nor a place, always
                // warns.
                if (AliveId.TryParse(referenced, out var id, out _)
                    && (id.Kind == AliveIdKind.Board
                        ? HasBoard(referenced)
                        : id.Kind == AliveIdKind.Place && _places.Place(referenced) is not null))
                {
                    continue;
                }

                var kind = loaded.Definition switch
                {
                    QuestDefinition => "quest",
                    DialogueTree => "conversation",
                    NpcDefinition => "NPC",
                    _ => "content",
                };
                // The display name is used when it is set, otherwise the id.
                var what = loaded.Definition.Envelope.DisplayName.Length > 0
                    ? loaded.Definition.Envelope.DisplayName
                    : loaded.Id.ToString();

                yield return "Warning: The " + kind + " '" + what + "' asks for jobs at '" + referenced
                             + "', which this world does not have.";
            }
        }
    }
}
