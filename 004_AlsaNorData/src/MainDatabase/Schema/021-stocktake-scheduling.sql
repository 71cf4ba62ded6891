-- 021 Stocktake scheduling: a count session covers a scope -- the whole store, a category, an
-- item or one shelf location -- so counts can be planned shelf by shelf.

ALTER TABLE stock_count_sessions ADD COLUMN scope_type TEXT NOT NULL DEFAULT 'Full'
    CHECK (scope_type IN ('Full', 'Category', 'Item', 'Location'));
ALTER TABLE stock_count_sessions ADD COLUMN scope_location_code TEXT NOT NULL DEFAULT '';
ALTER TABLE stock_count_sessions ADD COLUMN scope_category_id BLOB;
ALTER TABLE stock_count_sessions ADD COLUMN scope_item_id BLOB;

CREATE INDEX ix_stock_count_sessions_status ON stock_count_sessions (branch_id, status, posted_at_utc);
