/*
 * Stores the server's audit log, content-load history, spawner placements and tracked creatures in
 * one SQLite connection that the factory methods open, back up and migrate. Open makes the
 * connection and hands it to the private constructor; every later public call takes _gate, checks
 * disposal and runs its statements on that same connection. AppendAudit links each row to the
 * previous row's hash inside one transaction, then mirrors the row to the debug log. Creature rows
 * start as 'alive' and are updated only while alive. EndAliveCreature moves them to an ended
 * state, and PurgeEndedCreatures later deletes them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Storage;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Persistence
{
    /// <summary>
    /// The server's SQLite database: audit log, content-load history, spawner placements and live
    /// creatures. Every call serialises on one lock inside the process.
    /// </summary>
    public sealed partial class SqliteAliveStore : IAliveStore, IDisposable
    {
        /// <summary>
        /// Set only by Open, and only when a backup folder was given; otherwise it stays empty.
        /// </summary>
        public string LastBackup { get; private set; } = string.Empty;
        /// <summary>The connection serves one statement at a time; every call takes this lock.</summary>
        private readonly object _gate = new object();

        /// <summary>
        /// Only Open builds a store, so the connection it receives is already open, configured and
        /// migrated.
        /// </summary>
        private SqliteAliveStore(SqliteConnection connection, int schemaVersion, string engine)
        {
            _connection = connection;
            // Open passes the highest version among its known migrations, not a value read back
            // from the database.
            SchemaVersion = schemaVersion;
            EngineDescription = engine;
        }

        public int SchemaVersion { get; }
        public string EngineDescription { get; }

        /// <summary>The newest migration this build knows.</summary>
        public static int LatestSchemaVersion
        {
            get
            {
                // Scans the migration list on every read; stays 0 if the list has no migration
                // with a positive version.
                int latest = 0;
                foreach (Migration m in Migrations()) { if (m.Version > latest) { latest = m.Version; } }
                return latest;
            }
        }

        /// <summary>Opens or creates the database, backs it up before migrating, and applies the
        /// pending migrations.</summary>
        public static SqliteAliveStore Open(string path)
        {
            // A null options object is replaced by default StoreOpenOptions further down.
            return Open(path, null);
        }

        public static SqliteAliveStore Open(string path, StoreOpenOptions options)
        {
            // Uses the built-in migration list; the internal overload lets callers supply their
            // own list.
            return Open(path, options, Migrations());
        }

        internal static SqliteAliveStore Open(string path, StoreOpenOptions options,
            IReadOnlyList<Migration> known)
        {
            if (path == null) { throw new ArgumentNullException("path"); }
            if (known == null || known.Count == 0) { throw new ArgumentException("At least one migration is needed.", "known"); }
            StoreOpenOptions opts = options ?? new StoreOpenOptions();

            // InitGate and _initialised are static, so the native SQLite provider is initialised
            // once per process, however many stores are opened.
            lock (InitGate)
            {
                if (!_initialised)
                {
                    SQLitePCL.Batteries_V2.Init();
                    _initialised = true;
                }
            }

            // Resolved to an absolute path so the connection string and any backup or refusal
            // message name the same file whatever the working directory is.
            string full = Path.GetFullPath(path);
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = full,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            };
            var connection = new SqliteConnection(csb.ToString());
            try
            {
                connection.Open();
                ApplyPragmas(connection);

                // The versions already recorded in the database are read before anything changes,
                // so the backup and refusal checks see the file as it was on disk.
                HashSet<int> applied = AppliedVersions(connection);
                int olderKnown = 0;
                foreach (Migration m in known) { if (m.Version > olderKnown) { olderKnown = m.Version; } }
                // An empty set means a new or never-migrated file; 0 then passes the check below
                // for any migration list.
                int newest = applied.Count == 0 ? 0 : applied.Max();

                // Example: applied {1, 2, 3} with known migrations up to 2 gives newest 3 > 2, so
                // the open throws and the connection is disposed in the catch below.
                if (newest > olderKnown)
                {
                    // A database newer than this build is refused.
                    throw new InvalidOperationException(NewerRefusal(full, opts.BackupFolder, newest, olderKnown));
                }

                string report = string.Empty;
                // A file with no applied versions has nothing worth keeping, so no backup is taken
                // for it. pendingWork records whether any known migration has not been applied yet
                // and is passed to BackUp.
                if (opts.BackupFolder != null && applied.Count > 0)
                {
                    bool pendingWork = false;
                    foreach (Migration m in known) { if (!applied.Contains(m.Version)) { pendingWork = true; break; } }
                    report = BackUp(connection, full, opts, opts.BackupFolder, newest, olderKnown, pendingWork);
                }

                // Runs only after the backup, so a migration that fails leaves the backup of the
                // pre-migration file behind.
                Migrate(connection, known, applied);
                // The running busy timeout is applied after migration, so Open's own statements
                // run under whatever ApplyPragmas set.
                ShortenWaits(connection, opts.RunningBusyTimeoutMs);

                string engine = "SQLite " + Scalar(connection, "SELECT sqlite_version();");
                var store = new SqliteAliveStore(connection, olderKnown, engine);
                if (opts.BackupFolder != null)
                {
                    Prune(opts.BackupFolder, opts);
                    // When no backup was taken on this open, the name of the newest file already
                    // in the folder is reported instead.
                    store.LastBackup = report.Length > 0 ? report : NewestBackupName(opts.BackupFolder);
                }
                return store;
            }
            catch
            {
                // Any failure, including the newer-database refusal, closes the connection before
                // the exception is rethrown, so a failed Open holds no file handle.
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// One row per content load: what the report said happened at that load.
        /// </summary>
        public void RecordContentLoad(ContentLoadRecord record)
        {
            if (record == null) { throw new ArgumentNullException("record"); }
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText =
                        "INSERT INTO content_load (at_utc, packs, failed_packs, published, quarantined, " +
                        "errors, warnings, content_hash) VALUES ($at, $packs, $failed, $published, " +
                        "$quarantined, $errors, $warnings, $hash);";
                    // Stored as round-trip ISO 8601 text in UTC; RecentContentLoads parses it back
                    // as UTC.
                    cmd.Parameters.AddWithValue("$at", record.AtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                    // Pack lists are kept as compact JSON array text, for example two packs a and
                    // b become ["a","b"].
                    cmd.Parameters.AddWithValue("$packs", new JArray(record.Packs).ToString(Formatting.None));
                    cmd.Parameters.AddWithValue("$failed", new JArray(record.FailedPacks).ToString(Formatting.None));
                    cmd.Parameters.AddWithValue("$published", record.Published);
                    cmd.Parameters.AddWithValue("$quarantined", record.Quarantined);
                    cmd.Parameters.AddWithValue("$errors", record.Errors);
                    cmd.Parameters.AddWithValue("$warnings", record.Warnings);
                    cmd.Parameters.AddWithValue("$hash", record.ContentHash);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Newest first, at most <paramref name="max"/> rows (1 to 1000).</summary>
        public IReadOnlyList<ContentLoadRecord> RecentContentLoads(int max)
        {
            // The limit is checked before the lock, so an out-of-range value never touches the
            // database.
            if (max < 1 || max > MaxVarValue) { throw new ArgumentOutOfRangeException("max", max, "1 to 1000."); }
            var list = new List<ContentLoadRecord>();
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT at_utc, packs, failed_packs, published, quarantined, errors, warnings, " +
                        "content_hash FROM content_load ORDER BY load_id DESC LIMIT $max;";
                    cmd.Parameters.AddWithValue("$max", max);
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new ContentLoadRecord(
                                DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture,
                                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
                                StringList(reader.GetString(1)),
                                StringList(reader.GetString(2)),
                                reader.GetInt32(3), reader.GetInt32(4), reader.GetInt32(5),
                                reader.GetInt32(6), reader.GetString(7)));
                        }
                    }
                }
            }
            return list;
        }

        // -- Audit --------------------------------------------------------------

        /// <summary>
        /// One server log line per new audit row, filed under a debug area chosen by the action's
        /// prefix. Before and After are clipped to 400 characters and an ellipsis.
        /// </summary>
        private static void Mirror(long id, AuditEntry entry)
        {
            // Example: a 1000-character snapshot becomes its first 400 characters plus one
            // ellipsis character, 401 in all.
            string Clip(string v)
            {
                return v.Length > 400 ? v.Substring(0, 400) + "…" : v;
            }

            // Returns at once when server logging is off, before any string is built.
            if (!DebugLog.Server.IsOn) { return; }
            string action = entry.Action ?? string.Empty;
            DebugArea area;
            // Matching is ordinal and prefix-only, and the first matching branch wins. The economy
            // prefixes have no trailing dot, so an action such as "shopkeeper.buy" also lands in
            // Economy.
            if (action.StartsWith("content.", StringComparison.Ordinal)) { area = DebugArea.Content; }
            else if (action.StartsWith("quest.", StringComparison.Ordinal)
                     || action.StartsWith("story.", StringComparison.Ordinal)
                     || action.StartsWith("kills.", StringComparison.Ordinal)
                     || action.StartsWith("player.", StringComparison.Ordinal)) { area = DebugArea.Quests; }
            else if (action.StartsWith("npc.", StringComparison.Ordinal)) { area = DebugArea.Personality; }
            else if (action.StartsWith("creature.", StringComparison.Ordinal)
                     || action.StartsWith("spawner.", StringComparison.Ordinal)) { area = DebugArea.Creatures; }
            else if (action.StartsWith("place.", StringComparison.Ordinal)
                     || action.StartsWith("lock.", StringComparison.Ordinal)
                     || action.StartsWith("spot.", StringComparison.Ordinal)
                     || action.StartsWith("object.", StringComparison.Ordinal)) { area = DebugArea.World; }
            else if (action.StartsWith("shop", StringComparison.Ordinal)
                     || action.StartsWith("ledger", StringComparison.Ordinal)
                     || action.StartsWith("grant", StringComparison.Ordinal)) { area = DebugArea.Economy; }
            else if (action.StartsWith("debug.", StringComparison.Ordinal)) { area = DebugArea.Debug; }
            else { area = DebugArea.Audit; }
            // Debug actions skip the per-area switch and are written whenever server logging is
            // on; every other area also needs its own switch.
            if (area != DebugArea.Debug && !DebugLog.Server.On(area)) { return; }
            DebugLog.Server.Write(area,
                "audit #" + id.ToString(CultureInfo.InvariantCulture) + " " + action
                + (entry.Granted ? string.Empty : " (DENIED)") + " by " + entry.Actor
                + " on " + entry.SubjectKind + " " + entry.SubjectId
                + (entry.Reason.Length > 0 ? " · why: " + entry.Reason : string.Empty)
                + (entry.Before.Length > 0 ? " · before " + Clip(entry.Before) : string.Empty)
                + (entry.After.Length > 0 ? " · after " + Clip(entry.After) : string.Empty));
        }

        /// <summary>Appends one row to the ordered audit log, chaining its hash after the newest row's.
        /// Reading the newest row and the insert are one transaction.</summary>
        public AuditRecord AppendAudit(AuditEntry entry)
        {
            if (entry == null) { throw new ArgumentNullException("entry"); }
            // The size cap is enforced before the lock and transaction, so an oversized entry
            // writes nothing.
            if (entry.Before.Length > 4096
                || entry.After.Length > 4096)
            {
                throw new ArgumentException("Audit snapshots are capped at " + 4096
                    + " characters.", "entry");
            }
            lock (_gate)
            {
                ThrowIfDisposed();
                // Reading the newest row and inserting the next one in one transaction keeps id
                // and previous hash consistent while the lock is held.
                using (SqliteTransaction tx = _connection.BeginTransaction())
                {
                    long lastId = 0;
                    // The first row ever written chains from AuditHash.Genesis and gets id 1.
                    byte[] lastHash = AuditHash.Genesis;
                    using (SqliteCommand last = _connection.CreateCommand())
                    {
                        last.Transaction = tx;
                        last.CommandText = "SELECT audit_id, row_hash FROM alive_audit ORDER BY audit_id DESC LIMIT 1;";
                        using (SqliteDataReader reader = last.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                lastId = reader.GetInt64(0);
                                lastHash = (byte[])reader.GetValue(1);
                            }
                        }
                    }
                    // checked makes an overflowing id throw; the transaction is then disposed
                    // without Commit and nothing is inserted.
                    long id = checked(lastId + 1);
                    // The new hash covers the previous row's hash, this row's id and the entry, so
                    // changing any stored row no longer matches the hashes after it.
                    byte[] hash = AuditHash.Compute(lastHash, id, entry);

                    using (SqliteCommand cmd = _connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText =
                            "INSERT INTO alive_audit (audit_id, at_utc, actor, actor_tier, action, permission, " +
                            "granted, subject_kind, subject_id, before_json, after_json, reason, correlation_id, " +
                            "prev_hash, row_hash) VALUES ($id, $at, $actor, $tier, $action, $permission, $granted, " +
                            "$kind, $subject, $before, $after, $reason, $correlation, $prev, $hash);";
                        cmd.Parameters.AddWithValue("$id", id);
                        cmd.Parameters.AddWithValue("$at", entry.AtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("$actor", entry.Actor);
                        cmd.Parameters.AddWithValue("$tier", AuditHash.TierName(entry.Tier));
                        cmd.Parameters.AddWithValue("$action", entry.Action);
                        cmd.Parameters.AddWithValue("$permission", entry.Permission);
                        cmd.Parameters.AddWithValue("$granted", entry.Granted ? 1 : 0);
                        cmd.Parameters.AddWithValue("$kind", entry.SubjectKind);
                        cmd.Parameters.AddWithValue("$subject", entry.SubjectId);
                        cmd.Parameters.AddWithValue("$before", entry.Before);
                        cmd.Parameters.AddWithValue("$after", entry.After);
                        cmd.Parameters.AddWithValue("$reason", entry.Reason);
                        cmd.Parameters.AddWithValue("$correlation", entry.CorrelationId);
                        // Storing prev_hash next to row_hash lets each link be checked from one
                        // row and its predecessor.
                        cmd.Parameters.AddWithValue("$prev", lastHash);
                        cmd.Parameters.AddWithValue("$hash", hash);
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                    // Mirroring happens only after Commit, so the debug log never shows a row that
                    // was rolled back.
                    Mirror(id, entry);
                    // The caller gets the hash as hex text rather than the raw bytes kept in the
                    // table.
                    return new AuditRecord(id, entry, Hex(hash));
                }
            }
        }

        // -- Spawner placements -------------------------------------------------

        public bool MoveSpawnerPlacement(long placementId, double x, double y, double z, double rotY, long nowMs)
        {
            // Non-finite coordinates are rejected before any lock or statement, and the exception
            // names x even when another value is the bad one.
            if (!IsFinite(x) || !IsFinite(y) || !IsFinite(z) || !IsFinite(rotY))
            {
                throw new ArgumentException("A placement needs a real position.", "x");
            }
            // Returns true only when exactly one row changed, so false means no placement has that
            // id.
            return SpawnerUpdate(
                "UPDATE spawner_placement SET x = $x, y = $y, z = $z, rot_y = $rot, updated_ms = $at " +
                "WHERE placement_id = $id;",
                placementId, nowMs, cmd =>
                {
                    cmd.Parameters.AddWithValue("$x", x);
                    cmd.Parameters.AddWithValue("$y", y);
                    cmd.Parameters.AddWithValue("$z", z);
                    cmd.Parameters.AddWithValue("$rot", rotY);
                });
        }

        public bool RemoveSpawnerPlacement(long placementId)
        {
            // The SQL has no $at, so SpawnerUpdate binds no time, and 0 is passed only to fill the
            // argument.
            return SpawnerUpdate("DELETE FROM spawner_placement WHERE placement_id = $id;", placementId, 0L, null);
        }

        public int RemoveSpawnerPlacements(string spawnerId)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM spawner_placement WHERE spawner_id = $spawner;";
                    // A null spawner id is matched as the empty string. The return value is the
                    // number of rows deleted, 0 when none match.
                    cmd.Parameters.AddWithValue("$spawner", spawnerId ?? string.Empty);
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        public void SetSpawnerPlacementObject(long placementId, string zdoId, long nowMs)
        {
            // The result is discarded, so an unknown placement id is not reported to the caller.
            SpawnerUpdate(
                "UPDATE spawner_placement SET zdo_id = $zdo, updated_ms = $at WHERE placement_id = $id;",
                placementId, nowMs, cmd =>
                {
                    cmd.Parameters.AddWithValue("$zdo", Clip(zdoId ?? string.Empty, 64));
                });
        }

        public void SetSpawnerPlacementSpawned(long placementId, long nowMs)
        {
            // Only last_spawn_ms changes here; updated_ms is left alone.
            SpawnerUpdate("UPDATE spawner_placement SET last_spawn_ms = $at WHERE placement_id = $id;",
                placementId, nowMs, null);
        }

        public bool SetSpawnerPlacementSpot(long placementId, string spotKey, long nowMs)
        {
            string key = spotKey ?? string.Empty;
            // An overlong spot key throws instead of being clipped, unlike the zdo id above, which
            // is clipped to 64.
            if (key.Length > 128) { throw new ArgumentException("A spot's id is at most 128 characters.", "spotKey"); }
            return SpawnerUpdate(
                "UPDATE spawner_placement SET spot_key = $spot, updated_ms = $at WHERE placement_id = $id;",
                placementId, nowMs, cmd =>
                {
                    cmd.Parameters.AddWithValue("$spot", key);
                });
        }

        // -- Live creatures -----------------------------------------------------

        public void AddAliveCreature(AliveCreatureRecord creature)
        {
            if (creature == null) { throw new ArgumentNullException("creature"); }
            // The uid is the row's identity, so it is rejected when empty or too long rather than
            // clipped like the other text fields.
            if (string.IsNullOrEmpty(creature.Uid) || creature.Uid.Length > 64)
            {
                throw new ArgumentException("A creature's object id is 1 to 64 characters.", "creature");
            }
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    // INSERT OR REPLACE means a row that conflicts on a unique key, such as an
                    // earlier row for the same uid in any state, is deleted and replaced by this
                    // one.
                    cmd.CommandText =
                        "INSERT OR REPLACE INTO alive_creature (uid, creature_id, spawn_kind, placement_id, " +
                        "quest_id, owner_platform_id, state, spawned_ms, last_near_ms, expires_ms, x, y, z, step) " +
                        "VALUES ($uid, $creature, $kind, $placement, $quest, $owner, $state, $spawned, $near, " +
                        "$expires, $x, $y, $z, $step);";
                    cmd.Parameters.AddWithValue("$uid", creature.Uid);
                    cmd.Parameters.AddWithValue("$creature", Clip(creature.CreatureId, 128));
                    cmd.Parameters.AddWithValue("$kind", creature.SpawnKind);
                    cmd.Parameters.AddWithValue("$placement", creature.PlacementId);
                    cmd.Parameters.AddWithValue("$quest", Clip(creature.QuestId ?? string.Empty, 128));
                    cmd.Parameters.AddWithValue("$owner", Clip(creature.OwnerPlatformId ?? string.Empty, 64));
                    cmd.Parameters.AddWithValue("$state", creature.State);
                    cmd.Parameters.AddWithValue("$spawned", creature.SpawnedMs);
                    cmd.Parameters.AddWithValue("$near", creature.LastNearMs);
                    cmd.Parameters.AddWithValue("$expires", creature.ExpiresMs);
                    // Non-finite coordinates are stored as 0 instead of failing the insert.
                    cmd.Parameters.AddWithValue("$x", IsFinite(creature.X) ? creature.X : 0d);
                    cmd.Parameters.AddWithValue("$y", IsFinite(creature.Y) ? creature.Y : 0d);
                    cmd.Parameters.AddWithValue("$z", IsFinite(creature.Z) ? creature.Z : 0d);
                    cmd.Parameters.AddWithValue("$step", Clip(creature.Step ?? string.Empty, 64));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public IReadOnlyList<AliveCreatureRecord> AliveCreatures()
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT uid, creature_id, spawn_kind, placement_id, quest_id, owner_platform_id, state, " +
                        "spawned_ms, last_near_ms, expires_ms, x, y, z, step FROM alive_creature " +
                        "WHERE state = 'alive' ORDER BY spawned_ms;";
                    return ReadCreatures(cmd);
                }
            }
        }

        /// <summary>
        /// Unlike AliveCreatures, this finds a row in any state and returns null when none matches
        /// the uid.
        /// </summary>
        public AliveCreatureRecord AliveCreature(string uid)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT uid, creature_id, spawn_kind, placement_id, quest_id, owner_platform_id, state, " +
                        "spawned_ms, last_near_ms, expires_ms, x, y, z, step FROM alive_creature WHERE uid = $uid;";
                    cmd.Parameters.AddWithValue("$uid", uid ?? string.Empty);
                    List<AliveCreatureRecord> found = ReadCreatures(cmd);
                    return found.Count == 0 ? null : found[0];
                }
            }
        }

        public void SeeAliveCreature(string uid, double x, double y, double z, long lastNearMs)
        {
            // Non-finite positions are dropped silently, leaving the stored row unchanged.
            if (!IsFinite(x) || !IsFinite(y) || !IsFinite(z)) { return; }
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText =
                        "UPDATE alive_creature SET x = $x, y = $y, z = $z, last_near_ms = max(last_near_ms, $near) " +
                        "WHERE uid = $uid AND state = 'alive';";
                    cmd.Parameters.AddWithValue("$x", x);
                    cmd.Parameters.AddWithValue("$y", y);
                    cmd.Parameters.AddWithValue("$z", z);
                    cmd.Parameters.AddWithValue("$near", lastNearMs);
                    cmd.Parameters.AddWithValue("$uid", uid ?? string.Empty);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public bool RenameAliveCreature(string uid, string newUid)
        {
            // Empty ids or a rename to the same id return false without opening a transaction.
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(newUid)
                || string.Equals(uid, newUid, StringComparison.Ordinal))
            {
                return false;
            }
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteTransaction tx = _connection.BeginTransaction())
                {
                    using (SqliteCommand cmd = _connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // An ended row already holding the new uid is removed first, so a finished
                        // record does not block the rename.
                        cmd.CommandText = "DELETE FROM alive_creature WHERE uid = $new AND state <> 'alive';";
                        cmd.Parameters.AddWithValue("$new", newUid);
                        cmd.ExecuteNonQuery();
                        // The same command is reused, so $new stays bound and only $uid is added.
                        // The NOT EXISTS guard stops the rename when a live row already owns the
                        // new uid.
                        cmd.CommandText =
                            "UPDATE alive_creature SET uid = $new WHERE uid = $uid AND state = 'alive' " +
                            "AND NOT EXISTS (SELECT 1 FROM alive_creature WHERE uid = $new);";
                        cmd.Parameters.AddWithValue("$uid", uid);
                        bool renamed = cmd.ExecuteNonQuery() == 1;
                        // Commits even when nothing was renamed, so the deletion of an ended row
                        // under the new uid stands either way.
                        tx.Commit();
                        return renamed;
                    }
                }
            }
        }

        public bool EndAliveCreature(string uid, string state, long nowMs)
        {
            // Only these three end states are accepted; anything else throws before the lock.
            if (state != "dead" && state != "removed" && state != "gone")
            {
                throw new ArgumentException("A creature ends dead, removed or gone.", "state");
            }
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText =
                        "UPDATE alive_creature SET state = $state, ended_ms = $at WHERE uid = $uid AND state = 'alive';";
                    cmd.Parameters.AddWithValue("$state", state);
                    cmd.Parameters.AddWithValue("$at", nowMs);
                    cmd.Parameters.AddWithValue("$uid", uid ?? string.Empty);
                    return cmd.ExecuteNonQuery() == 1;
                }
            }
        }

        public int PurgeEndedCreatures(long endedBeforeMs)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    // The comparison is strict and live rows are never touched: with a cutoff of
                    // 1000, a row ended at 999 is deleted and one ended at 1000 stays.
                    cmd.CommandText = "DELETE FROM alive_creature WHERE state <> 'alive' AND ended_ms < $before;";
                    cmd.Parameters.AddWithValue("$before", endedBeforeMs);
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Shared runner for single-placement statements: binds $id, binds $at only when the SQL
        /// text contains it, then lets bind add the rest, and reports whether exactly one row
        /// changed.
        /// </summary>
        private bool SpawnerUpdate(string sql, long placementId, long nowMs, Action<SqliteCommand> bind)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("$id", placementId);
                    // The substring test decides the binding, so every statement that names $at
                    // gets nowMs, and one without it gets no extra parameter.
                    if (sql.Contains("$at", StringComparison.Ordinal))
                    {
                        cmd.Parameters.AddWithValue("$at", nowMs);
                    }
                    if (bind != null)
                    {
                        bind(cmd);
                    }
                    return cmd.ExecuteNonQuery() == 1;
                }
            }
        }

        /// <summary>
        /// Does not take _gate or check disposal itself; it runs directly on the shared connection.
        /// </summary>
        private SpawnerPlacementRecord ReadSpawnerPlacement(long placementId)
        {
            using (SqliteCommand cmd = _connection.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT placement_id, spawner_id, label, x, y, z, rot_y, zdo_id, enabled, placed_by, " +
                    "placed_ms, updated_ms, last_spawn_ms, spot_key FROM spawner_placement WHERE placement_id = $id;";
                cmd.Parameters.AddWithValue("$id", placementId);
                List<SpawnerPlacementRecord> found = ReadSpawnerPlacements(cmd);
                return found.Count == 0 ? null : found[0];
            }
        }

        private static List<SpawnerPlacementRecord> ReadSpawnerPlacements(SqliteCommand cmd)
        {
            var list = new List<SpawnerPlacementRecord>();
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Fields are read by position, so the SELECT's column order must match these
                    // indexes exactly.
                    list.Add(new SpawnerPlacementRecord
                    {
                        PlacementId = reader.GetInt64(0),
                        SpawnerId = reader.GetString(1),
                        Label = reader.GetString(2),
                        X = reader.GetDouble(3),
                        Y = reader.GetDouble(4),
                        Z = reader.GetDouble(5),
                        RotY = reader.GetDouble(6),
                        ZdoId = reader.GetString(7),
                        Enabled = reader.GetInt64(8) == 1L,
                        PlacedBy = reader.GetString(9),
                        PlacedMs = reader.GetInt64(10),
                        UpdatedMs = reader.GetInt64(11),
                        LastSpawnMs = reader.GetInt64(12),
                        SpotKey = reader.GetString(13)
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Shared by AliveCreatures and AliveCreature, whose SELECT lists use the same column order
        /// as these indexes.
        /// </summary>
        private static List<AliveCreatureRecord> ReadCreatures(SqliteCommand cmd)
        {
            var list = new List<AliveCreatureRecord>();
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(new AliveCreatureRecord
                    {
                        Uid = reader.GetString(0),
                        CreatureId = reader.GetString(1),
                        SpawnKind = reader.GetString(2),
                        PlacementId = reader.GetInt64(3),
                        QuestId = reader.GetString(4),
                        OwnerPlatformId = reader.GetString(5),
                        State = reader.GetString(6),
                        SpawnedMs = reader.GetInt64(7),
                        LastNearMs = reader.GetInt64(8),
                        ExpiresMs = reader.GetInt64(9),
                        X = reader.GetDouble(10),
                        Y = reader.GetDouble(11),
                        Z = reader.GetDouble(12),
                        Step = reader.GetString(13)
                    });
                }
            }
            return list;
        }
    }
}
