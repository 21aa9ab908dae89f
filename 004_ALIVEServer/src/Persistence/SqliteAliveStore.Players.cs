/*
 * Stores per-player progress, sessions, an activity log, relationships, unlocks and reward choices
 * in SQLite for the server. Every public method takes the shared _gate lock, calls
 * ThrowIfDisposed, and then runs parameterized commands on the one _connection, so calls are
 * serialized. The helpers FindPlayerLocked, InsertActivity and RunStateSql take no lock
 * themselves; callers must already hold _gate. ApplyPlayerState writes a whole change inside one
 * transaction guarded by a reward_state insert. Text is shortened with Clip, and user text in LIKE
 * patterns goes through EscapeLike.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ALIVE.Core.Storage;
using Microsoft.Data.Sqlite;

namespace ALIVE.Server.Persistence
{
    public sealed partial class SqliteAliveStore : IAliveStore, IDisposable
    {
        /// <summary>
        /// Runs a one-value query keyed by $id and $who and returns the stored time. It returns 0
        /// when the player id is empty, when no row matches, or when the value is not an integer.
        /// </summary>
        private long WhenFor(string sql, long id, string platformId)
        {
            if (String.IsNullOrEmpty(platformId)) return 0L;
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("$id", id);
                cmd.Parameters.AddWithValue("$who", platformId);
                object value = cmd.ExecuteScalar();
                // A missing row makes ExecuteScalar return null, which fails the pattern and
                // yields 0.
                return value is long when ? when : 0L;
            }
        }

        /// <summary>
        /// Runs a write keyed by $id and $who, stamped with $at. The player id must be 1 to 64
        /// characters.
        /// </summary>
        private void MarkFor(string sql, long id, string platformId, long nowMs)
        {
            if (String.IsNullOrEmpty(platformId) || platformId.Length > 64)
                throw new ArgumentException("A player is 1 to 64 characters.", nameof(platformId));
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("$id", id);
                cmd.Parameters.AddWithValue("$who", platformId);
                // Clamping to at least 1 keeps a written mark apart from the 0 that WhenFor
                // returns when it finds none.
                cmd.Parameters.AddWithValue("$at", Math.Max(1L, nowMs));
                cmd.ExecuteNonQuery();
            }
        }

        #region State storage

        /// <summary>
        /// Applies one batch of state changes atomically: a reward_state row first, then flags set,
        /// flags cleared, counters, relationships and unlocks. It returns false and writes nothing
        /// when the reward_state insert is ignored.
        /// </summary>
        public bool ApplyPlayerState(PlayerStateChange change)
        {
            if (change == null) throw new ArgumentNullException(nameof(change));
            // Only the group and player are checked. Each entry in Flags, ClearFlags and the keys
            // of Counters and Relationships must be non-null, because Clip reads its length.
            if (String.IsNullOrEmpty(change.GroupId) || String.IsNullOrEmpty(change.PlatformId))
                throw new ArgumentException("A change needs its group and player.", nameof(change));
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteTransaction tx = _connection.BeginTransaction();
                using (SqliteCommand mark = _connection.CreateCommand())
                {
                    mark.Transaction = tx;
                    mark.CommandText = "INSERT OR IGNORE INTO reward_state (group_id, platform_id, rolls, applied_ms) "
                                       + "VALUES ($g, $who, $rolls, $at);";
                    mark.Parameters.AddWithValue("$g", Clip(change.GroupId, 128));
                    mark.Parameters.AddWithValue("$who", Clip(change.PlatformId, 64));
                    mark.Parameters.AddWithValue("$rolls", change.Rolls ?? String.Empty);
                    mark.Parameters.AddWithValue("$at", change.AtMs);
                    // INSERT OR IGNORE affects 0 rows when the new row conflicts with an existing
                    // one. The rollback then drops the whole change, so none of the loops below
                    // run.
                    if (mark.ExecuteNonQuery() == 0) { tx.Rollback(); return false; }
                }
                // Sets run before clears, so a flag named in both Flags and ClearFlags ends up
                // cleared.
                foreach (string flag in change.Flags)
                    RunStateSql(tx, "INSERT OR IGNORE INTO player_flag (platform_id, flag_id, set_ms) VALUES ($who, $k, $at);",
                        change.PlatformId, Clip(flag, 128), 0, change.AtMs);
                foreach (string flag in change.ClearFlags)
                    RunStateSql(tx, "DELETE FROM player_flag WHERE platform_id = $who AND flag_id = $k;",
                        change.PlatformId, Clip(flag, 128), 0, change.AtMs);
                // Counters add up. The first change inserts the given value, and later ones add to
                // it, so 5 and then -2 leave 3.
                foreach (var counter in change.Counters)
                    RunStateSql(tx, "INSERT INTO player_counter (platform_id, counter_id, value) VALUES ($who, $k, $v) "
                                    + "ON CONFLICT (platform_id, counter_id) DO UPDATE SET value = value + $v;",
                        change.PlatformId, Clip(counter.Key, 256), counter.Value, change.AtMs);
                foreach (var rel in change.Relationships)
                {
                    // The clamped value is used only when the row is new. For an existing row, the
                    // raw rel.Value is passed as the delta and the sum is clamped in SQL. Starting
                    // from 90, a change of 30 gives min(100, 120) = 100. A first change of 250
                    // inserts 100.
                    long moved = Math.Max(-100L, Math.Min(100L, rel.Value));
                    RunStateSql(tx, "INSERT INTO player_relationship (platform_id, npc_id, value, changed_ms) VALUES ($who, $k, $v, $at) "
                                    + "ON CONFLICT (platform_id, npc_id) DO UPDATE SET value = max(-100, min(100, value + $d)), changed_ms = $at;",
                        change.PlatformId, Clip(rel.Key, 128), moved, change.AtMs, rel.Value);
                }
                // A duplicate unlock for the same player, kind and reference is ignored and is not
                // an error.
                foreach (var unlock in change.Unlocks)
                {
                    using SqliteCommand add = _connection.CreateCommand();
                    add.Transaction = tx;
                    add.CommandText = "INSERT OR IGNORE INTO player_unlock (platform_id, kind, ref, at_ms) VALUES ($who, $kind, $ref, $at);";
                    add.Parameters.AddWithValue("$who", Clip(change.PlatformId, 64));
                    add.Parameters.AddWithValue("$kind", (long)unlock.Key);
                    add.Parameters.AddWithValue("$ref", Clip(unlock.Value, 256));
                    add.Parameters.AddWithValue("$at", change.AtMs);
                    add.ExecuteNonQuery();
                }
                // The commit happens only after every statement succeeds. An exception before it
                // leaves the transaction uncommitted when it is disposed.
                tx.Commit();
                return true;
            }
        }

        /// <summary>
        /// Returns the rolls text stored for a group, or null when the group has no reward_state
        /// row. A null group id is looked up as an empty string.
        /// </summary>
        public string RewardRolls(string groupId)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.CommandText = "SELECT rolls FROM reward_state WHERE group_id = $g;";
                cmd.Parameters.AddWithValue("$g", groupId ?? String.Empty);
                return cmd.ExecuteScalar() as string;
            }
        }
        #endregion

        /// <summary>
        /// Count-based, so it is true only when the flag row exists.
        /// </summary>
        public bool HasFlag(string platformId, string flagId)
            => StateScalar("SELECT count(*) FROM player_flag WHERE platform_id = $who AND flag_id = $k;", platformId, flagId) > 0;

        /// <summary>
        /// COALESCE(MAX(...), 0) always yields exactly one row, so a missing counter reads as 0 and
        /// StateScalar's cast never sees null.
        /// </summary>
        public long Counter(string platformId, string counterId)
            => StateScalar("SELECT COALESCE(MAX(value), 0) FROM player_counter WHERE platform_id = $who AND counter_id = $k;", platformId, counterId);

        /// <summary>
        /// The writers in this class clamp relationships to -100..100, so the checked narrowing to
        /// int fits those values. A missing row reads as 0.
        /// </summary>
        public int Relationship(string platformId, string npcId)
            => checked((int)StateScalar("SELECT COALESCE(MAX(value), 0) FROM player_relationship WHERE platform_id = $who AND npc_id = $k;", platformId, npcId));

        /// <summary>
        /// Runs a query that must return one integer, keyed by $who and $k, with null arguments
        /// treated as empty strings. The unboxing cast needs a long result, which the count and
        /// COALESCE queries above always produce.
        /// </summary>
        private long StateScalar(string sql, string platformId, string key)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("$who", platformId ?? string.Empty);
                cmd.Parameters.AddWithValue("$k", key ?? string.Empty);
                return (long)cmd.ExecuteScalar();
            }
        }
        #region Players

        /// <summary>
        /// Upserts the player at session start, records the character name as an alias, and returns
        /// the row as it stands inside the same transaction.
        /// </summary>
        public PlayerRecord RecordSessionStart(string platformId, string characterName, long nowMs)
        {
            CheckPlatformId(platformId);
            // The name is clipped before it is trimmed, so it never exceeds 64 characters. A blank
            // or all-space name becomes empty, and an empty name does not replace the stored one.
            string character = Clip(characterName ?? String.Empty, 64).Trim();
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteTransaction tx = _connection.BeginTransaction();
                using (SqliteCommand upsert = _connection.CreateCommand())
                {
                    upsert.Transaction = tx;
                    // A new player starts with session_count 1 and equal first and last seen
                    // times. On a repeat, the count grows by one, first_seen_ms is left alone, and
                    // last_seen_ms only moves forward, so an older nowMs cannot rewind it.
                    upsert.CommandText =
                        "INSERT INTO player (platform_id, character_name, first_seen_ms, last_seen_ms, session_count) "
                        + "VALUES ($p, $n, $now, $now, 1) "
                        + "ON CONFLICT (platform_id) DO UPDATE SET "
                        + "session_count = session_count + 1, last_seen_ms = max(last_seen_ms, $now), "
                        + "character_name = CASE WHEN $n = '' THEN character_name ELSE $n END;";
                    upsert.Parameters.AddWithValue("$p", platformId);
                    upsert.Parameters.AddWithValue("$n", character);
                    upsert.Parameters.AddWithValue("$now", nowMs);
                    upsert.ExecuteNonQuery();
                }
                if (character.Length > 0)
                {
                    using SqliteCommand alias = _connection.CreateCommand();
                    alias.Transaction = tx;
                    // The player_id comes from the player row written just above in the same
                    // transaction, so this step must follow the upsert.
                    alias.CommandText =
                        "INSERT INTO player_character (player_id, character_name, first_seen_ms, last_seen_ms) "
                        + "SELECT player_id, $n, $now, $now FROM player WHERE platform_id = $p "
                        + "ON CONFLICT (player_id, character_name) DO UPDATE SET last_seen_ms = max(last_seen_ms, $now);";
                    alias.Parameters.AddWithValue("$p", platformId);
                    alias.Parameters.AddWithValue("$n", character);
                    alias.Parameters.AddWithValue("$now", nowMs);
                    alias.ExecuteNonQuery();
                }
                // The read-back uses the open transaction so that it sees the uncommitted upsert.
                PlayerRecord record = FindPlayerLocked(platformId, tx) ?? throw new InvalidOperationException("The player row vanished inside its own transaction.");
                tx.Commit();
                return record;
            }
        }

        /// <summary>
        /// Moves last_seen_ms forward for the player. An unknown id updates no rows and raises no
        /// error.
        /// </summary>
        public void RecordSessionEnd(string platformId, long nowMs)
        {
            CheckPlatformId(platformId);
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteCommand touch = _connection.CreateCommand();
                touch.CommandText = "UPDATE player SET last_seen_ms = max(last_seen_ms, $now) WHERE platform_id = $p;";
                touch.Parameters.AddWithValue("$p", platformId);
                touch.Parameters.AddWithValue("$now", nowMs);
                touch.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only null is rejected here. Any other id that matches no row returns null.
        /// </summary>
        public PlayerRecord FindPlayer(string platformId)
        {
            if (platformId == null) throw new ArgumentNullException(nameof(platformId));
            lock (_gate)
            {
                ThrowIfDisposed();
                return FindPlayerLocked(platformId, null);
            }
        }

        /// <summary>
        /// Returns one page of players, ordered by case-insensitive character name with platform id
        /// as the tie-breaker. The limit must lie between 1 and MaxVarValue.
        /// </summary>
        public IReadOnlyList<PlayerRecord> SearchPlayers(PlayerQuery query)
        {
            if (query == null) throw new ArgumentNullException(nameof(query));
            if (query.Limit < 1 || query.Limit > MaxVarValue) throw new ArgumentOutOfRangeException(nameof(query), query.Limit, "Limit is 1 to 1000.");
            // "WHERE 1 = 1" lets every later filter be added as a plain " AND ..." clause.
            var sql = new StringBuilder(PlayerSelect).Append(" WHERE 1 = 1");
            var rows = new List<PlayerRecord>();
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteCommand cmd = _connection.CreateCommand();
                if (query.Kind == PlayerQueryKind.ExactId)
                {
                    sql.Append(" AND platform_id IN ($t, $alt)");
                    cmd.Parameters.AddWithValue("$t", query.Text ?? String.Empty);
                    // When there is no alternate text, the same id fills both slots, so the IN
                    // list still matches only that one id.
                    cmd.Parameters.AddWithValue("$alt", String.IsNullOrEmpty(query.AlternateText) ? (query.Text ?? String.Empty) : query.AlternateText);
                }
                else if (!String.IsNullOrEmpty(query.Text))
                {
                    // A name search is a prefix match. Wildcards in the user's text are escaped,
                    // so "a_b" matches only names starting with that literal text. Empty text adds
                    // no name filter.
                    sql.Append(" AND character_name LIKE $t ESCAPE '\\'");
                    cmd.Parameters.AddWithValue("$t", EscapeLike(query.Text) + "%");
                }
                // Keyset paging: pass the name and platform id of the last row from the previous
                // page. This condition compares the same two keys as the ORDER BY, so pages
                // neither skip nor repeat rows.
                if (query.AfterName != null)
                {
                    sql.Append(" AND (character_name COLLATE NOCASE > $an OR (character_name COLLATE NOCASE = $an AND platform_id > $ap))");
                    cmd.Parameters.AddWithValue("$an", query.AfterName);
                    cmd.Parameters.AddWithValue("$ap", query.AfterPlatformId ?? String.Empty);
                }
                sql.Append(" ORDER BY character_name COLLATE NOCASE, platform_id LIMIT $limit;");
                cmd.Parameters.AddWithValue("$limit", query.Limit);
                cmd.CommandText = sql.ToString();
                using SqliteDataReader reader = cmd.ExecuteReader();
                while (reader.Read()) rows.Add(ReadPlayer(reader));
            }
            return rows;
        }

        /// <summary>
        /// Reads one player by platform id, optionally inside a transaction. The caller must hold
        /// _gate. It returns null when there is no row.
        /// </summary>
        private PlayerRecord FindPlayerLocked(string platformId, SqliteTransaction tx)
        {
            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT player_id, platform_id, character_name, first_seen_ms, last_seen_ms, session_count FROM player WHERE platform_id = $p;";
            cmd.Parameters.AddWithValue("$p", platformId);
            using SqliteDataReader reader = cmd.ExecuteReader();
            return reader.Read() ? ReadPlayer(reader) : null;
        }

        /// <summary>
        /// Maps columns by position. Any query that feeds this method must select player_id,
        /// platform_id, character_name, first_seen_ms, last_seen_ms and session_count in that
        /// order.
        /// </summary>
        private static PlayerRecord ReadPlayer(SqliteDataReader r) => new PlayerRecord(
            playerId: r.GetInt64(0), platformId: r.GetString(1), characterName: r.GetString(2),
            firstSeenMs: r.GetInt64(3), lastSeenMs: r.GetInt64(4), sessionCount: r.GetInt64(5));
        #endregion

        #region Activity

        /// <summary>
        /// Appends one activity row outside any transaction and returns its new activity_id.
        /// </summary>
        public long AppendActivity(ActivityEntry entry)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            lock (_gate)
            {
                ThrowIfDisposed();
                return InsertActivity(entry, null);
            }
        }

        /// <summary>
        /// Validates and normalizes one activity entry, inserts it, and returns the row id. The
        /// caller must hold _gate.
        /// </summary>
        private long InsertActivity(ActivityEntry entry, SqliteTransaction tx)
        {
            int category = (int)entry.Category;
            // The category is stored as its name from CategoryNames, so its numeric value must
            // index that array.
            if (category < 0 || category >= CategoryNames.Length) throw new ArgumentOutOfRangeException(nameof(entry), entry.Category, "Unknown activity category.");
            string eventName = Clip(entry.Event ?? String.Empty, 64);
            if (eventName.Length == 0) throw new ArgumentException("An activity row needs an event name.", nameof(entry));
            // DateTimeOffset.FromUnixTimeMilliseconds throws outside 0 to 253402300799999, the
            // last millisecond it can represent. The time is clamped to that range only to compute
            // the day key; ts_ms still stores the raw value.
            DateTime utc = DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0, Math.Min(entry.AtUnixMs, 253402300799999L))).UtcDateTime;
            // The day key packs the UTC date as the digits YYYYMMDD, so keys sort in calendar
            // order.
            long dayKey = checked(utc.Year * 10000L + utc.Month * 100 + utc.Day);
            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            // The player_id subquery stores NULL when the platform id has no player row. The
            // second statement returns the id of the row just inserted.
            cmd.CommandText =
                "INSERT INTO activity_log (day_key, ts_ms, player_id, platform_id, category, event, "
                + "subject_id, subject_sub, detail, outcome, pos_x, pos_z, correlation, severity) VALUES ("
                + "$day, $ts, (SELECT player_id FROM player WHERE platform_id = $p), $p, $cat, $event, "
                + "$subject, $sub, $detail, $outcome, $x, $z, $corr, $sev); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$day", dayKey);
            cmd.Parameters.AddWithValue("$ts", entry.AtUnixMs);
            cmd.Parameters.AddWithValue("$p", Clip(entry.PlatformId ?? String.Empty, 64));
            cmd.Parameters.AddWithValue("$cat", CategoryNames[category]);
            cmd.Parameters.AddWithValue("$event", eventName);
            cmd.Parameters.AddWithValue("$subject", Clip(entry.SubjectId ?? String.Empty, 128));
            cmd.Parameters.AddWithValue("$sub", Clip(entry.SubjectSub ?? String.Empty, 64));
            cmd.Parameters.AddWithValue("$detail", Clip(entry.Detail ?? String.Empty, 512));
            cmd.Parameters.AddWithValue("$outcome", entry.Outcome);
            cmd.Parameters.AddWithValue("$x", entry.PosX.HasValue ? (object)entry.PosX.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$z", entry.PosZ.HasValue ? (object)entry.PosZ.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$corr", Clip(entry.Correlation ?? String.Empty, 36));
            // Severity is clamped to 0..3, so a value of 7 is stored as 3 and -1 as 0.
            cmd.Parameters.AddWithValue("$sev", Math.Max(0, Math.Min(3, entry.Severity)));
            return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Searches activity newest first, inclusive of both FromMs and ToMs, with optional player,
        /// category, text and paging filters.
        /// </summary>
        public IReadOnlyList<ActivityRecord> SearchActivity(ActivityQuery query)
        {
            if (query == null) throw new ArgumentNullException(nameof(query));
            if (query.Limit < 1 || query.Limit > MaxVarValue) throw new ArgumentOutOfRangeException(nameof(query), query.Limit, "Limit is 1 to 1000.");
            var rows = new List<ActivityRecord>();
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteCommand cmd = _connection.CreateCommand();
                var sql = new StringBuilder("SELECT activity_id, ts_ms, platform_id, category, event, subject_id, subject_sub, detail, outcome, pos_x, pos_z, correlation, severity FROM activity_log WHERE ts_ms BETWEEN $from AND $to");
                cmd.Parameters.AddWithValue("$from", query.FromMs);
                cmd.Parameters.AddWithValue("$to", query.ToMs);
                if (!String.IsNullOrEmpty(query.PlatformId)) { sql.Append(" AND platform_id = $p"); cmd.Parameters.AddWithValue("$p", query.PlatformId); }
                // Categories is a bit mask in which bit c selects CategoryNames[c]. A mask of 5
                // (bits 0 and 2) adds $c0 and $c2 to the IN list. Bits with no matching name are
                // skipped. A mask with only such bits appends " AND 0", which returns no rows
                // instead of dropping the filter.
                if (query.Categories != 0)
                {
                    var names = new List<string>();
                    for (int c = 0; c < CategoryNames.Length; c = checked(c + 1))
                    {
                        if ((query.Categories & (1u << c)) == 0) continue;
                        string param = "$c" + c.ToString(CultureInfo.InvariantCulture);
                        names.Add(param);
                        cmd.Parameters.AddWithValue(param, CategoryNames[c]);
                    }
                    sql.Append(names.Count == 0 ? " AND 0" : " AND category IN (" + String.Join(", ", names) + ")");
                }
                // ExactEvent compares event and subject exactly. EventPrefix matches the start of
                // either one. Contains also searches detail. In each case, wildcards in the text
                // are escaped first.
                if (!String.IsNullOrEmpty(query.Text) && query.Match != TextMatch.None)
                {
                    switch (query.Match)
                    {
                        case TextMatch.ExactEvent:  sql.Append(" AND (event = $t OR subject_id = $t)"); cmd.Parameters.AddWithValue("$t", query.Text); break;
                        case TextMatch.EventPrefix: sql.Append(" AND (event LIKE $t ESCAPE '\\' OR subject_id LIKE $t ESCAPE '\\')"); cmd.Parameters.AddWithValue("$t", EscapeLike(query.Text) + "%"); break;
                        case TextMatch.Contains:    sql.Append(" AND (event LIKE $t ESCAPE '\\' OR subject_id LIKE $t ESCAPE '\\' OR detail LIKE $t ESCAPE '\\')"); cmd.Parameters.AddWithValue("$t", "%" + EscapeLike(query.Text) + "%"); break;
                        default: throw new ArgumentOutOfRangeException(nameof(query), query.Match, "Unknown text match.");
                    }
                }
                // For the next page, pass the smallest activity_id seen so far. The descending id
                // order makes the BeforeId cut continue where the last page ended.
                if (query.BeforeId.HasValue) { sql.Append(" AND activity_id < $before"); cmd.Parameters.AddWithValue("$before", query.BeforeId.Value); }
                sql.Append(" ORDER BY activity_id DESC LIMIT $limit;");
                cmd.Parameters.AddWithValue("$limit", query.Limit);
                cmd.CommandText = sql.ToString();
                using SqliteDataReader reader = cmd.ExecuteReader();
                // The category name is mapped back to its enum value by its position in
                // CategoryNames, mirroring how InsertActivity stored it.
                while (reader.Read())
                    rows.Add(new ActivityRecord(reader.GetInt64(0), new ActivityEntry
                    {
                        AtUnixMs = reader.GetInt64(1),
                        PlatformId = reader.GetString(2),
                        Category = (ActivityCategory)Array.IndexOf(CategoryNames, reader.GetString(3)),
                        Event = reader.GetString(4),
                        SubjectId = reader.GetString(5),
                        SubjectSub = reader.GetString(6),
                        Detail = reader.GetString(7),
                        Outcome = reader.GetInt32(8),
                        PosX = reader.IsDBNull(9) ? (int?)null : reader.GetInt32(9),
                        PosZ = reader.IsDBNull(10) ? (int?)null : reader.GetInt32(10),
                        Correlation = reader.GetString(11),
                        Severity = reader.GetInt32(12)
                    }));
            }
            return rows;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Rejects a null platform id or one outside 1 to 64 characters, matching the length that
        /// Clip enforces elsewhere.
        /// </summary>
        private static void CheckPlatformId(string platformId)
        {
            if (platformId == null) throw new ArgumentNullException(nameof(platformId));
            if (platformId.Length == 0 || platformId.Length > 64) throw new ArgumentException("A platform id is 1 to 64 characters.", nameof(platformId));
        }

        /// <summary>
        /// Cuts text to at most max UTF-16 units without splitting a surrogate pair. With max 64, a
        /// cut that would end on a high surrogate at index 63 keeps 63 units. The text must not be
        /// null.
        /// </summary>
        private static string Clip(string text, int max)
        {
            if (text.Length <= max) return text;
            int length = max;
            if (Char.IsHighSurrogate(text[length - 1])) length--;
            return text.Substring(0, length);
        }

        /// <summary>
        /// Backslashes are doubled first so that the escapes added for % and _ are not themselves
        /// doubled. For example, 50%_x becomes 50\%\_x, which matches only the literal text.
        /// </summary>
        private static string EscapeLike(string text)
            => text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal);
        #endregion

        /// <summary>
        /// Overwrites a relationship with an absolute value clamped to -100..100, unlike
        /// ApplyPlayerState, which adds a delta.
        /// </summary>
        public void SetRelationship(string platformId, string id, int value, long nowMs)
        {
            if (String.IsNullOrEmpty(platformId) || String.IsNullOrEmpty(id)) throw new ArgumentException("A reputation needs its player and who it is with.", nameof(platformId));
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.CommandText = "INSERT INTO player_relationship (platform_id, npc_id, value, changed_ms) VALUES ($who, $k, $v, $at) "
                                  + "ON CONFLICT (platform_id, npc_id) DO UPDATE SET value = $v, changed_ms = $at;";
                cmd.Parameters.AddWithValue("$who", Clip(platformId, 64));
                cmd.Parameters.AddWithValue("$k", Clip(id, 128));
                cmd.Parameters.AddWithValue("$v", (long)Math.Max(-100, Math.Min(100, value)));
                cmd.Parameters.AddWithValue("$at", nowMs);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns up to 1000 relationships held with one id, ordered by platform id.
        /// CountRelationshipsWith gives the full count, so a caller can tell when this list was cut
        /// short.
        /// </summary>
        public IReadOnlyList<RelationshipRow> RelationshipsWith(string id)
        {
            var rows = new List<RelationshipRow>();
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.CommandText = "SELECT platform_id, value, changed_ms FROM player_relationship WHERE npc_id = $k ORDER BY platform_id LIMIT " + 1000 + ";";
                cmd.Parameters.AddWithValue("$k", id ?? string.Empty);
                using SqliteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                    rows.Add(new RelationshipRow { PlatformId = reader.GetString(0), Value = checked((int)reader.GetInt64(1)), ChangedMs = reader.GetInt64(2) });
            }
            return rows;
        }

        public int CountRelationshipsWith(string id)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.CommandText = "SELECT count(*) FROM player_relationship WHERE npc_id = $k;";
                cmd.Parameters.AddWithValue("$k", id ?? string.Empty);
                return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Deletes every relationship with the id and returns how many rows were removed.
        /// </summary>
        public int ForgetRelationshipsWith(string id)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.CommandText = "DELETE FROM player_relationship WHERE npc_id = $k;";
                cmd.Parameters.AddWithValue("$k", id ?? string.Empty);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// True when a matching unlock row exists. Null arguments are looked up as empty strings.
        /// </summary>
        public bool HasUnlock(string platformId, byte kind, string reference)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.CommandText = "SELECT count(*) FROM player_unlock WHERE platform_id = $who AND kind = $kind AND ref = $ref;";
                cmd.Parameters.AddWithValue("$who", platformId ?? string.Empty);
                cmd.Parameters.AddWithValue("$kind", (long)kind);
                cmd.Parameters.AddWithValue("$ref", reference ?? string.Empty);
                return (long)cmd.ExecuteScalar() > 0;
            }
        }

        /// <summary>
        /// Keeps one choice per instance. A later call replaces choice and at_ms but leaves the
        /// platform_id of the first writer in place.
        /// </summary>
        public void SetRewardChoice(long instanceId, string platformId, int choice, long atMs)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.CommandText = "INSERT INTO reward_choice (instance_id, platform_id, choice, at_ms) VALUES ($id, $who, $c, $at) "
                                  + "ON CONFLICT (instance_id) DO UPDATE SET choice = $c, at_ms = $at;";
                cmd.Parameters.AddWithValue("$id", instanceId);
                cmd.Parameters.AddWithValue("$who", Clip(platformId ?? string.Empty, 64));
                cmd.Parameters.AddWithValue("$c", (long)choice);
                cmd.Parameters.AddWithValue("$at", atMs);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns null when no choice has been recorded for the instance.
        /// </summary>
        public int? RewardChoice(long instanceId)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.CommandText = "SELECT choice FROM reward_choice WHERE instance_id = $id;";
                cmd.Parameters.AddWithValue("$id", instanceId);
                object value = cmd.ExecuteScalar();
                return value is long chosen ? checked((int)chosen) : (int?)null;
            }
        }

        /// <summary>
        /// Runs one keyed state statement inside the caller's transaction. The caller must hold
        /// _gate. $d is bound only when the statement text uses it, as in the relationship update,
        /// and the delta defaults to 0.
        /// </summary>
        private void RunStateSql(SqliteTransaction tx, string sql, string platformId, string key, long value, long atMs, long delta = 0)
        {
            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$who", Clip(platformId, 64));
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", value);
            cmd.Parameters.AddWithValue("$at", atMs);
            if (sql.Contains("$d", StringComparison.Ordinal))
                cmd.Parameters.AddWithValue("$d", delta);
            cmd.ExecuteNonQuery();
        }
    }
}
