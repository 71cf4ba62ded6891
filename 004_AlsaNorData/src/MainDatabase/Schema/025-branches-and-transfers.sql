-- 025 Branches and transfers: a branch added on a device waits for approval, and stock moves
-- between branches as a transfer sent from one and settled (received or rejected) at the other.

ALTER TABLE branches ADD COLUMN approval_state TEXT NOT NULL DEFAULT 'Approved'
    CHECK (approval_state IN ('PendingApproval', 'Approved'));

-- Exactly one default branch.
CREATE UNIQUE INDEX ux_branches_default ON branches (is_default) WHERE is_default = 1 AND is_deleted = 0;

CREATE TABLE branch_transfers (
    id                 BLOB    NOT NULL PRIMARY KEY,
    transfer_number    TEXT    NOT NULL UNIQUE,
    from_branch_id     BLOB    NOT NULL REFERENCES branches (id),
    to_branch_id       BLOB    NOT NULL REFERENCES branches (id),
    status             TEXT    NOT NULL DEFAULT 'Sent',
    sent_at_utc        INTEGER NOT NULL,
    sent_by_user_id    BLOB    REFERENCES app_users (id),
    settled_at_utc     INTEGER,
    settled_by_user_id BLOB    REFERENCES app_users (id),
    business_date      TEXT    NOT NULL,
    notes              TEXT    NOT NULL DEFAULT '',
    device_id          BLOB    REFERENCES devices (id),
    row_version        INTEGER NOT NULL DEFAULT 0,
    created_at_utc     INTEGER NOT NULL,
    CHECK (from_branch_id <> to_branch_id)
);
CREATE INDEX ix_branch_transfers_from ON branch_transfers (from_branch_id, sent_at_utc);
CREATE INDEX ix_branch_transfers_to ON branch_transfers (to_branch_id, sent_at_utc);

CREATE TABLE branch_transfer_lines (
    id             BLOB    NOT NULL PRIMARY KEY,
    transfer_id    BLOB    NOT NULL REFERENCES branch_transfers (id),
    line_no        INTEGER NOT NULL CHECK (line_no >= 1),
    item_id        BLOB    NOT NULL REFERENCES items (id),
    from_batch_id  BLOB    NOT NULL REFERENCES item_batches (id),
    to_batch_id    BLOB    REFERENCES item_batches (id),
    qty_base       INTEGER NOT NULL CHECK (qty_base > 0),
    unit_cost      INTEGER NOT NULL DEFAULT 0,
    created_at_utc INTEGER NOT NULL,
    UNIQUE (transfer_id, line_no)
);
