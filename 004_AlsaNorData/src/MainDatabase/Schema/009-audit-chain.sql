-- 009 Audit chain: audit_log rows are hash-chained in chain_seq order. audit_chain row 1
-- holds the head (last sequence and last row hash); rows written before this migration keep
-- chain_seq 0 and stay outside the chain.

ALTER TABLE audit_log ADD COLUMN chain_seq INTEGER NOT NULL DEFAULT 0;
ALTER TABLE audit_log ADD COLUMN prev_hash TEXT NOT NULL DEFAULT '';
ALTER TABLE audit_log ADD COLUMN row_hash TEXT NOT NULL DEFAULT '';

CREATE UNIQUE INDEX ux_audit_chain_seq ON audit_log (chain_seq) WHERE chain_seq > 0;

CREATE TABLE audit_chain (
    id            INTEGER NOT NULL PRIMARY KEY CHECK (id = 1),
    last_seq      INTEGER NOT NULL DEFAULT 0 CHECK (last_seq >= 0),
    last_row_hash TEXT    NOT NULL DEFAULT ''
);

INSERT INTO audit_chain (id, last_seq, last_row_hash) VALUES (1, 0, '');

CREATE TRIGGER trg_audit_chain_no_delete
BEFORE DELETE ON audit_chain
BEGIN
    SELECT RAISE(ABORT, 'audit_chain: row 1 cannot be deleted');
END;
