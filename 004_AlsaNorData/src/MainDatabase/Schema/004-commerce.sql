-- 004 Commerce: the till's cash sessions and their signed cash movements, prescriptions,
-- sales with their lines and payments, and customer payments against credit.

CREATE TABLE cash_sessions (
    id                             BLOB    NOT NULL PRIMARY KEY,
    branch_id                      BLOB    NOT NULL REFERENCES branches (id),
    session_number                 TEXT    NOT NULL,
    device_id                      BLOB    NOT NULL REFERENCES devices (id),
    opened_by_user_id              BLOB    NOT NULL REFERENCES app_users (id),
    opened_at_utc                  INTEGER NOT NULL,
    business_date                  TEXT    NOT NULL,
    opening_float_amount           INTEGER NOT NULL DEFAULT 0 CHECK (opening_float_amount >= 0),
    status                         TEXT    NOT NULL DEFAULT 'Open'
                                           CHECK (status IN ('Open', 'Closed', 'ForceClosed')),
    closed_by_user_id              BLOB    REFERENCES app_users (id),
    closed_at_utc                  INTEGER,
    expected_cash_amount           INTEGER,
    counted_cash_amount            INTEGER,
    variance_amount                INTEGER,
    variance_reason                TEXT    NOT NULL DEFAULT '',
    total_sales_amount             INTEGER NOT NULL DEFAULT 0,
    total_cash_sales_amount        INTEGER NOT NULL DEFAULT 0,
    total_card_sales_amount        INTEGER NOT NULL DEFAULT 0,
    total_credit_sales_amount      INTEGER NOT NULL DEFAULT 0,
    total_refunds_amount           INTEGER NOT NULL DEFAULT 0,
    total_payins_amount            INTEGER NOT NULL DEFAULT 0,
    total_payouts_amount           INTEGER NOT NULL DEFAULT 0,
    total_customer_payments_amount INTEGER NOT NULL DEFAULT 0,
    sales_count                    INTEGER NOT NULL DEFAULT 0,
    force_close_reason             TEXT    NOT NULL DEFAULT '',
    row_version                    INTEGER NOT NULL DEFAULT 0,
    created_at_utc                 INTEGER NOT NULL,
    updated_at_utc                 INTEGER NOT NULL,
    CHECK (status = 'Open' OR closed_at_utc IS NOT NULL)
);
CREATE UNIQUE INDEX ux_cash_sessions_number ON cash_sessions (session_number);
-- One open session per cashier per till.
CREATE UNIQUE INDEX ux_cash_sessions_open ON cash_sessions (device_id, opened_by_user_id) WHERE status = 'Open';
CREATE INDEX ix_cash_sessions_branch_date ON cash_sessions (branch_id, business_date);

-- The session's signed cash facts: money in is positive, money out negative.
CREATE TABLE cash_movements (
    id                 BLOB    NOT NULL PRIMARY KEY,
    branch_id          BLOB    NOT NULL REFERENCES branches (id),
    cash_session_id    BLOB    NOT NULL REFERENCES cash_sessions (id),
    movement_type      TEXT    NOT NULL,
    amount             INTEGER NOT NULL,
    occurred_at_utc    INTEGER NOT NULL,
    reference_doc_type TEXT,
    reference_doc_id   BLOB,
    reason             TEXT    NOT NULL DEFAULT '',
    app_user_id        BLOB    REFERENCES app_users (id),
    device_id          BLOB    REFERENCES devices (id),
    created_at_utc     INTEGER NOT NULL,
    CONSTRAINT CK_cash_movements_payout_negative CHECK (movement_type <> 'PayOut' OR amount < 0)
);
CREATE INDEX ix_cash_movements_session ON cash_movements (cash_session_id);
CREATE INDEX ix_cash_movements_reference ON cash_movements (reference_doc_type, reference_doc_id);

-- No prescriber is recorded; doctor_name keeps its '' default.
CREATE TABLE prescriptions (
    id                   BLOB    NOT NULL PRIMARY KEY,
    branch_id            BLOB    NOT NULL REFERENCES branches (id),
    prescription_number  TEXT    NOT NULL DEFAULT '',
    patient_name         TEXT    NOT NULL DEFAULT '',
    patient_phone        TEXT    NOT NULL DEFAULT '',
    doctor_name          TEXT    NOT NULL DEFAULT '',
    prescription_date    TEXT    NOT NULL DEFAULT '',
    status               TEXT    NOT NULL DEFAULT 'Draft',
    is_controlled        INTEGER NOT NULL DEFAULT 0 CHECK (is_controlled IN (0, 1)),
    dispensed_by_user_id BLOB    REFERENCES app_users (id),
    collected_at_utc     INTEGER,
    is_deleted           INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version          INTEGER NOT NULL DEFAULT 0,
    created_at_utc       INTEGER NOT NULL,
    created_by_user_id   BLOB,
    updated_at_utc       INTEGER NOT NULL,
    updated_by_user_id   BLOB,
    updated_by_device_id BLOB
);
CREATE INDEX ix_prescriptions_branch_status ON prescriptions (branch_id, status);

CREATE TABLE sales (
    id                           BLOB    NOT NULL PRIMARY KEY,
    branch_id                    BLOB    NOT NULL REFERENCES branches (id),
    invoice_number               TEXT    NOT NULL,
    device_sequence              INTEGER,
    sale_datetime_utc            INTEGER NOT NULL,
    business_date                TEXT    NOT NULL,
    cash_session_id              BLOB    REFERENCES cash_sessions (id),
    app_user_id                  BLOB    NOT NULL REFERENCES app_users (id),
    pharmacist_user_id           BLOB    REFERENCES app_users (id),
    customer_id                  BLOB    REFERENCES customers (id),
    prescription_id              BLOB    REFERENCES prescriptions (id),
    device_id                    BLOB    NOT NULL REFERENCES devices (id),
    subtotal_amount              INTEGER NOT NULL DEFAULT 0,
    line_discount_amount         INTEGER NOT NULL DEFAULT 0 CHECK (line_discount_amount >= 0),
    invoice_discount_amount      INTEGER NOT NULL DEFAULT 0 CHECK (invoice_discount_amount >= 0),
    discount_reason              TEXT    NOT NULL DEFAULT '',
    discount_approved_by_user_id BLOB    REFERENCES app_users (id),
    taxable_base_amount          INTEGER NOT NULL DEFAULT 0,
    tax_amount                   INTEGER NOT NULL DEFAULT 0,
    rounding_adjustment_amount   INTEGER NOT NULL DEFAULT 0,
    total_amount                 INTEGER NOT NULL,
    paid_amount                  INTEGER NOT NULL DEFAULT 0,
    change_amount                INTEGER NOT NULL DEFAULT 0 CHECK (change_amount >= 0),
    credit_amount                INTEGER NOT NULL DEFAULT 0 CHECK (credit_amount >= 0),
    insurance_amount             INTEGER NOT NULL DEFAULT 0,
    cost_of_goods_amount         INTEGER NOT NULL DEFAULT 0,
    payment_method               TEXT    NOT NULL DEFAULT 'Cash',
    status                       TEXT    NOT NULL DEFAULT 'Completed'
                                         CHECK (status IN ('Parked', 'Completed', 'Voided')),
    void_reason                  TEXT    NOT NULL DEFAULT '',
    voided_at_utc                INTEGER,
    voided_by_user_id            BLOB    REFERENCES app_users (id),
    is_offline_created           INTEGER NOT NULL DEFAULT 0 CHECK (is_offline_created IN (0, 1)),
    printed_count                INTEGER NOT NULL DEFAULT 0 CHECK (printed_count >= 0),
    notes                        TEXT    NOT NULL DEFAULT '',
    row_version                  INTEGER NOT NULL DEFAULT 0,
    created_at_utc               INTEGER NOT NULL,
    updated_at_utc               INTEGER NOT NULL,
    -- Every sale that is not Parked belongs to a cash session.
    CONSTRAINT CK_sales_session_unless_parked CHECK (status = 'Parked' OR cash_session_id IS NOT NULL),
    -- The invoice discount comes off what the lines leave after their own discounts.
    CONSTRAINT CK_sales_invoice_discount_within_pretax_subtotal
        CHECK (subtotal_amount - line_discount_amount - invoice_discount_amount >= 0)
);
CREATE UNIQUE INDEX ux_sales_invoice_number ON sales (invoice_number);
CREATE INDEX ix_sales_branch_date ON sales (branch_id, business_date);
CREATE INDEX ix_sales_session ON sales (cash_session_id);
CREATE INDEX ix_sales_customer ON sales (customer_id);
CREATE INDEX ix_sales_prescription ON sales (prescription_id);
CREATE INDEX ix_sales_datetime ON sales (sale_datetime_utc);

CREATE TABLE sale_lines (
    id                      BLOB    NOT NULL PRIMARY KEY,
    branch_id               BLOB    NOT NULL REFERENCES branches (id),
    sale_id                 BLOB    NOT NULL REFERENCES sales (id),
    line_no                 INTEGER NOT NULL CHECK (line_no >= 1),
    draft_line_no           INTEGER NOT NULL,
    item_id                 BLOB    NOT NULL REFERENCES items (id),
    item_batch_id           BLOB    NOT NULL REFERENCES item_batches (id),
    item_name_snapshot      TEXT    NOT NULL,
    batch_no_snapshot       TEXT    NOT NULL DEFAULT '',
    expiry_date_snapshot    TEXT    NOT NULL DEFAULT '',
    qty_base                INTEGER NOT NULL,
    qty_packs_display       INTEGER NOT NULL DEFAULT 0,
    units_per_pack_snapshot INTEGER NOT NULL CHECK (units_per_pack_snapshot >= 1),
    unit_price              INTEGER NOT NULL,
    pack_price_applied      INTEGER NOT NULL DEFAULT 0,
    unit_cost_snapshot      INTEGER NOT NULL DEFAULT 0,
    gross_amount            INTEGER NOT NULL,
    line_discount_amount    INTEGER NOT NULL DEFAULT 0,
    tax_rate_bp             INTEGER NOT NULL DEFAULT 0,
    tax_amount              INTEGER NOT NULL DEFAULT 0,
    line_total_amount       INTEGER NOT NULL,
    is_prescription_item    INTEGER NOT NULL DEFAULT 0 CHECK (is_prescription_item IN (0, 1)),
    dosage_note             TEXT    NOT NULL DEFAULT '',
    created_at_utc          INTEGER NOT NULL,
    CONSTRAINT CK_sale_lines_quantity_price_nonnegative
        CHECK (qty_base > 0 AND unit_price >= 0 AND gross_amount >= 0),
    CONSTRAINT CK_sale_lines_line_discount_within_gross
        CHECK (line_discount_amount >= 0 AND line_discount_amount <= gross_amount)
);
CREATE UNIQUE INDEX ux_sale_lines_line ON sale_lines (sale_id, line_no);
CREATE INDEX ix_sale_lines_item ON sale_lines (item_id);
CREATE INDEX ix_sale_lines_batch ON sale_lines (item_batch_id);

CREATE TABLE sale_payments (
    id              BLOB    NOT NULL PRIMARY KEY,
    branch_id       BLOB    NOT NULL REFERENCES branches (id),
    sale_id         BLOB    NOT NULL REFERENCES sales (id),
    method          TEXT    NOT NULL CHECK (method IN ('Cash', 'Card', 'Credit', 'Insurance', 'Transfer')),
    amount          INTEGER NOT NULL,
    amount_tendered INTEGER NOT NULL DEFAULT 0 CHECK (amount_tendered >= 0),
    change_amount   INTEGER NOT NULL DEFAULT 0 CHECK (change_amount >= 0),
    reference       TEXT    NOT NULL DEFAULT '',
    card_last4      TEXT    NOT NULL DEFAULT '',
    received_at_utc INTEGER NOT NULL,
    app_user_id     BLOB    REFERENCES app_users (id),
    cash_session_id BLOB    REFERENCES cash_sessions (id),
    created_at_utc  INTEGER NOT NULL,
    CONSTRAINT CK_sale_payments_amount CHECK (amount > 0),
    -- Cash: what was handed over less the change is what the sale is credited.
    CONSTRAINT CK_sale_payments_cash_balanced
        CHECK (method <> 'Cash' OR amount_tendered - change_amount = amount),
    -- Every other method is tendered as-is: no tendered amount, no change.
    CONSTRAINT CK_sale_payments_tender_charge
        CHECK (method = 'Cash' OR (amount_tendered = 0 AND change_amount = 0))
);
CREATE INDEX ix_sale_payments_sale ON sale_payments (sale_id);
CREATE INDEX ix_sale_payments_session ON sale_payments (cash_session_id);

-- A payment against a customer's credit; a reversal is a new row naming the one it reverses.
CREATE TABLE customer_payments (
    id                  BLOB    NOT NULL PRIMARY KEY,
    branch_id           BLOB    NOT NULL REFERENCES branches (id),
    payment_number      TEXT    NOT NULL UNIQUE,
    device_sequence     INTEGER,
    customer_id         BLOB    NOT NULL REFERENCES customers (id),
    sale_id             BLOB    REFERENCES sales (id),
    cash_session_id     BLOB    REFERENCES cash_sessions (id),
    received_at_utc     INTEGER NOT NULL,
    business_date       TEXT    NOT NULL,
    amount              INTEGER NOT NULL CHECK (amount <> 0),
    method              TEXT    NOT NULL,
    reference           TEXT    NOT NULL DEFAULT '',
    reverses_payment_id BLOB    REFERENCES customer_payments (id),
    app_user_id         BLOB    REFERENCES app_users (id),
    device_id           BLOB    REFERENCES devices (id),
    notes               TEXT    NOT NULL DEFAULT '',
    created_at_utc      INTEGER NOT NULL
);
-- A payment is reversed at most once.
CREATE UNIQUE INDEX ux_cp_reverses ON customer_payments (reverses_payment_id) WHERE reverses_payment_id IS NOT NULL;
CREATE INDEX ix_customer_payments_customer ON customer_payments (customer_id);
CREATE INDEX ix_customer_payments_session ON customer_payments (cash_session_id);
CREATE INDEX ix_customer_payments_branch_date ON customer_payments (branch_id, business_date);
