using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client
{
    /// <summary>
    /// Sends, one at a time, the portraits a game can draw that an admin's browser editor named and the server
    /// does not already have (ALIVE.md, "Pictures").
    ///
    /// The game draws each look in the background and this queues the result for Net.cs to send, holding back
    /// until the answer for the one before it arrives.
    ///
    /// Unity free, so the queue and the refusals can be tested without a game running.
    /// </summary>
    public sealed class PortraitRun
    {
        /// <summary>How many looks may wait at once.</summary>
        public const int MaxWaiting = 16;

        /// <summary>The same spacing the pictures of things use.</summary>
        public const long GapMs = 650;

        /// <summary>
        /// Returns the sequence number sent, or 0 when not sent.
        /// </summary>
        private readonly Func<IWireMessage, bool, uint> _send;
        private readonly Func<long> _nowMs;
        private readonly List<NpcPortrait> _waiting = new List<NpcPortrait>();
        /// <summary>
        /// Non-zero while a portrait awaits its answer; Next hands out nothing meanwhile.
        /// </summary>
        private uint _seq;
        private long _nextAtMs;

        public PortraitRun(Func<IWireMessage, bool, uint> send, Func<long> nowMs)
        {
            _send = send ?? throw new ArgumentNullException(nameof(send));
            _nowMs = nowMs ?? throw new ArgumentNullException(nameof(nowMs));
        }

        public string Line { get; private set; } = string.Empty;
        public int Saved { get; private set; }
        public Action<string>? Said { get; set; }

        /// <summary>The look to draw now; null while a request is in flight or the spacing has not passed.</summary>
        public NpcPortrait? Next
        {
            get
            {
                // The look stays at the head of the queue until Drawn or Failed removes it.
                if (_seq != 0 || _waiting.Count <= 0 || _nowMs() < _nextAtMs)
                {
                    return null;
                }
                return _waiting[0];
            }
        }

        /// <summary>Still to be drawn (and usually sent).</summary>
        public int Waiting => _waiting.Count;

        /// <summary>
        /// Queues the portraits an administrator asked for, each deduplicated on its key and the queue kept short.
        /// Returns the number accepted. A note is said once, not once per look.
        /// </summary>
        public int Want(IEnumerable<PortraitWanted> looks)
        {
            int added = 0;
            foreach (var want in looks ?? Array.Empty<PortraitWanted>())
            {
                var look = NpcPortrait.Parse(want?.Look);
                // A look must parse, and its own key must match the key given; anything else is
                // dropped.
                if (look == null || !string.Equals(look.Key, want!.Key, StringComparison.Ordinal))
                {
                    continue;
                }
                // Keys already waiting are skipped. Beyond 16, looks are dropped and not counted.
                if (_waiting.Any(w => w.Key == look.Key) || _waiting.Count >= MaxWaiting)
                {
                    continue;
                }
                _waiting.Add(look);
                added++;
            }
            if (added > 0)
            {
                // One note per call: three accepted gives "how 3 people look".
                Say("The browser editor asked for a picture of how " + (added == 1 ? "someone looks" : added + " people look") + "; drawing it now.");
            }
            return added;
        }

        /// <summary>The game's side finished drawing. Null when it could not; that look is simply missing from the editor.</summary>
        public void Drawn(string key, byte[]? png)
        {
            int at = _waiting.FindIndex(w => w.Key == key);
            if (at < 0)
            {
                return; // Cancelled while it was still being drawn.
            }
            _waiting.RemoveAt(at);
            // The look is already off the queue, so a null, empty or over-57,344-byte picture is
            // simply never sent.
            if (png == null || png.Length == 0 || png.Length > 57344)
            {
                Say("Could not send a picture of a look: it came out too large.");
                return;
            }
            var request = new AdminPicturesRequest
            {
                RunId = System.Guid.NewGuid().ToString("D"),
                Done = true,
                Pictures = new[] { new PictureItem { Prefab = key, Kind = 6, Png = ByteString.CopyFrom(png) } },
            };
            _seq = _send(request, true);
            // The gap applies even when the send failed.
            _nextAtMs = _nowMs() + GapMs;
            if (_seq == 0)
            {
                Say("Could not send a picture of a look: not connected to this server's ALIVE.");
            }
        }

        /// <summary>The drawing failed. The look stays missing until an administrator asks again.</summary>
        public void Failed(string key, string why)
        {
            int at = _waiting.FindIndex(w => w.Key == key);
            if (at < 0)
            {
                return;
            }
            _waiting.RemoveAt(at);
            Say("Could not draw a look for the browser editor: " + why);
        }

        /// <summary>Nothing is drawn any more: the server went.</summary>
        public void Clear()
        {
            // Saved and the send spacing are kept.
            _waiting.Clear();
            _seq = 0;
        }

        /// <summary>Returns <c>true</c> when it answered a picture this run sent.</summary>
        public bool Handle(AdminMutationResult? result)
        {
            if (result == null || _seq == 0 || result.InReplyToSeq != _seq)
            {
                return false;
            }
            _seq = 0;
            // A picture counts as saved only when the answer is ok and has no warnings.
            if (result.Ok && result.Warnings.Count == 0)
            {
                Saved = checked(Saved + 1);
                Say("Sent a picture of how someone looks; the browser editor shows it now.");
            }
            else
            {
                Say("The server did not keep the picture of a look" + (result.Warnings.Count > 0 ? ": " + result.Warnings[0] : "."));
            }
            return true;
        }

        public bool HandleError(ErrorReply? error)
        {
            if (error == null || _seq == 0 || error.InReplyToSeq != _seq)
            {
                return false;
            }
            _seq = 0;
            Say("The server refused the picture of a look: " + (error.Detail.Length > 0 ? error.Detail : AdminClient.Explain(error.Code)) + ".");
            return true;
        }

        public bool HandleDeny(DenyReply? deny)
        {
            if (deny == null || _seq == 0 || deny.InReplyToSeq != _seq)
            {
                return false;
            }
            _seq = 0;
            Say("Not allowed to send pictures: this server has not given you '" + deny.Permission + "'.");
            return true;
        }

        private void Say(string line)
        {
            Line = line;
            Said?.Invoke(line);
        }
    }
}
