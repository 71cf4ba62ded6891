-- 024 Payroll, discipline and advances: the discipline ladder's recorded rungs, cash advances
-- paid out of the drawer, and payslips with their lines. A payslip is reversed by a new
-- payslip naming it, never edited.

CREATE TABLE discipline_events (
    id                  BLOB    NOT NULL PRIMARY KEY,
    branch_id           BLOB    NOT NULL REFERENCES branches (id),
    employee_id         BLOB    NOT NULL REFERENCES employees (id),
    level               TEXT    NOT NULL CHECK (level IN ('Grace', 'Warning', 'Penalty')),
    penalty_amount      INTEGER NOT NULL DEFAULT 0 CHECK (penalty_amount >= 0),
    reason_ar           TEXT    NOT NULL DEFAULT '',
    occurred_at_utc     INTEGER NOT NULL,
    business_date       TEXT    NOT NULL,
    recorded_by_user_id BLOB    REFERENCES app_users (id),
    device_id           BLOB    REFERENCES devices (id),
    created_at_utc      INTEGER NOT NULL
);
CREATE INDEX ix_discipline_events_employee ON discipline_events (employee_id, occurred_at_utc);

CREATE TABLE employee_advances (
    id                 BLOB    NOT NULL PRIMARY KEY,
    branch_id          BLOB    NOT NULL REFERENCES branches (id),
    employee_id        BLOB    NOT NULL REFERENCES employees (id),
    cash_session_id    BLOB    NOT NULL REFERENCES cash_sessions (id),
    cash_movement_id   BLOB    NOT NULL REFERENCES cash_movements (id),
    amount             INTEGER NOT NULL CHECK (amount > 0),
    note_ar            TEXT    NOT NULL DEFAULT '',
    occurred_at_utc    INTEGER NOT NULL,
    business_date      TEXT    NOT NULL,
    granted_by_user_id BLOB    REFERENCES app_users (id),
    device_id          BLOB    REFERENCES devices (id),
    created_at_utc     INTEGER NOT NULL
);
CREATE INDEX ix_employee_advances_employee ON employee_advances (employee_id);

CREATE TABLE payslips (
    id                  BLOB    NOT NULL PRIMARY KEY,
    branch_id           BLOB    NOT NULL REFERENCES branches (id),
    employee_id         BLOB    NOT NULL REFERENCES employees (id),
    period_start        TEXT    NOT NULL,
    period_end          TEXT    NOT NULL,
    base_amount         INTEGER NOT NULL DEFAULT 0,
    deductions_total    INTEGER NOT NULL DEFAULT 0,
    additions_total     INTEGER NOT NULL DEFAULT 0,
    net_amount          INTEGER NOT NULL,
    issued_at_utc       INTEGER NOT NULL,
    business_date       TEXT    NOT NULL,
    issued_by_user_id   BLOB    REFERENCES app_users (id),
    device_id           BLOB    REFERENCES devices (id),
    reverses_payslip_id BLOB    UNIQUE REFERENCES payslips (id),
    created_at_utc      INTEGER NOT NULL,
    CHECK (period_start <= period_end)
);
CREATE INDEX ix_payslips_employee ON payslips (employee_id, period_start);

CREATE TABLE payslip_lines (
    id                         BLOB    NOT NULL PRIMARY KEY,
    payslip_id                 BLOB    NOT NULL REFERENCES payslips (id),
    line_kind                  TEXT    NOT NULL CHECK (line_kind IN ('Addition', 'Deduction')),
    source                     TEXT    NOT NULL DEFAULT '',
    amount                     INTEGER NOT NULL,
    note_ar                    TEXT    NOT NULL DEFAULT '',
    source_discipline_event_id BLOB    REFERENCES discipline_events (id),
    created_at_utc             INTEGER NOT NULL
);
CREATE INDEX ix_payslip_lines_payslip ON payslip_lines (payslip_id);
CREATE INDEX ix_payslip_lines_discipline ON payslip_lines (source_discipline_event_id);
