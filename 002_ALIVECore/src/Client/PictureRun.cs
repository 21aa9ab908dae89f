using System;
using System.Collections.Generic;
using System.Text;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client
{
    /// <summary>
    /// Sends, on request from a browser, the pictures this game can take that the server does not already have.
    ///
    /// Nothing is automatic. A run asks the server which pictures it has (<see cref="AdminPictureListRequest"/>),
    /// unless <see cref="RetakeAll"/> is set, takes the rest, and sends them in small batches, waiting for each
    /// to be answered before sending the next. Net.cs owns the socket; this owns the schedule.
    /// </summary>
    public sealed class PictureRun
    {
        /// <summary>Raw bytes per batch.</summary>
        public const int BatchBytes = 53248;

        /// <summary>Quiet time between batches, so the server and the keep task can keep up.</summary>
        public const long GapMs = 650L;

        /// <summary>
        /// WantsPictures turns false once queued plus unanswered pictures reach this many, so the
        /// game pauses taking. Add itself never refuses past it.
        /// </summary>
        public const int MaxWaiting = 300;

        /// <summary>
        /// Returns the sequence number of what it sent. This class reads 0 as "not sent" and fails
        /// the run on it.
        /// </summary>
        private readonly Func<IWireMessage, bool, uint> _send;
        private readonly Func<long> _nowMs;
        private readonly Queue<PictureItem> _queue = new Queue<PictureItem>();
        /// <summary>
        /// Prefab names the server reported, compared ordinally, filled only while asking and
        /// emptied by each Start. Add does not filter against it; callers read it through
        /// ServerHas.
        /// </summary>
        private readonly HashSet<string> _have = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The batch sent and not yet answered. It is kept until its answer arrives, so after a
        /// rate limit Tick sends the same batch again.
        /// </summary>
        private List<PictureItem>? _batch;
        /// <summary>
        /// Fixed when the batch is built, so a resent batch keeps its Done flag.
        /// </summary>
        private bool _batchIsLast;
        /// <summary>
        /// Sum of Size over the queue only; pictures moved into _batch are no longer counted.
        /// </summary>
        private int _queuedBytes;
        /// <summary>
        /// Non-zero exactly while a batch awaits its answer; _listSeq does the same for a list
        /// page.
        /// </summary>
        private uint _seq;
        private uint _listSeq;
        private long _nextAtMs;
        /// <summary>
        /// Set by FinishTaking or Stop. After it, Add drops pictures and Tick sends even a small
        /// batch.
        /// </summary>
        private bool _takingDone;
        private string _failure = string.Empty;
        private string _firstRefusal = string.Empty;

        public string RunId { get; private set; } = string.Empty;

        /// <summary>What to take.</summary>
        public bool Creatures { get; set; } = true;
        public bool Items { get; set; } = true;
        public bool Pieces { get; set; } = true;
        public bool Objects { get; set; } = true;

        public PictureRun(Func<IWireMessage, bool, uint> send, Func<long> nowMs)
        {
            _send = send ?? throw new ArgumentNullException(nameof(send));
            _nowMs = nowMs ?? throw new ArgumentNullException(nameof(nowMs));
        }

        public PictureStage Stage { get; private set; }

        /// <summary>Redo the ones already on the server too.</summary>
        public bool RetakeAll { get; set; }

        public int Planned { get; private set; }
        public int Taken { get; private set; }
        public int Skipped { get; private set; }
        public int Saved { get; private set; }
        public int Refused { get; private set; }
        public int ServerHad { get; private set; }

        public bool Busy => Stage == PictureStage.Asking || Stage == PictureStage.Taking || Stage == PictureStage.Sending;

        /// <summary>
        /// True while the taking stage is still looking through what the game has and the queue is short enough to add to.
        /// </summary>
        public bool WantsPictures => Stage == PictureStage.Taking && !_takingDone && Waiting < MaxWaiting;

        /// <summary>True while the stage is looking through what the game has.</summary>
        public bool Taking => Stage == PictureStage.Taking && !_takingDone;

        /// <summary>Pictures queued or sent but not yet kept by the server.</summary>
        public int Waiting => checked(_queue.Count + (_batch?.Count ?? 0));

        public IReadOnlyCollection<string> ServerHas => _have;

        /// <summary>The line the settings screen shows under the button. Safe, fixed wording only.</summary>
        public string Line
        {
            get
            {
                switch (Stage)
                {
                    case PictureStage.Asking:
                        return "Asking the server which pictures it already has…";
                    case PictureStage.Taking:
                        if (Planned == 0 && Taken == 0 && Skipped == 0)
                        {
                            return "Looking through what the game has…";
                        }
                        return "Taking pictures: " + Count(checked(Taken + Skipped)) + " of " + Count(Planned)
                               + " · " + Count(Saved) + " saved on the server.";
                    case PictureStage.Sending:
                        return "Sending the last pictures: " + Count(Saved) + " saved so far…";
                    case PictureStage.Finished:
                    {
                        var sb = new StringBuilder(Saved == 0 && Planned == 0
                            ? "Nothing new to take: the server has a picture of everything you chose (" + Count(ServerHad) + ")."
                            : "Done: " + Count(Saved) + " picture(s) saved on the server");
                        if (Planned > 0)
                        {
                            if (Refused > 0)
                            {
                                sb.Append(", ").Append(Count(Refused)).Append(" refused");
                            }
                            if (Skipped > 0)
                            {
                                sb.Append(", ").Append(Count(Skipped)).Append(" with nothing to show");
                            }
                            sb.Append(". The browser editor shows them now.");
                        }
                        if (_firstRefusal.Length > 0)
                        {
                            sb.Append(" First refusal: ").Append(_firstRefusal);
                        }
                        return sb.ToString();
                    }
                    case PictureStage.Failed:
                        return _failure;
                    default:
                        return "The browser editor shows a picture of each creature, item, building piece and object once an admin's game has taken them.";
                }
            }
        }

        /// <summary>Begins asking the server what it already has. Safe to call again after the run has finished or failed.</summary>
        public void Start()
        {
            // A second Start while busy would wipe the counters of a live run.
            if (Busy)
            {
                return;
            }
            Clear();
            // A new id each run; every batch of the run carries it.
            RunId = Guid.NewGuid().ToString("D");
            if (RetakeAll)
            {
                // Taking everything again does not need the server's list first.
                Stage = PictureStage.Taking;
                return;
            }
            Stage = PictureStage.Asking;
            // An empty "after" asks for the first page.
            Ask(string.Empty);
        }

        /// <summary>How many pictures the game means to take, for the front end to show. Does not change the stage.</summary>
        public void Plan(int count)
        {
            // A negative count is shown as 0.
            Planned = Math.Max(0, count);
        }

        /// <summary>One picture the game has taken, in the order it wants to send them. Ignored outside the taking stage.</summary>
        public void Add(string prefab, byte kind, byte[] png)
        {
            // Pictures arriving after taking is done are dropped without being counted.
            if (Stage != PictureStage.Taking || _takingDone)
            {
                return;
            }
            // Only a non-empty prefab of at most 128 UTF-8 bytes and a PNG of 1 to 57,344 bytes is
            // queued. Anything else counts as skipped.
            if (string.IsNullOrEmpty(prefab) || png == null || png.Length == 0 || png.Length > 57344
                || Encoding.UTF8.GetByteCount(prefab) > 128)
            {
                Skipped = checked(Skipped + 1);
                return;
            }
            var item = new PictureItem { Prefab = prefab, Kind = kind, Png = ByteString.CopyFrom(png) };
            _queue.Enqueue(item);
            // Uses the same Size that Tick subtracts, so the total returns to 0 when the queue
            // empties.
            _queuedBytes = checked(_queuedBytes + Size(item));
            Taken = checked(Taken + 1);
        }

        /// <summary>Counts a thing the game could not show. It is simply not sent.</summary>
        public void Skip()
        {
            if (Stage == PictureStage.Taking)
            {
                Skipped = checked(Skipped + 1);
            }
        }

        /// <summary>The game has looked at everything it has; send what is left, then finish when the server has kept it.</summary>
        public void FinishTaking()
        {
            if (Stage == PictureStage.Taking)
            {
                _takingDone = true;
            }
        }

        /// <summary>Stops asking, or stops taking. Pictures already queued are still sent.</summary>
        public void Stop()
        {
            if (Stage == PictureStage.Asking)
            {
                // Nothing was taken, so the run simply ends. Clearing _listSeq means a late page
                // is no longer recognised as this run's.
                Stage = PictureStage.Finished;
                _listSeq = 0;
                return;
            }
            if (Stage != PictureStage.Taking)
            {
                return;
            }
            // Whatever is queued is still sent, and the last batch finishes the run.
            _takingDone = true;
        }

        /// <summary>Called when the game or the session ends under the run.</summary>
        public void Fail(string? why)
        {
            if (!Busy)
            {
                return;
            }
            Stage = PictureStage.Failed;
            _failure = why ?? string.Empty;
            // Counters are kept, so the failure text and Line can still report what was saved.
            _queue.Clear();
            _batch = null;
        }

        /// <summary>Sends the next batch when it is time for it and the last one was kept. Call it each frame.</summary>
        public void Tick()
        {
            if (Stage != PictureStage.Taking && Stage != PictureStage.Sending)
            {
                return;
            }
            long now = _nowMs();
            // Besides one-at-a-time, _nextAtMs holds sends apart by GapMs, or by the server's
            // retry time after a rate limit.
            if (_seq != 0 || now < _nextAtMs)
            {
                return; // One at a time: the server confirms each before the next goes.
            }
            if (_batch == null)
            {
                // Wait until there is enough to be worth sending, or until the game has nothing more to show.
                if (!_takingDone && _queuedBytes < BatchBytes && _queue.Count < 64)
                {
                    return;
                }
                var batch = new List<PictureItem>();
                int bytes = 0;
                // Packs up to 64 pictures and BatchBytes. The first is always taken, so a picture
                // larger than BatchBytes (Size can reach 57,344 + 128 + 8 = 57,480) goes alone
                // instead of stalling. Example: two 30,017-byte items total 60,034 > 53,248, so
                // the second waits for the next batch.
                while (_queue.Count > 0 && batch.Count < 64)
                {
                    int size = Size(_queue.Peek());
                    if (batch.Count > 0 && checked(bytes + size) > BatchBytes)
                    {
                        break;
                    }
                    PictureItem item = _queue.Dequeue();
                    _queuedBytes = checked(_queuedBytes - size);
                    batch.Add(item);
                    bytes = checked(bytes + size);
                }
                _batch = batch;
                // When taking is done and the queue is already empty, this builds an empty batch
                // marked Done. Its answer is what moves the run to Finished.
                _batchIsLast = _takingDone && _queue.Count == 0;
            }
            _seq = _send(new AdminPicturesRequest
            {
                RunId = RunId,
                Done = _batchIsLast,
                Pictures = _batch,
            }, true);
            // The gap counts from the send, not from the answer.
            _nextAtMs = checked(now + GapMs);
            if (_seq == 0)
            {
                Fail("Stopped: not connected to this server's ALIVE. " + Count(Saved) + " picture(s) were saved before that.");
                return;
            }
            // Sending is reached only once taking is over and a batch has gone out.
            if (_takingDone && Stage == PictureStage.Taking)
            {
                Stage = PictureStage.Sending;
            }
        }

        /// <summary>Returns <c>true</c> when the result answered this run's batch.</summary>
        public bool Handle(AdminMutationResult? result)
        {
            // Only the answer to the batch in flight is consumed; anything else is left for other
            // handlers.
            if (result == null || _seq == 0 || result.InReplyToSeq != _seq)
            {
                return false;
            }
            _seq = 0;
            // A missing or unreadable field counts as 0, yet the answer still frees the next
            // batch.
            int saved = Number(result.AfterJson, "saved");
            int refused = Number(result.AfterJson, "refused");
            Saved = checked(Saved + saved);
            Refused = checked(Refused + refused);
            // Keeps only the first reason, and only from an answer that reports refusals.
            if (refused > 0 && _firstRefusal.Length == 0 && result.Warnings.Count > 0)
            {
                _firstRefusal = result.Warnings[0]; // The server's own words.
            }
            bool lastOne = _batchIsLast;
            _batch = null;
            _batchIsLast = false;
            if (lastOne)
            {
                Stage = PictureStage.Finished; // Every batch was answered: the server has everything we sent.
            }
            return true;
        }

        /// <summary>One page of prefab names the server already has. Returns <c>true</c> when it answers this run.</summary>
        public bool Handle(AdminPictureListResult? page)
        {
            if (page == null || _listSeq == 0 || page.InReplyToSeq != _listSeq)
            {
                return false;
            }
            _listSeq = 0;
            if (Stage != PictureStage.Asking)
            {
                return true; // Stopped while it was being asked: nothing to do with the answer.
            }
            foreach (string prefab in page.Prefabs)
            {
                _have.Add(prefab);
            }
            // The total is capped at int.MaxValue, so a larger count shows as 2,147,483,647.
            ServerHad = checked((int)Math.Min(page.Total, int.MaxValue));
            // "More" on an empty page has no name to continue after, so asking stops there rather
            // than repeating the same request.
            if (page.More && page.Prefabs.Count > 0)
            {
                Ask(page.Prefabs[checked(page.Prefabs.Count - 1)]); // The last name on this page is the next page's "after".
                return true;
            }
            Stage = PictureStage.Taking;
            return true;
        }

        public bool HandleError(ErrorReply? error)
        {
            if (error == null)
            {
                return false;
            }
            // Any error to a list page fails the whole run.
            if (_listSeq != 0 && error.InReplyToSeq == _listSeq)
            {
                _listSeq = 0;
                Fail("The server would not say which pictures it has: " + Why(error) + ".");
                return true;
            }
            if (_seq == 0 || error.InReplyToSeq != _seq)
            {
                return false;
            }
            _seq = 0;
            // The batch stays in _batch and is resent after at least a second. A hint of 300 ms
            // waits 1,000; a hint of 2,500 waits 2,500.
            if (error.Code == (ushort)ErrorCode.RateLimited)
            {
                _nextAtMs = checked(_nowMs() + Math.Max(1000, (long)error.RetryAfterMs));
                return true;
            }
            Fail("Stopped: the server refused the pictures: " + Why(error) + ". " + Count(Saved) + " were saved before that.");
            return true;
        }

        public bool HandleDeny(DenyReply? deny)
        {
            if (deny == null)
            {
                return false;
            }
            // A deny to either request ends the run.
            bool ours = (_seq != 0 && deny.InReplyToSeq == _seq) || (_listSeq != 0 && deny.InReplyToSeq == _listSeq);
            if (!ours)
            {
                return false;
            }
            _seq = 0;
            _listSeq = 0;
            Fail("Not allowed: this server has not given you '" + deny.Permission + "'.");
            return true;
        }

        private void Ask(string after)
        {
            _listSeq = _send(new AdminPictureListRequest { After = after }, false);
            // Stage is already Asking here, so Busy is true and Fail takes effect.
            if (_listSeq == 0)
            {
                Fail("Not connected to this server's ALIVE.");
            }
        }

        private void Clear()
        {
            _queue.Clear();
            _have.Clear();
            _batch = null;
            _batchIsLast = false;
            _queuedBytes = 0;
            _seq = 0;
            _listSeq = 0;
            _nextAtMs = 0;
            _takingDone = false;
            Planned = Taken = Skipped = Saved = Refused = ServerHad = 0;
            _failure = string.Empty;
            _firstRefusal = string.Empty;
        }

        private static int Size(PictureItem item)
        {
            // PNG bytes plus prefab UTF-8 bytes plus 8. Example: a 30,000-byte PNG named with 9
            // ASCII characters gives 30,017.
            return checked(item.Png.Length + Encoding.UTF8.GetByteCount(item.Prefab) + 8);
        }

        private static string Why(ErrorReply error)
        {
            return error.Detail.Length > 0 ? error.Detail : AdminClient.Explain(error.Code);
        }

        private static string Count(int n)
        {
            return n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static int Number(string? json, string name)
        {
            try
            {
                // Null or empty JSON reads as an empty object, giving 0.
                var o = JObject.Parse(string.IsNullOrEmpty(json) ? "{}" : json!);
                var token = o[name];
                // Any parse or conversion failure caught below also gives 0.
                return token == null ? 0 : (int)token;
            }
            catch (JsonException)
            {
                return 0;
            }
            catch (FormatException)
            {
                return 0;
            }
            catch (InvalidCastException)
            {
                return 0;
            }
            catch (ArgumentException)
            {
                return 0;
            }
        }
    }
}
