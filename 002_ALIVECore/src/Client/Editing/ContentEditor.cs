/*
 * Keeps the client-side state of one shop, NPC, currency, trade recipe, economy, quest or dialogue
 * document that an admin console is editing, and turns the window's actions into admin requests.
 * Every request goes through the injected send function, and the sequence number it returns is
 * stored in a slot for that kind of request. Handle, HandleError and HandleDeny later match each
 * answer against those slots, clear the slot, and update the form, status and warning lines. Busy
 * counts only the get, upsert, draft and delete slots, so list and peek requests can run alongside
 * them. Deleting takes two steps: a dry-run delete fills DeleteLines and sets ConfirmingDelete,
 * and only then does Delete send the real request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client.Editing
{
    /// <summary>
    /// One shop or quest being edited.
    ///
    /// This owns the seq of each request in flight, the revision the document was
    /// opened at, whether the text has been changed, and what the last answer was.
    /// The UI asks it questions; it sends what the UI decides, and applies exactly
    /// one answer to what it sent.
    ///
    /// Answers are matched on the request seq: AdminMutationResult in Handle, and
    /// refusals in HandleError and HandleDeny.
    /// </summary>
    public sealed class ContentEditor
    {
        /// <summary>Shown instead of editing a conversation or a quest.</summary>
        public const string ReadOnlyLine =
            "Conversations and quests are read-only in the game: they are written in " +
            "the browser editor on the server machine.";

        /// <summary>
        /// Reads pass false as the second argument and writes pass true; a returned seq of zero
        /// means nothing was sent, which the callers report as "Not connected."
        /// </summary>
        private readonly Func<IWireMessage, bool, uint> _send;
        /// <summary>
        /// Seq of each list request still waiting for its answer, mapped to the kind byte it asked
        /// about; the entry is removed when that request is answered or refused.
        /// </summary>
        private readonly Dictionary<uint, byte> _listSeqs = new Dictionary<uint, byte>();
        /// <summary>
        /// The last list answer for each kind byte; each new answer replaces that kind's list
        /// whole.
        /// </summary>
        private readonly Dictionary<byte, List<ContentListItem>> _lists =
            new Dictionary<byte, List<ContentListItem>>();
        /// <summary>
        /// Warnings from the last upsert answer, or from a draft answer that succeeded.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Warnings from the last delete answer, whether it was a dry run or a real delete.
        /// </summary>
        private readonly List<string> _deleteLines = new List<string>();
        /// <summary>
        /// Each of these seq slots is zero when nothing of that kind is in flight; Busy and Owns
        /// read them.
        /// </summary>
        private uint _getSeq;
        private uint _upsertSeq;
        /// <summary>
        /// Tells Answered whether the upsert in flight was a Check or a Publish, which decides its
        /// status text and whether the document is reopened.
        /// </summary>
        private bool _upsertDry;
        private uint _deleteSeq;
        private bool _deleteDry;
        /// <summary>
        /// Sent as ExpectedVersion with both the dry-run and the real delete of the same target.
        /// </summary>
        private uint _deleteVersion;
        /// <summary>
        /// Seq of each peek in flight, mapped to its id; Peek looks through the values so it does
        /// not ask twice for the same id.
        /// </summary>
        private readonly Dictionary<uint, string> _peekSeqs = new Dictionary<uint, string>();
        /// <summary>
        /// Parsed published bodies, keyed by id with an ordinal comparer so that ids differing only
        /// in case are kept apart.
        /// </summary>
        private readonly Dictionary<string, JObject> _peeked =
            new Dictionary<string, JObject>(StringComparer.Ordinal);

        public string PackId { get; private set; } = string.Empty;
        public string Status { get; private set; } = string.Empty;

        public ContentEditor(Func<IWireMessage, bool, uint> send)
        {
            // Rejecting a null send here lets every later _send call go ahead without a check.
            _send = send ?? throw new ArgumentNullException(nameof(send));
        }

        public JsonForm? Form { get; private set; }
        public string OpenId => Form?.Id ?? string.Empty;
        public uint Version { get; private set; }
        /// <summary>
        /// Version stays 0 after StartNew, and also after loading a draft that was never published,
        /// so both count as new.
        /// </summary>
        public bool IsNew => Form != null && Version == 0;

        /// <summary>Whether the text has been changed since it was loaded or published.</summary>
        public bool Dirty { get; private set; }

        /// <summary>True while the window must not send anything new.</summary>
        public bool Busy => _getSeq != 0 || _upsertSeq != 0 || _deleteSeq != 0 || _draftSeq != 0;

        public bool ReadOnly => Form != null && WrittenElsewhere(Form.Id);

        /// <summary>
        /// A null id is treated as empty, and an id that does not parse is not counted as written
        /// elsewhere.
        /// </summary>
        public static bool WrittenElsewhere(string id)
        {
            var parsed = AliveId.TryParse(id ?? string.Empty, out var aliveId, out _);
            return parsed && (aliveId.Kind == AliveIdKind.Dialogue || aliveId.Kind == AliveIdKind.Quest);
        }

        /// <summary>Whether the open document is a draft, not what players meet.</summary>
        public bool IsDraft { get; private set; }
        /// <summary>
        /// Records whether the draft request in flight was a discard, because Drafted must decide
        /// between reopening or closing and marking the document as a draft.
        /// </summary>
        private bool _draftDiscard;
        private uint _draftSeq;

        /// <summary>
        /// RefreshLists sends one list request per entry here, seven in all, in this order.
        /// </summary>
        private static readonly ALIVE.Core.Content.Ids.AliveIdKind[] ListedKinds =
        {
            ALIVE.Core.Content.Ids.AliveIdKind.Shop,
            ALIVE.Core.Content.Ids.AliveIdKind.Npc,
            ALIVE.Core.Content.Ids.AliveIdKind.Currency,
            ALIVE.Core.Content.Ids.AliveIdKind.TradeRecipe,
            ALIVE.Core.Content.Ids.AliveIdKind.Economy,
            ALIVE.Core.Content.Ids.AliveIdKind.Quest,
            ALIVE.Core.Content.Ids.AliveIdKind.Dialogue,
        };

        /// <summary>(entry id, item id) of a peeked shop's buy entries that have an entry id, in file order.</summary>
        public IReadOnlyList<(string EntryId, string Item)> PeekedShopLines(string? shopId)
        {
            // Returns null when the shop has not been peeked, but an empty list when it has been
            // peeked and has no buy_entries array.
            var shop = Peeked(shopId);
            if (shop == null)
            {
                return null;
            }

            var lines = new List<(string, string)>();
            if (shop["buy_entries"] is not JArray entries)
            {
                return lines;
            }

            foreach (var entry in entries.OfType<JObject>())
            {
                // A missing or non-string entry_id becomes empty and the entry is skipped; a
                // non-string item only becomes empty, so {"entry_id":"a","item":5} gives ("a",
                // "").
                var entryId = (entry["entry_id"] as JValue)?.Type == JTokenType.String
                    ? (string)entry["entry_id"] ?? string.Empty : string.Empty;
                var item = (entry["item"] as JValue)?.Type == JTokenType.String
                    ? (string)entry["item"] ?? string.Empty : string.Empty;
                if (entryId.Length > 0)
                {
                    lines.Add((entryId, item));
                }
            }
            return lines;
        }

        /// <summary>Drop the material peeks from earlier visits; their revisions may have changed.</summary>
        public void ForgetPeeks()
        {
            // Peeks still in flight stay in _peekSeqs, so their answers are still stored when they
            // arrive.
            _peeked.Clear();
        }

        /// <summary>Read a document by id. The answer fills the form; nothing is sent for writing.</summary>
        public void Open(string id)
        {
            // Open does not check Busy: a second call overwrites _getSeq, and the earlier answer
            // then fails to match and is swallowed in Handle.
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            _getSeq = _send(new AdminContentGetRequest { Id = id }, false);
            Status = _getSeq == 0 ? "Not connected." : $"Loading {id}…";
        }

        /// <summary>Put a brand-new document in the window. Nothing is sent until it is checked, saved or published.</summary>
        public void StartNew(JsonForm form)
        {
            if (form == null)
            {
                throw new ArgumentNullException(nameof(form));
            }

            // A dialogue or quest id only changes the status line; whatever was already open stays
            // in the form.
            if (WrittenElsewhere(form.Id))
            {
                Status = ReadOnlyLine;
                return;
            }

            Form = form;
            Version = 0;
            PackId = string.Empty;
            // Marked dirty because nothing of it exists on the server yet; Version 0 makes IsNew
            // true and is sent as ExpectedVersion when it is published.
            Dirty = true;
            IsDraft = false;
            LastOk = null;
            _lines.Clear();
            ForgetDelete();
            Status = $"New {form.Id}. Check it, then publish.";
        }

        /// <summary>Forget what was loaded. Its draft, if it had one, stays on the server.</summary>
        public void Close()
        {
            // Requests already in flight are not cancelled, so a get answer that arrives after
            // Close still loads its document into the form.
            Form = null;
            Version = 0;
            PackId = string.Empty;
            Dirty = false;
            IsDraft = false;
            LastOk = null;
            _lines.Clear();
            ForgetDelete();
            Status = string.Empty;
        }

        /// <summary>
        /// Leaves _deleteSeq alone; if a delete answer still arrives, Deleted ignores it because
        /// _deleteId is now empty.
        /// </summary>
        private void ForgetDelete()
        {
            ConfirmingDelete = false;
            _deleteLines.Clear();
            _deleteId = string.Empty;
            _deleteVersion = 0;
            DeleteName = string.Empty;
        }

        /// <summary>Show a line of status.</summary>
        public void Say(string text)
        {
            Status = text ?? string.Empty;
        }

        /// <summary>The text changed: any previous check or publish is no longer what it said it was.</summary>
        public void Touch()
        {
            // Read-only documents never become dirty, and their LastOk is kept.
            if (ReadOnly)
            {
                return;
            }

            Dirty = true;
            LastOk = null;
        }

        /// <summary>Ask whether the document on screen would load, without writing.</summary>
        public void Check()
        {
            Send(dryRun: true, reason: string.Empty);
        }

        /// <summary>Write the document on screen to its live file.</summary>
        public void Publish(string reason)
        {
            Send(dryRun: false, reason: (reason ?? string.Empty).Trim());
        }

        /// <summary>Save the document on screen as this content's draft, without changing what players meet.</summary>
        public void SaveDraft(string reason)
        {
            SendDraft(discard: false, reason: (reason ?? string.Empty).Trim());
        }

        /// <summary>Throw the draft away. What players meet is untouched.</summary>
        public void DiscardDraft()
        {
            SendDraft(discard: true, reason: string.Empty);
        }

        /// <summary>
        /// The checks run in this order: no form or busy returns silently, read-only shows
        /// ReadOnlyLine, discarding a non-draft does nothing, and a bad id shows the parse error.
        /// </summary>
        private void SendDraft(bool discard, string reason)
        {
            if (Form == null || Busy)
            {
                return;
            }

            if (ReadOnly)
            {
                Status = ReadOnlyLine;
                return;
            }

            if (discard && !IsDraft)
            {
                return;
            }

            if (!AliveId.TryParse(Form.Id, out var parsed, out var error))
            {
                Status = $"The id is not valid: {error}";
                return;
            }

            _draftDiscard = discard;
            // BaseVersion records the published version the draft starts from, and a discard sends
            // an empty body.
            _draftSeq = _send(new AdminContentDraftRequest
            {
                Kind = (byte)parsed.Kind,
                Id = Form.Id,
                PackId = PackId,
                BaseVersion = Version,
                BodyJson = discard ? string.Empty : Form.ToJson(),
                Discard = discard,
                Reason = reason,
            }, true);

            Status = _draftSeq == 0 ? "Not connected." : discard ? "Throwing the draft away…" : "Saving the draft…";
        }

        private void Drafted(AdminMutationResult result)
        {
            // On failure the previous warning lines and the draft state are left as they were.
            if (!result.Ok)
            {
                Status = "The draft was not saved.";
                return;
            }

            _lines.Clear();
            _lines.AddRange(result.Warnings);
            var audit = " (audit row " + result.AuditId.ToString(CultureInfo.InvariantCulture) + ")";

            if (_draftDiscard)
            {
                IsDraft = false;
                var id = OpenId;
                // The id and the published flag are captured first, because Close clears both
                // OpenId and Version.
                var published = Version != 0;
                RefreshLists();
                if (published)
                {
                    // Open replaces the status line right away, which is why Status is set again
                    // after this branch.
                    Open(id); // back to what players meet
                }
                else
                {
                    Close(); // it was never published; there is nothing of it
                }
                Status = "Draft thrown away" + audit +
                         (published ? ". Back to what players meet." : ". It was never published, so nothing is open.");
                return;
            }

            // After a successful save the text matches the server's draft, so it is no longer
            // dirty, but the last check result no longer applies.
            Dirty = false;
            IsDraft = true;
            LastOk = null;
            Status = "Saved as a draft" + audit + ". Players do not meet it; publish it when it is ready.";
            RefreshLists();
        }

        /// <summary>The id being asked about for deletion, empty when none.</summary>
        public string? DeleteId => _deleteId;

        /// <summary>
        /// Called with the deleted id after a real delete succeeds, once the form and lists have
        /// been updated.
        /// </summary>
        public Action<string> AfterDelete { get; set; }

        private string _deleteId = string.Empty;

        /// <summary>Ask about deleting the open document: first what would go, then (see Delete) whether.</summary>
        public void AskDelete()
        {
            // Versions of 0, meaning StartNew documents and drafts that were never published, have
            // nothing on the server to delete.
            if (Form == null || IsNew)
            {
                return;
            }

            AskDelete(Form.Id, Version, Form.DisplayName);
        }

        /// <summary>
        /// Ask about deleting something this editor is not holding: opening it first
        /// would put a different document in the form, which is not what was asked
        /// about.
        /// </summary>
        public void AskDelete(string id, uint version, string name)
        {
            if (Busy || string.IsNullOrEmpty(id))
            {
                return;
            }

            if (WrittenElsewhere(id))
            {
                Status = ReadOnlyLine;
                return;
            }

            // ConfirmingDelete is cleared before the dry run so that Delete cannot act until the
            // dry-run answer comes back with Ok.
            _deleteId = id;
            _deleteVersion = version;
            DeleteName = string.IsNullOrEmpty(name) ? id : name;
            ConfirmingDelete = false;
            _deleteLines.Clear();
            SendDelete(dryRun: true, reason: string.Empty);
        }

        /// <summary>Delete it, for real. Does nothing until Ask has come back.</summary>
        public void Delete(string reason)
        {
            if (!ConfirmingDelete)
            {
                return;
            }

            SendDelete(dryRun: false, reason: (reason ?? string.Empty).Trim());
        }

        /// <summary>Back out: delete nothing.</summary>
        public void KeepIt()
        {
            ForgetDelete();
            Status = "Kept.";
        }

        /// <summary>
        /// The dry run and the real delete send the same fields except DryRun and Reason; Cascade
        /// is always true.
        /// </summary>
        private void SendDelete(bool dryRun, string reason)
        {
            if (Busy || _deleteId.Length == 0)
            {
                return;
            }

            if (!AliveId.TryParse(_deleteId, out var parsed, out var error))
            {
                Status = $"The id is not valid: {error}";
                // An unparseable id also clears the target, so no stale confirmation is left
                // behind.
                ForgetDelete();
                return;
            }

            _deleteDry = dryRun;
            _deleteSeq = _send(new AdminContentDeleteRequest
            {
                Kind = (byte)parsed.Kind,
                Id = _deleteId,
                ExpectedVersion = _deleteVersion,
                Cascade = true,
                DryRun = dryRun,
                Reason = reason,
            }, true);

            Status = _deleteSeq == 0
                ? "Not connected." : dryRun ? $"Asking what deleting {DeleteName} would do…" : $"Deleting {DeleteName}…";

            // A send that fails clears the target, so a later Delete cannot act on a question that
            // was never asked.
            if (_deleteSeq == 0)
            {
                ForgetDelete();
            }
        }

        private void Deleted(AdminMutationResult result)
        {
            // Empty after KeepIt or a refusal, in which case a late answer is dropped.
            if (_deleteId.Length == 0)
            {
                return;
            }

            _deleteLines.Clear();
            _deleteLines.AddRange(result.Warnings);

            if (_deleteDry)
            {
                // When the dry run fails, DeleteLines holds what blocks the delete rather than
                // what it would do, and Delete stays disabled.
                ConfirmingDelete = result.Ok;
                Status = result.Ok
                    ? $"Delete {DeleteName}? This is what it would do:"
                    : $"{DeleteName} cannot be deleted yet:";
                return;
            }

            // Confirmation is cleared after every real attempt; after a failure the user must ask
            // again before Delete does anything.
            ConfirmingDelete = false;

            if (!result.Ok)
            {
                Status = "Not deleted: something changed since you asked. See below.";
                return;
            }

            // Copied because ForgetDelete clears both fields before they go into the status line.
            var deleted = _deleteId;
            var name = DeleteName;

            // Only closes the form when the deleted document is the one open, for example after
            // the AskDelete overload was used on another id.
            if (string.Equals(OpenId, deleted, StringComparison.Ordinal))
            {
                Close();
            }
            ForgetDelete();

            Status = $"Deleted {name} ({deleted}, audit row " +
                     result.AuditId.ToString(CultureInfo.InvariantCulture) +
                     "). Its file is kept in its pack's .history folder.";

            RefreshLists();

            AfterDelete?.Invoke(deleted);
        }

        public bool ConfirmingDelete { get; private set; }
        public string DeleteName { get; private set; } = string.Empty;

        public IReadOnlyList<string> DeleteLines => _deleteLines;

        /// <summary>Whether the answer to the last Check or Publish said the document would load.</summary>
        public bool? LastOk { get; private set; }

        public IReadOnlyList<string> Lines => _lines;

        /// <summary>What the last refresh said exists, of one kind.</summary>
        public IReadOnlyList<ContentListItem> Listed(AliveIdKind kind) =>
            _lists.TryGetValue((byte)kind, out var items) ? items : Array.Empty<ContentListItem>();

        /// <summary>Ask the server what exists, kind by kind. The answers fill Listed().</summary>
        public void RefreshLists()
        {
            // Not blocked by Busy; a request that could not be sent (seq 0) is not recorded, so
            // that kind keeps its old list.
            foreach (var kind in ListedKinds)
            {
                var seq = _send(new AdminContentListRequest { Kind = (byte)kind, Limit = 100 }, false);
                if (seq != 0)
                {
                    _listSeqs[seq] = (byte)kind;
                }
            }
        }

        /// <summary>
        /// Read a document's published form, once, into memory, without opening it
        /// in the form.
        /// </summary>
        public void Peek(string id)
        {
            // Skips an id that is already stored or whose peek is still in flight; ContainsValue
            // scans every pending peek.
            if (string.IsNullOrEmpty(id) || _peeked.ContainsKey(id) || _peekSeqs.ContainsValue(id))
            {
                return;
            }

            var seq = _send(new AdminContentGetRequest { Id = id, PublishedOnly = true }, false);
            if (seq != 0)
            {
                _peekSeqs[seq] = id;
            }
        }

        /// <summary>The parsed form of a document, if <c>Peek</c> has come back with it.</summary>
        public JObject Peeked(string id)
        {
            return id != null && _peeked.TryGetValue(id, out var form) ? form : null;
        }

        /// <summary>
        /// Returns true when the message was consumed here, and false so the caller can offer it
        /// elsewhere.
        /// </summary>
        public bool Handle(ushort type, ByteString payload)
        {
            if (payload == null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            switch (type)
            {
                case 267: // AdminContentListResult
                    if (!WireMessage.TryParse(payload, AdminContentListResult.Read, out var listed, out _, out _))
                    {
                        return false;
                    }
                    // A list answer with a seq this editor never sent is left to other handlers.
                    if (!_listSeqs.TryGetValue(listed.InReplyToSeq, out var kind))
                    {
                        return false;
                    }
                    _listSeqs.Remove(listed.InReplyToSeq);
                    // Items are sorted by display name ignoring case, using ordinal comparison so
                    // the order does not depend on the culture.
                    _lists[kind] = new List<ContentListItem>(
                        listed.Items.OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase));
                    return true;

                case 273: // AdminContentGetResult
                    if (!WireMessage.TryParse(payload, AdminContentGetResult.Read, out var got, out _, out _))
                    {
                        return false;
                    }
                    // Peek answers are checked before the form's get, because both arrive as the
                    // same message type.
                    if (_peekSeqs.TryGetValue(got.InReplyToSeq, out var peek))
                    {
                        _peekSeqs.Remove(got.InReplyToSeq);
                        try
                        {
                            // A body that is not valid JSON stores nothing, and because its seq
                            // has already been removed, a later Peek asks again.
                            _peeked[peek] = JObject.Parse(got.BodyJson);
                        }
                        catch (JsonException)
                        {
                        }
                        return true;
                    }
                    if (got.InReplyToSeq != _getSeq)
                    {
                        return true; // not ours, but still ours to swallow
                    }
                    _getSeq = 0;
                    Loaded(got);
                    return true;

                case 304: // AdminMutationResult
                    if (!WireMessage.TryParse(payload, AdminMutationResult.Read, out var answered, out _, out _))
                    {
                        return false;
                    }
                    // Seq 0 is excluded first, so idle slots that hold 0 never match; delete and
                    // draft are tried before upsert.
                    if (answered.InReplyToSeq != 0 && answered.InReplyToSeq == _deleteSeq)
                    {
                        _deleteSeq = 0;
                        Deleted(answered);
                        return true;
                    }
                    if (answered.InReplyToSeq != 0 && answered.InReplyToSeq == _draftSeq)
                    {
                        _draftSeq = 0;
                        Drafted(answered);
                        return true;
                    }
                    if (answered.InReplyToSeq == 0 || answered.InReplyToSeq != _upsertSeq)
                    {
                        return false;
                    }
                    _upsertSeq = 0;
                    Answered(answered);
                    return true;

                default:
                    return false;
            }
        }

        public bool HandleError(ErrorReply error)
        {
            if (error == null)
            {
                throw new ArgumentNullException(nameof(error));
            }

            // Owns also clears the matched slot, so Busy drops and the window can send again.
            if (!Owns(error.InReplyToSeq))
            {
                return false;
            }

            // Refusals of list and peek requests also land here, so they overwrite the status line
            // and set LastOk to false.
            Status = $"Refused: {AdminClient.Explain(error.Code)}" +
                     (error.Detail.Length > 0 ? " — " + error.Detail : string.Empty) +
                     $" (reference {error.CorrelationId}).";
            LastOk = false;
            return true;
        }

        public bool HandleDeny(DenyReply deny)
        {
            if (deny == null)
            {
                throw new ArgumentNullException(nameof(deny));
            }

            if (!Owns(deny.InReplyToSeq))
            {
                return false;
            }

            Status = $"Not allowed: this server has not given you '{deny.Permission}'.";
            LastOk = false;
            return true;
        }

        /// <summary>
        /// Checks the single-request slots in order and then the list and peek maps; removing from
        /// a map is the same as the ownership test for it.
        /// </summary>
        private bool Owns(uint seq)
        {
            if (seq == 0)
            {
                return false;
            }
            if (seq == _getSeq)
            {
                _getSeq = 0;
            }
            else if (seq == _upsertSeq)
            {
                _upsertSeq = 0;
            }
            else if (seq == _draftSeq)
            {
                _draftSeq = 0;
            }
            else if (seq == _deleteSeq)
            {
                _deleteSeq = 0;
                // A refused delete also drops the target, so the user has to ask again.
                ForgetDelete();
            }
            else if (!_listSeqs.Remove(seq) && !_peekSeqs.Remove(seq))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Follows the same guard order as SendDraft; ExpectedVersion is the version loaded, or 0
        /// for a document that was never published.
        /// </summary>
        private void Send(bool dryRun, string reason)
        {
            if (Form == null || Busy)
            {
                return;
            }

            if (ReadOnly)
            {
                Status = ReadOnlyLine;
                return;
            }

            if (!AliveId.TryParse(Form.Id, out var parsed, out var error))
            {
                Status = $"The id is not valid: {error}";
                return;
            }

            _upsertDry = dryRun;
            _upsertSeq = _send(new AdminContentUpsertRequest
            {
                Kind = (byte)parsed.Kind,
                Id = Form.Id,
                PackId = PackId,
                ExpectedVersion = Version,
                BodyJson = Form.ToJson(),
                DryRun = dryRun,
                Reason = reason,
            }, true);

            Status = _upsertSeq == 0 ? "Not connected." : (dryRun ? "Checking…" : "Publishing…");
        }

        private void Loaded(AdminContentGetResult got)
        {
            // If the body does not parse, the previous form, version and lines stay as they were
            // and only the status changes.
            JObject document;
            try
            {
                document = JObject.Parse(got.BodyJson);
            }
            catch (JsonException error)
            {
                Status = $"{got.Id}'s file is not valid JSON, so it cannot be edited here: {error.Message}";
                return;
            }

            // The form class is chosen by the kind the server reports, not by the id; an unhandled
            // kind sets Form to null, so nothing is open.
            Form = (AliveIdKind)got.Kind switch
            {
                AliveIdKind.Shop => (JsonForm)new ShopForm(document),
                AliveIdKind.TradeRecipe => new TradeForm(document),
                AliveIdKind.Currency => new CurrencyForm(document),
                AliveIdKind.Economy => new EconomyForm(document),
                AliveIdKind.Quest => new QuestForm(document),
                AliveIdKind.Dialogue => new DialogueForm(document),
                AliveIdKind.Npc => new NpcForm(document),
                _ => null,
            };

            if (Form == null)
            {
                Status = $"This console does not edit {got.Id} yet.";
                return;
            }

            Version = got.Version;
            PackId = got.PackId;
            Dirty = false;
            // The server's Draft flag decides whether the form shows the draft or the published
            // document.
            IsDraft = got.Draft;
            LastOk = null;
            _lines.Clear();
            ForgetDelete();

            if (got.Draft)
            {
                // The saved time is capped at the largest value FromUnixTimeMilliseconds accepts,
                // so a very large server value cannot throw here.
                var saved = got.DraftSavedUnixMs == 0
                    ? string.Empty
                    : " on " + DateTimeOffset.FromUnixTimeMilliseconds(
                        (long)Math.Min((ulong)253402300799999, got.DraftSavedUnixMs))
                          .UtcDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
                // With Version 5 and DraftBaseVersion 3, the line says players meet version 5,
                // published after the draft was started from version 3; with equal versions it
                // takes the shorter wording.
                Status = $"Draft of {got.Id}{saved}. " + (got.Version == 0
                             ? "It has never been published."
                             : got.DraftBaseVersion != got.Version
                                 ? $"Players meet version {got.Version}, published after this draft was " +
                                   $"started (from version {got.DraftBaseVersion}): publishing the draft " +
                                   "replaces it."
                                 : $"Players meet version {got.Version} until it is published.");
                return;
            }

            Status = $"{got.Id} ({got.PackId}/{got.File}, version {got.Version}" +
                     (got.State == 2 ? ", HELD BACK: it has errors" : string.Empty) + ").";
        }

        private void Answered(AdminMutationResult result)
        {
            _lines.Clear();
            _lines.AddRange(result.Warnings);
            // Set for both checks and publishes, so the window shows the result of the last answer
            // whichever it was.
            LastOk = result.Ok;

            if (_upsertDry)
            {
                Status = result.Ok ? "Checked: it would load. Publish when ready." : "Checked: it would not load. See below.";
                return;
            }

            // A publish that fails keeps the text dirty and the draft flag as it was, so the user
            // can fix it and try again.
            if (!result.Ok)
            {
                Status = "Not published: it would not load. See below.";
                return;
            }

            Dirty = false;
            IsDraft = false;
            // Captured before RefreshLists and Open; reopening fetches the new Version and PackId
            // from the server.
            var id = OpenId;
            Status = "Published (audit row " + result.AuditId.ToString(CultureInfo.InvariantCulture) + "). Players see it now.";

            // Open replaces the status line; keep this one.
            var published = Status;
            RefreshLists();
            // Open sets _getSeq, so the window stays Busy until the reloaded document arrives, and
            // a second publish cannot go out with the old ExpectedVersion.
            Open(id);
            Status = published;
        }
    }

    /// <summary>A price being edited, one row per line of a shop.</summary>
    public sealed class PriceRow
    {
        public long Vu { get; set; }
        public string Item { get; set; } = string.Empty;
    }
}
