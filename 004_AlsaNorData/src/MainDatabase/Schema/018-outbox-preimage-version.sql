-- 018 Outbox preimage version: which hash preimage shape an outbox row's row_hash was
-- computed over, so the chain verifier rebuilds each row's preimage the way it was written.
-- Rows already written are shape 1.

ALTER TABLE outbox_messages ADD COLUMN row_hash_ver INTEGER NOT NULL DEFAULT 1 CHECK (row_hash_ver >= 1);
