-- 038 Prescription shorthand: a branch's own abbreviations for what doctors write, each
-- expanding to text and optionally an item and quantity, counted as they are used.

CREATE TABLE prescription_shorthand (
    id               BLOB    NOT NULL PRIMARY KEY,
    branch_id        BLOB    NOT NULL REFERENCES branches (id),
    code             TEXT    NOT NULL CHECK (TRIM(code) <> ''),
    expansion_ar     TEXT    NOT NULL DEFAULT '',
    item_id          BLOB    REFERENCES items (id),
    qty_base         INTEGER CHECK (qty_base IS NULL OR qty_base > 0),
    notes            TEXT    NOT NULL DEFAULT '',
    use_count        INTEGER NOT NULL DEFAULT 0 CHECK (use_count >= 0),
    last_used_at_utc INTEGER,
    is_deleted       INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    deleted_at_utc   INTEGER,
    row_version      INTEGER NOT NULL DEFAULT 0,
    created_at_utc   INTEGER NOT NULL,
    updated_at_utc   INTEGER NOT NULL
);
CREATE UNIQUE INDEX ux_prescription_shorthand_code ON prescription_shorthand (branch_id, code) WHERE is_deleted = 0;
