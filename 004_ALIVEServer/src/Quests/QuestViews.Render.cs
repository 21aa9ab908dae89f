using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;

namespace ALIVE.Server.Quests
{
    public sealed partial class QuestViews
    {
        /// <summary>
        /// One instance as its holder reads it: the quest's name, who gave it, what it is about, how
        /// it stands, the steps they may see and what it pays. A job reads as what was rolled, with
        /// its board as the giver.
        /// </summary>
        public QuestView Render(QuestInstanceRecord instance)
        {
            if (instance is null) throw new ArgumentNullException(nameof(instance));

            QuestDefinition? quest = JobViews.ForJob(Definition(instance.QuestId), instance);
            JobRolled? rolled = instance.Job is { Rolled.Length: > 0 } job ? JobRolled.Parse(job.Rolled) : null;
            QuestEnding? ending = quest is null ? null : QuestFlow.EndingOf(quest, instance);
            HashSet<string> live = quest is null ? new HashSet<string>(StringComparer.Ordinal) : QuestFlow.LiveSteps(quest, instance);
            IReadOnlyDictionary<string, string> waitingOnAdmin = Lifecycle?.WaitingOnAdmin(instance) ?? new Dictionary<string, string>();

            // A step still hidden is left off; the rest are shown in the quest's own order.
            var objectives = instance.Objectives.Where(o => o.Revealed).OrderBy(o => o.OrderIndex)
                .Take(QuestView.MaxObjectives)
                .Select(o => new QuestObjectiveView
                {
                    ObjectiveId = o.ObjectiveId,
                    Text = WireText.Clip(StepText(quest, instance, o, rolled), 256),
                    Revealed = o.Revealed,
                    Current = o.Current,
                    Required = o.Required,
                    Optional = o.Optional,
                    // Waiting on the step before it, or on an admin's check, while the quest runs.
                    Waiting = instance.IsOpen && !o.IsDone && quest is not null
                              && (!live.Contains(o.ObjectiveId) || waitingOnAdmin.ContainsKey(o.ObjectiveId)),
                }).ToList();

            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long? deadline = instance.Clock.HasDeadline ? Lifecycle?.DeadlineOf(instance.Clock) : instance.DeadlineMs;
            // A stopped clock tells what it has left; a running one, what is left of it now.
            long left = deadline is long due ? Math.Max(0, due - now) : instance.Clock.LeftMs ?? 0;

            return new QuestView
            {
                InstanceId = (ulong)instance.InstanceId,
                QuestId = WireText.Clip(instance.QuestId, 128),
                Title = WireText.Clip(quest?.Envelope.DisplayName ?? Readable(instance.QuestId), 128),
                Giver = WireText.Clip(instance.Job is not null ? BoardName(instance.Job) : Npc(quest?.GiverNpc), 64),
                Summary = WireText.Clip(Summary(quest, instance, ending), 512),
                State = (byte)instance.State,
                Tracked = instance.Tracked,
                Reward = quest is null ? string.Empty : Reward(quest, ending, instance),
                AcceptedUnixMs = (ulong)Math.Max(0, instance.AcceptedMs ?? 0),
                FinishedUnixMs = (ulong)Math.Max(0, instance.CompletedMs ?? 0),
                Attempt = (ushort)Math.Clamp(instance.Attempt, 1, ushort.MaxValue),
                RemoteTurnIn = RemoteTurnIn(quest),
                TurnIn = WireText.Clip(TurnIn(quest, instance), 64),
                Objectives = objectives,
                Status = WireText.Clip(Status(instance), 256),
                DeadlineUnixMs = (ulong)Math.Max(0, deadline ?? 0),
                TimeLeftMs = (ulong)left,
            };
        }

        /// <summary>
        /// What the quest is about: a job's board notice, else the reached ending's journal line, else
        /// the quest's summary or description.
        /// </summary>
        private string Summary(QuestDefinition? quest, QuestInstanceRecord instance, QuestEnding? ending)
        {
            if (quest is null) return string.Empty;
            string notice = instance.Job is not null ? JobNotice?.Invoke(instance, quest) ?? string.Empty : string.Empty;
            if (notice.Length > 0) return notice;
            if (ending is not null && !string.IsNullOrEmpty(ending.Journal)) return ending.Journal;
            string summary = Text(quest, "summary");
            return summary.Length > 0 ? summary : Text(quest, "description");
        }

        /// <summary>
        /// Whom the quest is handed in to, by name: a job's chosen hand-in or its board, else the
        /// quest's (or its reached ending's) turn-in NPC.
        /// </summary>
        private string TurnIn(QuestDefinition? quest, QuestInstanceRecord instance)
        {
            if (instance.Job is { } job)
            {
                string chosen = job.HandIn.Length > 0 && AliveId.TryParse(job.HandIn, out AliveId handIn, out _) ? Npc(handIn) : string.Empty;
                return chosen.Length > 0 ? chosen : BoardName(job);
            }
            return quest is null ? string.Empty : Npc(QuestFlow.HandInNpc(quest, instance));
        }

        /// <summary>The lifecycle's line on the instance, then what the board says of a job that has left it.</summary>
        private string Status(QuestInstanceRecord instance)
        {
            string said = Lifecycle?.StatusOf(instance) ?? string.Empty;
            string board = instance.Job is not null ? JobStatus?.Invoke(instance) ?? string.Empty : string.Empty;
            return string.Join(" ", new[] { said, board }.Where(s => s.Length > 0));
        }
    }
}
