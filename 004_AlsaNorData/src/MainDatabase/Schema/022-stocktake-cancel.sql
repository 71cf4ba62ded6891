-- 022 Stocktake cancel: an open count can be cancelled instead of posted; it keeps who
-- cancelled it, when and why.

ALTER TABLE stock_count_sessions ADD COLUMN cancelled_at_utc INTEGER;
ALTER TABLE stock_count_sessions ADD COLUMN cancelled_by_user_id BLOB;
ALTER TABLE stock_count_sessions ADD COLUMN cancel_reason TEXT NOT NULL DEFAULT '';
