/*
 * Stores and reads the currency ledger and its wallet cache, NPC placements, and several world
 * tables (places, locks, objects, spots) in one SQLite connection. Every public method takes the
 * `_gate` lock and calls `ThrowIfDisposed` before touching `_connection`, so statements from
 * different threads never interleave. Private helpers such as `ReadPlacement`, `InsertLeg` and
 * `UpsertWallet` assume the caller already holds that lock. Work that spans several statements
 * runs in one transaction that is committed only at the end, so an exception part way through
 * leaves nothing behind. Ledger reasons and source kinds are stored as the names in `ReasonNames`
 * and `SourceKindNames` and mapped back by index when read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ALIVE.Core.Storage;
using Microsoft.Data.Sqlite;

namespace ALIVE.Server.Persistence
{
    public sealed partial class SqliteAliveStore : IAliveStore, IDisposable
    {
        /// <summary>
        /// Returns every leg posted under one group id, ordered by txn_id, or an empty list when
        /// the group is unknown; a null id throws before the lock is taken.
        /// </summary>
        public IReadOnlyList<LedgerRecord> LedgerGroup(string groupId)
        {
            if (groupId == null) throw new ArgumentNullException("groupId");
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteTransaction tx = _connection.BeginTransaction())
                {
                    // The read runs inside a transaction so all legs of the group come from one
                    // consistent snapshot even though nothing is written.
                    List<LedgerRecord> rows = ExistingGroup(groupId, tx);
                    tx.Commit();
                    return rows;
                }
            }
        }

        /// <summary>
        /// Checks whether a player's cached wallet balance for one currency equals the sum of that
        /// player's ledger deltas in that currency. The player is found through the player row's
        /// platform_id.
        /// </summary>
        public bool WalletReconciles(string platformId, string currencyId)
        {
            if (platformId == null) throw new ArgumentNullException("platformId");
            if (currencyId == null) throw new ArgumentNullException("currencyId");
            lock (_gate)
            {
                ThrowIfDisposed();
                // Wallet is a cache of the ledger; the cheapest check that the
                // cache still is one is to add the journal back up and put it
                // next to the balance it was supposed to produce.
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT w.balance, COALESCE((SELECT SUM(l.delta) FROM ledger l WHERE l.player_id = w.player_id AND l.currency_id = w.currency_id), 0) FROM wallet w JOIN player p ON p.player_id = w.player_id WHERE p.platform_id = $p AND w.currency_id = $c;";
                    cmd.Parameters.AddWithValue("$p", platformId);
                    cmd.Parameters.AddWithValue("$c", currencyId);
                    // Only the first row is read. No wallet row at all counts as reconciling and
                    // returns true. A wallet whose player has no ledger rows compares against 0
                    // through the COALESCE.
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                        return !reader.Read() || reader.GetInt64(0) == reader.GetInt64(1);
                }
            }
        }

        /// <summary>
        /// Walks every wallet, compares its balance with the sum of its ledger deltas, and for each
        /// mismatch posts a correcting ledger leg. The wallet balance is treated as the value to
        /// keep. Returns how many wallets were checked and one discrepancy per corrected wallet.
        /// </summary>
        public ReconcileReport Reconcile(long nowMs)
        {
            List<WalletDiscrepancy> contradictions = new List<WalletDiscrepancy>();
            int checkedCount = 0;
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteTransaction tx = _connection.BeginTransaction())
                {
                    // Found first and written after: the reader holds its
                    // statement open while it reads.
                    List<(long Player, string Platform, string Currency, long Balance, long Sum)> mismatched =
                        new List<(long, string, string, long, long)>();
                    using (SqliteCommand cmd = _connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "SELECT w.player_id, p.platform_id, w.currency_id, w.balance, COALESCE((SELECT SUM(l.delta) FROM ledger l WHERE l.player_id = w.player_id AND l.currency_id = w.currency_id), 0) FROM wallet w JOIN player p ON p.player_id = w.player_id;";
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                            while (reader.Read())
                            {
                                // Counts every wallet row read, matching or not; `checked` turns
                                // an int overflow into an exception instead of a wrap.
                                checkedCount = checked(checkedCount + 1);
                                long balance = reader.GetInt64(3);
                                long sum = reader.GetInt64(4);
                                if (balance != sum) mismatched.Add((reader.GetInt64(0), reader.GetString(1), reader.GetString(2), balance, sum));
                            }
                    }
                    // Each correction is written in the same transaction as the scan, so the
                    // report and the stored state agree, or nothing is written if any step throws.
                    foreach ((long playerId, string platformId, string currencyId, long balance, long sum) in mismatched)
                    {
                        // Worked example: a wallet of 150 against a ledger sum of 120 gives a
                        // delta of +30. The new leg brings the ledger sum to 150, so the ledger
                        // now matches the wallet.
                        long delta = checked(balance - sum);
                        // The group id is "rc-", the player id, nowMs and the count of corrections
                        // so far, for example "rc-7-1000-0". The trailing counter keeps two
                        // currencies of the same player in one call from sharing a group id.
                        // `Clip` applies the 36-character bound that `CheckLeg` enforces
                        // elsewhere.
                        LedgerPosting leg = new LedgerPosting
                        {
                            GroupId = Clip("rc-" + playerId.ToString(CultureInfo.InvariantCulture) + "-" + nowMs.ToString(CultureInfo.InvariantCulture) + "-" + contradictions.Count.ToString(CultureInfo.InvariantCulture), 36),
                            PlatformId = platformId,
                            CurrencyId = currencyId,
                            DeltaMinor = delta,
                            Reason = LedgerReason.StorageReconcile,
                            SourceKind = LedgerSourceKind.System,
                            Note = "wallet " + balance.ToString() + ", ledger " + sum.ToString()
                        };
                        // The wallet's own balance is recorded as balance_after, since after this
                        // leg the ledger sums to exactly that value.
                        long txnId = InsertLeg(leg, playerId, balance, nowMs, tx);
                        // A delta of 0 leaves lifetime_in and lifetime_out untouched and rewrites
                        // the same balance. Only last_txn_id and updated_ms move to point at the
                        // correcting leg.
                        UpsertWallet(playerId, currencyId, balance, 0, txnId, nowMs, tx);
                        contradictions.Add(new WalletDiscrepancy(platformId, currencyId, balance, sum));
                    }
                    tx.Commit();
                }
            }
            return new ReconcileReport(checkedCount, contradictions);
        }

        /// <summary>
        /// Rejects a leg before any write: null, a group id outside 1 to 36 characters, a zero
        /// move, a currency id outside 1 to 128 characters, or a reason or source kind outside its
        /// name table.
        /// </summary>
        private static void CheckLeg(LedgerPosting leg)
        {
            if (leg == null) throw new ArgumentException("A leg cannot be null.", "leg");
            if (leg.GroupId.Length == 0 || leg.GroupId.Length > 36) throw new ArgumentException("A group id is 1 to 36 characters.", "leg");
            if (leg.DeltaMinor == 0) throw new ArgumentException("A leg cannot move zero.", "leg");
            if (leg.CurrencyId.Length == 0 || leg.CurrencyId.Length > 128) throw new ArgumentException("A currency id is 1 to 128 characters.", "leg");
            // Reason value 0 is refused even though it indexes `ReasonNames`, whereas source kind
            // 0 is accepted; both upper bounds are the length of their name arrays so the later
            // lookup in `InsertLeg` cannot go out of range.
            if ((int)leg.Reason < 1 || (int)leg.Reason >= ReasonNames.Length) throw new ArgumentException("Unknown ledger reason.", "leg");
            if ((int)leg.SourceKind < 0 || (int)leg.SourceKind >= SourceKindNames.Length) throw new ArgumentException("Unknown ledger source kind.", "leg");
        }

        /// <summary>
        /// Reads all legs of a group inside the caller's transaction, joining player so each record
        /// carries the platform id rather than the internal player_id.
        /// </summary>
        private List<LedgerRecord> ExistingGroup(string groupId, SqliteTransaction tx)
        {
            List<LedgerRecord> rows = new List<LedgerRecord>();
            using (SqliteCommand cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT l.txn_id, l.group_id, p.platform_id, l.currency_id, l.delta, l.balance_after, l.reason, l.source_kind, l.source_id, l.source_sub, l.actor, l.note, l.correlation, l.created_ms FROM ledger l JOIN player p ON p.player_id = l.player_id WHERE l.group_id = $g ORDER BY l.txn_id;";
                cmd.Parameters.AddWithValue("$g", groupId);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read()) rows.Add(ReadLedgerRow(reader));
            }
            return rows;
        }

        /// <summary>
        /// Maps a platform id to the internal player_id, returning 0 when no player row exists or
        /// the value is NULL.
        /// </summary>
        private long PlayerIdOf(string platformId, SqliteTransaction tx)
        {
            using (SqliteCommand cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT player_id FROM player WHERE platform_id = $p;";
                cmd.Parameters.AddWithValue("$p", platformId);
                object found = cmd.ExecuteScalar();
                return found == null || found is DBNull ? 0 : Convert.ToInt64(found, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns the cached balance for one player and currency, or 0 when there is no wallet
        /// row, so an absent wallet reads as an empty one.
        /// </summary>
        private long WalletBalance(long playerId, string currencyId, SqliteTransaction tx)
        {
            using (SqliteCommand cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT balance FROM wallet WHERE player_id = $id AND currency_id = $c;";
                cmd.Parameters.AddWithValue("$id", playerId);
                cmd.Parameters.AddWithValue("$c", currencyId);
                object found = cmd.ExecuteScalar();
                return found == null || found is DBNull ? 0 : Convert.ToInt64(found, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Appends one ledger row and returns the rowid SQLite assigns to it, which callers pass on
        /// as the txn id (for example to `UpsertWallet`). The optional text fields are clipped to
        /// 128, 64, 64, 256 and 36 characters.
        /// </summary>
        private long InsertLeg(LedgerPosting leg, long playerId, long balanceAfter, long nowMs, SqliteTransaction tx)
        {
            using (SqliteCommand cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // The INSERT and `last_insert_rowid()` run as one command text on the same
                // connection, so `ExecuteScalar` returns the id of this insert.
                cmd.CommandText = "INSERT INTO ledger (group_id, player_id, currency_id, delta, balance_after, reason, source_kind, source_id, source_sub, actor, note, correlation, created_ms) VALUES ($g, $id, $c, $delta, $after, $reason, $kind, $source, $sub, $actor, $note, $corr, $now); SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("$g", leg.GroupId);
                cmd.Parameters.AddWithValue("$id", playerId);
                cmd.Parameters.AddWithValue("$c", leg.CurrencyId);
                cmd.Parameters.AddWithValue("$delta", leg.DeltaMinor);
                cmd.Parameters.AddWithValue("$after", balanceAfter);
                // Reason and source kind are stored as names, not integers, so `ReadLedgerRow` has
                // to map them back with `Array.IndexOf`.
                cmd.Parameters.AddWithValue("$reason", ReasonNames[(int)leg.Reason]);
                cmd.Parameters.AddWithValue("$kind", SourceKindNames[(int)leg.SourceKind]);
                cmd.Parameters.AddWithValue("$source", Clip(leg.SourceId, 128));
                cmd.Parameters.AddWithValue("$sub", Clip(leg.SourceSub, 64));
                cmd.Parameters.AddWithValue("$actor", Clip(leg.Actor, 64));
                cmd.Parameters.AddWithValue("$note", Clip(leg.Note, 256));
                cmd.Parameters.AddWithValue("$corr", Clip(leg.Correlation, 36));
                cmd.Parameters.AddWithValue("$now", nowMs);
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Creates the wallet row for a player and currency or, on a conflict over (player_id,
        /// currency_id), overwrites its balance while adding to the lifetime totals.
        /// </summary>
        private void UpsertWallet(long playerId, string currencyId, long balance, long delta, long txnId, long nowMs, SqliteTransaction tx)
        {
            using (SqliteCommand cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Balance is set rather than adjusted, so a cache that
                // drifted cannot be made more wrong by the next leg.
                cmd.CommandText = "INSERT INTO wallet (player_id, currency_id, balance, lifetime_in, lifetime_out, last_txn_id, updated_ms) VALUES ($id, $c, $balance, $in, $out, $txn, $now) ON CONFLICT (player_id, currency_id) DO UPDATE SET balance = $balance, lifetime_in = lifetime_in + $in, lifetime_out = lifetime_out + $out, last_txn_id = $txn, updated_ms = $now;";
                cmd.Parameters.AddWithValue("$id", playerId);
                cmd.Parameters.AddWithValue("$c", currencyId);
                cmd.Parameters.AddWithValue("$balance", balance);
                // The signed delta is split into the two lifetime counters: +25 adds 25 to
                // lifetime_in and 0 to lifetime_out; -25 adds 0 in and 25 out. `checked` makes
                // negating long.MinValue throw instead of wrapping.
                cmd.Parameters.AddWithValue("$in", delta > 0 ? delta : 0L);
                cmd.Parameters.AddWithValue("$out", delta < 0 ? checked(0L - delta) : 0L);
                cmd.Parameters.AddWithValue("$txn", txnId);
                cmd.Parameters.AddWithValue("$now", nowMs);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds a `LedgerRecord` from a row in the column order selected by `ExistingGroup`:
        /// txn_id first, balance_after (5) and created_ms (13) as the trailing arguments. A stored
        /// reason or source name missing from its array maps to -1 through `Array.IndexOf`.
        /// </summary>
        private static LedgerRecord ReadLedgerRow(SqliteDataReader r)
        {
            return new LedgerRecord(
                r.GetInt64(0),
                new LedgerPosting
                {
                    GroupId = r.GetString(1),
                    PlatformId = r.GetString(2),
                    CurrencyId = r.GetString(3),
                    DeltaMinor = r.GetInt64(4),
                    Reason = (LedgerReason)Array.IndexOf(ReasonNames, r.GetString(6)),
                    SourceKind = (LedgerSourceKind)Array.IndexOf(SourceKindNames, r.GetString(7)),
                    SourceId = r.GetString(8),
                    SourceSub = r.GetString(9),
                    Actor = r.GetString(10),
                    Note = r.GetString(11),
                    Correlation = r.GetString(12)
                },
                r.GetInt64(5),
                r.GetInt64(13));
        }

        // ---------- npc_placement ----------

        /// <summary>
        /// Stores one placement. The position is kept exactly as it was given;
        /// only the free-text fields are held to their bounds.
        /// </summary>
        public NpcPlacementRecord AddPlacement(NewNpcPlacement placement)
        {
            // The NPC id must be 1 to 128 characters; label and placed_by are clipped to 64
            // instead of rejected.
            if (placement == null) throw new ArgumentNullException("placement");
            if (placement.NpcId.Length == 0 || placement.NpcId.Length > 128) throw new ArgumentException("An NPC id is 1 to 128 characters.", "placement");
            // NaN and infinities are refused because the coordinates are stored as given, with no
            // clamping.
            if (!IsFinite(placement.X) || !IsFinite(placement.Y) || !IsFinite(placement.Z) || !IsFinite(placement.RotY))
                throw new ArgumentException("A placement needs a real position.", "placement");
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO npc_placement (npc_id, label, x, y, z, rot_y, placed_by, placed_ms, updated_ms) VALUES ($npc, $label, $x, $y, $z, $rot, $by, $at, $at); SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("$npc", placement.NpcId);
                    cmd.Parameters.AddWithValue("$label", Clip(placement.Label, 64));
                    cmd.Parameters.AddWithValue("$x", placement.X);
                    cmd.Parameters.AddWithValue("$y", placement.Y);
                    cmd.Parameters.AddWithValue("$z", placement.Z);
                    cmd.Parameters.AddWithValue("$rot", placement.RotY);
                    cmd.Parameters.AddWithValue("$by", Clip(placement.PlacedBy, 64));
                    cmd.Parameters.AddWithValue("$at", placement.PlacedMs);
                    // placed_ms and updated_ms both receive PlacedMs, so a new placement starts
                    // with equal timestamps.
                    long id = (long)cmd.ExecuteScalar();
                    // The row is read back rather than built from the input, so the caller also
                    // sees the table's own column values, such as enabled and zdo_id.
                    return ReadPlacement(id);
                }
            }
        }

        /// <summary>
        /// Lists placements newest first by placement_id, using the shared `PlacementSelect` column
        /// list that `ReadPlacements` reads by position.
        /// </summary>
        public IReadOnlyList<NpcPlacementRecord> Placements(bool includeDisabled = false)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    // Newest first. Without includeDisabled, only rows with enabled = 1 are
                    // returned.
                    cmd.CommandText = PlacementSelect + (includeDisabled ? string.Empty : " WHERE enabled = 1") + " ORDER BY placement_id DESC;";
                    return ReadPlacements(cmd);
                }
            }
        }

        /// <summary>
        /// Returns null when no placement has that id.
        /// </summary>
        public NpcPlacementRecord Placement(long placementId)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                return ReadPlacement(placementId);
            }
        }

        /// <summary>
        /// Records the world object id for a placement; a null id is stored as an empty string and
        /// clipped to 64 characters. An unknown placement id updates nothing and reports nothing.
        /// </summary>
        public void SetPlacementObject(long placementId, string zdoId, long nowMs)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "UPDATE npc_placement SET zdo_id = $zdo, updated_ms = $at WHERE placement_id = $id;";
                    cmd.Parameters.AddWithValue("$zdo", Clip(zdoId ?? String.Empty, 64));
                    cmd.Parameters.AddWithValue("$at", nowMs);
                    cmd.Parameters.AddWithValue("$id", placementId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Rewrites the position and rotation with the same finiteness rule as `AddPlacement`.
        /// Returns true only when exactly one row changed, so an unknown id gives false.
        /// </summary>
        public bool MovePlacement(long placementId, double x, double y, double z, double rotY, long nowMs)
        {
            if (!IsFinite(x) || !IsFinite(y) || !IsFinite(z) || !IsFinite(rotY)) throw new ArgumentException("A placement needs a real position.", "x");
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "UPDATE npc_placement SET x = $x, y = $y, z = $z, rot_y = $rot, updated_ms = $at WHERE placement_id = $id;";
                    cmd.Parameters.AddWithValue("$x", x);
                    cmd.Parameters.AddWithValue("$y", y);
                    cmd.Parameters.AddWithValue("$z", z);
                    cmd.Parameters.AddWithValue("$rot", rotY);
                    cmd.Parameters.AddWithValue("$at", nowMs);
                    cmd.Parameters.AddWithValue("$id", placementId);
                    return cmd.ExecuteNonQuery() == 1;
                }
            }
        }

        /// <summary>
        /// Deletes the row outright and returns true only when exactly one row was removed; nowMs
        /// is not written anywhere.
        /// </summary>
        public bool RemovePlacement(long placementId, long nowMs)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM npc_placement WHERE placement_id = $id;";
                    cmd.Parameters.AddWithValue("$id", placementId);
                    return cmd.ExecuteNonQuery() == 1;
                }
            }
        }

        /// <summary>
        /// Shared by `AddPlacement` and `Placement`, both of which hold `_gate`. It returns the
        /// first match or null when there is none.
        /// </summary>
        private NpcPlacementRecord ReadPlacement(long placementId)
        {
            using (SqliteCommand cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "SELECT placement_id, npc_id, label, x, y, z, rot_y, zdo_id, enabled, placed_by, placed_ms, updated_ms FROM npc_placement WHERE placement_id = $id;";
                cmd.Parameters.AddWithValue("$id", placementId);
                List<NpcPlacementRecord> found = ReadPlacements(cmd);
                return found.Count == 0 ? null : found[0];
            }
        }

        /// <summary>
        /// Runs the given command and maps each row by column position, so any SELECT passed in
        /// must list its columns in this order. Enabled is true only for the stored value 1.
        /// </summary>
        private static List<NpcPlacementRecord> ReadPlacements(SqliteCommand cmd)
        {
            List<NpcPlacementRecord> rows = new List<NpcPlacementRecord>();
            using (SqliteDataReader reader = cmd.ExecuteReader())
                while (reader.Read())
                    rows.Add(new NpcPlacementRecord
                    {
                        PlacementId = reader.GetInt64(0),
                        NpcId = reader.GetString(1),
                        Label = reader.GetString(2),
                        X = reader.GetDouble(3),
                        Y = reader.GetDouble(4),
                        Z = reader.GetDouble(5),
                        RotY = reader.GetDouble(6),
                        ZdoId = reader.GetString(7),
                        Enabled = reader.GetInt64(8) == 1,
                        PlacedBy = reader.GetString(9),
                        PlacedMs = reader.GetInt64(10),
                        UpdatedMs = reader.GetInt64(11)
                    });
            return rows;
        }

        /// <summary>
        /// True for any double that is neither NaN nor positive or negative infinity.
        /// </summary>
        private static bool IsFinite(double value)
        {
            return !(double.IsNaN(value) || double.IsInfinity(value));
        }

        // ---------- the world's things ----------

        public IReadOnlyList<WorldRow> WorldPlaces()
        {
            // Each world table is listed in ascending id order through the shared `WorldRows`
            // reader, with its key column in the Key position.
            return WorldRows("SELECT place_id, place_key, body, updated_by, updated_ms FROM world_place ORDER BY place_id;");
        }
        public long SaveWorldPlace(long id, string key, string body, string by, long nowMs)
        {
            // Place and spot keys may be up to 128 characters; lock and object uids up to 48.
            return SaveWorldRow("world_place", "place_id", "place_key", id, key, 128, body, by, nowMs);
        }
        public bool RemoveWorldPlace(long id)
        {
            // Removing a place first clears its place_seen rows in the same transaction, then the
            // place row itself.
            return RemoveWorldRow("DELETE FROM place_seen WHERE place_id = $id;", "DELETE FROM world_place WHERE place_id = $id;", id);
        }
        public IReadOnlyList<WorldRow> WorldLocks()
        {
            return WorldRows("SELECT lock_id, object_uid, body, updated_by, updated_ms FROM world_lock ORDER BY lock_id;");
        }
        public long SaveWorldLock(long id, string uid, string body, string by, long nowMs)
        {
            // Locks store their key in an object_uid column, the same column name
            // `RenameWorldThings` updates for both locks and objects.
            return SaveWorldRow("world_lock", "lock_id", "object_uid", id, uid, 48, body, by, nowMs);
        }
        public bool RemoveWorldLock(long id)
        {
            // Removing a lock first clears its lock_opened rows, then the lock row.
            return RemoveWorldRow("DELETE FROM lock_opened WHERE lock_id = $id;", "DELETE FROM world_lock WHERE lock_id = $id;", id);
        }
        public IReadOnlyList<WorldRow> WorldObjects()
        {
            return WorldRows("SELECT object_id, object_uid, body, updated_by, updated_ms FROM world_object ORDER BY object_id;");
        }
        public long SaveWorldObject(long id, string uid, string body, string by, long nowMs)
        {
            return SaveWorldRow("world_object", "object_id", "object_uid", id, uid, 48, body, by, nowMs);
        }
        public bool RemoveWorldObject(long id)
        {
            // A single delete with no dependent table; returns true when at least one row went.
            lock (_gate) { ThrowIfDisposed(); using (SqliteCommand c = _connection.CreateCommand()) { c.CommandText = "DELETE FROM world_object WHERE object_id = $id;"; c.Parameters.AddWithValue("$id", id); return c.ExecuteNonQuery() > 0; } }
        }
        public IReadOnlyList<WorldRow> WorldSpots()
        {
            return WorldRows("SELECT spot_id, spot_key, body, updated_by, updated_ms FROM world_spot ORDER BY spot_id;");
        }
        public long SaveWorldSpot(long id, string key, string body, string by, long nowMs)
        {
            return SaveWorldRow("world_spot", "spot_id", "spot_key", id, key, 128, body, by, nowMs);
        }
        public bool RemoveWorldSpot(long id)
        {
            // Same single-statement shape as `RemoveWorldObject`, for spots.
            lock (_gate) { ThrowIfDisposed(); using (SqliteCommand c = _connection.CreateCommand()) { c.CommandText = "DELETE FROM world_spot WHERE spot_id = $id;"; c.Parameters.AddWithValue("$id", id); return c.ExecuteNonQuery() > 0; } }
        }

        /// <summary>
        /// Sets every name aside before writing any, so names may move
        /// between rows in one call.
        /// </summary>
        public void RenameWorldThings(bool objects, IReadOnlyList<KeyValuePair<long, string>> names)
        {
            // An empty list returns before the lock or a transaction is taken. Every name is
            // length-checked before any write, so one name over 48 characters rejects the whole
            // batch with nothing changed.
            if (names == null) throw new ArgumentNullException("names");
            if (names.Count == 0) return;
            string table = objects ? "world_object" : "world_lock";
            string key = objects ? "object_id" : "lock_id";
            foreach (KeyValuePair<long, string> name in names)
                if (name.Value != null && name.Value.Length > 48)
                    throw new ArgumentException("An object's name is at most 48 characters.", "names");
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteTransaction tx = _connection.BeginTransaction())
                {
                    // Two passes, because a row may adopt a name another row holds
                    // until that other row also changes: {1:"a", 2:"b"} -> {1:"b", 2:"a"}
                    // fails on whichever of the two is written first.
                    foreach (KeyValuePair<long, string> name in names)
                    {
                        using (SqliteCommand c = _connection.CreateCommand())
                        {
                            c.Transaction = tx;
                            // The first pass parks each row on "~" plus its own id, for example
                            // "~12" for row 12, a value distinct per row within one table, so the
                            // second pass can assign names freely.
                            c.CommandText = "UPDATE " + table + " SET object_uid = $aside WHERE " + key + " = $id;";
                            c.Parameters.AddWithValue("$aside", "~" + name.Key.ToString(CultureInfo.InvariantCulture));
                            c.Parameters.AddWithValue("$id", name.Key);
                            c.ExecuteNonQuery();
                        }
                    }
                    foreach (KeyValuePair<long, string> name in names)
                    {
                        // A null or empty name is skipped in the second pass, so that row keeps
                        // its parked "~" value.
                        if (String.IsNullOrEmpty(name.Value)) continue;
                        using (SqliteCommand c = _connection.CreateCommand())
                        {
                            c.Transaction = tx;
                            c.CommandText = "UPDATE " + table + " SET object_uid = $uid WHERE " + key + " = $id;";
                            c.Parameters.AddWithValue("$uid", name.Value);
                            c.Parameters.AddWithValue("$id", name.Key);
                            c.ExecuteNonQuery();
                        }
                    }
                    // Both passes commit together; if any update throws, the transaction is rolled
                    // back on dispose and the old names remain.
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// A lock counts as opened for a player when `WhenFor` returns a time greater than 0.
        /// </summary>
        public bool LockOpened(long lockId, string platformId)
        {
            return WhenFor("SELECT opened_ms FROM lock_opened WHERE lock_id = $id AND platform_id = $who;", lockId, platformId) > 0;
        }
        public void MarkLockOpened(long lockId, string platformId, long nowMs)
        {
            // With INSERT OR IGNORE, a conflicting row is left as it is, so a repeat mark keeps
            // the first recorded time.
            MarkFor("INSERT OR IGNORE INTO lock_opened (lock_id, platform_id, opened_ms) VALUES ($id, $who, $at);", lockId, platformId, nowMs);
        }
        /// <summary>
        /// Returns the time `WhenFor` finds for this place and player rather than a yes or no,
        /// unlike `LockOpened`.
        /// </summary>
        public long PlaceSeen(long placeId, string platformId)
        {
            return WhenFor("SELECT seen_ms FROM place_seen WHERE place_id = $id AND platform_id = $who;", placeId, platformId);
        }
        public void MarkPlaceSeen(long placeId, string platformId, long nowMs)
        {
            MarkFor("INSERT OR IGNORE INTO place_seen (place_id, platform_id, seen_ms) VALUES ($id, $who, $at);", placeId, platformId, nowMs);
        }

        /// <summary>
        /// Runs a SELECT whose five columns are id, key, body, updated_by and updated_ms, in that
        /// order, and maps each row to a `WorldRow`.
        /// </summary>
        private List<WorldRow> WorldRows(string sql)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    List<WorldRow> rows = new List<WorldRow>();
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                        while (reader.Read()) rows.Add(new WorldRow { Id = reader.GetInt64(0), Key = reader.GetString(1), Body = reader.GetString(2), UpdatedBy = reader.GetString(3), UpdatedMs = reader.GetInt64(4) });
                    return rows;
                }
            }
        }
        /// <summary>
        /// Inserts a new row when id is 0 or negative and returns its new id. Otherwise it updates
        /// the row with that id and returns the id, or 0 when no row matched.
        /// </summary>
        private long SaveWorldRow(string table, string idColumn, string keyColumn, long id, string key, int keyMost, string body, string by, long nowMs)
        {
            if (String.IsNullOrEmpty(key) || key.Length > keyMost) throw new ArgumentException("A key is 1 to " + keyMost.ToString() + " characters.", "key");
            // Only the body's length is checked, 2 to 65,536 characters; its content is stored
            // unchanged.
            if (String.IsNullOrEmpty(body) || body.Length < 2 || body.Length > 65536) throw new ArgumentException("Settings are 2 to 65,536 characters of JSON.", "body");
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    // These four parameters are shared by the INSERT and UPDATE forms, so they are
                    // bound before the branch; $id is added only on the update path.
                    cmd.Parameters.AddWithValue("$key", key);
                    cmd.Parameters.AddWithValue("$body", body);
                    cmd.Parameters.AddWithValue("$by", Clip(by ?? String.Empty, 64));
                    cmd.Parameters.AddWithValue("$at", nowMs);
                    if (id <= 0)
                    {
                        cmd.CommandText = "INSERT INTO " + table + " (" + keyColumn + ", body, updated_by, updated_ms) VALUES ($key, $body, $by, $at); SELECT last_insert_rowid();";
                        // The insert and `last_insert_rowid()` share one command text, so the
                        // returned value is the id of the row just added.
                        return (long)cmd.ExecuteScalar();
                    }
                    cmd.CommandText = "UPDATE " + table + " SET " + keyColumn + " = $key, body = $body, updated_by = $by, updated_ms = $at WHERE " + idColumn + " = $id;";
                    cmd.Parameters.AddWithValue("$id", id);
                    return cmd.ExecuteNonQuery() > 0 ? id : 0;
                }
            }
        }
        /// <summary>
        /// Runs a dependent-row delete and then the main delete in one transaction. The result
        /// reflects only the second statement: dependents are cleared even when the main row does
        /// not exist.
        /// </summary>
        private bool RemoveWorldRow(string first, string then, long id)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (SqliteTransaction tx = _connection.BeginTransaction())
                {
                    using (SqliteCommand cmd = _connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = first;
                        cmd.Parameters.AddWithValue("$id", id);
                        cmd.ExecuteNonQuery();
                    }
                    int removed;
                    using (SqliteCommand cmd = _connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = then;
                        cmd.Parameters.AddWithValue("$id", id);
                        removed = cmd.ExecuteNonQuery();
                    }
                    // Commit happens only after both deletes succeed; an exception disposes the
                    // transaction uncommitted and rolls both back.
                    tx.Commit();
                    return removed > 0;
                }
            }
        }
    }
}
