/*
 * Stores per-player quest instances in SQLite: creating them with their objectives, reading and
 * searching them, applying state transitions, keeping the per-instance event log and deadline
 * clocks, and wiping a quest's history. Each public method takes `_gate` and checks disposal
 * before touching `_connection`. Every method that writes does so in one transaction and commits
 * only at the end, so an exception part-way leaves nothing written. The small private helpers take
 * the caller's transaction and never commit themselves. `OpenInstanceId` and `NextAttempt` decide
 * whether a new instance may start and which attempt number it gets; `AddClock` and `WriteClock`
 * share the clock columns between creation and later updates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ALIVE.Core.Storage;
using Microsoft.Data.Sqlite;

namespace ALIVE.Server.Persistence;

public sealed partial class SqliteAliveStore : IAliveStore
{
    /// <summary>
    /// Deletes every instance of one quest for one platform id, along with its events, objective
    /// progress, reward choices and prefixed counters. It moves matching open grants to the state
    /// bound as $expired and resets the objective-effect claims. Empty ids or an unknown player
    /// return an empty QuestWipe without writing anything.
    /// </summary>
    public QuestWipe WipeQuest(string platformId, string questId, string note, long nowMs)
    {
        // Ids of the deleted instances, returned to the caller; events and grants count the rows
        // affected across all of them.
        var instances = new List<long>();
        var events = 0;
        var grants = 0;
        if (string.IsNullOrEmpty(platformId) || string.IsNullOrEmpty(questId))
        {
            return new QuestWipe();
        }
        lock (_gate)
        {
            ThrowIfDisposed();
            using var tx = _connection.BeginTransaction();
            var playerId = PlayerIdOf(platformId, tx);
            // A zero player id means the platform id is unknown; the transaction is disposed
            // without a commit.
            if (playerId == 0)
            {
                return new QuestWipe();
            }
            // Collects every instance id first, whatever its state, so the loop below is not
            // deleting from the table it is still reading.
            using (var find = _connection.CreateCommand())
            {
                find.Transaction = tx;
                find.CommandText =
                    @"SELECT instance_id FROM quest_instance
                      WHERE player_id = $player AND quest_id = $quest
                      ORDER BY instance_id;";
                find.Parameters.AddWithValue("$player", playerId);
                find.Parameters.AddWithValue("$quest", questId);
                using var reader = find.ExecuteReader();
                while (reader.Read())
                {
                    instances.Add(reader.GetInt64(0));
                }
            }
            foreach (var instanceId in instances)
            {
                // Invariant formatting gives the same text the counter and grant keys are compared
                // against, e.g. "42" for instance 42.
                var key = instanceId.ToString(CultureInfo.InvariantCulture);
                // The marker row lasts only while this instance's rows are deleted and is removed
                // again before the next instance, all inside the same transaction.
                Wipe(tx, "INSERT OR IGNORE INTO quest_wipe (instance_id) VALUES ($id);", instanceId);
                events += Wipe(
                    tx,
                    "DELETE FROM quest_instance_event WHERE instance_id = $id;",
                    instanceId);
                Wipe(tx, "DELETE FROM quest_objective_progress WHERE instance_id = $id;", instanceId);
                Wipe(tx, "DELETE FROM reward_choice WHERE instance_id = $id;", instanceId);
                // Removes counters whose ids start with "hv:" or "hg:", then the instance id and
                // "/". For instance 42 the prefixes are "hv:42/" and "hg:42/". The slash keeps
                // counters of instance 421 from matching, and the leading-substring compare gives
                // % or _ no pattern meaning.
                foreach (var prefix in new[] { "hv:", "hg:" })
                {
                    using var cmd = _connection.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        @"DELETE FROM player_counter
                          WHERE platform_id = $who AND substr(counter_id, 1, length($p)) = $p;";
                    cmd.Parameters.AddWithValue("$who", platformId);
                    cmd.Parameters.AddWithValue("$p", prefix + key + "/");
                    cmd.ExecuteNonQuery();
                }
                using (var close = _connection.CreateCommand())
                {
                    close.Transaction = tx;
                    // Matches grants whose source id is the instance key itself or begins with the
                    // key and "#", e.g. "42" or "42#3" but not "421". Only rows in the four listed
                    // states change, so a grant already past them keeps its state.
                    close.CommandText =
                        @"UPDATE grant_item SET state = $expired, updated_ms = $now, detail = $note
                          WHERE platform_id = $who AND source_kind = 'quest'
                            AND (source_id = $key OR substr(source_id, 1, length($key) + 1)
                                 = $key || '#')
                            AND state IN ($pending, $offered, $mailbox, $stalled);";
                    close.Parameters.AddWithValue("$expired", 6);
                    close.Parameters.AddWithValue("$now", nowMs);
                    // A null note becomes empty, and the note is cut to 256 characters before it
                    // is stored in detail.
                    close.Parameters.AddWithValue("$note", Clip(note ?? string.Empty, 256));
                    close.Parameters.AddWithValue("$who", platformId);
                    close.Parameters.AddWithValue("$key", key);
                    close.Parameters.AddWithValue("$pending", 1);
                    close.Parameters.AddWithValue("$offered", 2);
                    close.Parameters.AddWithValue("$mailbox", 4);
                    close.Parameters.AddWithValue("$stalled", 5);
                    grants += close.ExecuteNonQuery();
                }
                // The instance row goes last, after every row keyed by its id has been removed or
                // closed.
                Wipe(tx, "DELETE FROM quest_instance WHERE instance_id = $id;", instanceId);
                Wipe(tx, "DELETE FROM quest_wipe WHERE instance_id = $id;", instanceId);
            }
            // Clears the fired-effect claims for the whole quest once, after the loop, so a later
            // ClaimObjectiveEffects starts a new window. This runs even when the player had no
            // instances.
            using (var fired = _connection.CreateCommand())
            {
                fired.Transaction = tx;
                fired.CommandText =
                    "DELETE FROM objective_effect_fired WHERE platform_id = $who AND quest_id = $quest;";
                fired.Parameters.AddWithValue("$who", platformId);
                fired.Parameters.AddWithValue("$quest", questId);
                fired.ExecuteNonQuery();
            }
            tx.Commit();
        }
        return new QuestWipe
        {
            Instances = instances,
            Events = events,
            GrantsClosed = grants,
        };
    }

    /// <summary>
    /// Runs one statement bound to a single $id inside the caller's transaction and returns the
    /// affected row count. WipeQuest adds that count only for events.
    /// </summary>
    private int Wipe(SqliteTransaction tx, string sql, long id)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates an instance in the offered or active state, with its objective rows, an optional job
    /// take and a first Offer or Accept event. It returns the record read back before commit, or
    /// null when the player already has an open instance of this quest. It throws for a bad
    /// argument or an unknown player.
    /// </summary>
    public QuestInstanceRecord CreateQuestInstance(NewQuestInstance instance)
    {
        if (instance is null)
        {
            throw new ArgumentNullException(nameof(instance));
        }
        if (instance.QuestId.Length == 0 || instance.QuestId.Length > 128)
        {
            throw new ArgumentException("A quest id is 1 to 128 characters.", nameof(instance));
        }
        if (instance.State != QuestState.Offered && instance.State != QuestState.Active)
        {
            throw new ArgumentException("A new instance starts offered or active.", nameof(instance));
        }
        // An objective with a required count below one or an empty id rejects the whole instance
        // before any write.
        if (instance.Objectives.Any(o => o.Required < 1 || o.ObjectiveId.Length == 0))
        {
            throw new ArgumentException(
                "Every objective needs an id and a required count of at least one.",
                nameof(instance));
        }
        lock (_gate)
        {
            ThrowIfDisposed();
            using var tx = _connection.BeginTransaction();
            var playerId = PlayerIdOf(instance.PlatformId, tx);
            if (playerId == 0)
            {
                throw new InvalidOperationException(
                    $"The server has never seen player '{instance.PlatformId}'.");
            }
            // Only one open instance is allowed per player and quest; the null return is the
            // caller's signal that nothing was created.
            if (OpenInstanceId(playerId, instance.QuestId, tx) != 0)
            {
                return null;
            }
            // Attempt numbers count up per player and quest over all stored instances.
            var attempt = NextAttempt(playerId, instance.QuestId, tx);

            long instanceId;
            using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // The new id is one above the larger of the current maximum instance id and the
                // last value in quest_instance_seq. Ids therefore keep rising after the highest
                // rows are wiped: with max 10 left and a recorded last of 11, the next id is 12.
                // The upsert then keeps the larger value in the sequence row, and the final SELECT
                // supplies the id read by ExecuteScalar.
                cmd.CommandText =
                    @"INSERT INTO quest_instance
                          (instance_id, player_id, quest_id, state, attempt, def_version,
                           migration_policy, snapshot, offered_ms, accepted_ms, deadline_ms, clock,
                           clock_left_ms, clock_world_s, clock_budget_ms, on_deadline, grace_ms,
                           hold)
                      VALUES
                          (MAX(IFNULL((SELECT MAX(instance_id) FROM quest_instance), 0),
                               IFNULL((SELECT last FROM quest_instance_seq WHERE one = 1), 0)) + 1,
                           $player, $quest, $state, $attempt, $version, $policy, $snapshot, $offered,
                           $accepted, $deadline, $clock, $left, $world, $budget, $on, $grace, $hold);
                      INSERT INTO quest_instance_seq (one, last) VALUES (1, last_insert_rowid())
                          ON CONFLICT (one) DO UPDATE SET last = MAX(last, excluded.last);
                      SELECT last FROM quest_instance_seq WHERE one = 1;";
                cmd.Parameters.AddWithValue("$player", playerId);
                cmd.Parameters.AddWithValue("$quest", instance.QuestId);
                cmd.Parameters.AddWithValue("$state", QuestStates.Name(instance.State));
                cmd.Parameters.AddWithValue("$attempt", attempt);
                cmd.Parameters.AddWithValue("$version", instance.DefinitionVersion);
                cmd.Parameters.AddWithValue(
                    "$policy",
                    instance.Policy == MigrationPolicy.FollowLive ? "follow_live" : "snapshot");
                cmd.Parameters.AddWithValue(
                    "$snapshot",
                    instance.Snapshot.Length == 0 ? DBNull.Value : instance.Snapshot);
                cmd.Parameters.AddWithValue("$offered", instance.OfferedMs);
                cmd.Parameters.AddWithValue(
                    "$accepted",
                    instance.AcceptedMs is { } acc ? acc : DBNull.Value);
                // A supplied clock's deadline takes precedence over the instance's own DeadlineMs;
                // either being null stores NULL.
                var deadline = instance.Clock is not null ? instance.Clock.DeadlineMs : instance.DeadlineMs;
                cmd.Parameters.AddWithValue("$deadline", deadline is { } deadlineOrDbNull ? deadlineOrDbNull : DBNull.Value);
                // Without a clock the Empty clock binds the clock columns, which the statement
                // always names.
                AddClock(cmd, instance.Clock ?? QuestClock.Empty);
                instanceId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            foreach (var objective in instance.Objectives)
            {
                using var cmd = _connection.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"INSERT INTO quest_objective_progress
                          (instance_id, objective_id, current, required, completed_ms, optional,
                           order_index, revealed)
                      VALUES ($id, $obj, $current, $required, $done, $optional, $order, $revealed);";
                cmd.Parameters.AddWithValue("$id", instanceId);
                cmd.Parameters.AddWithValue("$obj", objective.ObjectiveId);
                // Only the starting count is floored at zero; it is not capped at the required
                // count here.
                cmd.Parameters.AddWithValue("$current", Math.Max(0L, objective.Current));
                cmd.Parameters.AddWithValue("$required", objective.Required);
                cmd.Parameters.AddWithValue(
                    "$done",
                    objective.CompletedMs is { } done ? done : DBNull.Value);
                // Only an explicit true stores 1, so false and null both store 0, the same for
                // revealed.
                cmd.Parameters.AddWithValue("$optional", objective.Optional == true ? 1 : 0);
                cmd.Parameters.AddWithValue("$order", objective.OrderIndex);
                cmd.Parameters.AddWithValue("$revealed", objective.Revealed == true ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
            if (instance.Job is not null)
            {
                InsertJobTake(instanceId, instance.Job, tx);
            }

            // The opening event is Accept with the accepted time for an active start, otherwise
            // Offer. Its timestamp falls back to OfferedMs when AcceptedMs is null.
            var kind = instance.State == QuestState.Active ? QuestEventKind.Accept : QuestEventKind.Offer;
            InsertQuestEvent(
                instanceId,
                kind,
                string.Empty,
                string.Empty,
                string.Empty,
                instance.AcceptedMs ?? instance.OfferedMs,
                tx);
            // Read inside the transaction so the returned record shows this call's writes before
            // they are committed.
            var created = ReadInstance(instanceId, tx);
            tx.Commit();
            return created;
        }
    }

    /// <summary>
    /// Reads one instance outside any transaction; the result is whatever ReadInstance returns for
    /// an unknown id.
    /// </summary>
    public QuestInstanceRecord QuestInstance(long instanceId)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            return ReadInstance(instanceId, null);
        }
    }

    /// <summary>
    /// Returns null both for an unknown player and for a player with no instance in an open state.
    /// </summary>
    public QuestInstanceRecord OpenQuestInstance(string platformId, string questId)
    {
        if (platformId is null)
        {
            throw new ArgumentNullException(nameof(platformId));
        }
        if (questId is null)
        {
            throw new ArgumentNullException(nameof(questId));
        }
        lock (_gate)
        {
            ThrowIfDisposed();
            var playerId = PlayerIdOf(platformId, null);
            if (playerId == 0)
            {
                return null;
            }
            var instanceId = OpenInstanceId(playerId, questId, null);
            return instanceId == 0 ? null : ReadInstance(instanceId, null);
        }
    }

    /// <summary>
    /// Returns up to Limit instances newest first, narrowed by whichever filters are set. Pass the
    /// smallest id of one page as BeforeId to get the next page: with limit 10, a page of 50 down
    /// to 41 is followed by BeforeId 41, which yields 40 and lower.
    /// </summary>
    public IReadOnlyList<QuestInstanceRecord> SearchQuestInstances(QuestInstanceQuery query)
    {
        if (query is null)
        {
            throw new ArgumentNullException(nameof(query));
        }
        if (query.Limit < 1 || query.Limit > MaxVarValue)
        {
            throw new ArgumentOutOfRangeException(nameof(query), query.Limit, "Limit is 1 to 1000.");
        }
        var ids = new List<long>();
        lock (_gate)
        {
            ThrowIfDisposed();
            using (var cmd = _connection.CreateCommand())
            {
                var sql = new StringBuilder(
                    @"SELECT q.instance_id FROM quest_instance q
                      JOIN player p ON p.player_id = q.player_id WHERE 1 = 1");
                // An empty platform or quest id means no filter on that column.
                if (query.PlatformId.Length > 0)
                {
                    sql.Append(" AND p.platform_id = $p");
                    cmd.Parameters.AddWithValue("$p", query.PlatformId);
                }
                if (query.QuestId.Length > 0)
                {
                    sql.Append(" AND q.quest_id = $q");
                    cmd.Parameters.AddWithValue("$q", query.QuestId);
                }
                if (query.States.Count > 0)
                {
                    var names = new List<string>();
                    // Each state gets its own parameter $s0, $s1 and so on, so the IN list holds
                    // only bound values.
                    for (var i = 0; i < query.States.Count; i++)
                    {
                        var at = "$s" + i.ToString(CultureInfo.InvariantCulture);
                        names.Add(at);
                        cmd.Parameters.AddWithValue(at, QuestStates.Name(query.States[i]));
                    }
                    sql.Append(" AND q.state IN (" + string.Join(", ", names) + ")");
                }
                if (query.BeforeId is { } beforeRow)
                {
                    sql.Append(" AND q.instance_id < $before");
                    cmd.Parameters.AddWithValue("$before", beforeRow);
                }
                sql.Append(" ORDER BY q.instance_id DESC LIMIT $limit;");
                cmd.Parameters.AddWithValue("$limit", query.Limit);
                cmd.CommandText = sql.ToString();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    ids.Add(reader.GetInt64(0));
                }
            }
            // Each id is read back separately under the same lock, so the list follows the ids'
            // descending order.
            return ids.Select(id => ReadInstance(id, null)!).ToList();
        }
    }

    /// <summary>
    /// Applies one transition in a single transaction: objective progress, the instance's state and
    /// timestamps, reveals, clock, cooldown, and one event row. It returns the record as read
    /// before commit. An unknown instance or objective id throws, and the uncommitted transaction
    /// leaves nothing written.
    /// </summary>
    public QuestInstanceRecord ApplyQuestTransition(QuestTransition transition)
    {
        if (transition is null)
        {
            throw new ArgumentNullException(nameof(transition));
        }
        lock (_gate)
        {
            ThrowIfDisposed();
            using var tx = _connection.BeginTransaction();
            var current = ReadInstance(transition.InstanceId, tx);
            if (current is null)
            {
                throw new InvalidOperationException(
                    $"No quest instance {transition.InstanceId}.");
            }
            var merged = current;
            if (transition.Progress is not null)
            {
                foreach (var pair in transition.Progress)
                {
                    // Objective ids are matched ordinally against the objectives as read at the
                    // start of the call.
                    var objective = merged.Objectives.FirstOrDefault(
                        o => string.Equals(o.ObjectiveId, pair.Key, StringComparison.Ordinal));
                    if (objective is null)
                    {
                        throw new InvalidOperationException(
                            $"Instance {transition.InstanceId} has no objective '{pair.Key}'.");
                    }
                    // Progress is kept between zero and the required count: with Required 5, a
                    // value of 7 stores 5 and -2 stores 0.
                    var clamped = Math.Max(0L, Math.Min(pair.Value, objective.Required));
                    using var cmd = _connection.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        @"UPDATE quest_objective_progress
                          SET current = $current,
                              completed_ms = CASE WHEN $current >= required
                                                  THEN COALESCE(completed_ms, $now)
                                                  ELSE NULL END
                          WHERE instance_id = $id AND objective_id = $obj;";
                    cmd.Parameters.AddWithValue("$current", clamped);
                    cmd.Parameters.AddWithValue("$now", transition.AtUnixMs);
                    cmd.Parameters.AddWithValue("$id", transition.InstanceId);
                    cmd.Parameters.AddWithValue("$obj", pair.Key);
                    cmd.ExecuteNonQuery();
                }
            }
            using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"UPDATE quest_instance
                      SET state = $state,
                          accepted_ms = CASE WHEN $clear = 1 THEN NULL ELSE COALESCE($accepted, accepted_ms) END,
                          deadline_ms = CASE WHEN $clear = 1 THEN NULL ELSE COALESCE($deadline, deadline_ms) END,
                          completed_ms = CASE WHEN $clear = 1 THEN NULL ELSE COALESCE($completed, completed_ms) END,
                          cooldown_until_ms = CASE WHEN $clear = 1 THEN NULL ELSE COALESCE($cooldown, cooldown_until_ms) END,
                          last_progress_ms = CASE WHEN $progressed = 1 THEN $now ELSE last_progress_ms END,
                          reward_group_id = CASE WHEN $clear = 1 THEN '' WHEN $reward = '' THEN reward_group_id ELSE $reward END,
                          stale_reason = COALESCE($stale, stale_reason)
                      WHERE instance_id = $id;";
                cmd.Parameters.AddWithValue("$state", QuestStates.Name(transition.State));
                cmd.Parameters.AddWithValue(
                    "$accepted",
                    transition.AcceptedMs is { } accepted ? accepted : DBNull.Value);
                cmd.Parameters.AddWithValue(
                    "$deadline",
                    transition.DeadlineMs is { } deadline ? deadline : DBNull.Value);
                cmd.Parameters.AddWithValue(
                    "$completed",
                    transition.CompletedMs is { } completed ? completed : DBNull.Value);
                cmd.Parameters.AddWithValue(
                    "$cooldown",
                    transition.CooldownUntilMs is { } cooldown ? cooldown : DBNull.Value);
                // last_progress_ms moves to the transition time only when at least one progress
                // entry was given.
                cmd.Parameters.AddWithValue(
                    "$progressed",
                    transition.Progress is { Count: > 0 } ? 1 : 0);
                cmd.Parameters.AddWithValue("$now", transition.AtUnixMs);
                // The reward group id is cut to 36 characters and the stale reason to 256 before
                // binding.
                cmd.Parameters.AddWithValue("$reward", Clip(transition.RewardGroupId ?? string.Empty, 36));
                cmd.Parameters.AddWithValue(
                    "$stale",
                    transition.StaleReason is null
                        ? DBNull.Value
                        : Clip(transition.StaleReason, 256));
                cmd.Parameters.AddWithValue("$clear", transition.ClearTimestamps ? 1 : 0);
                cmd.Parameters.AddWithValue("$id", transition.InstanceId);
                cmd.ExecuteNonQuery();
            }
            if (transition.Reveal is not null)
            {
                // Unlike progress, a reveal for an objective id the instance lacks updates no row
                // and raises nothing.
                foreach (var objective in transition.Reveal)
                {
                    using var cmd = _connection.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        @"UPDATE quest_objective_progress SET revealed = 1
                          WHERE instance_id = $id AND objective_id = $obj;";
                    cmd.Parameters.AddWithValue("$id", transition.InstanceId);
                    cmd.Parameters.AddWithValue("$obj", objective);
                    cmd.ExecuteNonQuery();
                }
            }
            // Runs after the main update, so the clock's deadline, including NULL, replaces any
            // DeadlineMs set above.
            if (transition.Clock is not null)
            {
                WriteClock(transition.InstanceId, transition.Clock, tx);
            }
            // Also runs after the main update, so it clears the cooldown even when CooldownUntilMs
            // was given in the same transition.
            if (transition.ClearCooldown)
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        "UPDATE quest_instance SET cooldown_until_ms = NULL WHERE instance_id = $id;";
                    cmd.Parameters.AddWithValue("$id", transition.InstanceId);
                    cmd.ExecuteNonQuery();
                }
            }
            InsertQuestEvent(
                transition.InstanceId,
                transition.Kind,
                transition.Detail,
                transition.Actor,
                transition.Correlation,
                transition.AtUnixMs,
                tx);
            var updated = ReadInstance(transition.InstanceId, tx);
            tx.Commit();
            return updated;
        }
    }

    /// <summary>
    /// Returns up to max events of one instance, oldest first by event id; an unknown instance id
    /// gives an empty list.
    /// </summary>
    public IReadOnlyList<QuestEventRecord> QuestEvents(long instanceId, int max)
    {
        if (max < 1 || max > MaxVarValue)
        {
            throw new ArgumentOutOfRangeException(nameof(max), max, "1 to 1000.");
        }
        var rows = new List<QuestEventRecord>();
        lock (_gate)
        {
            ThrowIfDisposed();
            using var cmd = _connection.CreateCommand();
            cmd.CommandText =
                @"SELECT event_id, kind, detail, actor, correlation, created_ms
                  FROM quest_instance_event WHERE instance_id = $id ORDER BY event_id LIMIT $max;";
            cmd.Parameters.AddWithValue("$id", instanceId);
            cmd.Parameters.AddWithValue("$max", max);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                rows.Add(
                    new QuestEventRecord(
                        reader.GetInt64(0),
                        instanceId,
                        QuestStates.ParseEvent(reader.GetString(1)),
                        reader.GetString(2),
                        reader.GetString(3),
                        reader.GetString(4),
                        reader.GetInt64(5)));
            }
        }
        return rows;
    }

    /// <summary>
    /// Replaces the clock columns of one instance and returns false when no instance has that id.
    /// The transaction commits either way.
    /// </summary>
    public bool SetQuestClock(long instanceId, QuestClock clock)
    {
        if (clock is null)
        {
            throw new ArgumentNullException(nameof(clock));
        }
        lock (_gate)
        {
            ThrowIfDisposed();
            using var tx = _connection.BeginTransaction();
            var changed = WriteClock(instanceId, clock, tx);
            tx.Commit();
            return changed;
        }
    }

    /// <summary>
    /// Claims the right to fire one objective's effects for a player. It returns true when no claim
    /// row existed, or when the last claim is at least windowMs old; in both cases fired_ms becomes
    /// nowMs. With a 60000 window and a claim at 1000, a call at 50000 gets false because 1000 &gt;
    /// -10000; a call at 61000 gets true because 1000 &lt;= 1000.
    /// </summary>
    public bool ClaimObjectiveEffects(
        string platformId,
        string questId,
        string objectiveId,
        long nowMs,
        long windowMs)
    {
        if (platformId is null)
        {
            throw new ArgumentNullException(nameof(platformId));
        }
        if (questId is null)
        {
            throw new ArgumentNullException(nameof(questId));
        }
        if (objectiveId is null)
        {
            throw new ArgumentNullException(nameof(objectiveId));
        }
        lock (_gate)
        {
            ThrowIfDisposed();
            using var cmd = _connection.CreateCommand();
            cmd.CommandText =
                @"INSERT INTO objective_effect_fired (platform_id, quest_id, objective_id, fired_ms)
                  VALUES ($who, $quest, $obj, $now)
                  ON CONFLICT (platform_id, quest_id, objective_id)
                      DO UPDATE SET fired_ms = $now
                      WHERE fired_ms <= $now - $window;";
            // Ids are cut to 64, 128 and 64 characters, so ids that differ only past those lengths
            // share one claim row.
            cmd.Parameters.AddWithValue("$who", Clip(platformId, 64));
            cmd.Parameters.AddWithValue("$quest", Clip(questId, 128));
            cmd.Parameters.AddWithValue("$obj", Clip(objectiveId, 64));
            cmd.Parameters.AddWithValue("$now", nowMs);
            // A negative window counts as zero, so any call whose time is not earlier than the
            // last claim succeeds.
            cmd.Parameters.AddWithValue("$window", Math.Max(0L, windowMs));
            // A conflict whose update condition fails changes no row, which gives the false
            // result.
            return cmd.ExecuteNonQuery() > 0;
        }
    }

    /// <summary>
    /// Overwrites every clock column inside the caller's transaction, so a null DeadlineMs or
    /// LeftMs clears what was stored. It returns true when a row with the id exists.
    /// </summary>
    private bool WriteClock(long instanceId, QuestClock clock, SqliteTransaction tx)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            @"UPDATE quest_instance
              SET deadline_ms = $deadline, clock = $clock, clock_left_ms = $left,
                  clock_world_s = $world, clock_budget_ms = $budget, on_deadline = $on,
                  grace_ms = $grace, hold = $hold
              WHERE instance_id = $id;";
        cmd.Parameters.AddWithValue(
            "$deadline",
            clock.DeadlineMs is { } deadline ? deadline : DBNull.Value);
        AddClock(cmd, clock);
        cmd.Parameters.AddWithValue("$id", instanceId);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Binds every clock parameter except $deadline and $id, which each caller binds itself. Null
    /// strings become empty, a null LeftMs becomes NULL, and negative left, budget and grace values
    /// become zero.
    /// </summary>
    private static void AddClock(SqliteCommand cmd, QuestClock clock)
    {
        cmd.Parameters.AddWithValue("$clock", clock.Domain ?? string.Empty);
        cmd.Parameters.AddWithValue(
            "$left",
            clock.LeftMs is { } left ? Math.Max(0L, left) : DBNull.Value);
        cmd.Parameters.AddWithValue(
            "$world",
            clock.WorldDeadlineS is { } world ? world : DBNull.Value);
        cmd.Parameters.AddWithValue("$budget", Math.Max(0L, clock.BudgetMs));
        cmd.Parameters.AddWithValue("$on", clock.OnDeadline ?? string.Empty);
        cmd.Parameters.AddWithValue("$grace", Math.Max(0L, clock.GraceMs));
        cmd.Parameters.AddWithValue("$hold", clock.Hold ?? string.Empty);
    }

    /// <summary>
    /// Returns the id of an instance of this quest in one of the open states listed, or 0 when
    /// there is none. Instances in any other state do not block a new one.
    /// </summary>
    private long OpenInstanceId(long playerId, string questId, SqliteTransaction tx)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            @"SELECT instance_id FROM quest_instance
              WHERE player_id = $player AND quest_id = $quest
                AND state IN ('offered','active','ready_to_turn_in','paused','stale');";
        cmd.Parameters.AddWithValue("$player", playerId);
        cmd.Parameters.AddWithValue("$quest", questId);
        var value = cmd.ExecuteScalar();
        return value is null or DBNull
            ? 0
            : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns one above the highest stored attempt, or 1 when none exist. Wiped instances are
    /// deleted, so numbering starts again at 1 after WipeQuest removes them all.
    /// </summary>
    private int NextAttempt(long playerId, string questId, SqliteTransaction tx)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            @"SELECT COALESCE(MAX(attempt), 0) + 1 FROM quest_instance
              WHERE player_id = $player AND quest_id = $quest;";
        cmd.Parameters.AddWithValue("$player", playerId);
        cmd.Parameters.AddWithValue("$quest", questId);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
}
