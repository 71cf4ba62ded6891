-- 020 Expenses: petty expenses paid from the drawer, each with its PayOut cash movement, in
-- owner-defined categories. A reversal is a new row naming the expense it reverses.

CREATE TABLE expense_categories (
    id                 BLOB    NOT NULL PRIMARY KEY,
    name_ar            TEXT    NOT NULL CHECK (TRIM(name_ar) <> ''),
    sort_order         INTEGER NOT NULL DEFAULT 0,
    is_deleted         INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version        INTEGER NOT NULL DEFAULT 0,
    created_at_utc     INTEGER NOT NULL,
    created_by_user_id BLOB,
    updated_at_utc     INTEGER NOT NULL,
    updated_by_user_id BLOB
);
CREATE UNIQUE INDEX ux_expense_categories_name ON expense_categories (name_ar) WHERE is_deleted = 0;

CREATE TABLE expenses (
    id                  BLOB    NOT NULL PRIMARY KEY,
    branch_id           BLOB    NOT NULL REFERENCES branches (id),
    cash_session_id     BLOB    NOT NULL REFERENCES cash_sessions (id),
    cash_movement_id    BLOB    NOT NULL REFERENCES cash_movements (id),
    expense_category_id BLOB    NOT NULL REFERENCES expense_categories (id),
    amount              INTEGER NOT NULL,
    occurred_at_utc     INTEGER NOT NULL,
    business_date       TEXT    NOT NULL,
    note                TEXT    NOT NULL DEFAULT '',
    app_user_id         BLOB    REFERENCES app_users (id),
    device_id           BLOB    REFERENCES devices (id),
    approved_by_user_id BLOB    REFERENCES app_users (id),
    reverses_expense_id BLOB    UNIQUE REFERENCES expenses (id),
    created_at_utc      INTEGER NOT NULL
);
CREATE INDEX ix_expenses_branch_date ON expenses (branch_id, business_date);
CREATE INDEX ix_expenses_session ON expenses (cash_session_id);
