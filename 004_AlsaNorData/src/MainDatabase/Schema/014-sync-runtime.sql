-- 014 Sync runtime: what the pull side records -- events already applied, each pull/push
-- batch, conflicts it refused, and money events quarantined by the server -- plus the
-- sync_gate triggers that stamp state changes and keep the HLC high-water mark moving forward.

-- One row per server event applied here, so a replay is recognised and skipped.
CREATE TABLE applied_events (
    event_id         TEXT    NOT NULL PRIMARY KEY,
    server_seq       INTEGER NOT NULL DEFAULT 0,
    txn_id           TEXT    NOT NULL DEFAULT '',
    origin_kind      TEXT    NOT NULL DEFAULT '',
    origin_device_id TEXT,
    entity_type      TEXT    NOT NULL DEFAULT '',
    ledger_class     TEXT    NOT NULL DEFAULT '',
    applied_at_utc   INTEGER NOT NULL,
    source           TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX ix_applied_events_server_seq ON applied_events (server_seq);

CREATE TABLE sync_batches (
    id              BLOB    NOT NULL PRIMARY KEY,
    direction       TEXT    NOT NULL CHECK (direction IN ('Push', 'Pull')),
    started_at_utc  INTEGER NOT NULL,
    finished_at_utc INTEGER,
    message_count   INTEGER NOT NULL DEFAULT 0,
    accepted_count  INTEGER NOT NULL DEFAULT 0,
    rejected_count  INTEGER NOT NULL DEFAULT 0,
    bytes_sent      INTEGER NOT NULL DEFAULT 0,
    http_status     INTEGER,
    result          TEXT    NOT NULL DEFAULT '',
    error_text      TEXT    NOT NULL DEFAULT '',
    duration_ms     INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX ix_sync_batches_started ON sync_batches (started_at_utc);

CREATE TABLE sync_conflicts (
    id                    BLOB    NOT NULL PRIMARY KEY,
    detected_at_utc       INTEGER NOT NULL,
    entity_type           TEXT    NOT NULL,
    entity_id             BLOB,
    outbox_sequence       INTEGER,
    conflict_type         TEXT    NOT NULL,
    local_payload         TEXT    NOT NULL DEFAULT '',
    server_payload        TEXT    NOT NULL DEFAULT '',
    local_updated_at_utc  INTEGER,
    server_updated_at_utc INTEGER,
    server_message        TEXT    NOT NULL DEFAULT '',
    is_reviewed           INTEGER NOT NULL DEFAULT 0 CHECK (is_reviewed IN (0, 1)),
    reviewed_at_utc       INTEGER,
    reviewed_by_user_id   BLOB,
    created_at_utc        INTEGER NOT NULL
);
CREATE INDEX ix_sync_conflicts_open ON sync_conflicts (is_reviewed, detected_at_utc);

-- Money events the server refused, kept byte for byte with their hash.
CREATE TABLE sync_quarantine (
    id                  BLOB    NOT NULL PRIMARY KEY,
    outbox_sequence     INTEGER NOT NULL DEFAULT 0,
    event_id            TEXT    NOT NULL UNIQUE,
    txn_id              TEXT    NOT NULL DEFAULT '',
    ledger_class        TEXT    NOT NULL DEFAULT '',
    entity_type         TEXT    NOT NULL DEFAULT '',
    server_error_code   TEXT    NOT NULL DEFAULT '',
    server_error_detail TEXT    NOT NULL DEFAULT '',
    original_payload    TEXT    NOT NULL,
    original_sha256     TEXT    NOT NULL,
    original_size_bytes INTEGER NOT NULL DEFAULT 0,
    money_impact_minor  INTEGER NOT NULL DEFAULT 0,
    quarantined_at_utc  INTEGER NOT NULL,
    resolution          TEXT    NOT NULL DEFAULT 'Pending',
    resolved_at_utc     INTEGER,
    resolved_by_user_id BLOB
);

-- When the gate last became normal and when it last became hard_lock, stamped here so the
-- statement that changes gate_state need not carry them.
ALTER TABLE sync_gate ADD COLUMN normal_since_utc INTEGER;
ALTER TABLE sync_gate ADD COLUMN hard_locked_since_utc INTEGER;

CREATE TRIGGER trg_sync_gate_normal_since
AFTER UPDATE OF gate_state ON sync_gate
WHEN NEW.gate_state = 'normal' AND OLD.gate_state IS NOT 'normal'
BEGIN
    UPDATE sync_gate SET normal_since_utc = NEW.updated_at_utc WHERE id = NEW.id;
END;

CREATE TRIGGER trg_sync_gate_hard_locked_since
AFTER UPDATE OF gate_state ON sync_gate
WHEN NEW.gate_state = 'hard_lock' AND OLD.gate_state IS NOT 'hard_lock'
BEGIN
    UPDATE sync_gate SET hard_locked_since_utc = NEW.updated_at_utc WHERE id = NEW.id;
END;

-- The HLC high-water mark never steps back.
CREATE TRIGGER trg_sync_gate_hlc_forward
BEFORE UPDATE OF hlc_last_ms, hlc_counter ON sync_gate
WHEN NEW.hlc_last_ms < OLD.hlc_last_ms
  OR (NEW.hlc_last_ms = OLD.hlc_last_ms AND NEW.hlc_counter < OLD.hlc_counter)
BEGIN
    SELECT RAISE(ABORT, 'sync_gate: the HLC high-water mark never steps back');
END;
