using System;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Sessions;

namespace ALIVE.Server.Quests;

/// <summary>
/// Turns the engine's moves into <see cref="QuestUpdated"/> messages to the people who hold
/// quests.
/// </summary>
/// <remarks>
/// A quest board that waits for its holder to ask is a board only as live as they last looked at
/// it, so the moves go out over the wire as they happen.
/// </remarks>
public sealed class QuestNotifier : IDisposable
{
    private readonly QuestEngine _quests;
    private readonly QuestViews _views;
    private readonly SessionGateway _gateway;
    private readonly IAliveLog _log;
    private bool _listening;

    public QuestNotifier(QuestEngine quests, QuestViews views, SessionGateway gateway, IAliveLog log)
    {
        _quests = quests ?? throw new ArgumentNullException(nameof(quests));
        _views = views ?? throw new ArgumentNullException(nameof(views));
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Messages sent so far.</summary>
    public int Sent { get; private set; }

    /// <summary>Begin listening.  Once — a second call is ignored, as for the other drivers.</summary>
    public void Start()
    {
        // A second subscription would call OnMoved twice per move and send every message twice.
        if (_listening)
        {
            return;
        }

        _quests.Moved += OnMoved;
        _listening = true;
    }

    public void Dispose()
    {
        if (!_listening)
        {
            return;
        }

        // The flag is cleared here, so Start after Dispose subscribes again.
        _quests.Moved -= OnMoved;
        _listening = false;
    }

    /// <summary>
    /// What the holder's screen should read from an event of this kind, or zero when the kind
    /// moves nothing a screen draws.
    /// </summary>
    public static byte ChangeOf(QuestEventKind kind) => kind switch
    {
        QuestEventKind.Accepted => QuestUpdateChange.Accepted,
        QuestEventKind.Reaccepted => QuestUpdateChange.Accepted,
        QuestEventKind.ObjectiveProgressed => QuestUpdateChange.ObjectiveProgressed,
        QuestEventKind.ObjectiveCompleted => QuestUpdateChange.ObjectiveCompleted,
        QuestEventKind.ObjectiveDelivered => QuestUpdateChange.ObjectiveCompleted,
        QuestEventKind.ReadyForTurnIn => QuestUpdateChange.ObjectiveCompleted,
        QuestEventKind.QuestCompleted => QuestUpdateChange.QuestCompleted,
        QuestEventKind.Abandoned => QuestUpdateChange.Abandoned,
        QuestEventKind.HandedIn => QuestUpdateChange.HandedIn,
        QuestEventKind.Failed => QuestUpdateChange.Failed,
        QuestEventKind.Paused => QuestUpdateChange.Paused,
        QuestEventKind.Resumed => QuestUpdateChange.Resumed,
        QuestEventKind.Returned => QuestUpdateChange.Returned,
        QuestEventKind.Restarted => QuestUpdateChange.Restarted,
        QuestEventKind.Reset => QuestUpdateChange.Restarted,
        QuestEventKind.Reopened => QuestUpdateChange.Restarted,
        _ => QuestUpdateChange.Nothing,
    };

    /// <summary>
    /// What the holder's screen should have read from <paramref name="e"/>, or
    /// <see cref="QuestUpdateChange.Nothing"/> when the move moved nothing it can show.
    /// </summary>
    public static byte ChangeOf(QuestMovedEventArgs e)
    {
        if (e is null)
        {
            throw new ArgumentNullException(nameof(e));
        }

        // Checked before the kind, so a quest that drops from Completed to Dead reads as Restarted
        // whatever kind the move carried.
        if (e.Instance.State is QuestState.Dead && e.Previous is QuestState.Completed)
        {
            return QuestUpdateChange.Restarted;
        }

        // The Restarted cases are tried in this order: a restart that completes the quest reads as
        // QuestCompleted, ahead of the Waiting and unchanged-state cases below.
        if (e.Kind is QuestEventKind.Restarted && e.BecameComplete)
        {
            return QuestUpdateChange.QuestCompleted;
        }

        // A restart that lands in Waiting from any other state reads as an objective completed.
        if (e.Kind is QuestEventKind.Restarted && e.Instance.State is QuestState.Waiting &&
            e.Previous is not QuestState.Waiting)
        {
            return QuestUpdateChange.ObjectiveCompleted;
        }

        // A restart that finished objectives but left the state where it was also reads as an
        // objective completed.
        if (e.Kind is QuestEventKind.Restarted && e.Finished.Count > 0 &&
            e.Instance.State == e.Previous)
        {
            return QuestUpdateChange.ObjectiveCompleted;
        }

        return ChangeOf(e.Kind);
    }

    /// <summary>
    /// Push the instance as it now stands to its holder, once, for when there was nothing else
    /// to say — a hand-in is one — so that their screen is not left standing where
    /// the server's truth has already moved on.
    /// </summary>
    public void Refresh(QuestInstanceRecord? instance)
    {
        if (instance is null)
        {
            return;
        }

        try
        {
            // Sent as Restarted with no objective, since nothing moved; Sent grows by one only
            // when PushTo returns more than zero.
            if (_gateway.PushTo(instance.PlatformId, new QuestUpdated
                {
                    Change = QuestUpdateChange.Restarted,
                    Quest = _views.Render(instance),
                }) > 0)
            {
                Sent++;
            }
        }
        catch (Exception ex)
        {
            _log.Failure(
                $"ALIVE quests: could not tell {instance.PlatformId} what they have gathered for {instance.QuestId}.",
                ex);
        }
    }

    private void OnMoved(object? sender, QuestMovedEventArgs e)
    {
        var change = ChangeOf(e);
        // Kinds that map to Nothing send no message and leave Sent unchanged.
        if (change == QuestUpdateChange.Nothing)
        {
            return;
        }

        // Render and push failures are logged, not thrown, so they do not travel back through
        // Moved into the engine that raised it.
        try
        {
            var message = new QuestUpdated
            {
                Change = change,
                ObjectiveId = e.ObjectiveId,
                Quest = _views.Render(e.Instance),
            };

            if (_gateway.PushTo(e.Instance.PlatformId, message) > 0)
            {
                Sent++;
            }
        }
        catch (Exception ex)
        {
            _log.Failure($"ALIVE quests: could not tell {e.Instance.PlatformId} that {e.Instance.QuestId} moved.", ex);
        }
    }
}
