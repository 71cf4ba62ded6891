-- 029 Supplier settlements: money paid to a supplier (from the drawer or otherwise) and
-- discounts the supplier grants, each against the supplier's account and optionally one
-- purchase invoice.

CREATE TABLE supplier_settlements (
    id                  BLOB    NOT NULL PRIMARY KEY,
    branch_id           BLOB    NOT NULL REFERENCES branches (id),
    settlement_number   TEXT    NOT NULL UNIQUE,
    settlement_type     TEXT    NOT NULL CHECK (settlement_type IN ('Payment', 'Discount')),
    supplier_id         BLOB    NOT NULL REFERENCES suppliers (id),
    purchase_invoice_id BLOB    REFERENCES purchase_invoices (id),
    amount              INTEGER NOT NULL CHECK (amount > 0),
    payment_method      TEXT    NOT NULL DEFAULT '',
    reason_ar           TEXT    NOT NULL DEFAULT '',
    note_ar             TEXT    NOT NULL DEFAULT '',
    cash_session_id     BLOB    REFERENCES cash_sessions (id),
    cash_movement_id    BLOB    REFERENCES cash_movements (id),
    business_date       TEXT    NOT NULL,
    occurred_at_utc     INTEGER NOT NULL,
    app_user_id         BLOB    REFERENCES app_users (id),
    approved_by_user_id BLOB    REFERENCES app_users (id),
    device_id           BLOB    REFERENCES devices (id),
    created_at_utc      INTEGER NOT NULL
);
CREATE INDEX ix_supplier_settlements_supplier ON supplier_settlements (supplier_id, occurred_at_utc);
CREATE INDEX ix_supplier_settlements_invoice ON supplier_settlements (purchase_invoice_id);
