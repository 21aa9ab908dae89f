using System;
using System.Collections.Generic;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;

namespace ALIVE.Core.Client
{
    /// <summary>
    /// Your side of talking to a non player character (ALIVE.md, "The conversation").
    ///
    /// This is state and protocol only. Net.cs owns the socket and the frame; this owns what conversation it is
    /// and what was last said in it. The game hands the dialogue frames here through <see cref="Handle"/>.
    ///
    /// The server offers the ways on as options; the caller lists them and calls <see cref="Choose"/> with an
    /// option's id. <see cref="Done"/> says the farewell where one is offered, and the end is the server's own
    /// <see cref="DialogueEnd"/>. Option wording is kept as given; escaping and markup belong to whoever draws it.
    /// </summary>
    public sealed class PlayerClient
    {
        /// <summary>
        /// How long a conversation is given to answer before this gives up and lets the game end it. A wedged
        /// server must not leave the caller locked out of walking away forever.
        /// </summary>
        public const long AnswerTimeoutMs = 10000;

        /// <summary>What the caller is shown when a conversation stops answering.</summary>
        public const string NoAnswerWords = "The server did not answer. Try again.";

        /// <summary>
        /// Returns the sequence number sent, or 0 when nothing could be sent; every caller here
        /// treats 0 as a dropped connection.
        /// </summary>
        private readonly Func<IWireMessage, bool, uint> _send;
        /// <summary>
        /// True when the current way out is labelled exactly "Close.", which turns LeaveWords into
        /// "Close". Reset when a new conversation id arrives.
        /// </summary>
        private bool _closes;
        /// <summary>
        /// False until the first Tick after a frame, so the auto-advance delay counts from that
        /// Tick, not from the frame's arrival.
        /// </summary>
        private bool _autoArmed;
        private readonly List<DialogueOptionView> _options = new List<DialogueOptionView>();
        private readonly List<DialogueOptionView> _answers = new List<DialogueOptionView>();

        public PlayerClient(Func<IWireMessage, bool, uint> send)
        {
            _send = send ?? throw new ArgumentNullException(nameof(send));
        }

        /// <summary>Empty outside a conversation.</summary>
        public string ConversationId { get; private set; } = string.Empty;

        /// <summary>The frame on screen, if any. Its options are the only thing <see cref="Choose"/> will accept.</summary>
        public string NodeId { get; private set; } = string.Empty;

        public string Speaker { get; private set; } = string.Empty;

        public string Text { get; private set; } = string.Empty;

        /// <summary>Why the last conversation ended, or why a line was not sent. Empty when there is nothing to say.</summary>
        public string Closing { get; private set; } = string.Empty;

        /// <summary>
        /// The gesture the server asked them to make with this line. Also held for <see cref="TakeGesture"/>,
        /// so the game plays it once.
        /// </summary>
        public string Emote { get; private set; } = string.Empty;

        private string _gesture = string.Empty;
        /// <summary>
        /// -1 means unset for both times.
        /// </summary>
        private long _autoAtMs = -1;
        private long _askedAtMs = -1;

        public bool InConversation { get; private set; }

        public IReadOnlyList<DialogueOptionView> Options => _options;

        /// <summary>The option that closes, for a caller that wants a drawn Back button besides the keys.</summary>
        public DialogueOptionView? WayOut { get; private set; }

        public IReadOnlyList<DialogueOptionView> Answers => _answers;

        /// <summary>
        /// "Leave" only inside a conversation whose way out is not labelled "Close.".
        /// </summary>
        public string LeaveWords => InConversation && !_closes ? "Leave" : "Close";

        public bool Waiting { get; private set; }

        /// <summary>How long the frame on screen waits before moving on by itself; 0 when it does not.</summary>
        public uint AutoAdvanceMs { get; private set; }

        /// <summary>Set by the game; called when the server names a place to put them. May be null.</summary>
        public Action<double, double, double, string?>? TeleportTo { get; set; }

        /// <summary>
        /// Opens a conversation about the thing at <paramref name="npcId"/>.
        ///
        /// <paramref name="objectId"/> is the network object that the game showed on that thing, so the server can
        /// say whether it is really there rather than believing the label. Send 0 when the game does not know the object.
        /// </summary>
        public void Talk(string npcId, long objectId = 0)
        {
            // An empty id leaves Closing and the current state untouched.
            if (string.IsNullOrEmpty(npcId))
            {
                return;
            }
            // Cleared before sending, and only restored if the send failed: the answer can come back from the
            // worker before Send returns.
            Closing = string.Empty;
            Speaker = string.Empty;
            Waiting = true;
            // Reset so the answer timeout starts at the next Tick.
            _askedAtMs = -1;
            if (_send(new DialogueOpenRequest { NpcId = npcId, NpcObjectId = objectId }, false) != 0)
            {
                return;
            }
            Waiting = false;
            Closing = "This server is not running ALIVE, or the connection is not ready yet.";
        }

        /// <summary>
        /// Says one of the options the server offered. Does nothing to an id that is not in <see cref="Options"/>,
        /// or to an option that is not enabled.
        /// </summary>
        public void Choose(string optionId)
        {
            // Only one choice may be outstanding; while waiting, further choices are ignored.
            if (!InConversation || Waiting || string.IsNullOrEmpty(optionId))
            {
                return;
            }
            var option = Find(optionId);
            if (option == null || !option.Enabled)
            {
                return;
            }
            Waiting = true;
            _askedAtMs = -1;
            // Carries the frame on screen along with the option.
            if (_send(new DialogueChooseRequest { ConversationId = ConversationId, NodeId = NodeId, OptionId = optionId }, true) != 0)
            {
                return;
            }
            Waiting = false;
            Closing = "The connection dropped, so that was not sent.";
        }

        /// <summary>
        /// Walks away from the frame that is on screen, where the server offered a way out.
        ///
        /// The farewell is only sent where the frame offered it and it is enabled. Where there is no way on offer
        /// the conversation simply ends here.
        /// </summary>
        public void Done()
        {
            // The farewell is not waited for. Any DialogueEnd that follows finds the conversation
            // already left and is ignored in Finish.
            var out_ = WayOut;
            if (InConversation && !Waiting && out_ != null && out_.Enabled)
            {
                _send(new DialogueChooseRequest
                {
                    ConversationId = ConversationId,
                    NodeId = NodeId,
                    OptionId = out_.OptionId,
                }, true);
            }
            // Runs whether or not a farewell went out, and whether or not its send succeeded.
            Leave();
        }

        /// <summary>
        /// Forgets the conversation and sends nothing: walking away from one they are no longer beside.
        /// </summary>
        public void Leave()
        {
            // Speaker, Text and a gesture not yet taken are kept.
            AutoAdvanceMs = 0;
            _autoArmed = false;
            InConversation = false;
            Waiting = false;
            ConversationId = string.Empty;
            NodeId = string.Empty;
            Closing = string.Empty;
            ClearOptions();
            _closes = false;
        }

        public void Handle(ushort type, ByteString payload)
        {
            switch (type)
            {
                case MessageTypes.DialogueNode:
                    // A payload that does not parse is dropped without a word.
                    if (WireMessage.TryParse(payload, DialogueNodeView.Read, out var node, out _, out _))
                    {
                        Show(node);
                    }
                    break;
                case MessageTypes.DialogueEnd:
                    if (WireMessage.TryParse(payload, DialogueEnd.Read, out var end, out _, out _))
                    {
                        Finish(end);
                    }
                    break;
                case MessageTypes.PlayerTeleport:
                    if (WireMessage.TryParse(payload, PlayerTeleport.Read, out var place, out _, out _))
                    {
                        // Centimetres become metres: 12,345 becomes 123.45.
                        TeleportTo?.Invoke(place.XCm / 100.0, place.YCm / 100.0, place.ZCm / 100.0, place.Text);
                    }
                    break;
                default:
                    break; // An admin's reply, or something newer than this build.
            }
        }

        /// <summary>
        /// The gesture the game still has to make, taken out of the frame it arrived in. Null when there is none.
        /// </summary>
        public string? TakeGesture()
        {
            // One-shot: each gesture is handed out once.
            if (_gesture.Length == 0)
            {
                return null;
            }
            string word = _gesture;
            _gesture = string.Empty;
            return word;
        }

        public void Tick(long nowMs)
        {
            // The first Tick that sees Waiting stamps the time. Asked at 1,000, the timeout fires
            // on a Tick at 11,000 or later.
            if (!Waiting)
            {
                _askedAtMs = -1;
            }
            else if (_askedAtMs < 0)
            {
                _askedAtMs = nowMs;
            }
            else if (nowMs - _askedAtMs >= AnswerTimeoutMs)
            {
                // Ends the conversation on this side only; a late answer is then ignored by
                // Finish.
                _askedAtMs = -1;
                AutoAdvanceMs = 0;
                _autoArmed = false;
                Waiting = false;
                InConversation = false;
                ClearOptions();
                Closing = NoAnswerWords;
                return;
            }
            if (!InConversation || Waiting || AutoAdvanceMs == 0)
            {
                return;
            }
            if (!_autoArmed)
            {
                _autoArmed = true;
                // Example: a 3,000 ms delay first seen at 5,000 chooses at 8,000 or later.
                _autoAtMs = nowMs + AutoAdvanceMs;
                return;
            }
            // Only a frame offering "alive_next" advances by itself; otherwise this check repeats
            // every Tick.
            if (nowMs < _autoAtMs || Find("alive_next") == null)
            {
                return;
            }
            // Cleared before choosing, so it fires once per frame.
            AutoAdvanceMs = 0;
            _autoArmed = false;
            Choose("alive_next");
        }

        /// <summary>
        /// The caller's command did not get through to the server, so the conversation cannot continue from the
        /// last frame shown. Keeps the named speaker and the words, which are still the last words spoken; drops
        /// every way on, because on the server's account the conversation is over.
        /// </summary>
        public void HandleError(ErrorReply? error)
        {
            // Unlike the other handlers, this throws on null.
            if (error == null)
            {
                throw new ArgumentNullException(nameof(error));
            }
            Waiting = false;
            InConversation = false;
            ClearOptions();
            // Only Invalid gets fixed wording; other codes carry the correlation id for reference.
            Closing = error.Code == (ushort)ErrorCode.Invalid
                ? "That is not something you can say."
                : AdminClient.Explain(error.Code) + " (reference " + error.CorrelationId + ").";
        }

        /// <summary>
        /// Records a frame from the server.
        /// </summary>
        private void Show(DialogueNodeView node)
        {
            InConversation = true;
            Waiting = false;
            Closing = string.Empty;
            // A new conversation forgets the old "Close." label. Within the same conversation it
            // stays until a frame with a way out replaces it.
            if (!string.Equals(node.ConversationId, ConversationId, StringComparison.Ordinal))
            {
                _closes = false;
            }
            ConversationId = node.ConversationId;
            NodeId = node.NodeId;
            Speaker = node.Speaker;
            Text = node.Text;
            Emote = node.Emote;
            // A frame without a gesture does not cancel one the game has not yet taken, though
            // Emote itself is always replaced.
            if (node.Emote.Length > 0)
            {
                _gesture = node.Emote;
            }
            AutoAdvanceMs = node.AutoAdvanceMs;
            _autoArmed = false;
            SetOptions(node.Options);
            if (WayOut != null)
            {
                // Exact ordinal match, including the full stop.
                _closes = string.Equals(WayOut.Label, "Close.", StringComparison.Ordinal);
            }
        }

        private void Finish(DialogueEnd end)
        {
            if (!InConversation && !Waiting)
            {
                return; // Already ended here walking away; the server's word is late, not news.
            }
            // An end is ignored only when both ids are known and differ. One with an empty id, or
            // one arriving while only waiting after Talk, is accepted.
            if (InConversation && ConversationId.Length > 0 && end.ConversationId.Length > 0
                && !string.Equals(end.ConversationId, ConversationId, StringComparison.Ordinal))
            {
                return; // After this conversation had already been left: the server does not know yet.
            }
            // Walking away from a live conversation ends it with no message. Any other end shows
            // the server's text, or else fixed wording.
            bool ended = InConversation && end.Reason == DialogueEnd.Walked;
            AutoAdvanceMs = 0;
            _autoArmed = false;
            InConversation = false;
            Waiting = false;
            ConversationId = string.Empty;
            NodeId = string.Empty;
            ClearOptions();
            if (end.Speaker.Length > 0)
            {
                Speaker = end.Speaker;
            }
            Closing = ended ? string.Empty : (end.Text.Length > 0 ? end.Text : Ending(end.Reason));
        }

        /// <summary>
        /// An unknown reason yields an empty string.
        /// </summary>
        private static string Ending(byte reason)
        {
            switch (reason)
            {
                case DialogueEnd.Stale:
                    return "The conversation ended.";
                case DialogueEnd.Quiet:
                    return "They have nothing to say to you just now.";
                case DialogueEnd.Walked:
                    return "You walked away.";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// "alive_farewell" becomes WayOut and stays out of Answers, but remains in Options so
        /// Choose still accepts it. If several are offered, the last one wins.
        /// </summary>
        private void SetOptions(IReadOnlyList<DialogueOptionView> options)
        {
            ClearOptions();
            _options.AddRange(options);
            foreach (var option in options)
            {
                if (string.Equals(option.OptionId, "alive_farewell", StringComparison.Ordinal))
                {
                    WayOut = option;
                }
                else
                {
                    _answers.Add(option);
                }
            }
        }

        private void ClearOptions()
        {
            _options.Clear();
            _answers.Clear();
            WayOut = null;
        }

        private DialogueOptionView? Find(string optionId)
        {
            foreach (var option in _options)
            {
                if (string.Equals(option.OptionId, optionId, StringComparison.Ordinal))
                {
                    return option;
                }
            }
            return null;
        }
    }
}
