-- 012 Purchases, returns and stocktake: supplier invoices and their lines, returns to the
-- supplier, customer returns against a sale, and stock count sessions with their lines.

CREATE TABLE purchase_invoices (
    id                   BLOB    NOT NULL PRIMARY KEY,
    branch_id            BLOB    NOT NULL REFERENCES branches (id),
    invoice_number       TEXT    NOT NULL UNIQUE,
    supplier_invoice_no  TEXT    NOT NULL DEFAULT '',
    supplier_id          BLOB    NOT NULL REFERENCES suppliers (id),
    invoice_date         TEXT    NOT NULL,
    due_date             TEXT,
    received_at_utc      INTEGER NOT NULL,
    business_date        TEXT    NOT NULL,
    status               TEXT    NOT NULL DEFAULT 'Draft',
    subtotal_amount      INTEGER NOT NULL DEFAULT 0,
    discount_amount      INTEGER NOT NULL DEFAULT 0 CHECK (discount_amount >= 0),
    other_charges_amount INTEGER NOT NULL DEFAULT 0,
    total_amount         INTEGER NOT NULL DEFAULT 0,
    paid_amount          INTEGER NOT NULL DEFAULT 0,
    payment_status       TEXT    NOT NULL DEFAULT 'Unpaid',
    device_id            BLOB    REFERENCES devices (id),
    created_by_user_id   BLOB,
    posted_at_utc        INTEGER,
    posted_by_user_id    BLOB,
    notes                TEXT    NOT NULL DEFAULT '',
    row_version          INTEGER NOT NULL DEFAULT 0,
    created_at_utc       INTEGER NOT NULL,
    updated_at_utc       INTEGER NOT NULL
);
CREATE INDEX ix_purchase_invoices_supplier ON purchase_invoices (supplier_id);
-- A supplier's own invoice reference is on the books once; a delivery without one is not held to it.
CREATE UNIQUE INDEX ux_purchase_invoices_supplier_ref ON purchase_invoices (supplier_id, supplier_invoice_no)
    WHERE supplier_invoice_no <> '';

CREATE TABLE purchase_invoice_lines (
    id                         BLOB    NOT NULL PRIMARY KEY,
    branch_id                  BLOB    NOT NULL REFERENCES branches (id),
    purchase_invoice_id        BLOB    NOT NULL REFERENCES purchase_invoices (id),
    line_no                    INTEGER NOT NULL CHECK (line_no >= 1),
    item_id                    BLOB    NOT NULL REFERENCES items (id),
    item_batch_id              BLOB    REFERENCES item_batches (id),
    batch_no                   TEXT    NOT NULL DEFAULT '',
    expiry_date                TEXT    NOT NULL DEFAULT '',
    qty_packs                  INTEGER NOT NULL DEFAULT 0,
    units_per_pack_at_purchase INTEGER NOT NULL DEFAULT 1 CHECK (units_per_pack_at_purchase >= 1),
    qty_base                   INTEGER NOT NULL CHECK (qty_base >= 0),
    bonus_qty_base             INTEGER NOT NULL DEFAULT 0 CHECK (bonus_qty_base >= 0),
    unit_cost                  INTEGER NOT NULL DEFAULT 0 CHECK (unit_cost >= 0),
    effective_unit_cost        INTEGER NOT NULL DEFAULT 0,
    line_discount_amount       INTEGER NOT NULL DEFAULT 0 CHECK (line_discount_amount >= 0),
    line_total_amount          INTEGER NOT NULL DEFAULT 0,
    sale_price_at_receipt      INTEGER NOT NULL DEFAULT 0,
    pack_sale_price_at_receipt INTEGER NOT NULL DEFAULT 0,
    created_at_utc             INTEGER NOT NULL,
    updated_at_utc             INTEGER NOT NULL,
    UNIQUE (purchase_invoice_id, line_no)
);

CREATE TABLE supplier_returns (
    id                  BLOB    NOT NULL PRIMARY KEY,
    branch_id           BLOB    NOT NULL REFERENCES branches (id),
    return_number       TEXT    NOT NULL UNIQUE,
    supplier_id         BLOB    NOT NULL REFERENCES suppliers (id),
    purchase_invoice_id BLOB    REFERENCES purchase_invoices (id),
    return_date         TEXT    NOT NULL,
    business_date       TEXT    NOT NULL,
    reason              TEXT    NOT NULL
        CHECK (reason IN ('Expiry', 'NearExpiry', 'Damage', 'Recall', 'WrongItem', 'Overstock', 'Other')),
    status              TEXT    NOT NULL DEFAULT 'Draft',
    credit_note_no      TEXT    NOT NULL DEFAULT '',
    settlement_type     TEXT    NOT NULL DEFAULT 'Pending'
        CHECK (settlement_type IN ('CreditNote', 'Replacement', 'Cash', 'Pending')),
    total_amount        INTEGER NOT NULL DEFAULT 0,
    device_id           BLOB    REFERENCES devices (id),
    created_by_user_id  BLOB,
    posted_at_utc       INTEGER,
    posted_by_user_id   BLOB,
    notes               TEXT    NOT NULL DEFAULT '',
    row_version         INTEGER NOT NULL DEFAULT 0,
    created_at_utc      INTEGER NOT NULL,
    updated_at_utc      INTEGER NOT NULL
);

CREATE TABLE supplier_return_lines (
    id                 BLOB    NOT NULL PRIMARY KEY,
    branch_id          BLOB    NOT NULL REFERENCES branches (id),
    supplier_return_id BLOB    NOT NULL REFERENCES supplier_returns (id),
    line_no            INTEGER NOT NULL CHECK (line_no >= 1),
    item_id            BLOB    NOT NULL REFERENCES items (id),
    item_batch_id      BLOB    NOT NULL REFERENCES item_batches (id),
    qty_base           INTEGER NOT NULL CHECK (qty_base > 0),
    unit_cost          INTEGER NOT NULL DEFAULT 0,
    line_total_amount  INTEGER NOT NULL DEFAULT 0,
    created_at_utc     INTEGER NOT NULL,
    updated_at_utc     INTEGER NOT NULL,
    UNIQUE (supplier_return_id, line_no)
);

CREATE TABLE sale_returns (
    id                  BLOB    NOT NULL PRIMARY KEY,
    branch_id           BLOB    NOT NULL REFERENCES branches (id),
    return_number       TEXT    NOT NULL UNIQUE,
    device_sequence     INTEGER,
    original_sale_id    BLOB    NOT NULL REFERENCES sales (id),
    return_datetime_utc INTEGER NOT NULL,
    business_date       TEXT    NOT NULL,
    cash_session_id     BLOB    REFERENCES cash_sessions (id),
    app_user_id         BLOB    REFERENCES app_users (id),
    approved_by_user_id BLOB    REFERENCES app_users (id),
    customer_id         BLOB    REFERENCES customers (id),
    device_id           BLOB    REFERENCES devices (id),
    reason              TEXT    NOT NULL DEFAULT '',
    total_refund_amount INTEGER NOT NULL DEFAULT 0 CHECK (total_refund_amount >= 0),
    refund_method       TEXT    NOT NULL,
    status              TEXT    NOT NULL DEFAULT 'Completed',
    notes               TEXT    NOT NULL DEFAULT '',
    row_version         INTEGER NOT NULL DEFAULT 0,
    created_at_utc      INTEGER NOT NULL,
    updated_at_utc      INTEGER NOT NULL
);
CREATE INDEX ix_sale_returns_sale ON sale_returns (original_sale_id);
CREATE INDEX ix_sale_returns_branch_date ON sale_returns (branch_id, business_date);
CREATE INDEX ix_sale_returns_session ON sale_returns (cash_session_id);

CREATE TABLE sale_return_lines (
    id                    BLOB    NOT NULL PRIMARY KEY,
    branch_id             BLOB    NOT NULL REFERENCES branches (id),
    sale_return_id        BLOB    NOT NULL REFERENCES sale_returns (id),
    line_no               INTEGER NOT NULL CHECK (line_no >= 1),
    original_sale_line_id BLOB    NOT NULL REFERENCES sale_lines (id),
    item_id               BLOB    NOT NULL REFERENCES items (id),
    item_batch_id         BLOB    REFERENCES item_batches (id),
    qty_base              INTEGER NOT NULL CHECK (qty_base > 0),
    unit_price            INTEGER NOT NULL DEFAULT 0,
    refund_amount         INTEGER NOT NULL DEFAULT 0 CHECK (refund_amount >= 0),
    restock               INTEGER NOT NULL DEFAULT 1 CHECK (restock IN (0, 1)),
    item_condition        TEXT    NOT NULL DEFAULT '',
    created_at_utc        INTEGER NOT NULL
);
CREATE UNIQUE INDEX ux_sale_return_lines_line_no ON sale_return_lines (sale_return_id, line_no);
CREATE INDEX ix_sale_return_lines_original ON sale_return_lines (original_sale_line_id);

CREATE TABLE stock_count_sessions (
    id             BLOB    NOT NULL PRIMARY KEY,
    branch_id      BLOB    NOT NULL REFERENCES branches (id),
    count_number   TEXT    NOT NULL UNIQUE,
    business_date  TEXT    NOT NULL,
    status         TEXT    NOT NULL DEFAULT 'Open',
    device_id      BLOB    REFERENCES devices (id),
    started_at_utc INTEGER NOT NULL,
    started_by_user_id BLOB,
    posted_at_utc  INTEGER,
    posted_by_user_id BLOB,
    notes          TEXT    NOT NULL DEFAULT '',
    row_version    INTEGER NOT NULL DEFAULT 0,
    created_at_utc INTEGER NOT NULL,
    updated_at_utc INTEGER NOT NULL
);
CREATE INDEX ix_stock_count_sessions_branch ON stock_count_sessions (branch_id, business_date);

CREATE TABLE stock_count_lines (
    id                     BLOB    NOT NULL PRIMARY KEY,
    stock_count_session_id BLOB    NOT NULL REFERENCES stock_count_sessions (id),
    item_batch_id          BLOB    NOT NULL REFERENCES item_batches (id),
    item_id                BLOB    NOT NULL REFERENCES items (id),
    system_qty_base        INTEGER NOT NULL,
    counted_qty_base       INTEGER,
    variance_qty_base      INTEGER,
    unit_cost              INTEGER NOT NULL DEFAULT 0,
    variance_value_amount  INTEGER NOT NULL DEFAULT 0,
    counted_by_user_id     BLOB,
    counted_at_utc         INTEGER,
    created_at_utc         INTEGER NOT NULL,
    updated_at_utc         INTEGER NOT NULL,
    UNIQUE (stock_count_session_id, item_batch_id)
);
CREATE INDEX ix_stock_count_lines_batch ON stock_count_lines (item_batch_id);
