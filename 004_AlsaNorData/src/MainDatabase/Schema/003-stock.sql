-- 003 Stock: batches (lots) per branch and the append-only stock movement ledger whose sum
-- per batch is the batch's qty_on_hand_base.

CREATE TABLE item_batches (
    id                        BLOB    NOT NULL PRIMARY KEY,
    branch_id                 BLOB    NOT NULL REFERENCES branches (id),
    item_id                   BLOB    NOT NULL REFERENCES items (id),
    batch_no                  TEXT    NOT NULL DEFAULT '',
    expiry_date               TEXT    NOT NULL DEFAULT '',
    purchase_price            INTEGER NOT NULL DEFAULT 0 CHECK (purchase_price >= 0),
    sale_price                INTEGER NOT NULL DEFAULT 0 CHECK (sale_price >= 0),
    pack_sale_price           INTEGER NOT NULL DEFAULT 0 CHECK (pack_sale_price >= 0),
    pack_purchase_price       INTEGER NOT NULL DEFAULT 0 CHECK (pack_purchase_price >= 0),
    units_per_pack_snapshot   INTEGER NOT NULL DEFAULT 1 CHECK (units_per_pack_snapshot >= 1),
    qty_received_base         INTEGER NOT NULL DEFAULT 0,
    qty_on_hand_base          INTEGER NOT NULL DEFAULT 0,
    -- A batch can go below zero (a sale on two tills); the flag says so.
    is_negative               INTEGER NOT NULL DEFAULT 0 CHECK (is_negative IN (0, 1)),
    balance_recomputed_at_utc INTEGER,
    status                    TEXT    NOT NULL DEFAULT 'Active',
    supplier_id               BLOB    REFERENCES suppliers (id),
    purchase_invoice_line_id  BLOB,
    location_code             TEXT    NOT NULL DEFAULT '',
    received_at_utc           INTEGER NOT NULL,
    is_deleted                INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version               INTEGER NOT NULL DEFAULT 0,
    created_at_utc            INTEGER NOT NULL,
    created_by_user_id        BLOB,
    updated_at_utc            INTEGER NOT NULL,
    updated_by_user_id        BLOB,
    updated_by_device_id      BLOB
);
CREATE INDEX ix_batches_item ON item_batches (item_id, branch_id, expiry_date);
CREATE INDEX ix_batches_expiry ON item_batches (branch_id, expiry_date);
CREATE INDEX ix_batches_location ON item_batches (branch_id, location_code);
-- One batch row per lot (branch, item, batch number, expiry).
CREATE UNIQUE INDEX ux_batches_lot ON item_batches (branch_id, item_id, batch_no, expiry_date)
    WHERE is_deleted = 0;

CREATE TABLE stock_movements (
    id                   BLOB    NOT NULL PRIMARY KEY,
    branch_id            BLOB    NOT NULL REFERENCES branches (id),
    device_sequence      INTEGER,
    movement_type        TEXT    NOT NULL,
    movement_role        TEXT    NOT NULL DEFAULT '',
    item_id              BLOB    NOT NULL REFERENCES items (id),
    item_batch_id        BLOB    NOT NULL REFERENCES item_batches (id),
    qty_delta            INTEGER NOT NULL CHECK (qty_delta <> 0),
    unit_cost            INTEGER NOT NULL DEFAULT 0,
    unit_price           INTEGER NOT NULL DEFAULT 0,
    occurred_at_utc      INTEGER NOT NULL,
    business_date        TEXT    NOT NULL,
    source_doc_type      TEXT    NOT NULL DEFAULT '',
    source_doc_id        BLOB,
    source_doc_line_id   BLOB,
    reverses_movement_id BLOB    REFERENCES stock_movements (id),
    -- No CHECK: StockCorrection's list is the only enforcement of the reason codes.
    reason_code          TEXT    NOT NULL DEFAULT '',
    notes                TEXT    NOT NULL DEFAULT '',
    app_user_id          BLOB,
    approved_by_user_id  BLOB,
    device_id            BLOB    REFERENCES devices (id),
    created_at_utc       INTEGER NOT NULL
);
CREATE INDEX ix_movements_batch ON stock_movements (item_batch_id);
CREATE INDEX ix_movements_item_date ON stock_movements (item_id, business_date);
CREATE INDEX ix_movements_branch_date ON stock_movements (branch_id, business_date);
CREATE INDEX ix_movements_source ON stock_movements (source_doc_id);
