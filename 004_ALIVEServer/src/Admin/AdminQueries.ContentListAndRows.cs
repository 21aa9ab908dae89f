using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.Quests;
using ALIVE.Server.Sessions;

namespace ALIVE.Server.Admin
{
    public static partial class AdminQueries
    {
        /// <summary>A listed definition that players meet.</summary>
        private const byte ContentPublished = 1;

        /// <summary>A listed definition held back by the load: it failed its checks.</summary>
        private const byte ContentHeldBack = 2;

        /// <summary>A listed draft that was never published.</summary>
        private const byte ContentDraftOnly = 3;

        static AdminQueries()
        {
            // Every state once, for the open and finished scopes to pick from.
            AllStates = Enum.GetValues<QuestState>().Distinct().ToArray();
        }

        /// <summary>
        /// The content roster of one kind (0 for every kind), optionally of one pack: what players
        /// meet, what the load held back and drafts never published, in id order, one page after
        /// the cursor, which is the last id of the page before.
        /// </summary>
        internal static AdminContentListResult ListContent(PackLoadResult current,
            AdminContentListRequest request, RequestContext ctx, ContentDrafts drafts = null)
        {
            if (request.Limit < 1 || request.Limit > AdminContentListRequest.MaxLimit)
            {
                throw ctx.Refuse(ErrorCode.MalformedMessage,
                    "limit " + request.Limit + " is outside 1-" + AdminContentListRequest.MaxLimit);
            }

            bool Wanted(byte kind, string packId) =>
                (request.Kind == 0 || request.Kind == kind)
                && (request.PackId.Length == 0 || string.Equals(request.PackId, packId, StringComparison.Ordinal));

            // Each id is listed once: published over held back, and either over a draft.
            var items = new Dictionary<string, ContentListItem>(StringComparer.Ordinal);
            IEnumerable<(LoadedDefinition Loaded, byte State)> loaded = current == null
                ? Enumerable.Empty<(LoadedDefinition, byte)>()
                : current.Published.Values.Select(l => (l, ContentPublished))
                    .Concat(current.Quarantined.Select(l => (l, ContentHeldBack)));
            foreach ((LoadedDefinition l, byte state) in loaded)
            {
                string id = l.Id.ToString();
                if (items.ContainsKey(id) || !Wanted((byte)l.Id.Kind, l.PackId)) { continue; }
                items[id] = new ContentListItem
                {
                    Kind = (byte)l.Id.Kind,
                    Id = WireText.Clip(id, 128),
                    PackId = WireText.Clip(l.PackId, 64),
                    File = WireText.Clip(l.File, 256),
                    DisplayName = WireText.Clip(l.Definition.Envelope.DisplayName, 128),
                    State = state,
                    Version = (uint)Math.Max(0, l.Definition.Envelope.ContentVersion),
                    Enabled = l.Definition.Envelope.Enabled,
                    HasDraft = drafts?.Get(l.Id) != null,
                };
            }

            foreach (ContentDraft draft in drafts?.List() ?? Array.Empty<ContentDraft>())
            {
                string id = draft.Id.ToString();
                if (items.ContainsKey(id) || !Wanted((byte)draft.Id.Kind, draft.PackId)) { continue; }
                items[id] = new ContentListItem
                {
                    Kind = (byte)draft.Id.Kind,
                    Id = WireText.Clip(id, 128),
                    PackId = WireText.Clip(draft.PackId, 64),
                    DisplayName = WireText.Clip(draft.DisplayName, 128),
                    State = ContentDraftOnly,
                    Version = draft.BaseVersion,
                    HasDraft = true,
                };
            }

            List<ContentListItem> ordered = items.Values.OrderBy(i => i.Id, StringComparer.Ordinal).ToList();
            // The cursor is exclusive: the page starts after the id it names.
            List<ContentListItem> page = ordered
                .Where(i => request.Cursor.Length == 0 || string.CompareOrdinal(i.Id, request.Cursor) > 0)
                .Take(request.Limit + 1).ToList();
            bool more = page.Count > request.Limit;
            if (more) { page.RemoveAt(page.Count - 1); }
            return new AdminContentListResult
            {
                InReplyToSeq = ctx.Seq,
                Items = page,
                Cursor = more ? page[page.Count - 1].Id : string.Empty,
                Total = (uint)ordered.Count,
            };
        }

        /// <summary>
        /// One instance as the quest ledger shows it, with the lifecycle's status line and the
        /// manual steps waiting on an admin marked, when there is a lifecycle.
        /// </summary>
        internal static QuestInstanceRow Row(QuestInstanceRecord instance, QuestLifecycle lifecycle = null)
        {
            IReadOnlyDictionary<string, string> waiting = lifecycle?.WaitingOnAdmin(instance) ?? new Dictionary<string, string>();
            long? deadline = instance.Clock.HasDeadline && lifecycle != null ? lifecycle.DeadlineOf(instance.Clock) : instance.DeadlineMs;
            return new QuestInstanceRow
            {
                InstanceId = Stamp(instance.InstanceId),
                PlatformId = WireText.Clip(instance.PlatformId, 64),
                QuestId = WireText.Clip(instance.QuestId, 512),
                State = (byte)instance.State,
                Attempt = (ushort)Math.Clamp(instance.Attempt, 0, ushort.MaxValue),
                AcceptedAtUnixMs = Stamp(instance.AcceptedMs),
                CompletedAtUnixMs = Stamp(instance.CompletedMs),
                DeadlineUnixMs = Stamp(deadline),
                CooldownUntilUnixMs = Stamp(instance.CooldownUntilMs),
                RewardGroupId = WireText.Clip(instance.RewardGroupId, 36),
                StaleReason = WireText.Clip(instance.StaleReason, 1024),
                Objectives = instance.Objectives.OrderBy(o => o.OrderIndex).Take(QuestInstanceRow.MaxObjectives)
                    .Select(o => new QuestObjectiveRow
                    {
                        ObjectiveId = WireText.Clip(o.ObjectiveId, 64),
                        Current = o.Current,
                        Required = o.Required,
                        Optional = o.Optional,
                        Done = o.IsDone,
                        Manual = waiting.ContainsKey(o.ObjectiveId),
                        Text = waiting.TryGetValue(o.ObjectiveId, out string hint) ? WireText.Clip(hint, 200) : string.Empty,
                    }).ToList(),
                Status = WireText.Clip(lifecycle?.StatusOf(instance) ?? string.Empty, 256),
            };
        }
    }
}
