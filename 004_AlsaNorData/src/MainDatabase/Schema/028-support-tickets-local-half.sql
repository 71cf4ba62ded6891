-- 028 Support tickets, local half: tickets raised at the pharmacy and their status here
-- (Open -> InProgress -> Closed).

CREATE TABLE support_tickets (
    id                BLOB    NOT NULL PRIMARY KEY,
    branch_id         BLOB    NOT NULL REFERENCES branches (id),
    device_id         BLOB    REFERENCES devices (id),
    raised_by_user_id BLOB    REFERENCES app_users (id),
    subject           TEXT    NOT NULL CHECK (TRIM(subject) <> ''),
    body              TEXT    NOT NULL DEFAULT '',
    status            TEXT    NOT NULL DEFAULT 'Open' CHECK (status IN ('Open', 'InProgress', 'Closed')),
    created_at_utc    INTEGER NOT NULL,
    business_date     TEXT    NOT NULL,
    updated_at_utc    INTEGER NOT NULL,
    closed_at_utc     INTEGER,
    closed_by_user_id BLOB    REFERENCES app_users (id),
    app_version       TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX ix_support_tickets_branch ON support_tickets (branch_id, created_at_utc);
