/*
 * Keeps per-player flags, counters and variables, and server-wide on/off switches, in SQLite
 * tables. Every database access takes `_gate`, calls ThrowIfDisposed and then runs parameterised
 * statements on the one shared connection. Operations with several steps (AddCounters, SetCounter,
 * ClearFlags, ForgetPlayerState and the clear-everywhere calls) run inside one transaction, so
 * their reads and writes commit together or not at all. Writes pass ids through Clip at fixed
 * lengths before storing them. The private helpers Held, Scalar, ClearEverywhere, VarText and
 * VarWrite carry the query shapes that several public members share.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Storage;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Persistence;

/// <summary>
/// The durable record a server keeps between runs, in SQLite: what players hold and the switches the server keeps.
/// One connection and one lock around it.
/// </summary>
public sealed partial class SqliteAliveStore : IAliveStore, IDisposable
{
    /// <summary>
    /// Reads trading parts from their JSON form - kind, id and amount, each taken as its default where absent.
    /// </summary>
    private static List<ShopTradePart> PartsFrom(string json)
        => JArray.Parse(json).OfType<JObject>()
            .Select(o => new ShopTradePart { Kind = checked((byte)((int?)o["k"] ?? 0)), Id = (string)o["i"] ?? string.Empty, Amount = (long?)o["a"] ?? 0 })
            .ToList();

    /// <summary>
    /// Adds each delta to this player's counter of that name, creating the counter where there was none. It is atomic: either
    /// all of the counts are applied together or none of them are.
    /// </summary>
    public void AddCounters(string platformId, IReadOnlyDictionary<string, long> deltas, long atMs)
    {
        // Missing or empty input returns before the lock is taken, so no empty transaction is ever
        // opened.
        if (string.IsNullOrEmpty(platformId) || deltas == null || deltas.Count == 0) return;

        // `_gate` serialises all use of the single connection. Checking disposal inside the lock
        // means the check and the commands that follow see the same state.
        lock (_gate)
        {
            ThrowIfDisposed();

            using SqliteTransaction transaction = _connection.BeginTransaction();
            // Each pair is its own upsert inside the transaction. If any ExecuteNonQuery throws,
            // the `using` disposes the transaction without Commit, so the rows already written for
            // earlier pairs roll back.
            foreach (KeyValuePair<string, long> pair in deltas)
            {
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.Transaction = transaction;
                // A new row starts at the delta, and an existing row adds it. For example, stored
                // 5 with delta -2 gives 3. A counter that reaches 0 this way keeps its row, unlike
                // SetCounter with 0.
                cmd.CommandText =
                    "INSERT INTO player_counter (platform_id, counter_id, value) VALUES ($who, $k, $v) " +
                    "ON CONFLICT (platform_id, counter_id) DO UPDATE SET value = value + $v;";
                // These are the same clip lengths (64 and 256) that SetCounter uses, so both
                // methods write to the same key for the same ids.
                cmd.Parameters.AddWithValue("$who", Clip(platformId, 64));
                cmd.Parameters.AddWithValue("$k", Clip(pair.Key, 256));
                cmd.Parameters.AddWithValue("$v", pair.Value);
                cmd.ExecuteNonQuery();
            }
            // Commit runs only after every pair has been applied.
            transaction.Commit();
        }
    }

    // ---------------------------------------------------------------- flags

    public IReadOnlyList<string> Flags(string platformId)
    {
        // A null player id is queried as the empty string, so an unknown player simply yields an
        // empty list in flag-name order.
        List<string> held = new();
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT flag_id FROM player_flag WHERE platform_id = $who ORDER BY flag_id;";
            cmd.Parameters.AddWithValue("$who", platformId ?? string.Empty);
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read()) held.Add(reader.GetString(0));
        }
        return held;
    }

    /// <summary>Every flag this player holds with the time it was set at - the newest first.</summary>
    public IReadOnlyList<HeldFlag> FlagsHeld(string platformId)
    {
        List<HeldFlag> held = new();
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteCommand cmd = _connection.CreateCommand();
            // Rows are sorted newest first, and flags set in the same millisecond are ordered by
            // flag id, so the order is repeatable.
            cmd.CommandText = "SELECT flag_id, set_ms FROM player_flag WHERE platform_id = $who ORDER BY set_ms DESC, flag_id;";
            cmd.Parameters.AddWithValue("$who", platformId ?? string.Empty);
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read()) held.Add(new HeldFlag { FlagId = reader.GetString(0), SetMs = reader.GetInt64(1) });
        }
        return held;
    }

    /// <summary>
    /// Returns true only when a row was actually inserted. If the table rejects the row as a
    /// conflict, OR IGNORE skips it, ExecuteNonQuery reports 0 and the result is false.
    /// </summary>
    public bool GiveFlag(string platformId, string flagId, long atMs)
    {
        if (string.IsNullOrEmpty(platformId) || string.IsNullOrEmpty(flagId)) return false;
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.CommandText = "INSERT OR IGNORE INTO player_flag (platform_id, flag_id, set_ms) VALUES ($who, $k, $at);";
            cmd.Parameters.AddWithValue("$who", Clip(platformId, 64));
            cmd.Parameters.AddWithValue("$k", Clip(flagId, 128));
            cmd.Parameters.AddWithValue("$at", atMs);
            return cmd.ExecuteNonQuery() > 0;
        }
    }

    // ---------------------------------------------------------- counters

    public long SetCounter(string platformId, string counterId, long value)
    {
        // Missing ids return 0 without touching the database. The returned value is always the
        // counter's value before the change.
        if (string.IsNullOrEmpty(platformId) || string.IsNullOrEmpty(counterId)) return 0;
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteTransaction tx = _connection.BeginTransaction();
            long before;
            using (SqliteCommand read = _connection.CreateCommand())
            {
                read.Transaction = tx;
                // COALESCE over MAX always yields one row, so a counter with no row reads as 0
                // instead of returning null.
                read.CommandText = "SELECT COALESCE(MAX(value), 0) FROM player_counter WHERE platform_id = $who AND counter_id = $k;";
                read.Parameters.AddWithValue("$who", Clip(platformId, 64));
                read.Parameters.AddWithValue("$k", Clip(counterId, 256));
                // Convert.ToInt64 accepts whichever integer type ExecuteScalar boxes the result
                // as.
                before = Convert.ToInt64(read.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            using (SqliteCommand write = _connection.CreateCommand())
            {
                // Both statements bind the same three parameters, and the DELETE does not use
                // `$v`. For example, a counter at 7 set to 0 loses its row, and the call returns
                // 7.
                write.Transaction = tx;
                // SetCounter to 0 removes the row rather than holding an explicit zero.
                write.CommandText = value == 0
                    ? "DELETE FROM player_counter WHERE platform_id = $who AND counter_id = $k;"
                    : "INSERT INTO player_counter (platform_id, counter_id, value) VALUES ($who, $k, $v) " +
                      "ON CONFLICT (platform_id, counter_id) DO UPDATE SET value = $v;";
                write.Parameters.AddWithValue("$who", Clip(platformId, 64));
                write.Parameters.AddWithValue("$k", Clip(counterId, 256));
                write.Parameters.AddWithValue("$v", value);
                write.ExecuteNonQuery();
            }
            tx.Commit();
            // The earlier value is returned only after the commit succeeds. If the write throws,
            // nothing is returned and the transaction rolls back.
            return before;
        }
    }

    /// <summary>
    /// At most <paramref name="most"/> of this player's counters whose names start with the prefix, in name order.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, long>> CountersOf(string platformId, string prefix, int most)
    {
        List<KeyValuePair<string, long>> held = new();
        // A non-positive limit returns an empty list without querying. A null prefix becomes "",
        // and since `substr(counter_id, 1, 0)` is "", every counter of the player matches.
        if (string.IsNullOrEmpty(platformId) || most <= 0) return held;
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteCommand cmd = _connection.CreateCommand();
            // The prefix is compared with substr rather than LIKE, so `%` and `_` in it are
            // matched literally. For example, prefix "q." matches "q.done" but not "quest".
            cmd.CommandText = "SELECT counter_id, value FROM player_counter WHERE platform_id = $who AND substr(counter_id, 1, length($p)) = $p " +
                              "ORDER BY counter_id LIMIT $most;";
            cmd.Parameters.AddWithValue("$who", platformId);
            cmd.Parameters.AddWithValue("$p", prefix ?? string.Empty);
            cmd.Parameters.AddWithValue("$most", most);
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read()) held.Add(new KeyValuePair<string, long>(reader.GetString(0), reader.GetInt64(1)));
        }
        return held;
    }

    /// <summary>
    /// Returns only the flags that were actually removed, in the order they were asked for. Names
    /// the player did not hold are left out of the result.
    /// </summary>
    public IReadOnlyList<string> ClearFlags(string platformId, IReadOnlyList<string> flags)
    {
        List<string> cleared = new();
        if (string.IsNullOrEmpty(platformId)) return cleared;

        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteTransaction tx = _connection.BeginTransaction();

            List<string> asked = new();
            // A null list means every flag the player holds. These are read inside the same
            // transaction, so the flags deleted are exactly the flags listed.
            if (flags == null)
            {
                using SqliteCommand all = _connection.CreateCommand();
                all.Transaction = tx;
                // Because of this ordering, clearing all flags reports them newest first.
                all.CommandText = "SELECT flag_id FROM player_flag WHERE platform_id = $who ORDER BY set_ms DESC, flag_id;";
                all.Parameters.AddWithValue("$who", platformId);
                using SqliteDataReader reader = all.ExecuteReader();
                while (reader.Read()) asked.Add(reader.GetString(0));
            }
            else
                asked.AddRange(flags);

            // If a name appears twice, the second delete finds no row, so the name appears only
            // once in the result.
            foreach (string flagId in asked)
            {
                using SqliteCommand del = _connection.CreateCommand();
                del.Transaction = tx;
                del.CommandText = "DELETE FROM player_flag WHERE platform_id = $who AND flag_id = $k;";
                del.Parameters.AddWithValue("$who", platformId);
                // A null entry is matched as the empty flag id, and it is reported as "" only if
                // such a row existed.
                del.Parameters.AddWithValue("$k", flagId ?? string.Empty);
                if (del.ExecuteNonQuery() > 0) cleared.Add(flagId ?? string.Empty);
            }
            tx.Commit();
        }
        return cleared;
    }

    /// <summary>
    /// Removes the named counters, every counter under each of the prefixes, and the named flags of this one player in one
    /// transaction. A prefix is matched with `substr(...) = prefix` exactly as CountersOf scans for them. Returns how many
    /// rows went.
    /// </summary>
    public int ForgetPlayerState(
        string platformId,
        IReadOnlyList<string> counters,
        IReadOnlyList<string> counterPrefixes,
        IReadOnlyList<string> flags)
    {
        // Without a player id, nothing is deleted and 0 is returned.
        if (string.IsNullOrEmpty(platformId)) return 0;

        int removed = 0;
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteTransaction tx = _connection.BeginTransaction();

            // A null list is treated as empty, and the same holds for the prefix and flag lists
            // below.
            foreach (string counterId in counters ?? Array.Empty<string>())
            {
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM player_counter WHERE platform_id = $who AND counter_id = $k;";
                cmd.Parameters.AddWithValue("$who", platformId);
                cmd.Parameters.AddWithValue("$k", counterId ?? string.Empty);
                // `removed` sums the affected rows. A counter that is both named and covered by a
                // prefix is counted once, because the first delete has already removed it.
                removed += cmd.ExecuteNonQuery();
            }

            foreach (string prefix in counterPrefixes ?? Array.Empty<string>())
            {
                // An empty prefix is skipped. Passed to the substr match, it would have deleted
                // every counter the player has.
                if (string.IsNullOrEmpty(prefix)) continue;
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM player_counter WHERE platform_id = $who AND substr(counter_id, 1, length($p)) = $p;";
                cmd.Parameters.AddWithValue("$who", platformId);
                cmd.Parameters.AddWithValue("$p", prefix);
                removed += cmd.ExecuteNonQuery();
            }

            foreach (string flagId in flags ?? Array.Empty<string>())
            {
                using SqliteCommand cmd = _connection.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM player_flag WHERE platform_id = $who AND flag_id = $k;";
                cmd.Parameters.AddWithValue("$who", platformId);
                cmd.Parameters.AddWithValue("$k", flagId ?? string.Empty);
                removed += cmd.ExecuteNonQuery();
            }

            // All three kinds of delete commit together. If any of them throws, none of them take
            // effect.
            tx.Commit();
        }
        return removed;
    }

    // ------------------------------------------------------ holders

    public IReadOnlyList<HeldName> HeldFlags() =>
        Held("SELECT flag_id, count(*) FROM player_flag GROUP BY flag_id ORDER BY flag_id;", null);

    /// <summary>
    /// A null prefix becomes "", which groups every counter. Each name comes with the number of
    /// players holding it.
    /// </summary>
    public IReadOnlyList<HeldName> HeldCounters(string prefix) =>
        Held("SELECT counter_id, count(*) FROM player_counter WHERE substr(counter_id, 1, length($p)) = $p " +
             "GROUP BY counter_id ORDER BY counter_id;", prefix ?? string.Empty);

    /// <summary>
    /// count(*) comes back as a long. The checked cast throws an OverflowException instead of
    /// wrapping if the count is above int.MaxValue.
    /// </summary>
    public int CountFlagHolders(string flagId) => checked((int)Scalar("SELECT count(*) FROM player_flag WHERE flag_id = $k;", flagId));

    public int CountCounterHolders(string counterId) => checked((int)Scalar("SELECT count(*) FROM player_counter WHERE counter_id = $k;", counterId));

    /// <summary>
    /// Returns the players who held the flag, in platform-id order, as they stood just before the
    /// delete.
    /// </summary>
    public IReadOnlyList<string> ClearFlagEverywhere(string flagId) =>
        ClearEverywhere("SELECT platform_id FROM player_flag WHERE flag_id = $k ORDER BY platform_id;",
                        "DELETE FROM player_flag WHERE flag_id = $k;", flagId);

    public IReadOnlyList<string> ClearCounterEverywhere(string counterId) =>
        ClearEverywhere("SELECT platform_id FROM player_counter WHERE counter_id = $k ORDER BY platform_id;",
                        "DELETE FROM player_counter WHERE counter_id = $k;", counterId);

    /// <summary>
    /// Returns true only if a switch row was removed.
    /// </summary>
    public bool DeleteServerSwitch(string switchId)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM server_switch WHERE switch_id = $id;";
            cmd.Parameters.AddWithValue("$id", switchId ?? string.Empty);
            return cmd.ExecuteNonQuery() > 0;
        }
    }

    private List<HeldName> Held(string sql, string prefix)
    {
        List<HeldName> held = new();
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            // HeldFlags passes null, and its SQL has no `$p`, so no parameter is bound for it.
            if (prefix != null) cmd.Parameters.AddWithValue("$p", prefix);
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read()) held.Add(new HeldName { Name = reader.GetString(0), Holders = checked((int)reader.GetInt64(1)) });
        }
        return held;
    }

    private long Scalar(string sql, string key)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$k", key ?? string.Empty);
            // The direct cast to long suits count(*), which SQLite returns as an integer. Counts
            // come back as 0 rather than null, because an aggregate always returns one row.
            return (long)cmd.ExecuteScalar();
        }
    }

    /// <summary>Lists everyone holding the key, then removes it from all of them, in one transaction.</summary>
    private List<string> ClearEverywhere(string select, string delete, string key)
    {
        List<string> holders = new();
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteTransaction tx = _connection.BeginTransaction();
            // The holder list is read and the rows are deleted in one transaction under the lock,
            // so the returned list matches exactly the rows removed.
            using (SqliteCommand read = _connection.CreateCommand())
            {
                read.Transaction = tx;
                read.CommandText = select;
                read.Parameters.AddWithValue("$k", key ?? string.Empty);
                using SqliteDataReader reader = read.ExecuteReader();
                while (reader.Read()) holders.Add(reader.GetString(0));
            }
            using (SqliteCommand del = _connection.CreateCommand())
            {
                del.Transaction = tx;
                del.CommandText = delete;
                del.Parameters.AddWithValue("$k", key ?? string.Empty);
                del.ExecuteNonQuery();
            }
            tx.Commit();
        }
        return holders;
    }

    // ---------------------------------------------------------- server switches

    public bool ServerSwitchOn(string switchId)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteCommand cmd = _connection.CreateCommand();
            // A switch with no row reads as 0 and so reports off. Only a stored value of exactly 1
            // counts as on.
            cmd.CommandText = "SELECT COALESCE(MAX(is_on), 0) FROM server_switch WHERE switch_id = $id;";
            cmd.Parameters.AddWithValue("$id", switchId ?? string.Empty);
            return (long)cmd.ExecuteScalar() == 1;
        }
    }

    public IReadOnlyList<ServerSwitchRecord> ServerSwitches()
    {
        List<ServerSwitchRecord> switches = new();
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT switch_id, is_on, changed_ms, changed_by FROM server_switch ORDER BY switch_id;";
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
                switches.Add(new ServerSwitchRecord
                {
                    SwitchId = reader.GetString(0),
                    On = reader.GetInt64(1) == 1,
                    ChangedMs = reader.GetInt64(2),
                    ChangedBy = reader.GetString(3),
                });
        }
        return switches;
    }

    public void SetServerSwitch(string switchId, bool isOn, string actor, long nowMs)
    {
        // A missing name throws instead of returning quietly. A null actor is stored as "".
        if (string.IsNullOrEmpty(switchId)) throw new ArgumentException("A switch needs its name.", nameof(switchId));
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.CommandText =
                "INSERT INTO server_switch (switch_id, is_on, changed_ms, changed_by) VALUES ($id, $on, $at, $by) " +
                "ON CONFLICT (switch_id) DO UPDATE SET is_on = $on, changed_ms = $at, changed_by = $by;";
            cmd.Parameters.AddWithValue("$id", Clip(switchId, 64));
            // The flag is stored as the integer 1 or 0, which is the form both readers compare
            // against.
            cmd.Parameters.AddWithValue("$on", isOn ? 1L : 0L);
            cmd.Parameters.AddWithValue("$at", nowMs);
            cmd.Parameters.AddWithValue("$by", Clip(actor ?? string.Empty, 64));
            cmd.ExecuteNonQuery();
        }
    }

    // ---------------------------------------------------------- variables

    public string PlayerVar(string platformId, string varId) =>
        VarText("SELECT value FROM player_var WHERE platform_id = $who AND var_id = $k;", platformId, varId);

    /// <summary>
    /// Both ids are required and throw when missing. A null value is stored as "", clipped to
    /// MaxVarValue, and VarWrite receives "" for the actor, which this statement does not use.
    /// </summary>
    public void SetPlayerVar(string platformId, string varId, string value, long atMs)
    {
        if (string.IsNullOrEmpty(platformId)) throw new ArgumentException("A variable is kept for someone.", nameof(platformId));
        if (string.IsNullOrEmpty(varId)) throw new ArgumentException("A variable needs its name.", nameof(varId));
        VarWrite("INSERT INTO player_var (platform_id, var_id, value, set_ms) VALUES ($who, $k, $v, $at) " +
                 "ON CONFLICT (platform_id, var_id) DO UPDATE SET value = $v, set_ms = $at;",
                 Clip(platformId, 64), Clip(varId, 192), Clip(value ?? string.Empty, MaxVarValue), atMs, string.Empty);
    }

    public int CountVarHolders(string varId) => checked((int)Scalar("SELECT count(*) FROM player_var WHERE var_id = $k;", varId));

    /// <summary>
    /// The player rows are cleared in one transaction, then the server_var row with the same id is
    /// deleted in a separate locked call. The two deletes therefore do not commit together. The
    /// returned list names only the players.
    /// </summary>
    public IReadOnlyList<string> ClearVarEverywhere(string varId)
    {
        List<string> holders = ClearEverywhere("SELECT platform_id FROM player_var WHERE var_id = $k ORDER BY platform_id;",
                                               "DELETE FROM player_var WHERE var_id = $k;", varId);
        // Only `$k` is used by this DELETE. The empty platform id, empty value, zero time and
        // empty actor are placeholders for VarWrite's fixed parameter list.
        VarWrite("DELETE FROM server_var WHERE var_id = $k;", string.Empty, varId, string.Empty, 0, string.Empty);
        return holders;
    }

    /// <summary>
    /// Returns null when there is no row, and also when the stored value is not text, because of
    /// the `as string` cast.
    /// </summary>
    private string VarText(string sql, string platformId, string key)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$who", platformId ?? string.Empty);
            cmd.Parameters.AddWithValue("$k", key ?? string.Empty);
            return cmd.ExecuteScalar() as string;
        }
    }

    /// <summary>
    /// Binds all five named parameters for every statement. Each SQL string uses only the ones it
    /// names.
    /// </summary>
    private void VarWrite(string sql, string platformId, string key, string value, long atMs, string actor)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$who", platformId);
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", value);
            cmd.Parameters.AddWithValue("$at", atMs);
            cmd.Parameters.AddWithValue("$by", actor);
            cmd.ExecuteNonQuery();
        }
    }

    private static readonly string[] PendingStateNames = { "pending", "approved", "rejected", "expired", "applied" };

    /// <summary>
    /// Static, so this lock is shared by every instance of the store, unlike the per-instance
    /// `_gate`.
    /// </summary>
    private static readonly object InitGate = new();

    /// <summary>
    /// Index 0 of this table, like index 0 of SourceKindNames, holds the empty string.
    /// </summary>
    private static readonly string[] ReasonNames =
    {
        string.Empty,
        "shop_buy",
        "shop_sell",
        "barter",
        "quest_reward",
        "admin_grant",
        "decay",
        "refund",
        "reconcile",
        "starting_balance",
        "deposit",
        "withdrawal",
        "penalty",
        "effect",
    };

    private static readonly string[] SourceKindNames = { string.Empty, "shop", "quest", "trade_recipe", "admin", "system", "bank" };

    private static readonly string[] CategoryNames = { "session", "shop", "quest", "dialogue", "economy", "admin", "anticheat", "npc" };

    /// <summary>One backup file on disk: where it is, its name, when it was taken, the schema recorded in it and its kind.</summary>
    private sealed class BackupFile(string path, string name, DateTime atUtc, int schema, string kind)
    {
        public string FullPath { get; } = path;
        public string Name { get; } = name;
        public DateTime AtUtc { get; } = atUtc;
        public int Schema { get; } = schema;
        public string Kind { get; } = kind;
    }

    /// <summary>One numbered change to the schema.</summary>
    internal sealed class Migration(int version, string name, string sql)
    {
        public int Version { get; } = version;

        /// <summary>What this change is called.</summary>
        public string Name { get; } = name;

        /// <summary>The statements this change runs.</summary>
        public string Sql { get; } = sql;
    }
}
/// <summary>
/// The properties are init-only and fixed once the object is built. By default it keeps 7 start
/// backups and 5 upgrade backups, spaces start backups 3,600,000 ms (one hour) apart and waits 250
/// ms on another process's lock. BackupFolder, Log and UtcNow stay null when they are not set.
/// </summary>
public sealed class StoreOpenOptions
{
    /// <summary>Where the rolling backups go.</summary>
    public string? BackupFolder { get; init; }

    /// <summary>Start backups to keep once there are more.</summary>
    public int KeepStartBackups { get; init; } = 7;

    /// <summary>Upgrade backups to keep.</summary>
    public int KeepUpgradeBackups { get; init; } = 5;

    /// <summary>Least time between two start backups.</summary>
    public long StartBackupEveryMs { get; init; } = 60 * 60 * 1000;

    /// <summary>How long to wait on another process's write lock before failing rather than hanging on it.</summary>
    public int RunningBusyTimeoutMs { get; init; } = 250;

    /// <summary>The log to report to; none when omitted.</summary>
    public IAliveLog? Log { get; init; }

    /// <summary>Injectable so a test can say what time a backup was taken at without waiting for it.</summary>
    public Func<DateTime>? UtcNow { get; init; }
}
