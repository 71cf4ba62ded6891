-- 033 Price lists: each imported supplier price list and its lines, with the verdict the
-- import reached for each line (price change, new item, unknown...).

CREATE TABLE price_lists (
    id                  BLOB    NOT NULL PRIMARY KEY,
    branch_id           BLOB    NOT NULL REFERENCES branches (id),
    source_label        TEXT    NOT NULL DEFAULT '',
    file_name           TEXT    NOT NULL DEFAULT '',
    imported_by_user_id BLOB    REFERENCES app_users (id),
    imported_at_utc     INTEGER NOT NULL,
    business_date       TEXT    NOT NULL,
    line_count          INTEGER NOT NULL DEFAULT 0,
    price_change_count  INTEGER NOT NULL DEFAULT 0,
    new_item_count      INTEGER NOT NULL DEFAULT 0,
    unknown_count       INTEGER NOT NULL DEFAULT 0,
    created_at_utc      INTEGER NOT NULL
);
CREATE INDEX ix_price_lists_branch ON price_lists (branch_id, imported_at_utc);

CREATE TABLE price_list_lines (
    id              BLOB    NOT NULL PRIMARY KEY,
    price_list_id   BLOB    NOT NULL REFERENCES price_lists (id),
    line_number     INTEGER NOT NULL,
    source_name     TEXT    NOT NULL DEFAULT '',
    source_code     TEXT    NOT NULL DEFAULT '',
    item_id         BLOB    REFERENCES items (id),
    verdict         TEXT    NOT NULL,
    old_price_milli INTEGER,
    new_price_milli INTEGER,
    change_bp       INTEGER,
    was_flagged     INTEGER NOT NULL DEFAULT 0 CHECK (was_flagged IN (0, 1)),
    created_at_utc  INTEGER NOT NULL
);
CREATE INDEX ix_price_list_lines_list ON price_list_lines (price_list_id, line_number);
