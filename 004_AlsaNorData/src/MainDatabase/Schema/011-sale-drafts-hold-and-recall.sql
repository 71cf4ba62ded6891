-- 011 Sale drafts, hold and recall: the basket being rung up, saved as it changes so a till
-- can hold a sale and recall it later, or pick it up again after a restart. Local to this
-- device; a draft becomes a sale only when committed, and is then deleted.

CREATE TABLE sale_drafts (
    id             BLOB    NOT NULL PRIMARY KEY,
    app_user_id    BLOB    NOT NULL REFERENCES app_users (id),
    customer_id    BLOB,
    -- SaleDraftState: Draft (the one being rung up) or Held (parked for recall).
    state          TEXT    NOT NULL DEFAULT 'Draft' CHECK (state IN ('Draft', 'Held')),
    label          TEXT    NOT NULL DEFAULT '',
    -- The whole basket as JSON, rewritten on each save.
    payload_json   TEXT    NOT NULL DEFAULT '',
    line_count     INTEGER NOT NULL DEFAULT 0 CHECK (line_count >= 0),
    created_at_utc INTEGER NOT NULL,
    updated_at_utc INTEGER NOT NULL
);
CREATE INDEX ix_sale_drafts_user_state ON sale_drafts (app_user_id, state, updated_at_utc);
CREATE INDEX ix_sale_drafts_state ON sale_drafts (state, updated_at_utc);
