/*
 * Keeps the server's persistent state in SQLite, shown here for pending operations, quest denials,
 * backup files and spawner placements. Every public member takes the _gate lock, checks that the
 * store is not disposed, and runs parameterised SQL on the one shared connection, so calls from
 * different threads take turns. A pending operation is created as 'pending', may be decided once
 * by someone other than its requester, and can then be marked applied, while ExpirePendingOps
 * sweeps any that ran out. Backups are files named by UTC stamp, schema and kind; they are written
 * at start-up or before an upgrade, sorted by name, pruned to a kept count, and searched to build
 * the refusal message for a newer database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using ALIVE.Core;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Storage;
using Microsoft.Data.Sqlite;

namespace ALIVE.Server.Persistence
{
    // The one and only SQLite database of a dedicated server.
    //
    // What is in it: players, quest instances, pending operations, quest denials, spawner and NPC
    // placements, creatures, grants, the currency ledger, shop trades and the audit log.
    //
    // Rules:
    //   - A world saved by a NEWER server's ALIVE is refused, and told so.
    //   - All SQL is handwritten constant text; values go in as parameters.
    //
    // Design notes:
    //   - ONE SqliteConnection, guarded by _gate.
    //   - A decision on a pending operation is one transaction with the outcome re-read inside it.
    public sealed partial class SqliteAliveStore : IAliveStore, IDisposable
    {
        /// <summary>
        /// Column order here is the order ReadPending reads by index (0 is op_id, 12 is
        /// decided_ms), so adding or moving a column means changing both.
        /// </summary>
        private const string PendingSelect = "SELECT op_id, action, requester, subject_kind, subject_id, payload_json, reason, state, approver, decide_note, created_ms, expires_ms, decided_ms FROM pending_op";

        // The labels on backup file names.. "alive-<stamp>-s<NNN>-<reason>.db". Localisation does
        // not apply to file names.
        private const string BackupAtStart = "start";
        /// <summary>
        /// ReadBackupName accepts only these two kinds. The dash inside "before-upgrade" does no
        /// harm, because the schema is cut at the first dash after the "s".
        /// </summary>
        private const string BackupBeforeUpgrade = "before-upgrade";
        /// <summary>
        /// Formats to exactly 16 characters in UTC, such as digits, T, digits, Z. Because every
        /// stamp has the same length, an ordinal sort of the file names is also a sort by time.
        /// </summary>
        private const string BackupStamp = "yyyyMMdd'T'HHmmss'Z'";

        /// <summary>
        /// The readers of these rows index columns by position, so this column order is part of
        /// their contract.
        /// </summary>
        private const string SpawnerPlacementSelect = "SELECT placement_id, spawner_id, label, x, y, z, rot_y, zdo_id, enabled, placed_by, placed_ms, updated_ms, last_spawn_ms, spot_key FROM spawner_placement";

        /// <summary>
        /// Columns are read by position, so they must stay in this order.
        /// </summary>
        private const string CreatureSelect = "SELECT uid, creature_id, spawn_kind, placement_id, quest_id, owner_platform_id, state, spawned_ms, last_near_ms, expires_ms, x, y, z, step FROM alive_creature";

        private const string MigrationPrefix = "ALIVE.Server.Persistence.Migrations.";

        private static bool _initialised;

        private readonly SqliteConnection _connection;
        private bool _disposed;

        /// <summary>
        /// Columns are read by position, so they must stay in this order.
        /// </summary>
        private const string AuditSelect = "SELECT audit_id, at_utc, actor, actor_tier, action, permission, granted, subject_kind, subject_id, before_json, after_json, reason, correlation_id, prev_hash, row_hash FROM alive_audit";

        // Said for a file that cannot be locked.. another program holds it.
        internal const string LockedWords = "another program has alive.db open and locked (a database tool or a backup program?). Close it. ALIVE cannot save while it is locked.";

        private const string GrantSelect = "SELECT grant_id, platform_id, reason, source_kind, source_id, label, items, state, attempts, created_ms, updated_ms, expires_ms, detail FROM grant_item";

        public const int MaxGrantItems = 16;

        private const string JobDoneMarkerPlayer = "~";
        private const string JobDoneMarkerKey = "~filled";

        /// <summary>
        /// The join turns the internal player_id into platform_id, so ledger rows come back keyed
        /// by the platform id.
        /// </summary>
        private const string LedgerSelect = "SELECT l.txn_id, l.group_id, p.platform_id, l.currency_id, l.delta, l.balance_after, l.reason, l.source_kind, l.source_id, l.source_sub, l.actor, l.note, l.correlation, l.created_ms FROM ledger l JOIN player p ON p.player_id = l.player_id";

        private const string PlacementSelect = "SELECT placement_id, npc_id, label, x, y, z, rot_y, zdo_id, enabled, placed_by, placed_ms, updated_ms FROM npc_placement";

        private const string PlayerSelect = "SELECT player_id, platform_id, character_name, first_seen_ms, last_seen_ms, session_count FROM player";

        /// <summary>
        /// The join returns the player's platform_id in place of the internal player_id, and
        /// readers take the 24 columns by position.
        /// </summary>
        private const string QuestSelect = "SELECT q.instance_id, p.platform_id, q.quest_id, q.state, q.attempt, q.def_version, q.migration_policy, q.snapshot, q.offered_ms, q.accepted_ms, q.deadline_ms, q.completed_ms, q.last_progress_ms, q.cooldown_until_ms, q.tracked, q.reward_group_id, q.stale_reason, q.clock, q.clock_left_ms, q.clock_world_s, q.clock_budget_ms, q.on_deadline, q.grace_ms, q.hold FROM quest_instance q JOIN player p ON p.player_id = q.player_id";

        private const long SellKind = 3L;

        private const string TradeSelect = "SELECT trade_id, platform_id, shop_id, npc_id, kind, ref_id, qty, paid, got, credit_before, credit_after, grant_id, at_ms FROM shop_trade";

        public const int MaxVarValue = 1000;

        /// <summary>Starts an operation on file, pending.</summary>
        public PendingOpRecord CreatePendingOp(NewPendingOp op)
        {
            // The id length is checked and refused rather than clipped, unlike the other text
            // fields below. Shortening an id would store it under a different key from the one the
            // caller later looks up.
            if (op == null) throw new ArgumentNullException(nameof(op));

            if (op.OpId.Length == 0 || op.OpId.Length > 36)
            {
                throw new ArgumentException("An operation id is 1 to 36 characters.", nameof(op));
            }

            if (op.Action.Length == 0)
            {
                throw new ArgumentException("An operation needs an action.", nameof(op));
            }

            // The insert and the re-read run under the same lock, so no other call can change the
            // row between them.
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText =
                        "INSERT INTO pending_op (op_id, action, requester, subject_kind, subject_id, payload_json, reason, state, created_ms, expires_ms) "
                        + "VALUES ($id, $action, $requester, $kind, $subject, $payload, $reason, 'pending', $created, $expires);";
                    cmd.Parameters.AddWithValue("$id", op.OpId);
                    // Free text goes through Clip with a per-column limit, which keeps each stored
                    // value to a fixed budget. For example, payload JSON is held to 4096 and the
                    // reason to 256.
                    cmd.Parameters.AddWithValue("$action", Clip(op.Action, 64));
                    cmd.Parameters.AddWithValue("$requester", Clip(op.Requester, 64));
                    cmd.Parameters.AddWithValue("$kind", Clip(op.SubjectKind, 32));
                    cmd.Parameters.AddWithValue("$subject", Clip(op.SubjectId, 128));
                    cmd.Parameters.AddWithValue("$payload", Clip(op.PayloadJson, 4096));
                    cmd.Parameters.AddWithValue("$reason", Clip(op.Reason, 256));
                    cmd.Parameters.AddWithValue("$created", op.CreatedMs);
                    cmd.Parameters.AddWithValue("$expires", op.ExpiresMs);
                    cmd.ExecuteNonQuery();
                }

                // The operation is read back, not built from the input, so the caller gets the
                // stored, clipped values and the literal 'pending' state. No transaction is passed
                // because the insert ran on its own.
                return ReadPending(op.OpId, null);
            }
        }

        public PendingOpRecord PendingOp(string opId)
        {
            if (opId == null) throw new ArgumentNullException(nameof(opId));
            lock (_gate)
            {
                ThrowIfDisposed();
                // Returns null when no row has this id.
                return ReadPending(opId, null);
            }
        }

        /// <summary>
        /// The transition REFUSES the operation's own requester inside the same transaction that reads
        /// and decides the operation, so two callers cannot both decide it.
        /// </summary>
        public DecideResult DecidePendingOp(string opId, string approver, bool approve, string note, long nowMs)
        {
            if (opId == null) throw new ArgumentNullException(nameof(opId));
            if (approver == null) throw new ArgumentNullException(nameof(approver));

            // Reading the state and writing the decision share one transaction under the lock, so
            // two approvers cannot both see 'pending' and both decide. Early returns leave without
            // Commit; disposing the transaction rolls it back, and nothing has been written at
            // that point.
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteTransaction tx = _connection.BeginTransaction())
                {
                    PendingOpRecord current = ReadPending(opId, tx);
                    if (current == null)
                    {
                        return new DecideResult(DecideOutcome.NotFound, null);
                    }

                    if (current.State != PendingOpState.Pending)
                    {
                        return new DecideResult(DecideOutcome.AlreadyDecided, current);
                    }

                    // Matching is ordinal, so a requester id that differs only by case counts as a
                    // different person. This check comes before the expiry check, so the
                    // requester's own attempt on an expired operation returns SelfApproval and
                    // leaves the row for ExpirePendingOps.
                    if (string.Equals(current.Requester, approver, StringComparison.Ordinal))
                    {
                        return new DecideResult(DecideOutcome.SelfApproval, current);
                    }

                    // The boundary counts as expired. With ExpiresMs 5000 and nowMs 5000, the
                    // operation is marked expired and not decided.
                    if (current.ExpiresMs <= nowMs)
                    {
                        // Empty approver and note tell SetPendingState to keep the stored values,
                        // so only the state and decided_ms change.
                        SetPendingState(opId, PendingOpState.Expired, string.Empty, string.Empty, nowMs, tx);
                        PendingOpRecord expired = ReadPending(opId, tx);
                        tx.Commit();
                        return new DecideResult(DecideOutcome.Expired, expired);
                    }

                    SetPendingState(opId, approve ? PendingOpState.Approved : PendingOpState.Denied, approver, note, nowMs, tx);
                    PendingOpRecord decided = ReadPending(opId, tx);
                    tx.Commit();
                    return new DecideResult(DecideOutcome.Decided, decided);
                }
            }
        }

        /// <summary>
        /// Sets the state to applied whatever the current state is. Approver and note stay
        /// unchanged, and decided_ms is overwritten with nowMs.
        /// </summary>
        public void MarkPendingOpApplied(string opId, long nowMs)
        {
            if (opId == null) throw new ArgumentNullException(nameof(opId));
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteTransaction tx = _connection.BeginTransaction())
                {
                    SetPendingState(opId, PendingOpState.Applied, string.Empty, string.Empty, nowMs, tx);
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// One UPDATE over all overdue pending rows, using the same boundary as DecidePendingOp
        /// (expires_ms &lt;= now). Returns the number of rows changed, which is 0 when none were
        /// due.
        /// </summary>
        public int ExpirePendingOps(long nowMs)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "UPDATE pending_op SET state = 'expired', decided_ms = $now WHERE state = 'pending' AND expires_ms <= $now;";
                    cmd.Parameters.AddWithValue("$now", nowMs);
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        // ----- Quest denials --------------------------------------------------------------------

        // The denial is a row, so a server that starts the next morning carries it.
        public void SetQuestDenial(string platformId, string questId, long? untilMs, string reason, string actor, long nowMs)
        {
            // The quest id is limited to 1 to 128 characters, the same range AddSpawnerPlacement
            // uses for spawner ids.
            CheckPlatformId(platformId);

            if (questId == null || questId.Length == 0 || questId.Length > 128)
            {
                throw new ArgumentException("A quest id is 1 to 128 characters.", nameof(questId));
            }

            lock (_gate)
            {
                ThrowIfDisposed();
                // PlayerIdOf returns 0 for a platform id with no player row. The denial table
                // refers to players by internal id, so an unknown player is refused instead of
                // stored.
                long playerId = PlayerIdOf(platformId, null);
                if (playerId == 0)
                {
                    throw new InvalidOperationException("The server has never seen player '" + platformId + "'.");
                }

                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    // Upserts on (player_id, quest_id): a second denial for the same player and
                    // quest replaces until, reason, actor and created_ms rather than adding a row.
                    cmd.CommandText =
                        "INSERT INTO quest_denial (player_id, quest_id, until_ms, reason, actor, created_ms) "
                        + "VALUES ($player, $quest, $until, $reason, $actor, $now) "
                        + "ON CONFLICT (player_id, quest_id) DO UPDATE SET "
                        + "until_ms = $until, reason = $reason, actor = $actor, created_ms = $now;";
                    cmd.Parameters.AddWithValue("$player", playerId);
                    cmd.Parameters.AddWithValue("$quest", questId);
                    // A missing untilMs is stored as SQL NULL, and ReadDenial turns that back into
                    // a null long?.
                    cmd.Parameters.AddWithValue("$until", untilMs.HasValue ? (object)untilMs.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("$reason", Clip(reason ?? string.Empty, 256));
                    cmd.Parameters.AddWithValue("$actor", Clip(actor ?? string.Empty, 64));
                    cmd.Parameters.AddWithValue("$now", nowMs);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public bool ClearQuestDenial(string platformId, string questId)
        {
            CheckPlatformId(platformId);
            if (questId == null) throw new ArgumentNullException(nameof(questId));

            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    // The player is looked up in a subquery. For a platform id the server has
                    // never seen, the subquery yields NULL, no row matches, and the method returns
                    // false instead of throwing.
                    cmd.CommandText = "DELETE FROM quest_denial WHERE quest_id = $quest AND player_id = (SELECT player_id FROM player WHERE platform_id = $p);";
                    cmd.Parameters.AddWithValue("$p", platformId);
                    cmd.Parameters.AddWithValue("$quest", questId);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        public QuestDenialRecord QuestDenial(string platformId, string questId)
        {
            if (platformId == null) throw new ArgumentNullException(nameof(platformId));
            if (questId == null) throw new ArgumentNullException(nameof(questId));

            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT d.quest_id, d.until_ms, d.reason, d.actor, d.created_ms FROM quest_denial d JOIN player p ON p.player_id = d.player_id WHERE p.platform_id = $p AND d.quest_id = $quest;";
                    cmd.Parameters.AddWithValue("$p", platformId);
                    cmd.Parameters.AddWithValue("$quest", questId);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        // Returns null when the player or the denial does not exist, because the
                        // inner join then yields no row.
                        return r.Read() ? ReadDenial(platformId, r) : null;
                    }
                }
            }
        }

        public IReadOnlyList<QuestDenialRecord> QuestDenials(string platformId)
        {
            if (platformId == null) throw new ArgumentNullException(nameof(platformId));

            List<QuestDenialRecord> list = new List<QuestDenialRecord>();
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    // Ordered by quest_id so the list comes back in the same order every time. An
                    // unknown player gives an empty list.
                    cmd.CommandText = "SELECT d.quest_id, d.until_ms, d.reason, d.actor, d.created_ms FROM quest_denial d JOIN player p ON p.player_id = d.player_id WHERE p.platform_id = $p ORDER BY d.quest_id;";
                    cmd.Parameters.AddWithValue("$p", platformId);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read()) list.Add(ReadDenial(platformId, r));
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Both denial SELECTs must list quest_id, until_ms, reason, actor and created_ms in this
        /// order. The platform id is taken from the caller because the query does not return it.
        /// </summary>
        private static QuestDenialRecord ReadDenial(string platformId, SqliteDataReader r)
        {
            return new QuestDenialRecord(
                platformId,
                r.GetString(0),
                r.IsDBNull(1) ? (long?)null : r.GetInt64(1),
                r.GetString(2),
                r.GetString(3),
                r.GetInt64(4));
        }

        /// <summary>
        /// The CASE expressions keep the stored approver and note when an empty string is passed.
        /// This lets expiry and the applied mark change the state without erasing who decided and
        /// why.
        /// </summary>
        private void SetPendingState(string opId, PendingOpState state, string approver, string note, long nowMs, SqliteTransaction tx)
        {
            using (SqliteCommand cmd = _connection.CreateCommand())
            {
                // Microsoft.Data.Sqlite refuses to run a command on a connection that has an open
                // transaction unless the command is enlisted in it. Callers inside a transaction
                // must therefore pass it here, and pass null otherwise.
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE pending_op SET state = $state, approver = CASE WHEN $approver = '' THEN approver ELSE $approver END, decide_note = CASE WHEN $note = '' THEN decide_note ELSE $note END, decided_ms = $now WHERE op_id = $id;";
                // The enum value indexes PendingStateNames, and ReadPending maps back with
                // Array.IndexOf. The enum and the name array must keep the same order.
                cmd.Parameters.AddWithValue("$state", PendingStateNames[(int)state]);
                cmd.Parameters.AddWithValue("$approver", Clip(approver ?? string.Empty, 64));
                cmd.Parameters.AddWithValue("$note", Clip(note ?? string.Empty, 256));
                cmd.Parameters.AddWithValue("$now", nowMs);
                cmd.Parameters.AddWithValue("$id", opId);
                cmd.ExecuteNonQuery();
            }
        }

        private PendingOpRecord ReadPending(string opId, SqliteTransaction tx)
        {
            using (SqliteCommand cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Used both on its own (tx null) and inside DecidePendingOp's transaction, where
                // it sees that transaction's uncommitted update.
                cmd.CommandText = PendingSelect + " WHERE op_id = $id;";
                cmd.Parameters.AddWithValue("$id", opId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;

                    PendingOpRecord op = new PendingOpRecord
                    {
                        OpId = r.GetString(0),
                        Action = r.GetString(1),
                        Requester = r.GetString(2),
                        SubjectKind = r.GetString(3),
                        SubjectId = r.GetString(4),
                        PayloadJson = r.GetString(5),
                        Reason = r.GetString(6),
                        State = (PendingOpState)Array.IndexOf(PendingStateNames, r.GetString(7)),
                        Approver = r.GetString(8),
                        DecideNote = r.GetString(9),
                        CreatedMs = r.GetInt64(10),
                        ExpiresMs = r.GetInt64(11),
                    };
                    // decided_ms stays NULL until the operation is decided, expired or applied,
                    // and it is read as a null long?.
                    op.DecidedMs = r.IsDBNull(12) ? (long?)null : r.GetInt64(12);
                    return op;
                }
            }
        }

        // ----- Start-up, backups and their verification ------------------------------------
        //
        // A backup is a second database, written with "VACUUM INTO" by the OPEN connection. Where that
        // fails, the log is checkpointed and the file is copied instead, and the log says so.
        //
        // A start backup NEVER fails the server start. If it cannot be made, the server starts anyway
        // and says so. A backup before an upgrade that cannot be made stops the upgrade instead.
        private static string BackUp(SqliteConnection connection, string database, StoreOpenOptions options,
            string folder, int schema, int newestKnown, bool upgrade)
        {
            // The clock can be supplied through options so a caller can pin the time. A local time
            // is converted so that the stamp in the file name is always UTC.
            DateTime now = options.UtcNow?.Invoke() ?? DateTime.UtcNow;
            if (now.Kind == DateTimeKind.Local)
            {
                now = now.ToUniversalTime();
            }

            // Returns the backup file's name, or an empty string when no backup was made.
            string kind = upgrade ? BackupBeforeUpgrade : BackupAtStart;
            try
            {
                if (!upgrade)
                {
                    List<BackupFile> starts = BackupsIn(folder, BackupAtStart);
                    if (starts.Count > 0)
                    {
                        BackupFile last = starts[starts.Count - 1];
                        double ageMs = (now - last.AtUtc).TotalMilliseconds;
                        // A start backup is skipped when the newest one is younger than
                        // StartBackupEveryMs. For example, with a limit of 3600000 and a backup
                        // 1200000 ms old, the log says "20 min old". A negative age, which means
                        // the clock moved backwards, does not skip.
                        if (ageMs >= 0d && ageMs < options.StartBackupEveryMs)
                        {
                            options.Log?.Info("ALIVE storage: no start backup this time; the last one is "
                                + ((long)(ageMs / 60000d)).ToString(CultureInfo.InvariantCulture)
                                + " min old (" + last.Name + ").");
                            return string.Empty;
                        }
                    }
                }

                // The schema is padded to three digits, so 7 becomes "s007". A larger number such
                // as 1234 is written in full, and ReadBackupName still parses it because it reads
                // up to the next dash.
                string name = "alive-" + now.ToString(BackupStamp, CultureInfo.InvariantCulture)
                    + "-s" + schema.ToString("000", CultureInfo.InvariantCulture) + "-" + kind + ".db";
                Stopwatch watch = Stopwatch.StartNew();
                bool copied = WriteBackup(connection, database, folder, name);
                watch.Stop();
                // The size is read after the rename in WriteBackup, so it measures the finished
                // file rather than the .part file.
                long bytes = new FileInfo(Path.Combine(folder, name)).Length;
                options.Log?.Info("ALIVE storage: backed up the database to " + Shown(folder, name)
                    + " (" + (bytes / 1048576d).ToString("0.0", CultureInfo.InvariantCulture) + " MB, "
                    + watch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s"
                    + (copied ? ", by file copy" : string.Empty) + ").");
                return name;
            }
            catch (Exception e) when (IsFileFault(e))
            {
                // SqliteException counts as a file fault here as well. Before an upgrade, a failed
                // backup stops the upgrade with an explanation. At start-up it only logs a warning
                // naming the newest backup that exists.
                if (upgrade)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                        "The ALIVE database needs upgrading from schema {0} to {1}, and ALIVE could not back it up first ({2}), so it did not upgrade it. Nothing was changed. Make room in {3} and start the server again.",
                        schema, newestKnown, e.Message, folder), e);
                }

                string newest = NewestBackupName(folder);
                options.Log?.Warning("ALIVE storage: could not back up the database (" + e.Message
                    + "). The server starts anyway; the newest backup is " + (newest.Length > 0 ? newest : "none") + ".");
                return string.Empty;
            }
        }

        // Returns true when the backup had to be made by copying the file.
        private static bool WriteBackup(SqliteConnection connection, string database, string folder, string name)
        {
            Directory.CreateDirectory(folder);
            // Part files from an earlier interrupted backup are removed first. The ending is
            // checked again, ignoring case, before each delete, so only files ending in ".db.part"
            // are removed.
            foreach (string leftover in Directory.GetFiles(folder, "alive-*.db.part"))
            {
                if (leftover.EndsWith(".db.part", StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(leftover);
                }
            }

            // The backup is written under a ".part" name and renamed only once complete. A crash
            // partway through therefore never leaves a file that BackupsIn would treat as a real
            // backup, because it lists only names ending in ".db".
            string target = Path.Combine(folder, name);
            string part = target + ".part";
            bool copied = false;
            try
            {
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "VACUUM INTO $file;";
                    cmd.Parameters.AddWithValue("$file", part);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqliteException)
            {
                // A failed VACUUM INTO may leave a partial file, which is removed before copying.
                // The checkpoint folds the write-ahead log into the main file so that a plain file
                // copy holds every committed change.
                copied = true;
                if (File.Exists(part))
                {
                    File.Delete(part);
                }

                Execute(connection, "PRAGMA wal_checkpoint(TRUNCATE);");
                File.Copy(database, part, true);
            }

            // File.Move without an overwrite flag throws when the target exists, so a backup with
            // the same name from the same second is deleted first.
            if (File.Exists(target))
            {
                File.Delete(target);
            }

            File.Move(part, target);
            return copied;
        }

        private static void Prune(string folder, StoreOpenOptions options)
        {
            // At least one backup of each kind is always kept, even when the options ask for zero
            // or fewer.
            int keepStart = Math.Max(1, options.KeepStartBackups);
            int keepUpgrade = Math.Max(1, options.KeepUpgradeBackups);
            try
            {
                int removed = PruneKind(folder, BackupAtStart, keepStart) + PruneKind(folder, BackupBeforeUpgrade, keepUpgrade);
                if (removed == 0)
                {
                    return;
                }

                options.Log?.Info("ALIVE storage: removed " + removed.ToString(CultureInfo.InvariantCulture)
                    + (removed == 1 ? " old backup" : " old backups") + "; the newest "
                    + keepStart.ToString(CultureInfo.InvariantCulture) + " start backups and "
                    + keepUpgrade.ToString(CultureInfo.InvariantCulture) + " upgrade backups are kept.");
            }
            catch (Exception e) when (IsFileFault(e))
            {
                options.Log?.Warning("ALIVE storage: old backups could not be removed (" + e.Message + "). Nothing else is affected.");
            }
        }

        private static int PruneKind(string folder, string kind, int keep)
        {
            List<BackupFile> backups = BackupsIn(folder, kind);
            int removed = 0;
            // BackupsIn lists oldest first, so this deletes from the front. With 7 start backups
            // and keep 5, indexes 0 and 1 are deleted and 2 is returned.
            for (int i = 0; i < backups.Count - keep; i++)
            {
                File.Delete(backups[i].FullPath);
                removed++;
            }

            return removed;
        }

        /// <summary>
        /// Used only inside a warning message, so a file error returns an empty string instead of
        /// throwing.
        /// </summary>
        private static string NewestBackupName(string folder)
        {
            try
            {
                List<BackupFile> backups = BackupsIn(folder, null);
                return backups.Count == 0 ? string.Empty : backups[backups.Count - 1].Name;
            }
            catch (Exception e) when (IsFileFault(e))
            {
                return string.Empty;
            }
        }

        private static string NewerRefusal(string database, string folder, int applied, int known)
        {
            // The refusal is returned as text for the caller to use. When no backup folder is
            // known, it ends with the short advice.
            string head = string.Format(CultureInfo.InvariantCulture,
                "The ALIVE database is at schema {0}, but this version of ALIVE only knows up to {1}. It was written by a newer ALIVE. ",
                applied, known);
            if (folder == null)
            {
                return head + "Install that version again, or restore the backup taken before the upgrade.";
            }

            BackupFile usable = null;
            try
            {
                // The list is oldest first, so the last match is the newest backup the current
                // version can read. With known 12 and backups at s011, s012 and s013, s012 is
                // chosen.
                foreach (BackupFile backup in BackupsIn(folder, null))
                {
                    if (backup.Schema <= known)
                    {
                        usable = backup;
                    }
                }
            }
            catch (Exception e) when (IsFileFault(e))
            {
                usable = null;
            }

            string file = Path.GetFileName(database);
            if (usable == null)
            {
                return head + "Install that version again. There is no backup at schema "
                    + known.ToString(CultureInfo.InvariantCulture) + " or older in " + folder + ".";
            }

            // The -wal and -shm files belong to the newer database. Leaving them next to the
            // restored file would mix the two.
            return head + "Install that version again. To go back to this version instead: stop the server and put "
                + Shown(folder, usable.Name) + " in place of " + file + " (delete " + file + "-wal and " + file
                + "-shm beside it). What players did after that backup is lost.";
        }

        // Oldest first: the stamp in the name sorts by time.
        private static List<BackupFile> BackupsIn(string folder, string kind)
        {
            List<BackupFile> list = new List<BackupFile>();
            if (!Directory.Exists(folder))
            {
                return list;
            }

            // A missing folder gives an empty list, not an error. Files matching the pattern whose
            // names do not parse fully are skipped.
            foreach (string path in Directory.GetFiles(folder, "alive-*.db"))
            {
                BackupFile backup = ReadBackupName(path);
                if (backup != null)
                {
                    if (kind == null || string.Equals(backup.Kind, kind, StringComparison.Ordinal))
                    {
                        list.Add(backup);
                    }
                }
            }

            // Ordinal order of the names equals time order because of the fixed-length UTC stamp.
            // Backups from the same second then sort by schema text and kind.
            list.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return list;
        }

        private static BackupFile ReadBackupName(string path)
        {
            // The length of the text BackupStamp produces.
            const int StampLength = 16;

            string name = Path.GetFileName(path);
            if (!name.StartsWith("alive-", StringComparison.Ordinal) || !name.EndsWith(".db", StringComparison.Ordinal))
            {
                return null;
            }

            // The stamp spans positions 6 to 21. Position 22 must be '-' and position 23 must be
            // 's', so the schema digits start at 24.
            int stampEnd = "alive-".Length + StampLength;
            if (name.Length < stampEnd + 2 || name[stampEnd] != '-' || name[stampEnd + 1] != 's')
            {
                return null;
            }

            DateTime atUtc;
            // AssumeUniversal together with AdjustToUniversal reads the stamp as UTC and returns a
            // UTC DateTime. This matches how BackUp computes the age from the current UTC time.
            if (!DateTime.TryParseExact(name.Substring("alive-".Length, StampLength), BackupStamp, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out atUtc))
            {
                return null;
            }

            int schemaStart = stampEnd + 2;
            int dash = name.IndexOf('-', schemaStart);
            int schema;
            // NumberStyles.None allows digits only, so a sign, spaces or an empty schema (dash
            // right after 's') makes the name unusable.
            if (dash <= schemaStart
                || !int.TryParse(name.AsSpan(schemaStart, dash - schemaStart), NumberStyles.None, CultureInfo.InvariantCulture, out schema))
            {
                return null;
            }

            // The kind is everything between that dash and ".db", which keeps the inner dash of
            // "before-upgrade".
            string kind = name.Substring(dash + 1, name.Length - dash - 1 - ".db".Length);
            if (!string.Equals(kind, BackupAtStart, StringComparison.Ordinal) && !string.Equals(kind, BackupBeforeUpgrade, StringComparison.Ordinal))
            {
                return null;
            }

            return new BackupFile(path, name, atUtc, schema, kind);
        }

        // The backup as a player would find it: its folder's name and its own.
        private static string Shown(string folder, string name)
        {
            // Trailing separators are trimmed so that a folder such as "backups/" gives "backups".
            // If no folder name remains, only the file name is shown.
            string parent = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (parent.Length != 0)
            {
                return parent + Path.DirectorySeparatorChar.ToString() + name;
            }

            return name;
        }

        private static bool IsFileFault(Exception e)
        {
            // These three kinds cover disk, permission and SQLite failures. The backup code
            // catches them and turns them into messages, and lets any other exception through.
            return e is IOException || e is UnauthorizedAccessException || e is SqliteException;
        }

        // ----- Spawner placements ---------------------------------------------------------

        public SpawnerPlacementRecord AddSpawnerPlacement(string spawnerId, string label,
            double x, double y, double z, double rotY, string placedBy, long nowMs)
        {
            if (string.IsNullOrEmpty(spawnerId) || spawnerId.Length > 128)
            {
                throw new ArgumentException("A spawner id is 1 to 128 characters.", nameof(spawnerId));
            }

            // All four values must pass IsFinite before anything is written.
            if (!IsFinite(x) || !IsFinite(y) || !IsFinite(z) || !IsFinite(rotY))
            {
                throw new ArgumentException("A placement needs a real position.", nameof(x));
            }

            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    // The insert and last_insert_rowid run in one command. ExecuteScalar returns
                    // the new row's id, since the INSERT produces no result set. The lock ensures
                    // no other insert on this connection runs in between.
                    cmd.CommandText =
                        "INSERT INTO spawner_placement (spawner_id, label, x, y, z, rot_y, placed_by, placed_ms, updated_ms) "
                        + "VALUES ($spawner, $label, $x, $y, $z, $rot, $by, $at, $at); SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("$spawner", spawnerId);
                    cmd.Parameters.AddWithValue("$label", Clip(label ?? string.Empty, 64));
                    cmd.Parameters.AddWithValue("$x", x);
                    cmd.Parameters.AddWithValue("$y", y);
                    cmd.Parameters.AddWithValue("$z", z);
                    cmd.Parameters.AddWithValue("$rot", rotY);
                    cmd.Parameters.AddWithValue("$by", Clip(placedBy ?? string.Empty, 64));
                    // placed_ms and updated_ms both start at nowMs.
                    cmd.Parameters.AddWithValue("$at", nowMs);

                    long id = (long)cmd.ExecuteScalar();
                    // The row is read back so the caller gets the stored values, including the
                    // clipped label and placed_by.
                    return ReadSpawnerPlacement(id);
                }
            }
        }

        public IReadOnlyList<SpawnerPlacementRecord> SpawnerPlacements()
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    // Ordered by placement_id, so placements come back in the order they were
                    // inserted.
                    cmd.CommandText = SpawnerPlacementSelect + " ORDER BY placement_id;";
                    return ReadSpawnerPlacements(cmd);
                }
            }
        }

        public SpawnerPlacementRecord SpawnerPlacement(long placementId)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                return ReadSpawnerPlacement(placementId);
            }
        }
    }
}
