-- 023 Employee file and rota: the HR employee record (not the attendance kiosk identity),
-- the shift presets and which employee works which shift.

CREATE TABLE employees (
    id                  BLOB    NOT NULL PRIMARY KEY,
    employee_code       TEXT    NOT NULL UNIQUE,
    full_name_ar        TEXT    NOT NULL CHECK (TRIM(full_name_ar) <> ''),
    job_title           TEXT    NOT NULL DEFAULT '',
    department_ar       TEXT    NOT NULL DEFAULT '',
    phone               TEXT    NOT NULL DEFAULT '',
    employment_status   TEXT    NOT NULL DEFAULT 'Active'
        CHECK (employment_status IN ('Active', 'OnLeave', 'Suspended', 'Terminated')),
    base_wage_amount    INTEGER NOT NULL DEFAULT 0 CHECK (base_wage_amount >= 0),
    wage_type           TEXT    NOT NULL DEFAULT 'Monthly' CHECK (wage_type IN ('Monthly', 'Daily', 'Hourly')),
    attendance_required INTEGER NOT NULL DEFAULT 1 CHECK (attendance_required IN (0, 1)),
    hire_date           TEXT,
    termination_date    TEXT,
    branch_id           BLOB    REFERENCES branches (id),
    is_deleted          INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version         INTEGER NOT NULL DEFAULT 0,
    created_at_utc      INTEGER NOT NULL,
    created_by_user_id  BLOB,
    updated_at_utc      INTEGER NOT NULL,
    updated_by_user_id  BLOB
);

-- A shift preset: its start (minutes after midnight) and the grace before a punch is late.
CREATE TABLE work_shifts (
    id                  BLOB    NOT NULL PRIMARY KEY,
    name_ar             TEXT    NOT NULL CHECK (TRIM(name_ar) <> ''),
    start_minute_of_day INTEGER NOT NULL CHECK (start_minute_of_day BETWEEN 0 AND 1439),
    grace_minutes       INTEGER NOT NULL DEFAULT 0 CHECK (grace_minutes >= 0),
    branch_id           BLOB    REFERENCES branches (id),
    is_deleted          INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version         INTEGER NOT NULL DEFAULT 0,
    created_at_utc      INTEGER NOT NULL,
    updated_at_utc      INTEGER NOT NULL,
    updated_by_user_id  BLOB
);

CREATE TABLE employee_shift_assignments (
    id                 BLOB    NOT NULL PRIMARY KEY,
    employee_id        BLOB    NOT NULL REFERENCES employees (id),
    work_shift_id      BLOB    NOT NULL REFERENCES work_shifts (id),
    -- The rota names one shift per weekday: 0 = Sunday ... 6 = Saturday (System.DayOfWeek).
    weekday            INTEGER CHECK (weekday IS NULL OR weekday BETWEEN 0 AND 6),
    effective_from     TEXT    NOT NULL,
    effective_to       TEXT,
    branch_id          BLOB    REFERENCES branches (id),
    device_id          BLOB    REFERENCES devices (id),
    assigned_by_user_id BLOB,
    created_at_utc     INTEGER NOT NULL,
    updated_at_utc     INTEGER NOT NULL
);
CREATE INDEX ix_employee_shift_assignments_employee ON employee_shift_assignments (employee_id, effective_from);
