-- The first schema of alive.db: every table SqliteAliveStore reads and writes.
--
-- Open runs this whole text as one command inside one transaction and records the version in
-- schema_migrations itself, so this file holds no BEGIN/COMMIT, no PRAGMA and no version row.
-- Times are Unix milliseconds unless named otherwise; text read back with GetString is NOT NULL.

-- ----- Players ----------------------------------------------------------------------------

CREATE TABLE player (
    player_id      INTEGER PRIMARY KEY,
    platform_id    TEXT    NOT NULL UNIQUE,
    character_name TEXT    NOT NULL DEFAULT '',
    first_seen_ms  INTEGER NOT NULL,
    last_seen_ms   INTEGER NOT NULL,
    session_count  INTEGER NOT NULL DEFAULT 0
);

-- Every character name a player has been seen under.
CREATE TABLE player_character (
    player_id      INTEGER NOT NULL,
    character_name TEXT    NOT NULL,
    first_seen_ms  INTEGER NOT NULL,
    last_seen_ms   INTEGER NOT NULL,
    PRIMARY KEY (player_id, character_name)
);

-- ----- Pending operations and quest denials -----------------------------------------------

CREATE TABLE pending_op (
    op_id        TEXT    PRIMARY KEY,
    action       TEXT    NOT NULL,
    requester    TEXT    NOT NULL,
    subject_kind TEXT    NOT NULL,
    subject_id   TEXT    NOT NULL,
    payload_json TEXT    NOT NULL,
    reason       TEXT    NOT NULL,
    state        TEXT    NOT NULL,
    approver     TEXT    NOT NULL DEFAULT '',
    decide_note  TEXT    NOT NULL DEFAULT '',
    created_ms   INTEGER NOT NULL,
    expires_ms   INTEGER NOT NULL,
    decided_ms   INTEGER
);
CREATE INDEX pending_op_state ON pending_op (state, expires_ms);

CREATE TABLE quest_denial (
    player_id  INTEGER NOT NULL,
    quest_id   TEXT    NOT NULL,
    until_ms   INTEGER,
    reason     TEXT    NOT NULL,
    actor      TEXT    NOT NULL,
    created_ms INTEGER NOT NULL,
    PRIMARY KEY (player_id, quest_id)
);

-- ----- Quests -----------------------------------------------------------------------------

-- Ids are given by the store: one past the highest ever handed out (see quest_instance_seq).
CREATE TABLE quest_instance (
    instance_id       INTEGER PRIMARY KEY,
    player_id         INTEGER NOT NULL,
    quest_id          TEXT    NOT NULL,
    state             TEXT    NOT NULL,
    attempt           INTEGER NOT NULL,
    def_version       INTEGER NOT NULL,
    migration_policy  TEXT    NOT NULL,
    snapshot          TEXT,
    offered_ms        INTEGER,
    accepted_ms       INTEGER,
    deadline_ms       INTEGER,
    completed_ms      INTEGER,
    last_progress_ms  INTEGER,
    cooldown_until_ms INTEGER,
    tracked           INTEGER NOT NULL DEFAULT 1,
    reward_group_id   TEXT    NOT NULL DEFAULT '',
    stale_reason      TEXT    NOT NULL DEFAULT '',
    clock             TEXT    NOT NULL DEFAULT '',
    clock_left_ms     INTEGER,
    clock_world_s     INTEGER,
    clock_budget_ms   INTEGER NOT NULL DEFAULT 0,
    on_deadline       TEXT    NOT NULL DEFAULT '',
    grace_ms          INTEGER NOT NULL DEFAULT 0,
    hold              TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX quest_instance_player ON quest_instance (player_id, quest_id);
CREATE INDEX quest_instance_state ON quest_instance (state);

-- One row (one = 1): the highest instance id handed out, so wiped ids are never reused.
CREATE TABLE quest_instance_seq (
    one  INTEGER PRIMARY KEY,
    last INTEGER NOT NULL
);

-- Marks an instance while WipeQuest removes its rows.
CREATE TABLE quest_wipe (
    instance_id INTEGER PRIMARY KEY
);

CREATE TABLE quest_objective_progress (
    instance_id  INTEGER NOT NULL,
    objective_id TEXT    NOT NULL,
    current      INTEGER NOT NULL DEFAULT 0,
    required     INTEGER NOT NULL,
    completed_ms INTEGER,
    optional     INTEGER NOT NULL DEFAULT 0,
    order_index  INTEGER NOT NULL DEFAULT 0,
    revealed     INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (instance_id, objective_id)
);

CREATE TABLE quest_instance_event (
    event_id    INTEGER PRIMARY KEY,
    instance_id INTEGER NOT NULL,
    kind        TEXT    NOT NULL,
    detail      TEXT    NOT NULL DEFAULT '',
    actor       TEXT    NOT NULL DEFAULT '',
    correlation TEXT    NOT NULL DEFAULT '',
    created_ms  INTEGER NOT NULL
);
CREATE INDEX quest_instance_event_instance ON quest_instance_event (instance_id, event_id);

CREATE TABLE objective_effect_fired (
    platform_id  TEXT    NOT NULL,
    quest_id     TEXT    NOT NULL,
    objective_id TEXT    NOT NULL,
    fired_ms     INTEGER NOT NULL,
    PRIMARY KEY (platform_id, quest_id, objective_id)
);

CREATE TABLE reward_choice (
    instance_id INTEGER PRIMARY KEY,
    platform_id TEXT    NOT NULL,
    choice      INTEGER NOT NULL,
    at_ms       INTEGER NOT NULL
);

-- One row per reward group: its presence means the group's state change was applied.
CREATE TABLE reward_state (
    group_id    TEXT    PRIMARY KEY,
    platform_id TEXT    NOT NULL,
    rolls       TEXT    NOT NULL DEFAULT '',
    applied_ms  INTEGER NOT NULL
);

-- ----- Player state -----------------------------------------------------------------------

CREATE TABLE player_flag (
    platform_id TEXT    NOT NULL,
    flag_id     TEXT    NOT NULL,
    set_ms      INTEGER NOT NULL,
    PRIMARY KEY (platform_id, flag_id)
);
CREATE INDEX player_flag_flag ON player_flag (flag_id);

CREATE TABLE player_counter (
    platform_id TEXT    NOT NULL,
    counter_id  TEXT    NOT NULL,
    value       INTEGER NOT NULL,
    PRIMARY KEY (platform_id, counter_id)
);
CREATE INDEX player_counter_counter ON player_counter (counter_id);

CREATE TABLE player_relationship (
    platform_id TEXT    NOT NULL,
    npc_id      TEXT    NOT NULL,
    value       INTEGER NOT NULL,
    changed_ms  INTEGER NOT NULL,
    PRIMARY KEY (platform_id, npc_id)
);
CREATE INDEX player_relationship_npc ON player_relationship (npc_id);

CREATE TABLE player_unlock (
    platform_id TEXT    NOT NULL,
    kind        INTEGER NOT NULL,
    ref         TEXT    NOT NULL,
    at_ms       INTEGER NOT NULL,
    PRIMARY KEY (platform_id, kind, ref)
);

CREATE TABLE player_var (
    platform_id TEXT    NOT NULL,
    var_id      TEXT    NOT NULL,
    value       TEXT    NOT NULL,
    set_ms      INTEGER NOT NULL,
    PRIMARY KEY (platform_id, var_id)
);
CREATE INDEX player_var_var ON player_var (var_id);

CREATE TABLE server_var (
    var_id TEXT    PRIMARY KEY,
    value  TEXT    NOT NULL,
    set_ms INTEGER NOT NULL
);

CREATE TABLE server_switch (
    switch_id  TEXT    PRIMARY KEY,
    is_on      INTEGER NOT NULL,
    changed_ms INTEGER NOT NULL,
    changed_by TEXT    NOT NULL DEFAULT ''
);

-- ----- Money: ledger, wallets, grants, shops ----------------------------------------------

-- The journal; wallet is its cache.
CREATE TABLE ledger (
    txn_id        INTEGER PRIMARY KEY,
    group_id      TEXT    NOT NULL,
    player_id     INTEGER NOT NULL,
    currency_id   TEXT    NOT NULL,
    delta         INTEGER NOT NULL,
    balance_after INTEGER NOT NULL,
    reason        TEXT    NOT NULL,
    source_kind   TEXT    NOT NULL,
    source_id     TEXT    NOT NULL DEFAULT '',
    source_sub    TEXT    NOT NULL DEFAULT '',
    actor         TEXT    NOT NULL DEFAULT '',
    note          TEXT    NOT NULL DEFAULT '',
    correlation   TEXT    NOT NULL DEFAULT '',
    created_ms    INTEGER NOT NULL
);
CREATE INDEX ledger_group ON ledger (group_id);
CREATE INDEX ledger_wallet ON ledger (player_id, currency_id);
CREATE INDEX ledger_created ON ledger (created_ms);

CREATE TABLE wallet (
    player_id    INTEGER NOT NULL,
    currency_id  TEXT    NOT NULL,
    balance      INTEGER NOT NULL,
    lifetime_in  INTEGER NOT NULL DEFAULT 0,
    lifetime_out INTEGER NOT NULL DEFAULT 0,
    last_txn_id  INTEGER NOT NULL,
    updated_ms   INTEGER NOT NULL,
    PRIMARY KEY (player_id, currency_id)
);
CREATE INDEX wallet_currency ON wallet (currency_id);

-- One grant per source: a second grant for the same source is not stored.
CREATE TABLE grant_item (
    grant_id    TEXT    PRIMARY KEY,
    platform_id TEXT    NOT NULL,
    reason      INTEGER NOT NULL,
    source_kind TEXT    NOT NULL,
    source_id   TEXT    NOT NULL,
    label       TEXT    NOT NULL DEFAULT '',
    items       TEXT    NOT NULL,
    state       INTEGER NOT NULL,
    attempts    INTEGER NOT NULL DEFAULT 0,
    created_ms  INTEGER NOT NULL,
    updated_ms  INTEGER NOT NULL,
    expires_ms  INTEGER NOT NULL,
    detail      TEXT    NOT NULL DEFAULT '',
    UNIQUE (source_kind, source_id)
);
CREATE INDEX grant_item_state ON grant_item (state, platform_id);

CREATE TABLE shop_stock (
    shop_id      TEXT    NOT NULL,
    entry_id     TEXT    NOT NULL,
    qty          INTEGER NOT NULL,
    restocked_ms INTEGER NOT NULL,
    PRIMARY KEY (shop_id, entry_id)
);

CREATE TABLE shop_credit (
    platform_id TEXT    NOT NULL,
    shop_id     TEXT    NOT NULL,
    vu          INTEGER NOT NULL,
    updated_ms  INTEGER NOT NULL,
    PRIMARY KEY (platform_id, shop_id)
);

CREATE TABLE shop_trade (
    trade_id      TEXT    PRIMARY KEY,
    platform_id   TEXT    NOT NULL,
    shop_id       TEXT    NOT NULL,
    npc_id        TEXT    NOT NULL DEFAULT '',
    kind          INTEGER NOT NULL,
    ref_id        TEXT    NOT NULL,
    qty           INTEGER NOT NULL,
    paid          TEXT    NOT NULL,
    got           TEXT    NOT NULL,
    credit_before INTEGER NOT NULL,
    credit_after  INTEGER NOT NULL,
    grant_id      TEXT    NOT NULL DEFAULT '',
    at_ms         INTEGER NOT NULL,
    game_day      INTEGER NOT NULL DEFAULT 0,
    value_vu      INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX shop_trade_player ON shop_trade (platform_id, kind, ref_id);
CREATE INDEX shop_trade_shop ON shop_trade (shop_id, kind);
CREATE INDEX shop_trade_grant ON shop_trade (grant_id, at_ms);

-- ----- Job boards -------------------------------------------------------------------------

CREATE TABLE job_posting (
    placed_id INTEGER NOT NULL,
    number    INTEGER NOT NULL,
    due       INTEGER NOT NULL,
    posted_ms INTEGER NOT NULL,
    notices   TEXT    NOT NULL DEFAULT '[]',
    rolls     TEXT    NOT NULL DEFAULT '{}',
    PRIMARY KEY (placed_id, number)
);

-- The board a quest instance was taken from.
CREATE TABLE job_take (
    instance_id    INTEGER PRIMARY KEY,
    board          TEXT    NOT NULL,
    placed_id      INTEGER NOT NULL,
    posting        INTEGER NOT NULL,
    board_npc      TEXT    NOT NULL DEFAULT '',
    hand_in        TEXT    NOT NULL DEFAULT '',
    handed_morning INTEGER,
    rolled         TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX job_take_board ON job_take (placed_id, posting);

CREATE TABLE job_travel (
    instance_id INTEGER PRIMARY KEY,
    counted_m   REAL    NOT NULL DEFAULT 0,
    done_ms     INTEGER
);

CREATE TABLE job_done (
    platform_id TEXT    NOT NULL,
    board_key   TEXT    NOT NULL,
    count       INTEGER NOT NULL,
    last_ms     INTEGER NOT NULL,
    PRIMARY KEY (platform_id, board_key)
);

-- ----- NPCs, spawners and creatures -------------------------------------------------------

CREATE TABLE npc_placement (
    placement_id INTEGER PRIMARY KEY AUTOINCREMENT,
    npc_id       TEXT    NOT NULL,
    label        TEXT    NOT NULL DEFAULT '',
    x            REAL    NOT NULL,
    y            REAL    NOT NULL,
    z            REAL    NOT NULL,
    rot_y        REAL    NOT NULL DEFAULT 0,
    zdo_id       TEXT    NOT NULL DEFAULT '',
    enabled      INTEGER NOT NULL DEFAULT 1,
    placed_by    TEXT    NOT NULL DEFAULT '',
    placed_ms    INTEGER NOT NULL,
    updated_ms   INTEGER NOT NULL
);

CREATE TABLE spawner_placement (
    placement_id  INTEGER PRIMARY KEY AUTOINCREMENT,
    spawner_id    TEXT    NOT NULL,
    label         TEXT    NOT NULL DEFAULT '',
    x             REAL    NOT NULL,
    y             REAL    NOT NULL,
    z             REAL    NOT NULL,
    rot_y         REAL    NOT NULL DEFAULT 0,
    zdo_id        TEXT    NOT NULL DEFAULT '',
    enabled       INTEGER NOT NULL DEFAULT 1,
    placed_by     TEXT    NOT NULL DEFAULT '',
    placed_ms     INTEGER NOT NULL,
    updated_ms    INTEGER NOT NULL,
    last_spawn_ms INTEGER NOT NULL DEFAULT 0,
    spot_key      TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX spawner_placement_spawner ON spawner_placement (spawner_id);

-- Creatures ALIVE spawned, alive or ended ('dead', 'removed', 'gone').
CREATE TABLE alive_creature (
    uid               TEXT    PRIMARY KEY,
    creature_id       TEXT    NOT NULL,
    spawn_kind        TEXT    NOT NULL,
    placement_id      INTEGER NOT NULL DEFAULT 0,
    quest_id          TEXT    NOT NULL DEFAULT '',
    owner_platform_id TEXT    NOT NULL DEFAULT '',
    state             TEXT    NOT NULL,
    spawned_ms        INTEGER NOT NULL,
    last_near_ms      INTEGER NOT NULL,
    expires_ms        INTEGER NOT NULL,
    x                 REAL    NOT NULL,
    y                 REAL    NOT NULL,
    z                 REAL    NOT NULL,
    step              TEXT    NOT NULL DEFAULT '',
    ended_ms          INTEGER
);
CREATE INDEX alive_creature_state ON alive_creature (state, spawned_ms);

-- ----- The world's things -----------------------------------------------------------------

CREATE TABLE world_place (
    place_id   INTEGER PRIMARY KEY AUTOINCREMENT,
    place_key  TEXT    NOT NULL UNIQUE,
    body       TEXT    NOT NULL,
    updated_by TEXT    NOT NULL DEFAULT '',
    updated_ms INTEGER NOT NULL
);

CREATE TABLE place_seen (
    place_id    INTEGER NOT NULL,
    platform_id TEXT    NOT NULL,
    seen_ms     INTEGER NOT NULL,
    PRIMARY KEY (place_id, platform_id)
);

CREATE TABLE world_lock (
    lock_id    INTEGER PRIMARY KEY AUTOINCREMENT,
    object_uid TEXT    NOT NULL UNIQUE,
    body       TEXT    NOT NULL,
    updated_by TEXT    NOT NULL DEFAULT '',
    updated_ms INTEGER NOT NULL
);

CREATE TABLE lock_opened (
    lock_id     INTEGER NOT NULL,
    platform_id TEXT    NOT NULL,
    opened_ms   INTEGER NOT NULL,
    PRIMARY KEY (lock_id, platform_id)
);

CREATE TABLE world_object (
    object_id  INTEGER PRIMARY KEY AUTOINCREMENT,
    object_uid TEXT    NOT NULL UNIQUE,
    body       TEXT    NOT NULL,
    updated_by TEXT    NOT NULL DEFAULT '',
    updated_ms INTEGER NOT NULL
);

CREATE TABLE world_spot (
    spot_id    INTEGER PRIMARY KEY AUTOINCREMENT,
    spot_key   TEXT    NOT NULL UNIQUE,
    body       TEXT    NOT NULL,
    updated_by TEXT    NOT NULL DEFAULT '',
    updated_ms INTEGER NOT NULL
);

-- ----- Logs -------------------------------------------------------------------------------

-- Hash-chained: ids run 1, 2, 3 and are given by the store.
CREATE TABLE alive_audit (
    audit_id       INTEGER PRIMARY KEY,
    at_utc         TEXT    NOT NULL,
    actor          TEXT    NOT NULL,
    actor_tier     TEXT    NOT NULL,
    action         TEXT    NOT NULL,
    permission     TEXT    NOT NULL,
    granted        INTEGER NOT NULL,
    subject_kind   TEXT    NOT NULL,
    subject_id     TEXT    NOT NULL,
    before_json    TEXT    NOT NULL,
    after_json     TEXT    NOT NULL,
    reason         TEXT    NOT NULL,
    correlation_id TEXT    NOT NULL,
    prev_hash      BLOB    NOT NULL,
    row_hash       BLOB    NOT NULL
);

CREATE TABLE activity_log (
    activity_id INTEGER PRIMARY KEY,
    day_key     INTEGER NOT NULL,
    ts_ms       INTEGER NOT NULL,
    player_id   INTEGER,
    platform_id TEXT    NOT NULL DEFAULT '',
    category    TEXT    NOT NULL,
    event       TEXT    NOT NULL,
    subject_id  TEXT    NOT NULL DEFAULT '',
    subject_sub TEXT    NOT NULL DEFAULT '',
    detail      TEXT    NOT NULL DEFAULT '',
    outcome     INTEGER NOT NULL DEFAULT 0,
    pos_x       INTEGER,
    pos_z       INTEGER,
    correlation TEXT    NOT NULL DEFAULT '',
    severity    INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX activity_log_ts ON activity_log (ts_ms);
CREATE INDEX activity_log_player ON activity_log (platform_id, activity_id);

CREATE TABLE content_load (
    load_id      INTEGER PRIMARY KEY,
    at_utc       TEXT    NOT NULL,
    packs        TEXT    NOT NULL,
    failed_packs TEXT    NOT NULL,
    published    INTEGER NOT NULL,
    quarantined  INTEGER NOT NULL,
    errors       INTEGER NOT NULL,
    warnings     INTEGER NOT NULL,
    content_hash TEXT    NOT NULL
);

-- ----- Web editor -------------------------------------------------------------------------

CREATE TABLE editor_folder (
    folder  TEXT    PRIMARY KEY,
    made_ms INTEGER NOT NULL,
    made_by TEXT    NOT NULL DEFAULT ''
);
