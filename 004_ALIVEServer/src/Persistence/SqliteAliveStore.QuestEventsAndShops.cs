/*
 * Persists quest-instance events, reads whole quest instances, and keeps the shop ledger, stock
 * and per-player credit in SQLite. Every public method takes _gate and checks disposal before
 * touching the shared _connection. Private helpers such as CreditOf and InsertQuestEvent take no
 * lock and assume the caller already holds it. Sales queries share one window rule: Since writes
 * the filter and Bind supplies its value, so both must test the window the same way.
 * CommitShopTrade is the only writer of shop_trade and shop_credit here: it applies the stock
 * take, credit and ledger row in one transaction, and SetShopTradeGrant later fills in the grant
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using ALIVE.Core.Storage;

namespace ALIVE.Server.Persistence
{
    /// <summary>
    /// SQLite implementation of <see cref="IAliveStore"/>.
    /// </summary>
    public sealed partial class SqliteAliveStore : IAliveStore, IDisposable
    {
        /// <summary>
        /// Insert one quest-instance-detail row tx-safely.
        ///
        /// The caller retains the transaction and commits, so the transition and its detail row
        /// commit together.
        ///
        /// <para>'<paramref name="detail"/>' / '<paramref name="actor"/>' / '<paramref name="correlation"/>'
        /// are clipped to the schema caps (512 / 64 / 36); a NULL becomes the empty string.
        /// A NULL '<paramref name="atUnixMs"/>' is stored as 0.</para>
        /// </summary>
        private void InsertQuestEvent(long instanceId, QuestEventKind kind, string detail,
            string actor, string correlation, long? atUnixMs, SqliteTransaction tx)
        {
            using (var cmd = _connection.CreateCommand())
            {
                // Attaching the caller's transaction makes this insert commit or roll back with
                // the state change it records.
                cmd.Transaction = tx;
                cmd.CommandText =
                    "INSERT INTO quest_instance_event (instance_id, kind, detail, actor, correlation, created_ms) "
                    + "VALUES ($id, $kind, $detail, $actor, $corr, $now);";
                cmd.Parameters.AddWithValue("$id", instanceId);
                // The kind is stored as the text from QuestStates.EventName, not as the enum's
                // number.
                cmd.Parameters.AddWithValue("$kind", QuestStates.EventName(kind));
                cmd.Parameters.AddWithValue("$detail", Clip(detail ?? string.Empty, 512));
                cmd.Parameters.AddWithValue("$actor", Clip(actor ?? string.Empty, 64));
                cmd.Parameters.AddWithValue("$corr", Clip(correlation ?? string.Empty, 36));
                cmd.Parameters.AddWithValue("$now", atUnixMs ?? 0);
                cmd.ExecuteNonQuery();
            }
        }

        private QuestInstanceRecord ReadInstance(long instanceId, SqliteTransaction tx)
        {
            QuestInstanceRecord record = null;
            // The job row is read to completion first, so its command is finished before the
            // instance reader below opens.
            JobTake job = ReadJobTake(instanceId, tx);
            using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // The JOIN turns the stored player_id into the platform id, so an instance whose
                // player row is missing reads as not found.
                cmd.CommandText =
                    "SELECT q.instance_id, p.platform_id, q.quest_id, q.state, q.attempt, q.def_version, "
                    + "q.migration_policy, q.snapshot, q.offered_ms, q.accepted_ms, q.deadline_ms, q.completed_ms, "
                    + "q.last_progress_ms, q.cooldown_until_ms, q.tracked, q.reward_group_id, q.stale_reason, "
                    + "q.clock, q.clock_left_ms, q.clock_world_s, q.clock_budget_ms, q.on_deadline, q.grace_ms, q.hold "
                    + "FROM quest_instance q JOIN player p ON p.player_id = q.player_id WHERE q.instance_id = $id;";
                cmd.Parameters.AddWithValue("$id", instanceId);
                using (var reader = cmd.ExecuteReader())
                {
                    // Instance ids select at most one row; when none matches, record stays null
                    // and the method returns null before reading objectives.
                    if (reader.Read())
                    {
                        // Column 10 (deadline_ms) is read twice, once for DeadlineMs and once for
                        // Clock.DeadlineMs, so both always carry the same value. Any policy text
                        // other than "follow_live" becomes FreezeAcceptedSnapshot.
                        record = new QuestInstanceRecord
                        {
                            InstanceId = reader.GetInt64(0),
                            PlatformId = reader.GetString(1),
                            QuestId = reader.GetString(2),
                            State = QuestStates.Parse(reader.GetString(3)),
                            Attempt = reader.GetInt32(4),
                            DefinitionVersion = reader.GetInt32(5),
                            Policy = string.Equals(reader.GetString(6), "follow_live", StringComparison.Ordinal)
                                ? MigrationPolicy.FollowLiveDefinition : MigrationPolicy.FreezeAcceptedSnapshot,
                            Snapshot = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                            OfferedMs = reader.IsDBNull(8) ? default(long?) : reader.GetInt64(8),
                            AcceptedMs = reader.IsDBNull(9) ? default(long?) : reader.GetInt64(9),
                            DeadlineMs = reader.IsDBNull(10) ? default(long?) : reader.GetInt64(10),
                            CompletedMs = reader.IsDBNull(11) ? default(long?) : reader.GetInt64(11),
                            LastProgressMs = reader.IsDBNull(12) ? default(long?) : reader.GetInt64(12),
                            CooldownUntilMs = reader.IsDBNull(13) ? default(long?) : reader.GetInt64(13),
                            Tracked = reader.GetInt32(14) != 0,
                            RewardGroupId = reader.GetString(15),
                            StaleReason = reader.GetString(16),
                            Clock = new QuestClock
                            {
                                Domain = reader.GetString(17),
                                DeadlineMs = reader.IsDBNull(10) ? default(long?) : reader.GetInt64(10),
                                LeftMs = reader.IsDBNull(18) ? default(long?) : reader.GetInt64(18),
                                WorldDeadlineS = reader.IsDBNull(19) ? default(long?) : reader.GetInt64(19),
                                BudgetMs = reader.GetInt64(20),
                                OnDeadline = reader.GetString(21),
                                GraceMs = reader.GetInt64(22),
                                Hold = reader.GetString(23)
                            },
                            Job = job
                        };
                    }
                }
            }
            if (record == null) return null;

            // An instance with no objective rows gets an empty list, never null.
            var objectives = new List<ObjectiveProgress>();
            using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Rows come in order_index order, with objective_id breaking ties, so the list
                // order is stable across reads.
                cmd.CommandText =
                    "SELECT objective_id, current, required, completed_ms, optional, order_index, revealed "
                    + "FROM quest_objective_progress WHERE instance_id = $id ORDER BY order_index, objective_id;";
                cmd.Parameters.AddWithValue("$id", instanceId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        objectives.Add(new ObjectiveProgress
                        {
                            ObjectiveId = reader.GetString(0),
                            Current = reader.GetInt64(1),
                            Required = reader.GetInt64(2),
                            CompletedMs = reader.IsDBNull(3) ? default(long?) : reader.GetInt64(3),
                            Optional = reader.GetInt32(4) != 0,
                            OrderIndex = reader.GetInt32(5),
                            Revealed = reader.GetInt32(6) != 0
                        });
                    }
                }
            }
            // The result is a new record holding the same fields as the first read plus the
            // objective list.
            return new QuestInstanceRecord
            {
                InstanceId = record.InstanceId, PlatformId = record.PlatformId,
                QuestId = record.QuestId, State = record.State, Attempt = record.Attempt,
                DefinitionVersion = record.DefinitionVersion, Policy = record.Policy,
                Snapshot = record.Snapshot, OfferedMs = record.OfferedMs,
                AcceptedMs = record.AcceptedMs, DeadlineMs = record.DeadlineMs,
                CompletedMs = record.CompletedMs, LastProgressMs = record.LastProgressMs,
                CooldownUntilMs = record.CooldownUntilMs, Tracked = record.Tracked,
                RewardGroupId = record.RewardGroupId, StaleReason = record.StaleReason,
                Clock = record.Clock, Objectives = objectives, Job = record.Job
            };
        }

        /// <summary>What this player sold, per item, over the window.</summary>
        public IReadOnlyDictionary<string, int> SoldByItem(string platformId, SellWindow window)
        {
            // A null shop id tells Sold to leave out the shop filter, so every shop counts.
            return Sold(platformId, null, window);
        }

        /// <summary>What this player sold to one shop, per item, over the window.</summary>
        public IReadOnlyDictionary<string, int> SoldByItemAt(string platformId, string shopId, SellWindow window)
        {
            // A null shop id is turned into the empty string here, so this still filters on
            // shop_id and matches only rows stored with an empty shop.
            return Sold(platformId, shopId ?? string.Empty, window);
        }

        /// <summary>
        /// Returns each sold ref_id with its summed quantity. Items with no sales in the window are
        /// absent from the dictionary rather than mapped to 0.
        /// </summary>
        private Dictionary<string, int> Sold(string platformId, string shopId, SellWindow window)
        {
            if (window == null) throw new ArgumentNullException("window");
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            lock (_gate)
            {
                ThrowIfDisposed();
                using (var cmd = _connection.CreateCommand())
                {
                    // The shop clause is spliced in only when shopId is not null, and $shop is
                    // bound under the same test below; the two must stay in step.
                    cmd.CommandText =
                        "SELECT ref_id, COALESCE(SUM(qty), 0) FROM shop_trade WHERE "
                        + "platform_id = $who AND kind = $kind AND " + (shopId == null ? string.Empty : "shop_id = $shop AND ") + Since(window)
                        + " GROUP BY ref_id;";
                    cmd.Parameters.AddWithValue("$who", platformId ?? string.Empty);
                    cmd.Parameters.AddWithValue("$kind", (long)ShopTradeKind.Sell);
                    if (shopId != null) cmd.Parameters.AddWithValue("$shop", shopId);
                    // Binds $since to whichever value Since chose for the filter text.
                    Bind(cmd, window);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Clamped, so a long run of sales cannot wrap the count negative.
                            counts[reader.GetString(0)] = checked((int)Math.Min((long)int.MaxValue, reader.GetInt64(1)));
                        }
                    }
                }
            }
            return counts;
        }

        /// <summary>What this player's sales were worth, over the window.</summary>
        public long SoldValue(string platformId, SellWindow window)
        {
            // The SQL passed to SellSum must end in "AND ", because SellSum appends the window
            // filter straight after it.
            return SellSum("SELECT COALESCE(SUM(value_vu), 0) FROM shop_trade WHERE platform_id = $key AND kind = $kind AND ",
                platformId, window);
        }

        /// <summary>What this shop has paid out for sales, over the window.</summary>
        public long MerchantPaid(string shopId, SellWindow window)
        {
            return SellSum("SELECT COALESCE(SUM(value_vu), 0) FROM shop_trade WHERE shop_id = $key AND kind = $kind AND ",
                shopId, window);
        }

        /// <summary>
        /// Sums value_vu over the sales rows matching $key. COALESCE makes an empty match return 0
        /// instead of NULL, so the cast to long holds.
        /// </summary>
        private long SellSum(string sql, string key, SellWindow window)
        {
            if (window == null) throw new ArgumentNullException("window");
            lock (_gate)
            {
                ThrowIfDisposed();
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = sql + Since(window) + ";";
                    cmd.Parameters.AddWithValue("$key", key ?? string.Empty);
                    cmd.Parameters.AddWithValue("$kind", (long)ShopTradeKind.Sell);
                    Bind(cmd, window);
                    return (long)cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// A non-negative FromGameDay selects filtering by game day; any negative value falls back
        /// to wall-clock time. For example, FromGameDay 3 gives "game_day &gt;= $since", while
        /// FromGameDay -1 with SinceMs 1000 gives "at_ms &gt;= $since".
        /// </summary>
        private static string Since(SellWindow window)
        {
            return window.FromGameDay >= 0 ? "game_day >= $since" : "at_ms >= $since";
        }

        private static void Bind(SqliteCommand cmd, SellWindow window)
        {
            // Must use the same FromGameDay >= 0 test as Since, or a game-day filter would be
            // compared with a millisecond value or the reverse. With FromGameDay 3 this binds 3;
            // with -1 it binds SinceMs.
            cmd.Parameters.AddWithValue("$since", window.FromGameDay >= 0 ? window.FromGameDay : window.SinceMs);
        }

        /// <summary>How many of one line the shop holds: null when no row is stored.</summary>
        public ShopStockRecord ShopStock(string shopId, string entryId)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (var cmd = _connection.CreateCommand())
                {
                    // The pair of shop_id and entry_id selects at most one row, so only the first
                    // row is read.
                    cmd.CommandText = "SELECT qty, restocked_ms FROM shop_stock WHERE shop_id = $shop AND entry_id = $entry;";
                    cmd.Parameters.AddWithValue("$shop", shopId ?? string.Empty);
                    cmd.Parameters.AddWithValue("$entry", entryId ?? string.Empty);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read()) return null;
                        return new ShopStockRecord
                        {
                            ShopId = shopId,
                            EntryId = entryId,
                            Qty = checked((int)reader.GetInt64(0)),
                            RestockedMs = reader.GetInt64(1)
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Store one line's count, unless it has been written since the caller read it.
        /// Returns whether the row was written.
        /// </summary>
        public bool SetShopStock(ShopStockRecord stock, long? expectedRestockedMs)
        {
            // Validation runs before the lock, so bad input never waits on _gate.
            if (stock == null) throw new ArgumentNullException("stock");
            if (stock.Qty < 0) throw new ArgumentException("Stock cannot be negative.", "stock");
            lock (_gate)
            {
                ThrowIfDisposed();
                using (var cmd = _connection.CreateCommand())
                {
                    // A null expectedRestockedMs means the caller saw no row and is creating one.
                    // A value means it is updating a row it read with that restocked_ms.
                    if (!expectedRestockedMs.HasValue)
                    {
                        // First write. ON CONFLICT DO NOTHING, so two writers offering it together
                        // still leave one row: the second's insert does nothing and it reports the loss.
                        cmd.CommandText =
                            "INSERT INTO shop_stock (shop_id, entry_id, qty, restocked_ms) VALUES ($shop, $entry, $qty, $at) "
                            + "ON CONFLICT (shop_id, entry_id) DO NOTHING;";
                    }
                    else
                    {
                        // This is an optimistic check: the row changes only if restocked_ms still
                        // equals what the caller read. For example, a caller that read 500 passes
                        // 500; if another writer has since stored 700, no row matches and the
                        // method returns false. It also returns false when the row no longer
                        // exists.
                        cmd.CommandText =
                            "UPDATE shop_stock SET qty = $qty, restocked_ms = $at "
                            + "WHERE shop_id = $shop AND entry_id = $entry AND restocked_ms = $expected;";
                        cmd.Parameters.AddWithValue("$expected", expectedRestockedMs.Value);
                    }
                    cmd.Parameters.AddWithValue("$shop", stock.ShopId);
                    cmd.Parameters.AddWithValue("$entry", stock.EntryId);
                    cmd.Parameters.AddWithValue("$qty", (long)stock.Qty);
                    cmd.Parameters.AddWithValue("$at", stock.RestockedMs);
                    // Exactly one affected row means this call's insert or update landed; 0 means
                    // it lost and the caller should reread.
                    return cmd.ExecuteNonQuery() == 1;
                }
            }
        }

        /// <summary>The shop's stored credit with this player, 0 when none.</summary>
        public long ShopCredit(string platformId, string shopId)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                // A null transaction runs the read on its own. Holding _gate is still needed,
                // because CreditOf does not lock.
                return CreditOf(platformId ?? string.Empty, shopId ?? string.Empty, null);
            }
        }

        /// <summary>Quantity traded of this kind and line since a time.</summary>
        public int ShopTradeCount(string platformId, ShopTradeKind kind, string refId, long sinceMs)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (var cmd = _connection.CreateCommand())
                {
                    // COALESCE turns "no matching trades" into 0. The sum is over quantities, not
                    // rows, so one trade of 5 counts as 5.
                    cmd.CommandText = "SELECT COALESCE(SUM(qty), 0) FROM shop_trade "
                                      + "WHERE platform_id = $who AND kind = $kind AND ref_id = $ref AND at_ms >= $since;";
                    cmd.Parameters.AddWithValue("$who", platformId ?? string.Empty);
                    cmd.Parameters.AddWithValue("$kind", (long)kind);
                    cmd.Parameters.AddWithValue("$ref", refId ?? string.Empty);
                    cmd.Parameters.AddWithValue("$since", sinceMs);
                    // int.MaxValue is widened to long for Math.Min, so a sum above it clamps
                    // instead of making the checked cast throw.
                    return checked((int)Math.Min(int.MaxValue, (long)cmd.ExecuteScalar()));
                }
            }
        }

        /// <summary>The same count of trades, from a game day on.</summary>
        public int ShopTradeCountSinceGameDay(string platformId, ShopTradeKind kind, string refId, long fromGameDay)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (var cmd = _connection.CreateCommand())
                {
                    // Same sum as ShopTradeCount, but the cutoff is game_day rather than at_ms,
                    // and it includes the given day itself.
                    cmd.CommandText = "SELECT COALESCE(SUM(qty), 0) FROM shop_trade "
                                      + "WHERE platform_id = $who AND kind = $kind AND ref_id = $ref AND game_day >= $day;";
                    cmd.Parameters.AddWithValue("$who", platformId ?? string.Empty);
                    cmd.Parameters.AddWithValue("$kind", (long)kind);
                    cmd.Parameters.AddWithValue("$ref", refId ?? string.Empty);
                    cmd.Parameters.AddWithValue("$day", fromGameDay);
                    return checked((int)Math.Min(int.MaxValue, (long)cmd.ExecuteScalar()));
                }
            }
        }

        /// <summary>When this one line was last traded, 0 when never.</summary>
        public long LastShopTradeMs(string platformId, ShopTradeKind kind, string refId)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (var cmd = _connection.CreateCommand())
                {
                    // COALESCE maps "never traded" to 0, matching the summary.
                    cmd.CommandText = "SELECT COALESCE(MAX(at_ms), 0) FROM shop_trade "
                                      + "WHERE platform_id = $who AND kind = $kind AND ref_id = $ref;";
                    cmd.Parameters.AddWithValue("$who", platformId ?? string.Empty);
                    cmd.Parameters.AddWithValue("$kind", (long)kind);
                    cmd.Parameters.AddWithValue("$ref", refId ?? string.Empty);
                    return (long)cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Land one trade: the stock take, the credit and the ledger row, in one transaction and
        /// only if the stock still holds enough and the credit is still what the caller expected.
        /// </summary>
        public ShopCommitOutcome CommitShopTrade(ShopCommit commit)
        {
            if (commit == null) throw new ArgumentNullException("commit");
            var trade = commit.Trade;
            // These checks read Length directly, so the trade's ids must be non-null strings
            // before the call.
            if (trade.TradeId.Length == 0 || trade.TradeId.Length > 36) throw new ArgumentException("A trade id is 1 to 36 characters.", "commit");
            if (trade.PlatformId.Length == 0 || trade.ShopId.Length == 0 || trade.RefId.Length == 0)
                throw new ArgumentException("A trade needs a player, a shop and a line or recipe.", "commit");
            if (trade.Qty < 1) throw new ArgumentException("A trade is for at least one.", "commit");
            // StockTake is checked separately from trade.Qty; a take of 0 is allowed and skips the
            // stock step below.
            if (commit.StockTake < 0 || trade.CreditBefore < 0 || trade.CreditAfter < 0)
                throw new ArgumentException("Stock and credit cannot go negative.", "commit");

            lock (_gate)
            {
                ThrowIfDisposed();
                // Both early returns below leave the using block without Commit, so disposing the
                // transaction rolls back anything already done, including a stock take.
                using (var tx = _connection.BeginTransaction())
                {
                    // Lines with a take of 0 never touch shop_stock, so they need no stock row.
                    if (commit.StockTake > 0)
                    {
                        using (var take = _connection.CreateCommand())
                        {
                            take.Transaction = tx;
                            // The qty >= $take guard performs the check and the decrement in one
                            // statement. For example, with qty 2 and a take of 3 no row matches,
                            // and the method returns OutOfStock. A missing stock row gives the
                            // same outcome.
                            take.CommandText = "UPDATE shop_stock SET qty = qty - $take "
                                               + "WHERE shop_id = $shop AND entry_id = $entry AND qty >= $take;";
                            take.Parameters.AddWithValue("$take", (long)commit.StockTake);
                            take.Parameters.AddWithValue("$shop", trade.ShopId);
                            take.Parameters.AddWithValue("$entry", commit.StockEntryId);
                            if (take.ExecuteNonQuery() != 1) return ShopCommitOutcome.OutOfStock;
                        }
                    }
                    // Credit is read inside the transaction after the stock take, so the compare
                    // and the write below use the same view.
                    long credit = CreditOf(trade.PlatformId, trade.ShopId, tx);
                    // A mismatch means another trade changed this player's credit with the shop
                    // since the caller computed it. The stock take is rolled back and the caller
                    // must recompute.
                    if (credit != commit.CreditExpected) return ShopCommitOutcome.CreditChanged;
                    // When the trade leaves credit unchanged, no credit row is written, so a
                    // player who never had credit still has no row.
                    if (trade.CreditAfter != credit)
                    {
                        using (var set = _connection.CreateCommand())
                        {
                            set.Transaction = tx;
                            // The upsert creates the row on first credit and otherwise overwrites
                            // vu and updated_ms with the new values.
                            set.CommandText = "INSERT INTO shop_credit (platform_id, shop_id, vu, updated_ms) VALUES ($who, $shop, $vu, $at) "
                                              + "ON CONFLICT (platform_id, shop_id) DO UPDATE SET vu = excluded.vu, updated_ms = excluded.updated_ms;";
                            set.Parameters.AddWithValue("$who", trade.PlatformId);
                            set.Parameters.AddWithValue("$shop", trade.ShopId);
                            set.Parameters.AddWithValue("$vu", trade.CreditAfter);
                            set.Parameters.AddWithValue("$at", trade.AtMs);
                            set.ExecuteNonQuery();
                        }
                    }
                    using (var log = _connection.CreateCommand())
                    {
                        log.Transaction = tx;
                        // The ledger row keeps credit before and after, so later reads can follow
                        // the credit history without shop_credit.
                        log.CommandText =
                            "INSERT INTO shop_trade (trade_id, platform_id, shop_id, npc_id, kind, ref_id, qty, paid, got, "
                            + "credit_before, credit_after, grant_id, at_ms, game_day, value_vu) VALUES ($id, $who, $shop, $npc, $kind, $ref, $qty, $paid, $got, $before, $after, $grant, $at, $day, $vu);";
                        log.Parameters.AddWithValue("$id", trade.TradeId);
                        log.Parameters.AddWithValue("$who", Clip(trade.PlatformId, 64));
                        log.Parameters.AddWithValue("$shop", Clip(trade.ShopId, 128));
                        log.Parameters.AddWithValue("$npc", Clip(trade.NpcId, 128));
                        log.Parameters.AddWithValue("$kind", (long)trade.Kind);
                        log.Parameters.AddWithValue("$ref", Clip(trade.RefId, 256));
                        log.Parameters.AddWithValue("$qty", (long)trade.Qty);
                        log.Parameters.AddWithValue("$paid", PartsJson(trade.Paid));
                        log.Parameters.AddWithValue("$got", PartsJson(trade.Got));
                        log.Parameters.AddWithValue("$before", trade.CreditBefore);
                        log.Parameters.AddWithValue("$after", trade.CreditAfter);
                        // GrantId may be empty here; an empty grant_id is what marks a trade for
                        // UngrantedShopTrades and SetShopTradeGrant.
                        log.Parameters.AddWithValue("$grant", Clip(trade.GrantId, 36));
                        log.Parameters.AddWithValue("$at", trade.AtMs);
                        log.Parameters.AddWithValue("$day", trade.GameDay);
                        // Negative values are stored as 0, so the SoldValue and MerchantPaid sums
                        // only grow with each sale.
                        log.Parameters.AddWithValue("$vu", Math.Max(0L, trade.ValueVu));
                        log.ExecuteNonQuery();
                    }
                    // Activity lines join the same transaction, so they exist only if the trade
                    // commits.
                    foreach (var line in commit.Activity) InsertActivity(line, tx);
                    // Commit runs only after every step succeeded; Applied is returned only on
                    // this path.
                    tx.Commit();
                    return ShopCommitOutcome.Applied;
                }
            }
        }

        /// <summary>
        /// Record the grant of a trade that was already landed. Only ever fills a row that
        /// holds no grant yet.
        /// </summary>
        public void SetShopTradeGrant(string tradeId, string grantId)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (var cmd = _connection.CreateCommand())
                {
                    // The grant_id = '' condition writes each grant once: a second call, or an
                    // unknown trade id, changes no row, and nothing is reported back.
                    cmd.CommandText = "UPDATE shop_trade SET grant_id = $grant WHERE trade_id = $id AND grant_id = '';";
                    cmd.Parameters.AddWithValue("$grant", Clip(grantId ?? string.Empty, 36));
                    cmd.Parameters.AddWithValue("$id", tradeId ?? string.Empty);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Trades that hold no grant yet, oldest first, at most <paramref name="limit"/>
        /// (kept between 1 and <see cref="MaxVarValue"/>).
        /// </summary>
        public IReadOnlyList<ShopTradeRecord> UngrantedShopTrades(int limit)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                using (var cmd = _connection.CreateCommand())
                {
                    // game_day and value_vu are not selected, so the returned records do not carry
                    // them.
                    cmd.CommandText =
                        "SELECT trade_id, platform_id, shop_id, npc_id, kind, ref_id, qty, paid, got, credit_before, credit_after, grant_id, at_ms "
                        + "FROM shop_trade WHERE grant_id = '' ORDER BY at_ms, trade_id LIMIT $limit;";
                    // The limit is clamped before binding. For example, 0 or a negative limit
                    // becomes 1, and anything above MaxVarValue becomes MaxVarValue.
                    cmd.Parameters.AddWithValue("$limit", Math.Max(1, Math.Min(MaxVarValue, limit)));
                    var found = new List<ShopTradeRecord>();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            found.Add(new ShopTradeRecord
                            {
                                TradeId = reader.GetString(0),
                                PlatformId = reader.GetString(1),
                                ShopId = reader.GetString(2),
                                NpcId = reader.GetString(3),
                                Kind = (ShopTradeKind)checked((int)reader.GetInt64(4)),
                                RefId = reader.GetString(5),
                                Qty = checked((int)reader.GetInt64(6)),
                                Paid = PartsFrom(reader.GetString(7)),
                                Got = PartsFrom(reader.GetString(8)),
                                CreditBefore = reader.GetInt64(9),
                                CreditAfter = reader.GetInt64(10),
                                GrantId = reader.GetString(11),
                                AtMs = reader.GetInt64(12)
                            });
                        }
                    }
                    return found;
                }
            }
        }

        /// <summary>
        /// Takes no lock itself; every caller shown already holds _gate. A null tx runs the read
        /// outside any transaction.
        /// </summary>
        private long CreditOf(string platformId, string shopId, SqliteTransaction tx)
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT vu FROM shop_credit WHERE platform_id = $who AND shop_id = $shop;";
                cmd.Parameters.AddWithValue("$who", platformId);
                cmd.Parameters.AddWithValue("$shop", shopId);
                object value = cmd.ExecuteScalar();
                // No row, a NULL, or a non-integer value all read as 0, so callers cannot tell "no
                // credit row" from a stored 0.
                return value is long ? (long)value : 0;
            }
        }

        /// <summary>
        /// Writes compact JSON with short keys: k holds the part's kind as an int, i its id, and a
        /// its amount. For example, one part becomes [{"k":1,"i":"x","a":2}].
        /// </summary>
        private static string PartsJson(IReadOnlyList<ShopTradePart> parts)
        {
            return new JArray(parts.Select(p =>
                new JObject { ["k"] = (int)p.Kind, ["i"] = p.Id, ["a"] = p.Amount })).ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
