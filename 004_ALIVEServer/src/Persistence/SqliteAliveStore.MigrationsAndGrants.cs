/*
 * Keeps a single SQLite connection's data behind one lock. It covers a hash-chained audit log that
 * can be verified and read back, editor folder paths, reward grants deduplicated by source and
 * moved between states, and job postings saved once. Every instance method takes _gate, checks
 * _disposed, then runs its commands on the shared _connection, so calls on one instance never
 * overlap. The static helpers set up a connection: ApplyPragmas configures it, AppliedVersions
 * creates and reads schema_migrations, Migrations loads numbered SQL scripts from embedded
 * resources, and Migrate runs the missing ones. AppliedVersions must run before Migrate, because
 * it creates the table Migrate inserts into.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ALIVE.Core.Storage;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Persistence
{
    public sealed partial class SqliteAliveStore : IAliveStore, IDisposable
    {
        /// <summary>
        /// Verify walks the whole log; readers take this for the length of one statement and go.
        /// </summary>
        public AuditVerification VerifyAudit()
        {
            // The lock is held for the entire walk, so every other call on this instance waits
            // until verification returns.
            lock (this._gate)
            {
                this.ThrowIfDisposed();
                using (var verify = this._connection.CreateCommand())
                {
                    verify.CommandText = "SELECT audit_id, at_utc, actor, actor_tier, action, permission, granted, subject_kind, subject_id, before_json, after_json, reason, correlation_id, prev_hash, row_hash FROM alive_audit ORDER BY audit_id ASC;";
                    using (var r = verify.ExecuteReader())
                    {
                        // The chain starts at AuditHash.Genesis, and ids are expected to run 1, 2,
                        // 3 with no gaps.
                        var prev = AuditHash.Genesis;
                        var expected = 1L;
                        var rows = 0L;
                        while (r.Read())
                        {
                            var id = r.GetInt64(0);
                            var entry = ReadAuditEntry(r);
                            var storedPrev = (byte[])r.GetValue(13);
                            var storedHash = (byte[])r.GetValue(14);
                            // Gap check: with stored ids 1, 2 and 4, the walk reaches id 4 while
                            // expecting 3 and returns 2 rows verified, failing id 3 and "row 3 is
                            // missing".
                            if (id != expected)
                            {
                                return new AuditVerification(rows, expected, "row " + expected + " is missing");
                            }
                            // Link check: the stored prev_hash must equal, byte for byte, the
                            // previous row's stored row_hash, or Genesis for the first row.
                            if (!storedPrev.AsSpan().SequenceEqual(prev))
                            {
                                return new AuditVerification(rows, id, "row " + id + " does not follow the row before it");
                            }
                            // The hash is recomputed from the stored prev_hash, the id and the
                            // decoded entry. An edit to any value fed into AuditHash.Compute makes
                            // it differ from the stored row_hash.
                            if (!storedHash.AsSpan().SequenceEqual(AuditHash.Compute(storedPrev, id, entry)))
                            {
                                return new AuditVerification(rows, id, "row " + id + " was changed after it was written");
                            }
                            // The stored hash has just been shown to match, so it becomes the
                            // value the next row's prev_hash must carry.
                            prev = storedHash;
                            // checked makes a counter overflow throw instead of wrapping round.
                            expected = checked(expected + 1);
                            rows = checked(rows + 1);
                        }
                        // Reaching the end means every row passed, so no failing id is given. An
                        // empty table reports 0 rows verified and no failure.
                        return new AuditVerification(rows, null, rows + " row(s) verified");
                    }
                }
            }
        }

        /// <summary>The newest rows, newest first. The walking order, reversed.</summary>
        public IReadOnlyList<AuditRecord> RecentAudit(int max)
        {
            // Out-of-range values are rejected before the lock is taken. The upper bound comes
            // from MaxVarValue.
            if (max < 1 || max > SqliteAliveStore.MaxVarValue)
            {
                throw new ArgumentOutOfRangeException(nameof(max), max, "1 to 1000.");
            }
            var rows = new List<AuditRecord>();
            lock (this._gate)
            {
                this.ThrowIfDisposed();
                using (var q = this._connection.CreateCommand())
                {
                    // This uses the same column list and order as VerifyAudit, so ReadAuditEntry
                    // can decode both. DESC with LIMIT returns only the newest max rows.
                    q.CommandText = "SELECT audit_id, at_utc, actor, actor_tier, action, permission, granted, subject_kind, subject_id, before_json, after_json, reason, correlation_id, prev_hash, row_hash FROM alive_audit ORDER BY audit_id DESC LIMIT $max;";
                    q.Parameters.AddWithValue("$max", max);
                    using (var r = q.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Each record carries its row_hash as lowercase hex text.
                            rows.Add(new AuditRecord(r.GetInt64(0), ReadAuditEntry(r), Hex((byte[])r.GetValue(14))));
                        }
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Decodes columns 1 to 12 in the order of the audit SELECTs. Column 0 is read only for the
        /// error message, and the hash columns are left to the caller.
        /// </summary>
        private static AuditEntry ReadAuditEntry(SqliteDataReader r)
        {
            AuditTier tier;
            // Unrecognised tier text throws, and the exception propagates out of VerifyAudit or
            // RecentAudit for the whole call.
            if (!AuditHash.TryParseTier(r.GetString(3), out tier))
            {
                throw new InvalidOperationException("alive_audit row " + r.GetInt64(0).ToString(CultureInfo.InvariantCulture) + " has an unknown actor tier.");
            }
            // at_utc is parsed with AssumeUniversal and AdjustToUniversal, so the result is UTC
            // whether or not the text carries an offset. granted is true only for the stored
            // integer 1.
            return new AuditEntry
            {
                AtUtc = DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                Actor = r.GetString(2),
                Tier = tier,
                Action = r.GetString(4),
                Permission = r.GetString(5),
                Granted = r.GetInt64(6) == 1,
                SubjectKind = r.GetString(7),
                SubjectId = r.GetString(8),
                Before = r.GetString(9),
                After = r.GetString(10),
                Reason = r.GetString(11),
                CorrelationId = r.GetString(12),
            };
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so { 0x0A, 0xFF } becomes "0aff". An empty
        /// array gives an empty string.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // The flag is set under the same lock the other members take. A call already inside
            // the lock therefore finishes with the connection still open, and a later call fails
            // in ThrowIfDisposed.
            lock (this._gate)
            {
                // A second Dispose returns at once, so disposing twice is harmless.
                if (this._disposed)
                {
                    return;
                }
                this._disposed = true;
                this._connection.Dispose();
            }
        }

        /// <summary>
        /// Reads _disposed without locking. Every caller here invokes it inside lock (this._gate),
        /// which keeps the check and the following use of _connection consistent.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (this._disposed)
            {
                throw new ObjectDisposedException(nameof(SqliteAliveStore));
            }
        }

        /// <summary>
        /// Parses a JSON array into strings, turning a null element into the empty string. Input
        /// that is not an array makes JArray.Parse throw.
        /// </summary>
        private static List<string> StringList(string json)
        {
            return JArray.Parse(json).Select(t => (string?)t ?? string.Empty).ToList();
        }

        private static void ApplyPragmas(SqliteConnection c)
        {
            // WAL is a property of the file and persists once set; 'wal' means it is confirmed.
            var mode = Scalar(c, "PRAGMA journal_mode = WAL;");
            // The comparison ignores case. An empty answer from Scalar also fails here.
            if (!string.Equals(mode, "wal", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The database refused write-ahead logging (journal_mode is '" + mode + "').");
            }
            Execute(c, "PRAGMA synchronous = NORMAL;");    // safe from corruption under WAL, cheaper than FULL
            Execute(c, "PRAGMA foreign_keys = ON;");        // per-connection, must be set on every open
            Execute(c, "PRAGMA busy_timeout = 5000;");      // per-connection
            Execute(c, "PRAGMA temp_store = MEMORY;");      // per-connection
            // With trusted_schema off, SQLite restricts which functions and virtual tables that
            // schema objects such as views and triggers may use.
            Execute(c, "PRAGMA trusted_schema = OFF;");
        }

        /// <summary>
        /// Creating the bookkeeping table when absent means a brand-new file yields an empty set,
        /// and Migrate then runs every known script.
        /// </summary>
        private static HashSet<int> AppliedVersions(SqliteConnection c)
        {
            Execute(c, "CREATE TABLE IF NOT EXISTS schema_migrations (version INTEGER PRIMARY KEY, name TEXT NOT NULL, applied_utc TEXT NOT NULL) STRICT;");
            var applied = new HashSet<int>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT version FROM schema_migrations;";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        applied.Add(r.GetInt32(0));
                    }
                }
            }
            return applied;
        }

        private static void ShortenWaits(SqliteConnection c, int busyMs)
        {
            // busy_timeout is clamped to 0..60000 ms, and the command timeout is set in whole
            // seconds, rounded up with a floor of 1. For example, 1500 gives 2 s, a negative input
            // gives 0 ms and 1 s, and 100000 gives 60000 ms and 60 s.
            var b = Math.Max(0, Math.Min(60000, busyMs));
            Execute(c, "PRAGMA busy_timeout = " + b.ToString(CultureInfo.InvariantCulture) + ";");
            c.DefaultTimeout = Math.Max(1, (b + 999) / 1000);
        }

        /// <summary>
        /// The locked-file message when any exception in the chain is a busy or locked Sqlite error; otherwise null.
        /// </summary>
        public static string? LockedBy(Exception? e)
        {
            // Walks the InnerException chain, so a SqliteException wrapped by other layers is
            // still found.
            for (var x = e; x != null; x = x.InnerException)
            {
                if (x is SqliteException se)
                {
                    // 5 and 6 are SQLite's SQLITE_BUSY and SQLITE_LOCKED result codes. Any other
                    // SQLite error, or none in the chain, gives null.
                    if (se.SqliteErrorCode == 5 || se.SqliteErrorCode == 6)
                    {
                        return LockedWords;
                    }
                }
            }
            return null;
        }

        private static void Migrate(SqliteConnection c, IReadOnlyList<SqliteAliveStore.Migration> known, HashSet<int> applied)
        {
            // Only versions not yet recorded run, lowest first. Versions recorded in
            // schema_migrations but absent from known are ignored.
            foreach (var m in known.Where(m => !applied.Contains(m.Version)).OrderBy(m => m.Version))
            {
                // Each script and its bookkeeping row share one transaction. If either throws, the
                // transaction is disposed uncommitted and rolled back, so that version stays
                // unapplied and is retried on the next run, while versions committed earlier
                // remain.
                using (var tx = c.BeginTransaction())
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = m.Sql;
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "INSERT INTO schema_migrations (version, name, applied_utc) VALUES ($v, $n, $t);";
                        cmd.Parameters.AddWithValue("$v", m.Version);
                        cmd.Parameters.AddWithValue("$n", m.Name);
                        // applied_utc is stored as round-trip ("o") text in UTC.
                        cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
            }
        }

        internal static List<SqliteAliveStore.Migration> Migrations()
        {
            // Scripts come from this assembly's embedded resources. Only names that start with
            // MigrationPrefix and end in .sql are taken.
            var asm = typeof(SqliteAliveStore).Assembly;
            var list = new List<SqliteAliveStore.Migration>();
            foreach (var name in asm.GetManifestResourceNames().Where(n => n.StartsWith(SqliteAliveStore.MigrationPrefix, StringComparison.Ordinal) && n.EndsWith(".sql", StringComparison.Ordinal)))
            {
                var file = name.Substring(SqliteAliveStore.MigrationPrefix.Length); // "001_initial.sql"
                var under = file.IndexOf('_', StringComparison.Ordinal);
                // The first underscore must sit right after three digits, and NumberStyles.None
                // admits digits only. So "0001_x.sql", "01a_x.sql" and "+01_x.sql" all throw,
                // while "003_add_grants.sql" gives version 3.
                if (under != 3 || !int.TryParse(file.AsSpan(0, 3), NumberStyles.None, CultureInfo.InvariantCulture, out var version))
                {
                    throw new InvalidOperationException("Migration resource '" + file + "' must be named NNN_description.sql.");
                }
                using (var s = asm.GetManifestResourceStream(name) ?? throw new InvalidOperationException("Missing resource " + name))
                using (var rdr = new StreamReader(s))
                {
                    // Substring(4, Length - 8) drops the four-character "NNN_" prefix and the
                    // ".sql" suffix, so "003_add_grants.sql" is named "add_grants".
                    list.Add(new SqliteAliveStore.Migration(version, file.Substring(4, file.Length - 8), rdr.ReadToEnd()));
                }
            }
            list.Sort((a, b) => a.Version.CompareTo(b.Version));
            // After sorting, the versions must be exactly 1..n. With 001, 002 and 004 the check
            // fails at index 2. A second 002 also fails, because that copy sits where 3 is
            // expected.
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i].Version != i + 1)
                {
                    throw new InvalidOperationException("Migrations must be numbered 001, 002, ... with no gaps.");
                }
            }
            return list;
        }

        private static void Execute(SqliteConnection c, string sql)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Converts the first column of the first row to invariant text. A null result becomes the
        /// empty string.
        /// </summary>
        private static string Scalar(SqliteConnection c, string sql)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                return Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        public IReadOnlyList<string> EditorFolders()
        {
            var folders = new List<string>();
            lock (this._gate)
            {
                this.ThrowIfDisposed();
                using (var cmd = this._connection.CreateCommand())
                {
                    // Sorts by creation time, with the name as tie-breaker so folders made in the
                    // same millisecond come back in a stable order.
                    cmd.CommandText = "SELECT folder FROM editor_folder ORDER BY made_ms, folder;";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            folders.Add(r.GetString(0));
                        }
                    }
                }
            }
            return folders;
        }

        /// <summary>
        /// Returns true only when a row was inserted. A folder that already exists is left
        /// untouched and gives false. A null madeBy is stored as the empty string.
        /// </summary>
        public bool AddEditorFolder(string folder, string madeBy, long atMs)
        {
            if (string.IsNullOrEmpty(folder))
            {
                throw new ArgumentException("A folder needs a name.", nameof(folder));
            }
            return this.FolderWrite("INSERT INTO editor_folder (folder, made_ms, made_by) VALUES ($f, $at, $by) ON CONFLICT (folder) DO NOTHING;", folder, string.Empty, atMs, madeBy ?? string.Empty) > 0;
        }

        /// <summary>
        /// Deletes only the exact name, leaving folders under it in place. A null name is matched
        /// as the empty string, and true means a row was removed.
        /// </summary>
        public bool RemoveEditorFolder(string folder)
        {
            return this.FolderWrite("DELETE FROM editor_folder WHERE folder = $f;", folder ?? string.Empty, string.Empty, 0L, string.Empty) > 0;
        }

        /// <summary>
        /// The folder and every folder under it.
        /// </summary>
        public void RenameEditorFolder(string oldFolder, string newFolder)
        {
            if (string.IsNullOrEmpty(oldFolder) || string.IsNullOrEmpty(newFolder))
            {
                throw new ArgumentException("A folder needs a name.");
            }
            // The first statement renames the folder itself. Under UPDATE OR REPLACE, a row that
            // already holds the new name is deleted, and the renamed row takes its place.
            this.FolderWrite("UPDATE OR REPLACE editor_folder SET folder = $t WHERE folder = $f;", oldFolder, newFolder, 0L, string.Empty);
            // The second statement moves descendants, matched by the old name plus "/". Renaming
            // "a" to "b" turns "a/x/y" into "b" || "/x/y" = "b/x/y", because substr(folder, 1, 2)
            // is "a/". A sibling such as "ab" is left alone.
            this.FolderWrite("UPDATE OR REPLACE editor_folder SET folder = $t || substr(folder, length($f) + 1) WHERE substr(folder, 1, length($f) + 1) = $f || '/';", oldFolder, newFolder, 0L, string.Empty);
        }

        /// <summary>
        /// Runs one folder statement under the lock and returns SQLite's count of changed rows. All
        /// four parameters are bound every time, though each caller's SQL uses only some of them.
        /// Names pass through Clip with 97 and the actor with 64.
        /// </summary>
        private int FolderWrite(string sql, string folder, string to, long atMs, string actor)
        {
            lock (this._gate)
            {
                this.ThrowIfDisposed();
                using (var c = this._connection.CreateCommand())
                {
                    c.CommandText = sql;
                    c.Parameters.AddWithValue("$f", Clip(folder, 97));
                    c.Parameters.AddWithValue("$t", Clip(to, 97));
                    c.Parameters.AddWithValue("$at", atMs);
                    c.Parameters.AddWithValue("$by", Clip(actor, 64));
                    return c.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Records the grant, and returns what the source already holds when the source was recorded before.
        /// </summary>
        public GrantRecord AddGrant(NewGrant grant)
        {
            // Every check runs before the lock is taken, so a rejected grant touches nothing in
            // the database.
            if (grant == null)
            {
                throw new ArgumentNullException(nameof(grant));
            }
            if (grant.GrantId.Length == 0 || grant.GrantId.Length > 36)
            {
                throw new ArgumentException("A grant id is 1 to 36 characters.", nameof(grant));
            }
            if (grant.PlatformId.Length == 0 || grant.SourceKind.Length == 0 || grant.SourceId.Length == 0)
            {
                throw new ArgumentException("A grant needs a player and a source.", nameof(grant));
            }
            if (grant.Items.Count == 0 || grant.Items.Count > SqliteAliveStore.MaxGrantItems)
            {
                throw new ArgumentException("A grant holds 1 to 16 stacks.", nameof(grant));
            }
            // One bad stack rejects the whole grant. The 64-character prefab limit is enforced
            // here rather than clipped.
            if (grant.Items.Any(i => i.Prefab.Length == 0 || i.Prefab.Length > 64 || i.Count < 1 || i.Quality < 1))
            {
                throw new ArgumentException("Every stack needs a prefab, a count of at least 1 and a quality of at least 1.", nameof(grant));
            }
            lock (this._gate)
            {
                this.ThrowIfDisposed();
                using (var c = this._connection.CreateCommand())
                {
                    // (source_kind, source_id) identifies the source. A second grant from the same
                    // source inserts nothing and keeps the first row's id, items and state. New
                    // rows start Queued with zero attempts and updated_ms equal to created_ms.
                    c.CommandText = "INSERT INTO grant_item (grant_id, platform_id, reason, source_kind, source_id, label, items, state, attempts, created_ms, updated_ms, expires_ms) VALUES ($id, $who, $reason, $kind, $source, $label, $items, $state, 0, $at, $at, $expires) ON CONFLICT (source_kind, source_id) DO NOTHING;";
                    c.Parameters.AddWithValue("$id", grant.GrantId);
                    c.Parameters.AddWithValue("$who", Clip(grant.PlatformId, 64));
                    c.Parameters.AddWithValue("$reason", (long)grant.Reason);
                    c.Parameters.AddWithValue("$kind", Clip(grant.SourceKind, 32));
                    c.Parameters.AddWithValue("$source", Clip(grant.SourceId, 64));
                    c.Parameters.AddWithValue("$label", Clip(grant.Label, 128));
                    c.Parameters.AddWithValue("$items", SqliteAliveStore.ItemsJson(grant.Items));
                    c.Parameters.AddWithValue("$state", (int)GrantState.Queued);
                    c.Parameters.AddWithValue("$at", grant.CreatedMs);
                    c.Parameters.AddWithValue("$expires", grant.ExpiresMs);
                    c.ExecuteNonQuery();
                }
                using (var c = this._connection.CreateCommand())
                {
                    c.CommandText = "SELECT grant_id, platform_id, reason, source_kind, source_id, label, items, state, attempts, created_ms, updated_ms, expires_ms, detail FROM grant_item WHERE source_kind = $kind AND source_id = $source;";
                    // The lookup clips kind and id exactly as the insert did, so it finds the row
                    // just written or the one that blocked it. A caller can spot a repeat by
                    // comparing the returned GrantId with the one it sent.
                    c.Parameters.AddWithValue("$kind", Clip(grant.SourceKind, 32));
                    c.Parameters.AddWithValue("$source", Clip(grant.SourceId, 64));
                    return SqliteAliveStore.ReadGrants(c)[0];
                }
            }
        }

        public GrantRecord? Grant(string grantId)
        {
            lock (this._gate)
            {
                this.ThrowIfDisposed();
                using (var c = this._connection.CreateCommand())
                {
                    c.CommandText = "SELECT grant_id, platform_id, reason, source_kind, source_id, label, items, state, attempts, created_ms, updated_ms, expires_ms, detail FROM grant_item WHERE grant_id = $id;";
                    // A null id is looked up as the empty string, which AddGrant never stores.
                    c.Parameters.AddWithValue("$id", grantId ?? string.Empty);
                    var rows = SqliteAliveStore.ReadGrants(c);
                    return rows.Count == 0 ? null : rows[0];
                }
            }
        }

        /// <summary>
        /// Oldest first: a reward promised first is the reward delivered first.
        /// </summary>
        public IReadOnlyList<GrantRecord> Grants(string? platformId, IReadOnlyList<GrantState> states, int limit = 200)
        {
            // A null or empty state list returns an empty result without touching the database.
            if (states == null || states.Count == 0)
            {
                return Array.Empty<GrantRecord>();
            }
            lock (this._gate)
            {
                this.ThrowIfDisposed();
                using (var c = this._connection.CreateCommand())
                {
                    // The states are formatted as invariant integers and spliced into IN (...),
                    // because the number of values varies. Each value comes from an enum cast, so
                    // only integers reach the SQL text.
                    var s = string.Join(",", states.Select(s => ((int)s).ToString(CultureInfo.InvariantCulture)));
                    // A null or empty platformId drops the player filter and returns grants for
                    // every player.
                    c.CommandText = "SELECT grant_id, platform_id, reason, source_kind, source_id, label, items, state, attempts, created_ms, updated_ms, expires_ms, detail FROM grant_item WHERE state IN (" + s + ")" + (string.IsNullOrEmpty(platformId) ? string.Empty : " AND platform_id = $who") + " ORDER BY created_ms, grant_id LIMIT $limit;";
                    if (!string.IsNullOrEmpty(platformId))
                    {
                        c.Parameters.AddWithValue("$who", platformId);
                    }
                    // limit is clamped to 1..MaxVarValue, so 0 or a negative value returns at most
                    // one row.
                    c.Parameters.AddWithValue("$limit", Math.Max(1, Math.Min(SqliteAliveStore.MaxVarValue, limit)));
                    return SqliteAliveStore.ReadGrants(c);
                }
            }
        }

        /// <summary>
        /// How many rewards a source produced, across every state.
        /// </summary>
        public int CountGrantsFrom(string sourceKind, string sourceIdPrefix)
        {
            // An empty kind or prefix returns 0 instead of counting every grant.
            if (string.IsNullOrEmpty(sourceKind) || string.IsNullOrEmpty(sourceIdPrefix))
            {
                return 0;
            }
            lock (this._gate)
            {
                this.ThrowIfDisposed();
                using (var c = this._connection.CreateCommand())
                {
                    // The prefix is matched with substr instead of LIKE, so % and _ in it are
                    // literal. The prefix "job:12" counts "job:12" and "job:123" but not "job:1".
                    c.CommandText = "SELECT COUNT(*) FROM grant_item WHERE source_kind = $kind AND substr(source_id, 1, length($p)) = $p;";
                    c.Parameters.AddWithValue("$kind", sourceKind);
                    c.Parameters.AddWithValue("$p", sourceIdPrefix);
                    return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Moves a grant to another state only while it is still in <paramref name="fromState"/>;
        /// <paramref name="countAttempt"/> counts one more attempt.
        /// </summary>
        public bool MoveGrant(string grantId, GrantState fromState, GrantState toState, long nowMs, bool countAttempt, string detail)
        {
            lock (this._gate)
            {
                this.ThrowIfDisposed();
                using (var c = this._connection.CreateCommand())
                {
                    // Compare-and-set: the state condition in WHERE lets the move happen only from
                    // fromState, so when two callers race on one grant only the first sees true.
                    // The attempt counter rises in the same UPDATE, so the losing call adds no
                    // attempt.
                    c.CommandText = "UPDATE grant_item SET state = $to, updated_ms = $at, detail = $detail" + (countAttempt ? ", attempts = attempts + 1" : string.Empty) + " WHERE grant_id = $id AND state = $from;";
                    c.Parameters.AddWithValue("$to", (int)toState);
                    c.Parameters.AddWithValue("$from", (int)fromState);
                    c.Parameters.AddWithValue("$at", nowMs);
                    c.Parameters.AddWithValue("$detail", Clip(detail ?? string.Empty, 256));
                    c.Parameters.AddWithValue("$id", grantId ?? string.Empty);
                    // False when the id is unknown or the grant has already left fromState.
                    return c.ExecuteNonQuery() == 1;
                }
            }
        }

        private static string ItemsJson(IReadOnlyList<GrantItem> items)
        {
            // The short keys p, n, q and v are the ones ItemsFrom reads back.
            return new JArray(items.Select(i => new JObject { ["p"] = i.Prefab, ["n"] = i.Count, ["q"] = i.Quality, ["v"] = i.Variant })).ToString(Newtonsoft.Json.Formatting.None);
        }

        private static List<GrantItem> ItemsFrom(string json)
        {
            // Array entries that are not objects are skipped. Missing keys fall back to an empty
            // prefab, count 1, quality 1 and variant 0.
            return JArray.Parse(json).OfType<JObject>().Select(o => new GrantItem
            {
                Prefab = (string?)o["p"] ?? string.Empty,
                Count = (int?)o["n"] ?? 1,
                Quality = (int?)o["q"] ?? 1,
                Variant = (int?)o["v"] ?? 0,
            }).ToList();
        }

        /// <summary>
        /// Column positions match the SELECT list shared by AddGrant, Grant and Grants. reason is
        /// narrowed to byte, and state is cast straight from the stored integer.
        /// </summary>
        private static List<GrantRecord> ReadGrants(SqliteCommand cmd)
        {
            var list = new List<GrantRecord>();
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    list.Add(new GrantRecord
                    {
                        GrantId = r.GetString(0),
                        PlatformId = r.GetString(1),
                        Reason = (byte)r.GetInt64(2),
                        SourceKind = r.GetString(3),
                        SourceId = r.GetString(4),
                        Label = r.GetString(5),
                        Items = SqliteAliveStore.ItemsFrom(r.GetString(6)),
                        State = (GrantState)(int)r.GetInt64(7),
                        Attempts = (int)r.GetInt64(8),
                        CreatedMs = r.GetInt64(9),
                        UpdatedMs = r.GetInt64(10),
                        ExpiresMs = r.GetInt64(11),
                        Detail = r.GetString(12),
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Saves a posting once; false when it was saved before.
        /// </summary>
        public bool SaveJobPosting(JobPosting posting)
        {
            if (posting == null)
            {
                throw new ArgumentNullException(nameof(posting));
            }
            // Keeps at most 64 notices and 64 roll entries, taking them in the order the
            // collections enumerate.
            var notices = new JArray(posting.Notices.Take(64).Select(n => (object)n)).ToString(Newtonsoft.Json.Formatting.None);
            var rollsObj = new JObject();
            foreach (var kv in posting.Rolls.Take(64))
            {
                // Assigning through the JObject indexer replaces a key that is already present.
                rollsObj[kv.Key] = kv.Value;
            }
            lock (this._gate)
            {
                this.ThrowIfDisposed();
                using (var c = this._connection.CreateCommand())
                {
                    // INSERT OR IGNORE turns a conflict with a stored posting into zero changed
                    // rows, which is how a repeat returns false instead of throwing.
                    c.CommandText = "INSERT OR IGNORE INTO job_posting (placed_id, number, due, posted_ms, notices, rolls) VALUES ($placed, $n, $due, $at, $notices, $rolls);";
                    c.Parameters.AddWithValue("$placed", posting.PlacedId);
                    c.Parameters.AddWithValue("$n", posting.Number);
                    c.Parameters.AddWithValue("$due", posting.Due);
                    c.Parameters.AddWithValue("$at", posting.PostedMs);
                    c.Parameters.AddWithValue("$notices", notices);
                    c.Parameters.AddWithValue("$rolls", rollsObj.ToString(Newtonsoft.Json.Formatting.None));
                    return c.ExecuteNonQuery() == 1;
                }
            }
        }
    }
}
