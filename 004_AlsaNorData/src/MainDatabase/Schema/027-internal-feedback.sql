-- 027 Internal feedback: a staff note to the owner -- an idea or a problem.

CREATE TABLE internal_feedback (
    id             BLOB    NOT NULL PRIMARY KEY,
    branch_id      BLOB    NOT NULL REFERENCES branches (id),
    device_id      BLOB    REFERENCES devices (id),
    app_user_id    BLOB    REFERENCES app_users (id),
    kind           TEXT    NOT NULL CHECK (kind IN ('Idea', 'Problem')),
    body           TEXT    NOT NULL CHECK (TRIM(body) <> ''),
    created_at_utc INTEGER NOT NULL,
    business_date  TEXT    NOT NULL,
    app_version    TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX ix_internal_feedback_branch ON internal_feedback (branch_id, created_at_utc);
