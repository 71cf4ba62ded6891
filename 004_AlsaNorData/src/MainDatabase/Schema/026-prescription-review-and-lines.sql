-- 026 Prescription review and lines: a prescription's written lines, matched to items and
-- checked off one by one, and the pharmacist review that prices it (Draft -> Reviewed ->
-- Collected).

ALTER TABLE prescriptions ADD COLUMN reviewed_by_user_id BLOB REFERENCES app_users (id);
ALTER TABLE prescriptions ADD COLUMN reviewed_at_utc INTEGER;
ALTER TABLE prescriptions ADD COLUMN total_amount INTEGER NOT NULL DEFAULT 0;

CREATE TABLE prescription_lines (
    id                 BLOB    NOT NULL PRIMARY KEY,
    prescription_id    BLOB    NOT NULL REFERENCES prescriptions (id),
    line_no            INTEGER NOT NULL CHECK (line_no >= 1),
    written_text       TEXT    NOT NULL DEFAULT '',
    item_id            BLOB    REFERENCES items (id),
    qty_base           INTEGER NOT NULL DEFAULT 0 CHECK (qty_base >= 0),
    unit_price         INTEGER NOT NULL DEFAULT 0 CHECK (unit_price >= 0),
    line_total         INTEGER NOT NULL DEFAULT 0,
    is_checked         INTEGER NOT NULL DEFAULT 0 CHECK (is_checked IN (0, 1)),
    checked_at_utc     INTEGER,
    checked_by_user_id BLOB    REFERENCES app_users (id),
    created_at_utc     INTEGER NOT NULL,
    UNIQUE (prescription_id, line_no)
);
CREATE INDEX ix_prescription_lines_item ON prescription_lines (item_id);
