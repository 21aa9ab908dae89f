using System;
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Core.Abstractions;

namespace ALIVE.Core.Diagnostics
{
    /// <summary>Keeps ALIVE itself going when one of its own steps fails.
    ///
    /// How it works: each step that must keep running is run inside <see cref="GuardedArea.Run"/>
    /// with its own name; a failure is caught, written to the log with its trace, and counted;
    /// while a step is failing it is listed in <see cref="FailingNow"/>. When the step works again
    /// the next time it is run, ALIVE says so once.
    ///
    /// A step that keeps failing does not get one line per failure: repeats are counted and told
    /// once a minute, and each step writes at most <see cref="TracesAnHour"/> traces an hour.
    ///
    /// A failure that <see cref="Explain"/> has a sentence for is logged as a storage failure
    /// with that sentence in place of the trace, at most once a minute for all steps together,
    /// and its recovery is told once when the last such step works again.</summary>
    public sealed class ErrorGuard
    {
        /// <summary>How long a step may keep failing before the log is reminded of it.</summary>
        public const long RepeatEveryMs = 60_000L;

        /// <summary>How many traces of failures a step may write in one hour before the log settles
        /// for one count a minute instead.</summary>
        internal const int TracesAnHour = 5;

        /// <summary>
        /// The window TakeTrace counts traces in.
        /// </summary>
        internal const long HourMs = 3_600_000L;

        private readonly IAliveLog _log;
        private readonly Func<long> _nowMs;

        public ErrorGuard(IAliveLog log, Func<long> nowMs)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _nowMs = nowMs ?? throw new ArgumentNullException(nameof(nowMs));
        }

        /// <summary>
        /// Ordinal: names differing only in case are different steps.
        /// </summary>
        private readonly Dictionary<string, GuardedArea> _areas = new Dictionary<string, GuardedArea>(StringComparer.Ordinal);
        /// <summary>
        /// Keeps the order steps were first asked for, which FailingNow reports in.
        /// </summary>
        private readonly List<GuardedArea> _order = new List<GuardedArea>();

        /// <summary>The whole sentence for an exception this build knows how to explain; null when
        /// it does not, in which case the guard logs the bare exception. A failing explainer is
        /// caught and answered with null.</summary>
        public Func<Exception, string> Explain { get; set; }

        /// <summary>The state of explained failures, shared by all steps: how many steps are in one,
        /// how many failures have not been told yet, and when the last line went down.</summary>
        private int _explainedAreas;
        private long _explainedSteps;
        private long _explainedSaidMs;
        private bool _explainedSaid;
        /// <summary>
        /// Set once a storage line has gone down; recovery is told only then.
        /// </summary>
        private bool _explainedDown;

        /// <summary>The names of the steps that are failing right now, in the order they were first
        /// asked for.</summary>
        public IReadOnlyList<string> FailingNow
        {
            get
            {
                // A new list each time, so callers hold a snapshot that later failures do not
                // change.
                List<string> names = new List<string>();
                foreach (GuardedArea area in _order)
                    if (area.Failing) names.Add(area.Name);
                return names;
            }
        }

        /// <summary>One guarded step. The same name always answers the same object, so a step's
        /// state is kept for as long as this guard lives.</summary>
        public GuardedArea Area(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (!_areas.TryGetValue(name, out GuardedArea area))
            {
                area = new GuardedArea(this, name);
                _areas[name] = area;
                _order.Add(area);
            }
            return area;
        }

        internal long Now() { return _nowMs(); }

        internal string Explained(Exception e)
        {
            Func<Exception, string> wording = Explain;
            if (wording == null) return null;
            try { return wording(e); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The log's own failure is swallowed, so a failing log cannot break a guarded step.
        /// </summary>
        internal void Info(string message) { try { _log.Info(message); } catch (Exception) { /* the log must never take the guard down */ } }

        internal void Failure(string message, Exception exception) { try { _log.Failure(message, exception); } catch (Exception) { /* the log must never take the guard down */ } }

        /// <summary>One explained failure of a step. <paramref name="joined"/> is true when the step
        /// was not in an explained failure before. The sentence is logged at most once every
        /// <see cref="RepeatEveryMs"/>, with the number of failures since the last line.</summary>
        internal void ExplainedFailure(string sentence, bool joined, long now)
        {
            // A step adds to the area count once per explained episode, however often it fails.
            if (joined) _explainedAreas++;
            _explainedSteps++;
            // One throttle for all steps: a line at 0 s logs 1; failures at 10 s and 30 s are
            // held; one at 65 s logs 3.
            if (_explainedSaid && now - _explainedSaidMs < RepeatEveryMs) return;
            Failure("ALIVE storage: " + sentence + " " + _explainedSteps.ToString(CultureInfo.InvariantCulture) + " step(s) could not save in the last minute.", null);
            _explainedSteps = 0;
            _explainedSaidMs = now;
            _explainedSaid = true;
            _explainedDown = true;
        }

        internal void ExplainedOver(bool works)
        {
            // Never goes below zero, even on an unmatched call.
            if (_explainedAreas > 0) _explainedAreas--;
            // Recovery is told only when a step worked, no explained step is left, and a storage
            // line had gone down.
            if (!works || _explainedAreas > 0 || !_explainedDown) return;
            _explainedDown = false;
            Info("ALIVE storage: the database answers again; ALIVE is saving as before.");
        }
    }

    /// <summary>One step of ALIVE's that must keep running. See <see cref="ErrorGuard"/>.</summary>
    public sealed class GuardedArea
    {
        private readonly ErrorGuard _guard;

        /// <summary>True while this step's failure is one the guard has a sentence for.</summary>
        private bool _explained;

        private bool _said;

        internal GuardedArea(ErrorGuard guard, string name)
        {
            _guard = guard;
            Name = name;
        }

        public string Name { get; }

        /// <summary>True while this step is failing.</summary>
        public bool Failing { get; private set; }

        /// <summary>How many failures this step has had in all.</summary>
        public long Failures { get; private set; }

        /// <summary>Runs <paramref name="work"/> under this step's guard. Returns whether it ran
        /// through; a failure is handled by <see cref="Failed"/>.</summary>
        public bool Run(Action work)
        {
            try
            {
                // Inside the try, so a null step is logged and counted as a failure rather than
                // thrown to the caller.
                if (work == null) throw new ArgumentNullException(nameof(work));
                work();
                Ok();
                return true;
            }
            catch (Exception e)
            {
                Failed(e);
                return false;
            }
        }

        /// <summary>The step worked. If it was failing, the recovery is told once — for an
        /// explained failure through the guard, otherwise here, when a failure had been logged.</summary>
        public void Ok()
        {
            if (!Failing) return;
            Failing = false;
            // An explained episode ends through the guard, which alone tells the storage recovery.
            if (_explained)
            {
                _explained = false;
                _sinceWorking = 0;
                _more = 0;
                _said = false;
                _guard.ExplainedOver(true);
                return;
            }
            // When the first failure found the hour's traces spent and no minute line followed
            // yet, nothing was logged, so no recovery is told either.
            if (!_said) return;
            _said = false;
            _guard.Info("ALIVE " + Name + ": working again after " + _sinceWorking.ToString(CultureInfo.InvariantCulture) + " failure(s).");
            _sinceWorking = 0;
            _more = 0;
        }

        /// <summary>The step failed. The first failure of an episode, and a failure of another kind
        /// (other type or other message), are logged with their trace straight away, within
        /// <see cref="ErrorGuard.TracesAnHour"/> traces an hour; other failures are counted and told
        /// in one line once <see cref="ErrorGuard.RepeatEveryMs"/> has passed since the last line.</summary>
        public void Failed(Exception e)
        {
            if (e == null) e = new InvalidOperationException("A failure with no exception.");
            long now = _guard.Now();
            // Stops at long.MaxValue instead of wrapping to negative.
            if (Failures < long.MaxValue) Failures++;
            // The explainer is asked first; an explained failure skips this step's traces and
            // counters.
            string explained = _guard.Explained(e);
            if (explained != null)
            {
                bool joined = !_explained;
                Failing = true;
                _explained = true;
                _guard.ExplainedFailure(explained, joined, now);
                return;
            }
            // Going from an explained failure to a plain one counts as a new episode.
            bool newFailure = !Failing || _explained;
            if (_explained)
            {
                _explained = false;
                // Leaves the guard's explained count without working, so no recovery line is told.
                _guard.ExplainedOver(false);
            }
            Failing = true;
            if (_sinceWorking < long.MaxValue) _sinceWorking++;
            string type = e.GetType().Name;
            string message = e.Message;
            // Compared only within an episode, against the failure just before.
            bool somethingElse = !newFailure && (!string.Equals(type, _lastType, StringComparison.Ordinal) || !string.Equals(message, _lastMessage, StringComparison.Ordinal));
            _lastType = type;
            _lastMessage = message;
            // TakeTrace is asked only for new or different failures, so plain repeats never spend
            // the hour's traces.
            if ((newFailure || somethingElse) && TakeTrace(now))
            {
                _guard.Failure(newFailure
                    ? "ALIVE " + Name + ": failed; ALIVE carries on and tries it again."
                    : "ALIVE " + Name + ": failed in another way.", e);
                if (newFailure)
                {
                    // A new episode: the wait for "N more" counts again from here.
                    _saidMs = now;
                    _more = 0;
                }
                _said = true;
                return;
            }
            // A new failure refused a trace is counted here and leaves _saidMs as it was.
            if (_more < long.MaxValue) _more++;
            // A line at 0 s, failures at 20 s and 40 s held, one at 61 s logs "3 more"; only the
            // latest type and message are named.
            if (now - _saidMs < ErrorGuard.RepeatEveryMs) return;
            _guard.Failure("ALIVE " + Name + ": failed " + _more.ToString(CultureInfo.InvariantCulture) + " more time(s) in the last minute (" + type + ": " + message + ").", null);
            _more = 0;
            _saidMs = now;
            _said = true;
        }

        private long _sinceWorking;
        private long _more;
        private long _saidMs;
        private int _traces;
        private long _tracesFromMs;
        private string _lastType = string.Empty;
        private string _lastMessage = string.Empty;

        /// <summary>True while a trace may go down; the count starts again when an hour has passed
        /// since the first trace it counts.</summary>
        private bool TakeTrace(long now)
        {
            // The hour runs from the first trace: five traces by 30 min, then none until 60 min
            // after the first.
            if (_traces == 0 || now - _tracesFromMs >= ErrorGuard.HourMs)
            {
                _tracesFromMs = now;
                _traces = 0;
            }
            if (_traces >= ErrorGuard.TracesAnHour) return false;
            _traces++;
            return true;
        }
    }
}
