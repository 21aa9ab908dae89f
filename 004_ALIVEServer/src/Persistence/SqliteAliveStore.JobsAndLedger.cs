/*
 * Stores job-board and ledger data through one SQLite connection. Each public method takes the
 * `_gate` lock, checks disposal and runs parameterised commands. The job side covers several
 * records: the newest posting of a placed board, retiring a board down to one row, job takes and
 * their hand-in morning, travel rows that can be frozen once, and per-player "jobs done" counters,
 * which a one-time backfill seeds from handed-in takes. The ledger side posts a multi-leg money
 * movement, its wallet updates and its activity entries in one transaction, which commits only
 * when every leg passes its checks. `InsertJobTake` and `ReadJobTake` take no lock of their own
 * and run inside the transaction they are given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Storage;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Persistence
{
    /// <summary>
    /// The embedded, file-backed SQLite store. One connection guarded by a lock.
    ///
    /// Every query is parameterised. A value is range-checked before binding and names are clipped.
    /// </summary>
    public sealed partial class SqliteAliveStore : IAliveStore, IDisposable
    {
        /// <summary>
        /// Returns the highest-numbered posting of a placed board, or null when it has none. The
        /// notices and rolls columns hold JSON text and are read leniently, so bad JSON in those
        /// columns still yields a posting.
        /// </summary>
        public JobPosting LatestJobPosting(long placedId)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand command = _connection.CreateCommand())
                {
                    command.CommandText = "SELECT number, due, posted_ms, notices, rolls FROM job_posting WHERE placed_id = $placed ORDER BY number DESC LIMIT 1;";
                    command.Parameters.AddWithValue("$placed", placedId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            return null;
                        }
                        var notices = new List<string>();
                        try
                        {
                            // Only string elements are kept, so ["a", 3, "b"] gives a and b. Text
                            // that is not a JSON array throws a JsonException, which is caught
                            // below and leaves the list empty.
                            notices.AddRange(JArray.Parse(reader.GetString(3)).Where(t => t.Type == JTokenType.String).Select(t => (string)t));
                        }
                        catch (JsonException)
                        {
                            // A corrupt list is an empty one; the posting still stands.
                        }
                        // Ordinal keys, so two roll names that differ only in case stay as
                        // separate entries.
                        var rolls = new Dictionary<string, string>(StringComparer.Ordinal);
                        try
                        {
                            // Only a JSON object is read, and only its string-valued properties.
                            // Any other JSON value leaves the rolls empty, and a parse error is
                            // swallowed by the empty catch below.
                            if (JToken.Parse(reader.GetString(4)) is JObject body)
                            {
                                foreach (JProperty property in body.Properties().Where(x => x.Value.Type == JTokenType.String))
                                {
                                    rolls[property.Name] = (string)property.Value;
                                }
                            }
                        }
                        catch (JsonException)
                        {
                        }
                        // The three numeric columns are read from the same row after both JSON
                        // columns have been parsed.
                        return new JobPosting
                        {
                            PlacedId = placedId,
                            Number = reader.GetInt64(0),
                            Due = reader.GetInt64(1),
                            PostedMs = reader.GetInt64(2),
                            Notices = notices,
                            Rolls = rolls,
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when exactly one row changed. That means the take exists and had not
        /// been handed in yet. An unknown instance id, or a second call for the same take, returns
        /// false and writes nothing.
        /// </summary>
        public bool MarkJobHanded(long instanceId, long morning)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand command = _connection.CreateCommand())
                {
                    // The WHERE clause keeps a job from being handed in a second time.
                    command.CommandText = "UPDATE job_take SET handed_morning = $m WHERE instance_id = $id AND handed_morning IS NULL;";
                    command.Parameters.AddWithValue("$id", instanceId);
                    command.Parameters.AddWithValue("$m", morning);
                    // ExecuteNonQuery reports the rows the UPDATE changed: 0 when the WHERE
                    // matched nothing, 1 for a first hand-in.
                    return command.ExecuteNonQuery() == 1;
                }
            }
        }

        /// <summary>
        /// Counts from `fromMorning` onward. The bound is inclusive, so a job handed in on that
        /// very morning counts.
        /// </summary>
        public int JobsHandedSince(string platformId, long fromMorning)
        {
            return this.CountHanded("j.handed_morning >= $m", platformId, fromMorning);
        }

        /// <summary>
        /// Counts only jobs whose hand-in morning equals `morning` exactly.
        /// </summary>
        public int JobsHandedOn(string platformId, long morning)
        {
            return this.CountHanded("j.handed_morning = $m", platformId, morning);
        }

        // One count of one player's handed-in jobs, for one window.
        private int CountHanded(string when, string platformId, long morning)
        {
            lock (this._gate)
            {
                this.ThrowIfDisposed();
                using (SqliteCommand command = this._connection.CreateCommand())
                {
                    // `when` is joined into the SQL as text. Both callers above pass fixed
                    // fragments that refer only to the `$m` parameter bound below, so each
                    // caller's window value still goes in as a parameter.
                    command.CommandText =
                        "SELECT count(*) FROM job_take j JOIN quest_instance q ON q.instance_id = j.instance_id "
                        + "JOIN player p ON p.player_id = q.player_id WHERE p.platform_id = $who "
                        + "AND j.handed_morning IS NOT NULL AND " + when + ";";
                    // A null platform id is bound as an empty string rather than NULL, so the
                    // comparison stays an ordinary equality.
                    command.Parameters.AddWithValue("$who", platformId ?? string.Empty);
                    command.Parameters.AddWithValue("$m", morning);
                    // SQLite returns count(*) as a 64-bit integer. Convert.ToInt32 narrows it, and
                    // would throw OverflowException only above int.MaxValue.
                    return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Lists (platform id, quest id) pairs for every take of one posting on one placed board.
        /// The pairs come in instance-id order and are capped at 200 rows.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, string>> JobTakers(long placedId, long posting)
        {
            var takers = new List<KeyValuePair<string, string>>();
            lock (this._gate)
            {
                this.ThrowIfDisposed();
                using (SqliteCommand command = this._connection.CreateCommand())
                {
                    command.CommandText =
                        "SELECT p.platform_id, q.quest_id FROM job_take j "
                        + "JOIN quest_instance q ON q.instance_id = j.instance_id "
                        + "JOIN player p ON p.player_id = q.player_id "
                        + "WHERE j.placed_id = $placed AND j.posting = $posting ORDER BY j.instance_id LIMIT 200;";
                    command.Parameters.AddWithValue("$placed", placedId);
                    command.Parameters.AddWithValue("$posting", posting);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            takers.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(1)));
                        }
                    }
                }
            }
            // A new list is built on each call and returned after the lock is released.
            return takers;
        }

        /// <summary>
        /// Collapses a board's postings into one row, all inside one transaction. It reads the
        /// newest posting's number and posted time, deletes every posting of the board, then
        /// reinserts one row that keeps that number and time but has no notices or rolls.
        /// </summary>
        public void RetireJobPostings(long placedId)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteTransaction transaction = _connection.BeginTransaction())
                {
                    long number;
                    long postedMs;
                    using (SqliteCommand read = _connection.CreateCommand())
                    {
                        read.Transaction = transaction;
                        read.CommandText = "SELECT number, posted_ms FROM job_posting WHERE placed_id = $placed ORDER BY number DESC LIMIT 1;";
                        read.Parameters.AddWithValue("$placed", placedId);
                        using (SqliteDataReader reader = read.ExecuteReader())
                        {
                            if (!reader.Read())
                            {
                                // Returning here disposes the transaction without a commit.
                                // Nothing has been written yet, so a board with no postings is
                                // left as it was.
                                return;
                            }
                            number = reader.GetInt64(0);
                            postedMs = reader.GetInt64(1);
                        }
                    }
                    using (SqliteCommand write = _connection.CreateCommand())
                    {
                        write.Transaction = transaction;
                        // The board keeps one posting; the retired one carries no notices and no rolls.
                        write.CommandText =
                            "DELETE FROM job_posting WHERE placed_id = $placed; "
                            + "INSERT INTO job_posting (placed_id, number, due, posted_ms, notices, rolls) "
                            + "VALUES ($placed, $n, $due, $at, '[]', '{}');";
                        write.Parameters.AddWithValue("$placed", placedId);
                        write.Parameters.AddWithValue("$n", number);
                        // long.MinValue sits below every other due value a row can hold.
                        write.Parameters.AddWithValue("$due", long.MinValue);
                        write.Parameters.AddWithValue("$at", postedMs);
                        // The DELETE and the INSERT run as two statements of one command text
                        // under the same transaction. Either both take effect at Commit or neither
                        // does.
                        write.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Creates a travel row, with the table's defaults for the other columns, only when the
        /// quest instance exists. INSERT OR IGNORE leaves an existing row untouched, so a second
        /// call keeps the distance already counted.
        /// </summary>
        public void StartJobTravel(long instanceId)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand command = _connection.CreateCommand())
                {
                    command.CommandText = "INSERT OR IGNORE INTO job_travel (instance_id) SELECT instance_id FROM quest_instance WHERE instance_id = $id;";
                    command.Parameters.AddWithValue("$id", instanceId);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Writes the running distance and leaves done_ms NULL, so the row stays open for later
        /// saves.
        /// </summary>
        public void SaveJobTravel(long instanceId, double countedMetres)
        {
            WriteJobTravel(instanceId, countedMetres, null);
        }

        /// <summary>
        /// Writes the final distance and sets done_ms. After this, the conflict clause in
        /// WriteJobTravel refuses any further update to the row.
        /// </summary>
        public void FreezeJobTravel(long instanceId, double countedMetres, long doneMs)
        {
            WriteJobTravel(instanceId, countedMetres, doneMs);
        }

        /// <summary>
        /// Null when the instance has no travel row.
        /// </summary>
        public JobTravelRow JobTravel(long instanceId)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand command = _connection.CreateCommand())
                {
                    command.CommandText = "SELECT instance_id, counted_m, done_ms FROM job_travel WHERE instance_id = $id;";
                    command.Parameters.AddWithValue("$id", instanceId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        return reader.Read() ? ReadJobTravel(reader) : null;
                    }
                }
            }
        }

        /// <summary>
        /// Lists only the rows not yet frozen (done_ms NULL), in instance-id order.
        /// </summary>
        public IReadOnlyList<JobTravelRow> OpenJobTravel()
        {
            var rows = new List<JobTravelRow>();
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand command = _connection.CreateCommand())
                {
                    command.CommandText = "SELECT instance_id, counted_m, done_ms FROM job_travel WHERE done_ms IS NULL ORDER BY instance_id;";
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add(ReadJobTravel(reader));
                        }
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Raises one player's counter for one board key by one. The first call for a pair inserts
        /// a count of 1, and later calls add 1 and move last_ms. Null or empty arguments return
        /// false before the store is touched.
        /// </summary>
        public bool AddJobDone(string platformId, string boardKey, long nowMs)
        {
            if (string.IsNullOrEmpty(platformId) || string.IsNullOrEmpty(boardKey))
            {
                return false;
            }
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand command = _connection.CreateCommand())
                {
                    command.CommandText =
                        "INSERT INTO job_done (platform_id, board_key, count, last_ms) VALUES ($who, $key, 1, $at) "
                        + "ON CONFLICT (platform_id, board_key) DO UPDATE SET count = count + 1, last_ms = $at;";
                    // Both strings pass through Clip, at 64 and 128, before binding.
                    command.Parameters.AddWithValue("$who", Clip(platformId, 64));
                    command.Parameters.AddWithValue("$key", Clip(boardKey, 128));
                    command.Parameters.AddWithValue("$at", nowMs);
                    // Under SQLite, both a fresh insert and the upsert's update report one changed
                    // row, so a successful write returns true either way.
                    return command.ExecuteNonQuery() == 1;
                }
            }
        }

        /// <summary>
        /// Returns the counter for one player and board key, or 0 when no row exists. The ON
        /// CONFLICT target used above implies at most one row per pair, and COALESCE turns the
        /// empty MAX into 0.
        /// </summary>
        public int JobsDone(string platformId, string boardKey)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand command = _connection.CreateCommand())
                {
                    command.CommandText = "SELECT COALESCE(MAX(count), 0) FROM job_done WHERE platform_id = $who AND board_key = $key;";
                    command.Parameters.AddWithValue("$who", platformId ?? string.Empty);
                    command.Parameters.AddWithValue("$key", boardKey ?? string.Empty);
                    return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Seeds the jobs-done counters once from every handed-in take. It maps each take's placed
        /// id to a board key through the given dictionary, sums the counts per clipped (player,
        /// key) pair and upserts them, then commits and returns true. If the marker row is already
        /// there, it rolls back and returns false. A null dictionary throws.
        /// </summary>
        public bool FillJobDoneOnce(IReadOnlyDictionary<long, string> boardKeyByPlacedId, long nowMs)
        {
            if (boardKeyByPlacedId == null)
            {
                throw new ArgumentNullException(nameof(boardKeyByPlacedId));
            }
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteTransaction transaction = _connection.BeginTransaction())
                {
                    // The claim itself, inserted first: when it already stands, the backfill has run and
                    // nothing is written.
                    using (SqliteCommand claim = _connection.CreateCommand())
                    {
                        claim.Transaction = transaction;
                        claim.CommandText = "INSERT OR IGNORE INTO job_done (platform_id, board_key, count, last_ms) VALUES ($who, $key, 0, $at);";
                        claim.Parameters.AddWithValue("$who", "~");
                        claim.Parameters.AddWithValue("$key", JobDoneMarkerKey);
                        claim.Parameters.AddWithValue("$at", nowMs);
                        // INSERT OR IGNORE reports 0 changed rows when the marker row already
                        // exists.
                        if (claim.ExecuteNonQuery() == 0)
                        {
                            transaction.Rollback();
                            return false;
                        }
                    }
                    // Only jobs handed in, and taken off a board that has a key.
                    var counts = new Dictionary<(string Who, string Key), long>();
                    using (SqliteCommand read = _connection.CreateCommand())
                    {
                        read.Transaction = transaction;
                        read.CommandText =
                            "SELECT p.platform_id, j.placed_id, count(*) FROM job_take j "
                            + "JOIN quest_instance q ON q.instance_id = j.instance_id "
                            + "JOIN player p ON p.player_id = q.player_id "
                            + "WHERE j.handed_morning IS NOT NULL GROUP BY p.platform_id, j.placed_id;";
                        using (SqliteDataReader reader = read.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Rows are skipped when the platform id is empty, the placed id
                                // has no entry in the dictionary, or its key is empty.
                                string who = reader.GetString(0);
                                if (who.Length == 0
                                    || !boardKeyByPlacedId.TryGetValue(reader.GetInt64(1), out string key)
                                    || string.IsNullOrEmpty(key))
                                {
                                    continue;
                                }
                                // Several placed boards can share one key, so their counts are
                                // summed under the clipped pair. For example, placed ids 7 and 9
                                // both keyed "inn", with 2 and 3 handed in, give 5. The checked
                                // addition throws on overflow, which leaves the transaction
                                // uncommitted.
                                var pair = (Clip(who, 64), Clip(key, 128));
                                counts[pair] = checked((counts.TryGetValue(pair, out long n) ? n : 0L) + reader.GetInt64(2));
                            }
                        }
                    }
                    foreach (KeyValuePair<(string Who, string Key), long> count in counts)
                    {
                        // max() rather than a plain set, so the backfill never lowers a count already raised.
                        using (SqliteCommand write = _connection.CreateCommand())
                        {
                            write.Transaction = transaction;
                            write.CommandText =
                                "INSERT INTO job_done (platform_id, board_key, count, last_ms) VALUES ($who, $key, $n, $at) "
                                + "ON CONFLICT (platform_id, board_key) DO UPDATE SET count = max(count, excluded.count);";
                            write.Parameters.AddWithValue("$who", count.Key.Who);
                            write.Parameters.AddWithValue("$key", count.Key.Key);
                            write.Parameters.AddWithValue("$n", count.Value);
                            write.Parameters.AddWithValue("$at", nowMs);
                            write.ExecuteNonQuery();
                        }
                    }
                    // The marker and every count become visible together; a failure before this
                    // point writes none of them.
                    transaction.Commit();
                    return true;
                }
            }
        }

        /// <summary>
        /// Shared by SaveJobTravel and FreezeJobTravel; the two differ only in whether done_ms is
        /// set.
        /// </summary>
        private void WriteJobTravel(long instanceId, double countedMetres, long? doneMs)
        {
            // Clamped before binding: a distance cannot be negative or NaN.
            double counted = double.IsNaN(countedMetres) || countedMetres < 0d ? 0d : Math.Min(countedMetres, double.MaxValue);
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand command = _connection.CreateCommand())
                {
                    // Only an instance that stands may carry one; a row for a vanished instance is not kept.
                    command.CommandText =
                        "INSERT INTO job_travel (instance_id, counted_m, done_ms) "
                        + "SELECT instance_id, $m, $done FROM quest_instance WHERE instance_id = $id "
                        + "ON CONFLICT (instance_id) DO UPDATE SET counted_m = excluded.counted_m, done_ms = excluded.done_ms "
                        // A row already frozen stands: it is never written twice.
                        + "WHERE job_travel.done_ms IS NULL;";
                    command.Parameters.AddWithValue("$id", instanceId);
                    command.Parameters.AddWithValue("$m", counted);
                    // Without a done time, DBNull binds SQL NULL and the row stays open.
                    command.Parameters.AddWithValue("$done", doneMs.HasValue ? (object)doneMs.Value : DBNull.Value);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The column order (instance_id, counted_m, done_ms) must match both SELECTs that call
        /// this.
        /// </summary>
        private static JobTravelRow ReadJobTravel(SqliteDataReader reader)
        {
            return new JobTravelRow
            {
                InstanceId = reader.GetInt64(0),
                CountedMetres = reader.GetDouble(1),
                DoneMs = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2),
            };
        }

        /// <summary>
        /// Writes a job take inside the caller's transaction, so it becomes visible only when that
        /// transaction commits. The text fields are clipped to 128 characters.
        /// </summary>
        private void InsertJobTake(long instanceId, JobTake job, SqliteTransaction tx)
        {
            using (SqliteCommand command = _connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    "INSERT INTO job_take (instance_id, board, placed_id, posting, board_npc, hand_in, rolled) "
                    + "VALUES ($id, $board, $placed, $posting, $npc, $hand, $rolled);";
                command.Parameters.AddWithValue("$id", instanceId);
                command.Parameters.AddWithValue("$board", Clip(job.Board, 128));
                command.Parameters.AddWithValue("$placed", job.PlacedId);
                command.Parameters.AddWithValue("$posting", job.Posting);
                command.Parameters.AddWithValue("$npc", Clip(job.BoardNpc, 128));
                command.Parameters.AddWithValue("$hand", Clip(job.HandIn, 128));
                // The readings the quest was taken with; an oversized list is not stored.
                command.Parameters.AddWithValue("$rolled", job.Rolled.Length <= 4096 ? job.Rolled : string.Empty);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads a job take inside the caller's transaction, or returns null when the instance has
        /// none. HandedMorning stays null until MarkJobHanded sets it.
        /// </summary>
        private JobTake ReadJobTake(long instanceId, SqliteTransaction tx)
        {
            using (SqliteCommand command = _connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT board, placed_id, posting, board_npc, hand_in, handed_morning, rolled FROM job_take WHERE instance_id = $id;";
                command.Parameters.AddWithValue("$id", instanceId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }
                    return new JobTake
                    {
                        Board = reader.GetString(0),
                        PlacedId = reader.GetInt64(1),
                        Posting = reader.GetInt64(2),
                        BoardNpc = reader.GetString(3),
                        HandIn = reader.GetString(4),
                        HandedMorning = reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5),
                        Rolled = reader.GetString(6),
                    };
                }
            }
        }

        /// <summary>
        /// Posts one balanced money movement. It first checks the arguments and legs without the
        /// lock, then works inside one transaction. A group id that already exists returns
        /// Duplicate along with the stored records. Any leg that fails a check returns at once, and
        /// disposing the uncommitted transaction rolls back the legs already written in this call.
        /// Only a full pass commits the ledger rows, wallets and activity together and returns Ok.
        /// </summary>
        public PostResult Post(IReadOnlyList<LedgerPosting> legs, IReadOnlyDictionary<string, LedgerBounds> bounds, IReadOnlyList<ActivityEntry> activity, long nowMs)
        {
            if (legs == null)
            {
                throw new ArgumentNullException(nameof(legs));
            }
            if (bounds == null)
            {
                throw new ArgumentNullException(nameof(bounds));
            }
            if (activity == null)
            {
                throw new ArgumentNullException(nameof(activity));
            }
            if (legs.Count == 0)
            {
                throw new ArgumentException("A posting needs at least one leg.", nameof(legs));
            }
            var platforms = new HashSet<string>(StringComparer.Ordinal);
            foreach (LedgerPosting leg in legs)
            {
                CheckLeg(leg);
                // Every leg is compared against the first leg's group id, which is the one used
                // for the duplicate check.
                if (!string.Equals(leg.GroupId, legs[0].GroupId, StringComparison.Ordinal))
                {
                    throw new ArgumentException("Every leg of one posting shares its group id.", nameof(legs));
                }
                // The U+001F separator keeps pairs such as ("ab", "c") and ("a", "bc") from
                // forming the same key. Because each wallet appears in at most one leg, each leg
                // reads a balance that no earlier leg in this call has changed.
                if (!platforms.Add(leg.PlatformId + '\u001f' + leg.CurrencyId))
                {
                    throw new ArgumentException("A posting has two legs for " + leg.PlatformId + " in " + leg.CurrencyId + "; combine them.", nameof(legs));
                }
            }
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteTransaction transaction = _connection.BeginTransaction())
                {
                    // This read makes Post idempotent: posting the same group id again returns
                    // what was stored and writes nothing.
                    List<LedgerRecord> existing = ExistingGroup(legs[0].GroupId, transaction);
                    if (existing.Count > 0)
                    {
                        return new PostResult(PostOutcome.Duplicate, existing, string.Empty);
                    }
                    var records = new List<LedgerRecord>(legs.Count);
                    foreach (LedgerPosting leg in legs)
                    {
                        // Any early return from here on skips Commit. The transaction is then
                        // disposed uncommitted, so the call leaves no partial posting behind.
                        if (!bounds.TryGetValue(leg.CurrencyId, out LedgerBounds limits) || limits == null)
                        {
                            return new PostResult(PostOutcome.UnknownCurrency, new LedgerRecord[0], "no balance limits for currency " + leg.CurrencyId);
                        }
                        long playerId = PlayerIdOf(leg.PlatformId, transaction);
                        if (playerId == 0)
                        {
                            return new PostResult(PostOutcome.UnknownPlayer, new LedgerRecord[0], "no player " + leg.PlatformId);
                        }
                        long before = WalletBalance(playerId, leg.CurrencyId, transaction);
                        long after;
                        try
                        {
                            // For example, a balance of 100 with a delta of -150 gives -50. With a
                            // MinMinor of 0, that returns InsufficientFunds and a message naming
                            // both numbers.
                            after = checked(before + leg.DeltaMinor);
                        }
                        catch (OverflowException)
                        {
                            return new PostResult(PostOutcome.BoundExceeded, new LedgerRecord[0], "the balance would overflow");
                        }
                        if (after < limits.MinMinor)
                        {
                            return new PostResult(PostOutcome.InsufficientFunds, new LedgerRecord[0], leg.PlatformId + " would hold " + after + " of " + leg.CurrencyId + ", below " + limits.MinMinor);
                        }
                        if (after > limits.MaxMinor)
                        {
                            return new PostResult(PostOutcome.BoundExceeded, new LedgerRecord[0], leg.PlatformId + " would hold " + after + " of " + leg.CurrencyId + ", above " + limits.MaxMinor);
                        }
                        // The ledger row is written first, so its txn id can be stored on the
                        // wallet update and in the returned record along with the new balance.
                        long txnId = InsertLeg(leg, playerId, after, nowMs, transaction);
                        UpsertWallet(playerId, leg.CurrencyId, after, leg.DeltaMinor, txnId, nowMs, transaction);
                        records.Add(new LedgerRecord(txnId, leg, after, nowMs));
                    }
                    // Activity entries are written in the same transaction, so they appear only
                    // when the money moves.
                    foreach (ActivityEntry entry in activity)
                    {
                        InsertActivity(entry, transaction);
                    }
                    transaction.Commit();
                    return new PostResult(PostOutcome.Ok, records, string.Empty);
                }
            }
        }

        /// <summary>
        /// Returns 0 both for an unknown player and for a player with no wallet in that currency.
        /// Null arguments throw.
        /// </summary>
        public long Balance(string platformId, string currencyId)
        {
            if (platformId == null)
            {
                throw new ArgumentNullException(nameof(platformId));
            }
            if (currencyId == null)
            {
                throw new ArgumentNullException(nameof(currencyId));
            }
            lock (_gate)
            {
                ThrowIfDisposed();
                long playerId = PlayerIdOf(platformId, null);
                return playerId == 0 ? 0 : WalletBalance(playerId, currencyId, null);
            }
        }

        /// <summary>
        /// Counts wallets with a non-zero balance in one currency and sums them. Negative balances
        /// count as holders and lower the total: balances 5, 0 and -2 give (2, 3).
        /// </summary>
        public (int Holders, long MinorTotal) CurrencyHeld(string currencyId)
        {
            if (currencyId == null)
            {
                throw new ArgumentNullException(nameof(currencyId));
            }
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand command = _connection.CreateCommand())
                {
                    // A wallet that has been spent to zero is not a holder: the audit reads what is held.
                    command.CommandText = "SELECT COUNT(*), COALESCE(SUM(balance), 0) FROM wallet WHERE currency_id = $c AND balance <> 0;";
                    command.Parameters.AddWithValue("$c", currencyId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        // An aggregate query always returns one row, so the (0, 0) fallback is
                        // only a guard.
                        return reader.Read() ? (reader.GetInt32(0), reader.GetInt64(1)) : (0, 0L);
                    }
                }
            }
        }

        /// <summary>
        /// Returns one record per currency the player holds a wallet in, ordered by currency id. An
        /// unknown player gives an empty list. Each record carries the platform id that was passed
        /// in.
        /// </summary>
        public IReadOnlyList<WalletRecord> Wallets(string platformId)
        {
            if (platformId == null)
            {
                throw new ArgumentNullException(nameof(platformId));
            }
            var records = new List<WalletRecord>();
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand command = _connection.CreateCommand())
                {
                    command.CommandText =
                        "SELECT w.currency_id, w.balance, w.lifetime_in, w.lifetime_out, w.updated_ms FROM wallet w "
                        + "JOIN player p ON p.player_id = w.player_id WHERE p.platform_id = $p ORDER BY w.currency_id;";
                    command.Parameters.AddWithValue("$p", platformId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            records.Add(new WalletRecord(platformId, reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(3), reader.GetInt64(4)));
                        }
                    }
                }
            }
            return records;
        }

        /// <summary>
        /// Pages through the ledger newest first. The time range includes both ends, and an empty
        /// platform or currency id means no filter on it. To fetch the next page, pass the smallest
        /// txn id seen as BeforeId. A page ending at 120 is followed by rows 119 and lower.
        /// </summary>
        public IReadOnlyList<LedgerRecord> SearchLedger(LedgerQuery query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            // A limit outside 1 to MaxVarValue throws before any query runs.
            if (query.Limit < 1 || query.Limit > MaxVarValue)
            {
                throw new ArgumentOutOfRangeException(nameof(query), query.Limit, "Limit is 1 to 1000.");
            }
            var records = new List<LedgerRecord>();
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand command = _connection.CreateCommand())
                {
                    // Only fixed clauses are appended to this text; every caller-supplied value is
                    // bound as a parameter.
                    string sql = "SELECT l.txn_id, l.group_id, p.platform_id, l.currency_id, l.delta, l.balance_after, l.reason, l.source_kind, l.source_id, l.source_sub, l.actor, l.note, l.correlation, l.created_ms "
                        + "FROM ledger l JOIN player p ON p.player_id = l.player_id "
                        + "WHERE l.created_ms BETWEEN $from AND $to";
                    command.Parameters.AddWithValue("$from", query.FromMs);
                    command.Parameters.AddWithValue("$to", query.ToMs);
                    if (query.PlatformId.Length > 0)
                    {
                        sql += " AND p.platform_id = $p";
                        command.Parameters.AddWithValue("$p", query.PlatformId);
                    }
                    if (query.CurrencyId.Length > 0)
                    {
                        sql += " AND l.currency_id = $c";
                        command.Parameters.AddWithValue("$c", query.CurrencyId);
                    }
                    if (query.BeforeId.HasValue)
                    {
                        sql += " AND l.txn_id < $before";
                        command.Parameters.AddWithValue("$before", query.BeforeId.Value);
                    }
                    command.CommandText = sql + " ORDER BY l.txn_id DESC LIMIT $limit;";
                    command.Parameters.AddWithValue("$limit", query.Limit);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            records.Add(ReadLedgerRow(reader));
                        }
                    }
                }
            }
            return records;
        }
    }
}
