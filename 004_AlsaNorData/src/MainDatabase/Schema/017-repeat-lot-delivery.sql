-- 017 Repeat lot delivery: the same lot (batch number and expiry) may be delivered again, on
-- another purchase invoice, and then has its own batch row. The one-row-per-lot index gives
-- way to a plain lookup index.

DROP INDEX ux_batches_lot;
CREATE INDEX ix_batches_lot ON item_batches (branch_id, item_id, batch_no, expiry_date);
