-- 005 Sync and audit: the outbox of local changes with its per-device hash chain, the
-- single sync gate row, the pull cursors, the audit log, alerts and integrity checks.

-- One row per change this device ships. device_seq and prev_hash/row_hash chain the rows of
-- one chain_device_id; sequence is the local insertion order.
CREATE TABLE outbox_messages (
    sequence        INTEGER PRIMARY KEY AUTOINCREMENT,
    message_id      BLOB    NOT NULL UNIQUE,
    txn_id          TEXT    NOT NULL,
    chain_device_id BLOB    NOT NULL,
    db_instance_id  BLOB    NOT NULL,
    device_seq      INTEGER NOT NULL CHECK (device_seq >= 1),
    idempotency_key TEXT    NOT NULL,
    hlc             TEXT    NOT NULL,
    occurred_at_utc INTEGER NOT NULL,
    entity_type     TEXT    NOT NULL,
    entity_id       BLOB    NOT NULL,
    operation       TEXT    NOT NULL,
    ledger_class    TEXT    NOT NULL DEFAULT 'master',
    schema_version  INTEGER NOT NULL DEFAULT 1,
    payload         TEXT    NOT NULL,
    depends_on      TEXT    NOT NULL DEFAULT '[]',
    part_no         INTEGER NOT NULL DEFAULT 1,
    part_count      INTEGER NOT NULL DEFAULT 1,
    batch_id        BLOB,
    prev_hash       TEXT    NOT NULL DEFAULT '',
    row_hash        TEXT    NOT NULL,
    status          TEXT    NOT NULL DEFAULT 'Pending',
    attempt_count   INTEGER NOT NULL DEFAULT 0,
    last_error      TEXT    NOT NULL DEFAULT '',
    created_at_utc  INTEGER NOT NULL DEFAULT 0,
    updated_at_utc  INTEGER NOT NULL DEFAULT 0,
    CHECK (part_no >= 1 AND part_no <= part_count),
    UNIQUE (chain_device_id, device_seq)
);
CREATE INDEX ix_outbox_status ON outbox_messages (status, sequence);
CREATE INDEX ix_outbox_entity ON outbox_messages (entity_id);
CREATE INDEX ix_outbox_txn ON outbox_messages (txn_id);

-- The single row (id = 1) holding the sync state machine, the outbox chain head, the HLC
-- high-water mark and the restore/recovery flags.
CREATE TABLE sync_gate (
    id                             INTEGER NOT NULL PRIMARY KEY CHECK (id = 1),
    gate_state                     TEXT    NOT NULL DEFAULT 'normal'
        CHECK (gate_state IN ('normal', 'awaiting_activation', 'awaiting_baseline',
                              'awaiting_recovery_pull', 'sync_revoked', 'hard_lock',
                              'tenant_suspended', 'halted_integrity', 'halted_security',
                              'sync_unauthenticated')),
    local_writes_blocked           INTEGER NOT NULL DEFAULT 0 CHECK (local_writes_blocked IN (0, 1)),
    block_reason                   TEXT    NOT NULL DEFAULT '',
    recovery_pull_required         INTEGER NOT NULL DEFAULT 0 CHECK (recovery_pull_required IN (0, 1)),
    recovery_pull_completed_at_utc INTEGER,
    emergency_bypass_at_utc        INTEGER,
    emergency_bypass_by_user_id    BLOB,
    restore_in_progress            INTEGER NOT NULL DEFAULT 0 CHECK (restore_in_progress IN (0, 1)),
    restore_session_id             TEXT    NOT NULL DEFAULT '',
    restore_chunk_done             INTEGER NOT NULL DEFAULT 0,
    restore_chunk_total            INTEGER NOT NULL DEFAULT 0,
    -- Monotonic: only ever raised with MAX().
    safe_seq_seen                  INTEGER NOT NULL DEFAULT 0,
    last_known_server_seq          INTEGER NOT NULL DEFAULT 0,
    hlc_last_ms                    INTEGER NOT NULL DEFAULT 0,
    hlc_counter                    INTEGER NOT NULL DEFAULT 0,
    chain_device_id                BLOB    NOT NULL,
    db_instance_id                 BLOB    NOT NULL,
    last_device_seq                INTEGER NOT NULL DEFAULT 0,
    last_row_hash                  TEXT    NOT NULL DEFAULT '',
    ledger_state                   TEXT    NOT NULL DEFAULT 'reliable',
    updated_at_utc                 INTEGER NOT NULL,
    -- hard_lock must say why.
    CHECK (gate_state <> 'hard_lock' OR TRIM(block_reason) <> '')
);

-- The pull cursor per stream.
CREATE TABLE sync_state (
    id                          INTEGER PRIMARY KEY,
    stream_name                 TEXT    NOT NULL,
    last_pull_cursor            TEXT    NOT NULL DEFAULT '',
    last_pulled_server_seq      INTEGER NOT NULL DEFAULT 0,
    last_pulled_at_utc          INTEGER,
    last_successful_sync_at_utc INTEGER,
    last_error                  TEXT    NOT NULL DEFAULT '',
    updated_at_utc              INTEGER NOT NULL
);
CREATE INDEX ix_sync_state_stream ON sync_state (stream_name);

-- The audit trail. action carries no CHECK: AuditLogWriter holds the vocabulary.
CREATE TABLE audit_log (
    id              BLOB    NOT NULL PRIMARY KEY,
    occurred_at_utc INTEGER NOT NULL,
    business_date   TEXT    NOT NULL,
    app_user_id     BLOB,
    device_id       BLOB,
    action          TEXT    NOT NULL,
    severity        TEXT    NOT NULL DEFAULT 'Info',
    entity_type     TEXT    NOT NULL DEFAULT '',
    entity_id       BLOB,
    before_json     TEXT,
    after_json      TEXT,
    amount_impact   INTEGER,
    client_ip       TEXT    NOT NULL DEFAULT '',
    note            TEXT,
    created_at_utc  INTEGER NOT NULL
);
CREATE INDEX ix_audit_log_occurred ON audit_log (occurred_at_utc);
CREATE INDEX ix_audit_log_business_date ON audit_log (business_date);
CREATE INDEX ix_audit_log_user ON audit_log (app_user_id);

CREATE TABLE alerts (
    id               BLOB    NOT NULL PRIMARY KEY,
    branch_id        BLOB    REFERENCES branches (id),
    alert_type       TEXT    NOT NULL,
    severity         TEXT    NOT NULL DEFAULT 'Info',
    entity_type      TEXT    NOT NULL DEFAULT '',
    entity_id        BLOB,
    title_ar         TEXT    NOT NULL DEFAULT '',
    body_ar          TEXT    NOT NULL DEFAULT '',
    created_at_utc   INTEGER NOT NULL,
    dismissed_at_utc     INTEGER,
    dismissed_by_user_id BLOB
);
-- One open alert per (type, entity): INSERT OR IGNORE relies on it.
CREATE UNIQUE INDEX ux_alerts_open ON alerts (alert_type, entity_id) WHERE dismissed_at_utc IS NULL;

CREATE TABLE integrity_checks (
    id                  BLOB    NOT NULL PRIMARY KEY,
    check_type          TEXT    NOT NULL,
    trigger_reason      TEXT    NOT NULL,
    started_at_utc      INTEGER NOT NULL,
    finished_at_utc     INTEGER,
    rows_checked        INTEGER NOT NULL DEFAULT 0,
    discrepancies_found INTEGER NOT NULL DEFAULT 0,
    discrepancy_detail  TEXT    NOT NULL DEFAULT '',
    auto_corrected      INTEGER NOT NULL DEFAULT 0,
    result              TEXT    NOT NULL,
    duration_ms         INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX ix_integrity_checks_type ON integrity_checks (check_type, trigger_reason, started_at_utc);
