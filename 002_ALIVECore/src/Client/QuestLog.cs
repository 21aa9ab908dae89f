using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;

namespace ALIVE.Core.Client
{
    /// <summary>
    /// The player's journal: the tasks they've been given (Gatherers 0.61.0-alpha.113).
    /// They live on the relay, so a character keeps them across servers; the
    /// relay pushes every state change, and this owns the player's copy plus the small queue of
    /// "quest updated" notices the HUD shows. *Pure and decision-free* — it keeps data and
    /// notices, nothing else; the journal window, the tracker and the sound are renderings.
    /// </summary>
    public sealed class QuestLog
    {
        /// <summary>A notice's on-screen life, in milliseconds.</summary>
        public const long NoticeMs = 4_000;
        /// <summary>
        /// When a new notice would exceed this, the oldest is dropped.
        /// </summary>
        public const int MaxNotices = 3;

        /// <summary>Two changes to the same quest that landed this close together talk as one.</summary>
        public const long ProgressCoalesceMs = 1_200;

        /// <summary>How long a give-up may wait for an answer before the journal stops waiting.</summary>
        public const long GiveUpTimeoutMs = 10_000;

        /// <summary>
        /// Returns the request id, or 0 when nothing was sent.
        /// </summary>
        private readonly Func<IWireMessage, bool, uint> _send;

        private readonly List<QuestView> _quests = new List<QuestView>();
        /// <summary>
        /// Oldest first. New notices are appended at the end.
        /// </summary>
        private readonly List<QuestNotice> _notices = new List<QuestNotice>();
        private ulong _handingIn;
        private string _handingInTitle = string.Empty;

        public QuestLog(Func<IWireMessage, bool, uint> send)
        {
            // A null sender is rejected up front, so every later send can assume one.
            _send = send ?? throw new ArgumentNullException(nameof(send));
        }

        /// <summary>The player's quests, newest first.</summary>
        public IReadOnlyList<QuestView> Quests { get => _quests; }

        /// <summary>What's still being worked on, earliest accepted first — what the tracker lists.</summary>
        public IReadOnlyList<QuestView> Tracked => _quests.Where(q => q.Tracked && IsOpen(q)).OrderBy(q => q.AcceptedUnixMs).ToList();

        /// <summary>What the journal lists: everything not given up, open quests first, then the most recent.</summary>
        public IReadOnlyList<QuestView> Journal => _quests.Where(q => !IsGone(q)).OrderBy(q => IsOpen(q) ? 0 : 1)
            .ThenByDescending(q => Math.Max(q.FinishedUnixMs, q.AcceptedUnixMs)).ToList();

        /// <summary>The journal's jobs, or everything that isn't a job.</summary>
        public IReadOnlyList<QuestView> JournalOf(bool jobs) => Journal.Where(q => IsJob(q) == jobs).ToList();

        /// <summary>Delivery jobs: a giver starting with this prefix is a job, and everything after it
        /// is the board's name.</summary>
        public const string JobGiver = "Job · ";

        /// <summary>Whether the quest is a delivery job, told by its giver's <see cref="JobGiver"/> prefix.</summary>
        public static bool IsJob(QuestView? quest) => quest is not null &&
            quest.Giver.StartsWith(JobGiver, StringComparison.Ordinal);

        /// <summary>
        /// The board behind a job's giver text — for the one fact the player wants: WHICH board.
        /// Empty when the quest is not a job.
        /// </summary>
        public static string BoardOf(QuestView? quest)
            => IsJob(quest) ? quest!.Giver.Substring(JobGiver.Length) : string.Empty;

        /// <summary>The corner notices, oldest first.</summary>
        public IReadOnlyList<QuestNotice> Notices { get => _notices; }

        /// <summary>The notice that just landed and still wants a sound (milestones), or null.</summary>
        public QuestNotice? SoundToPlay { get; private set; }

        /// <summary>Whether the relay has told us this session what we've been given yet.</summary>
        public bool Loaded { get; private set; }

        public static bool IsOpen(QuestView? quest) => quest is not null && QuestStates.IsOpen((QuestState)quest.State);

        /// <summary>Given up: left out of the journal.</summary>
        public static bool IsGone(QuestView? quest) => quest is not null && quest.State == (byte)QuestState.Abandoned;

        /// <summary>
        /// Null gives false, because a null byte never equals the state.
        /// </summary>
        public static bool IsReady(QuestView? quest) => quest?.State == (byte)QuestState.ReadyToTurnIn;

        /// <summary>"Return to Mirashay Herald for your reward." — or a plain line when there is no one named to return to.</summary>
        public static string HandInLine(QuestView? quest)
        {
            if (quest is null)
            {
                return string.Empty;
            }
            // A named turn-in target is preferred over the giver.
            var giver = quest.TurnIn.Length > 0 ? quest.TurnIn : quest.Giver;
            if (quest.RemoteTurnIn)
            {
                return giver.Length > 0
                    ? "Hand it in from your journal, or return to " + giver + "."
                    : "Hand it in from your journal.";
            }
            return giver.Length > 0
                ? "Return to " + giver + " for your reward."
                : "Hand it in for your reward.";
        }

        /// <summary>
        /// What the journal says the quest IS right now (Gatherers 0.61.0-alpha.120) — one word for
        /// the player, and the only place a quest that's finished, spent or put down is told apart
        /// from one he's still working on. Named here once, next to the state it draws.
        /// </summary>
        public static string StateWord(QuestView? quest) => quest?.State switch
        {
            (byte)QuestState.Offered => "Offered",
            (byte)QuestState.Active => "Active",
            (byte)QuestState.ReadyToTurnIn => "Ready to hand in",
            (byte)QuestState.Completed => "Finished",
            (byte)QuestState.Failed => "Failed",
            (byte)QuestState.Abandoned => "Given up",
            (byte)QuestState.Paused => "On hold",
            (byte)QuestState.Cooldown => "Finished",
            (byte)QuestState.Stale => "Changed",
            _ => string.Empty,
        };

        /// <summary>Ready, and the thing to hand in is somewhere you can already send it from.</summary>
        public static bool CanHandInFromHere(QuestView? quest)
            => quest is not null && quest.RemoteTurnIn && quest.State == (byte)QuestState.ReadyToTurnIn;

        /// <summary>
        /// Whether Give up is shown for jobs (Gatherers 0.61.0-alpha.141): set on the journal whose
        /// server runs delivery jobs.
        /// </summary>
        public bool CanGiveUpJobs { get; set; }

        /// <summary>A job, still open: what Give up is for.</summary>
        public bool CanGiveUp(QuestView? quest) => CanGiveUpJobs && quest is not null && IsJob(quest) && IsOpen(quest);

        /// <summary>A give-up sent: the relay's confirmation/error is still owed one.</summary>
        public bool GivingUp => _givingUp != 0;
        private ulong _givingUp;
        private string _givingUpTitle = string.Empty;
        /// <summary>
        /// WHEN the give-up was first seen waiting (Gatherers 0.61.0-alpha.142): the relay may say
        /// nothing when the job was already off every list, so the wait is not allowed to last forever.
        /// </summary>
        private long _givingUpAtMs = -1;

        /// <summary>Give up the job (Gatherers 0.61.0-alpha.141). True only when the request went up.</summary>
        public bool GiveUp(QuestView? quest)
        {
            if (!CanGiveUp(quest) || GivingUp)
            {
                return false;
            }
            // A request id of 0 means nothing went up. No pending state is set, so the caller may
            // try again.
            var requestId = _send(new JobGiveUpRequest { ObjectId = 0, InstanceId = quest!.InstanceId }, true);
            if (requestId == 0)
            {
                return false;
            }
            // An instance id of 0 is the "nothing pending" value for this field.
            _givingUp = quest.InstanceId;
            _givingUpTitle = quest.Title;
            // Reset so the next Tick starts the timeout clock afresh.
            _givingUpAtMs = -1;
            return true;
        }

        /// <summary>
        /// The relay refused one of our requests: a pending give-up or hand-in is named once
        /// instead of sitting waiting. True when it was ours to take.
        /// </summary>
        public bool HandleError(ErrorReply error, long nowMs)
        {
            if (error is null)
            {
                throw new ArgumentNullException(nameof(error));
            }
            // When a hand-in and a give-up are both pending, the error is taken as the hand-in's.
            if (GivingUp && !HandingIn)
            {
                var why = error.Detail.Length > 0 ? error.Detail : AdminClient.Explain(error.Code);
                _notices.Add(new QuestNotice("Not given up", _givingUpTitle, why, 2, nowMs));
                while (_notices.Count > MaxNotices)
                {
                    _notices.RemoveAt(0);
                }
                ForgetGiveUp();
                return true;
            }
            if (!HandingIn)
            {
                return false;
            }
            // These codes get their own wording here. Every other code falls back to
            // AdminClient.Explain.
            const ushort onlyInPerson = 4005, objectiveLeft = 5006, returnedAlready = 5011;
            var detail = error.Code switch
            {
                onlyInPerson => "This has to be handed in in person.",
                objectiveLeft => "There is still work to do.",
                returnedAlready => "That has already been handed in.",
                _ => AdminClient.Explain(error.Code),
            };
            _notices.Add(new QuestNotice("Not handed in", _handingInTitle, detail, 2, nowMs));
            while (_notices.Count > MaxNotices)
            {
                _notices.RemoveAt(0);
            }
            // The hand-in is cleared on refusal, so HandIn can be tried again at once.
            _handingIn = 0;
            _handingInTitle = string.Empty;
            return true;
        }

        /// <summary>
        /// A notice built from a relay conclusion (Gatherers 0.61.0-alpha.114) — the same corner the
        /// quest notices use; milestones are the only ones that want a sound, and the choice rides
        /// in rather than being guessed from the words.
        /// </summary>
        public void Tell(string kicker, string title, string detail, long nowMs, bool sound)
        {
            var notice = new QuestNotice(kicker ?? string.Empty, title ?? string.Empty, detail ?? string.Empty,
                sound ? (byte)4 : (byte)2, nowMs);
            _notices.Add(notice);
            while (_notices.Count > MaxNotices)
            {
                _notices.RemoveAt(0);
            }
            if (sound)
            {
                SoundToPlay = notice;
            }
        }

        /// <summary>A hand-in sent and not yet heard back.</summary>
        public bool HandingIn => _handingIn != 0;

        /// <summary>
        /// Hand in the quest that's waiting for it (Gatherers 0.61.0-alpha.127) — what
        /// "Hand In From Journal" asks the relay to do. True only when it could be sent; the relay
        /// still has the last word (somebody might already be handing it in themselves).
        /// </summary>
        public bool HandIn(QuestView? quest)
        {
            if (!CanHandInFromHere(quest) || HandingIn)
            {
                return false;
            }
            var requestId = _send(new QuestTurnInRequest { InstanceId = quest!.InstanceId }, true);
            if (requestId == 0)
            {
                return false;
            }
            // From here until a closing update, a refusal or Clear, HandIn refuses every other
            // quest.
            _handingIn = quest.InstanceId;
            _handingInTitle = quest.Title;
            return true;
        }

        /// <summary>
        /// Ask the relay for this player's quests: the open ones, plus the recently finished ones
        /// unless <paramref name="everything"/> is false.
        /// </summary>
        public void Refresh(bool everything = true)
            => _send(new QuestListRequest { Scope = everything ? QuestListRequest.ScopeAll : QuestListRequest.ScopeOpen }, false);

        /// <summary>
        /// Fold one server message into the journal (quest list, or one quest's change). Silent
        /// when the payload doesn't parse — mid-download frames happen.
        /// </summary>
        public void Handle(ushort type, ByteString payload, long nowMs)
        {
            switch (type)
            {
                case MessageTypes.QuestListResult:
                    // A payload that does not parse is dropped and the journal keeps its previous
                    // state.
                    if (WireMessage.TryParse(payload, QuestListResult.Read, out var list, out _, out _))
                    {
                        // A full list replaces the local copy in the relay's order and raises no
                        // notices or sounds. Pending hand-in and give-up state is left alone.
                        Replace(list);
                    }
                    break;
                case MessageTypes.QuestUpdated:
                    if (WireMessage.TryParse(payload, QuestUpdated.Read, out var update, out _, out _))
                    {
                        Apply(update, nowMs);
                    }
                    break;
            }
        }

        /// <summary>Time has passed on this device — retire notices that have been up long enough.</summary>
        public void Tick(long nowMs)
        {
            // Strictly greater than, so a notice shown exactly NoticeMs ago survives this tick and
            // goes on the next one.
            _notices.RemoveAll(n => nowMs - n.ShownAtMs > NoticeMs);
            // A job off every list draws no Quest Updated, so a give-up may never be answered;
            // the flag is not allowed to outlive the wait.
            if (!GivingUp)
            {
                return;
            }
            // The wait is timed from the first tick after the give-up went up, not from GiveUp
            // itself. The timeout can therefore run up to one tick interval late, and it never
            // fires if Tick is not called.
            if (_givingUpAtMs < 0)
            {
                _givingUpAtMs = nowMs;
            }
            else if (nowMs - _givingUpAtMs >= GiveUpTimeoutMs)
            {
                ForgetGiveUp();
            }
        }

        /// <summary>
        /// Drops everything, including pending hand-in and give-up requests. Loaded stays false
        /// until the next full list arrives.
        /// </summary>
        public void Clear()
        {
            _quests.Clear();
            _notices.Clear();
            SoundToPlay = null;
            Loaded = false;
            _handingIn = 0;
            _handingInTitle = string.Empty;
            ForgetGiveUp();
        }

        private void ForgetGiveUp()
        {
            _givingUp = 0;
            _givingUpTitle = string.Empty;
            _givingUpAtMs = -1;
        }

        /// <summary>
        /// Take the pending sound (a fanfare worth hearing on a phone) and clear it — called once
        /// per beat, the same shape as the player status's seal cue.
        /// </summary>
        public QuestNotice? TakeSound()
        {
            // Take-and-clear, so each cue plays once. A second milestone landing before this is
            // called overwrites the first, and only the newer one is heard.
            var sound = SoundToPlay;
            SoundToPlay = null;
            return sound;
        }

        private void Replace(QuestListResult list)
        {
            _quests.Clear();
            _quests.AddRange(list.Quests);
            Loaded = true;
        }

        private void Apply(QuestUpdated update, long nowMs)
        {
            var index = _quests.FindIndex(q => q.InstanceId == update.Quest.InstanceId);
            // Read before the overwrite below. Compose needs the old state to tell a fresh
            // transition from a repeat. It is null for a quest not seen before.
            var before = index >= 0 ? (QuestState?)_quests[index].State : null;
            if (index >= 0)
            {
                _quests[index] = update.Quest;
            }
            else
            {
                // Unknown quests go to the front, which keeps Quests newest first.
                _quests.Insert(0, update.Quest);
            }
            // A pending hand-in or give-up is released only once its quest leaves the open states.
            // A progress update on the same quest keeps the request waiting.
            if (update.Quest.InstanceId == _handingIn && !IsOpen(update.Quest))
            {
                _handingIn = 0;
                _handingInTitle = string.Empty;
            }
            if (update.Quest.InstanceId == _givingUp && !IsOpen(update.Quest))
            {
                ForgetGiveUp();
            }

            var notice = Compose(update, before, nowMs);
            if (notice is null)
            {
                return;
            }

            // Coalesce a run of progress ticks on the same quest into one line, the newest.
            if (!notice.Milestone)
            {
                // Matches on title, not instance id, so two quests with the same title share one
                // progress line. The replacing notice carries the new time, so ticks arriving
                // every second (0, 1000, 2000 ms) keep restarting the 1200 ms window and stay one
                // line.
                var last = _notices.FindLastIndex(n => !n.Milestone && n.Title == notice.Title);
                if (last >= 0 && nowMs - _notices[last].ShownAtMs < ProgressCoalesceMs)
                {
                    // Replaced in place, so the line keeps its slot in the oldest-first order.
                    // Progress notices are never milestones, so returning before the sound step
                    // loses nothing.
                    _notices[last] = notice;
                    return;
                }
            }

            _notices.Add(notice);
            while (_notices.Count > MaxNotices)
            {
                _notices.RemoveAt(0);
            }
            if (notice.Milestone)
            {
                SoundToPlay = notice;
            }
        }

        /// <summary>The corner line for a change, or null when none reads right.</summary>
        private static QuestNotice? Compose(QuestUpdated update, QuestState? before, long nowMs)
        {
            var quest = update.Quest;
            var state = (QuestState)quest.State;
            var progress = Step(update);

            // Met a step and thereby finished the thing — one line saying both, since both are true and they're the same news.
            if (state == QuestState.ReadyToTurnIn && before != QuestState.ReadyToTurnIn
                && update.Change != (byte)QuestChange.Removed)
            {
                // Checked before the change switch, so a step that also makes the quest ready
                // gives one "Quest complete" line, not an "Objective complete" as well. A removal
                // is excluded, and so is a quest that was already ready, so repeats stay quiet.
                return new QuestNotice("Quest complete", quest.Title, HandInLine(quest), 4, nowMs);
            }

            // Taken away while the player is still working it (admin cancel/remove) — said plainly;
            // "Quest given up" would credit/blame the player for something he didn't do.
            if (update.Change == (byte)QuestChange.Removed && state == QuestState.Abandoned
                && before is { } wasIn && QuestStates.IsOpen(wasIn))
            {
                // Only when the quest was open in our copy before. A removal of something we never
                // held, or held closed, falls through to the change switch.
                return new QuestNotice("Quest cancelled", quest.Title,
                    "An admin took it out of your journal.", 6, nowMs);
            }

            // A completion that follows ReadyToTurnIn reads as a hand-in. An abandon that carries
            // status text reads as returned, with the text as the reason. Unknown change kinds
            // give no notice.
            return update.Change switch
            {
                (byte)QuestChange.Accepted => new QuestNotice("Quest accepted", quest.Title, string.Empty, update.Change, nowMs),
                (byte)QuestChange.Updated => new QuestNotice(string.Empty, quest.Title, progress, update.Change, nowMs),
                (byte)QuestChange.StepComplete => new QuestNotice("Objective complete", quest.Title, progress, update.Change, nowMs),
                (byte)QuestChange.Completed => new QuestNotice(before == QuestState.ReadyToTurnIn ? "Quest handed in" : "Quest complete",
                    quest.Title, quest.Reward, update.Change, nowMs),
                (byte)QuestChange.Failed => new QuestNotice("Quest failed", quest.Title, quest.Status, update.Change, nowMs),
                (byte)QuestChange.Abandoned => quest.Status.Length > 0
                    ? new QuestNotice("Quest returned", quest.Title, quest.Status, update.Change, nowMs)
                    : new QuestNotice(IsJob(quest) ? "Job given up" : "Quest given up", quest.Title, string.Empty, update.Change, nowMs),
                (byte)QuestChange.Paused => new QuestNotice("Quest on hold", quest.Title, quest.Status, update.Change, nowMs),
                (byte)QuestChange.Resumed => new QuestNotice("Quest resumed", quest.Title,
                    TimeLeftLine(quest, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), update.Change, nowMs),
                _ => null,
            };
        }

        /// <summary>
        /// The journal's line for how long a quest has left (Gatherers 0.61.0-alpha.123): a deadline
        /// counts to its date, and a clock that is stopped is said so. Empty once there is nothing to say.
        /// </summary>
        public static string TimeLeftLine(QuestView? quest, long nowMs)
        {
            if (quest is null || !IsOpen(quest))
            {
                return string.Empty;
            }
            if (quest.DeadlineUnixMs > 0)
            {
                // A deadline wins over a stopped clock. Once it has passed, the line reads "Time
                // is up" rather than going empty.
                var left = (long)quest.DeadlineUnixMs - nowMs;
                return left > 0 ? "⏱ " + Span(left) + " left" : "⏱ Time is up";
            }
            if (quest.TimeLeftMs <= 0)
            {
                return string.Empty;
            }
            // Clamped so the cast to long cannot wrap to a negative span.
            return "⏱ " + Span((long)Math.Min(quest.TimeLeftMs, long.MaxValue)) + " left (the clock is stopped)";
        }

        /// <summary>"12m" / "3h 20m" / "2 days" — a countdown worth glancing at, not a timestamp.</summary>
        public static string Span(long ms)
        {
            // Rounds up to whole minutes, with a floor of 1. For example, 0 ms or 1 ms gives "1m",
            // and 60_001 ms gives "2m".
            var minutes = Math.Max(1, (ms + 59_999) / 60_000);
            if (minutes < 60)
            {
                return minutes.ToString(CultureInfo.InvariantCulture) + "m";
            }
            // Hours run up to 47. For example, 12_000_000 ms is 200 minutes, which gives "3h 20m".
            // A whole hour drops the minutes part: "3h".
            var hours = minutes / 60;
            if (hours < 48)
            {
                return hours.ToString(CultureInfo.InvariantCulture) + "h"
                    + (minutes % 60 > 0 ? " " + (minutes % 60).ToString(CultureInfo.InvariantCulture) + "m" : string.Empty);
            }
            // Days are truncated and start at 2. For example, 71 hours gives "2 days".
            return (hours / 24).ToString(CultureInfo.InvariantCulture) + " days";
        }

        private static string Step(QuestUpdated update)
        {
            if (update.ObjectiveId.Length == 0)
            {
                return string.Empty;
            }
            // An update naming an objective the quest does not list leaves the detail empty rather
            // than failing.
            var objective = update.Quest.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, update.ObjectiveId, StringComparison.Ordinal));
            // The output reads as the filled text, two spaces, then "current / required". For
            // example: "… 3 / 10".
            return objective is null
                ? string.Empty
                : GatherWords.Fill(objective.Text) + "  " + objective.Current.ToString(CultureInfo.InvariantCulture)
                  + " / " + objective.Required.ToString(CultureInfo.InvariantCulture);
        }
    }
}
