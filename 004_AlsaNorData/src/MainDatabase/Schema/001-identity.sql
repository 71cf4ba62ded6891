-- 001 Identity: the branch, the tenant, the devices, the people who sign in, and the
-- key/value settings. Ids are 16-byte big-endian GUID blobs (GuidBigEndian.ToBytes); times
-- are unix milliseconds; money is INTEGER milli.

CREATE TABLE branches (
    id                   BLOB    NOT NULL PRIMARY KEY,
    branch_code          TEXT    NOT NULL UNIQUE,
    name_ar              TEXT    NOT NULL CHECK (TRIM(name_ar) <> ''),
    phone                TEXT    NOT NULL DEFAULT '',
    address              TEXT    NOT NULL DEFAULT '',
    is_default           INTEGER NOT NULL DEFAULT 0 CHECK (is_default IN (0, 1)),
    is_active            INTEGER NOT NULL DEFAULT 1 CHECK (is_active IN (0, 1)),
    is_deleted           INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version          INTEGER NOT NULL DEFAULT 0,
    created_at_utc       INTEGER NOT NULL,
    created_by_user_id   BLOB,
    updated_at_utc       INTEGER NOT NULL,
    updated_by_user_id   BLOB,
    updated_by_device_id BLOB
);

-- One row only: singleton_guard is always 1 and unique.
CREATE TABLE tenant (
    id                   BLOB    NOT NULL PRIMARY KEY,
    singleton_guard      INTEGER NOT NULL DEFAULT 1 UNIQUE CHECK (singleton_guard = 1),
    pharmacy_name_ar     TEXT    NOT NULL DEFAULT '',
    pharmacy_name_en     TEXT    NOT NULL DEFAULT '',
    license_no           TEXT    NOT NULL DEFAULT '',
    tax_number           TEXT    NOT NULL DEFAULT '',
    phone                TEXT    NOT NULL DEFAULT '',
    address              TEXT    NOT NULL DEFAULT '',
    timezone_id          TEXT    NOT NULL DEFAULT 'Asia/Baghdad',
    currency_code        TEXT    NOT NULL DEFAULT 'IQD',
    currency_decimals    INTEGER NOT NULL DEFAULT 0 CHECK (currency_decimals BETWEEN 0 AND 3),
    -- The smallest note, in milli; LineRounding requires at least 1.
    cash_rounding_step   INTEGER NOT NULL DEFAULT 250000 CHECK (cash_rounding_step >= 1),
    row_version          INTEGER NOT NULL DEFAULT 0,
    updated_at_utc       INTEGER NOT NULL,
    updated_by_user_id   BLOB,
    updated_by_device_id BLOB
);

CREATE TABLE devices (
    id                   BLOB    NOT NULL PRIMARY KEY,
    branch_id            BLOB    NOT NULL REFERENCES branches (id),
    device_code          TEXT    NOT NULL,
    device_name          TEXT    NOT NULL DEFAULT '',
    -- The id the server knows this device by once enrolled; NULL until then.
    enrolled_device_id   TEXT,
    is_this_device       INTEGER NOT NULL DEFAULT 0 CHECK (is_this_device IN (0, 1)),
    is_active            INTEGER NOT NULL DEFAULT 1 CHECK (is_active IN (0, 1)),
    machine_fingerprint  TEXT    NOT NULL DEFAULT '',
    lan_last_ip          TEXT    NOT NULL DEFAULT '',
    lan_port             INTEGER NOT NULL DEFAULT 0,
    lan_cert_spki_pin    TEXT    NOT NULL DEFAULT '',
    synced_at_utc        INTEGER,
    row_version          INTEGER NOT NULL DEFAULT 0,
    created_at_utc       INTEGER NOT NULL,
    updated_at_utc       INTEGER NOT NULL,
    updated_by_user_id   BLOB,
    updated_by_device_id BLOB
);

-- Exactly one row may say it is this device.
CREATE UNIQUE INDEX ux_devices_this_device ON devices (is_this_device) WHERE is_this_device = 1;
CREATE INDEX ix_devices_branch ON devices (branch_id);

CREATE TABLE app_users (
    id                      BLOB    NOT NULL PRIMARY KEY,
    username                TEXT    NOT NULL UNIQUE,
    display_name            TEXT    NOT NULL,
    role                    TEXT    NOT NULL CHECK (role IN ('Owner', 'Pharmacist', 'Cashier')),
    password_hash           TEXT    NOT NULL DEFAULT '',
    password_algo           TEXT    NOT NULL DEFAULT '',
    password_updated_at_utc INTEGER,
    must_change_password    INTEGER NOT NULL DEFAULT 0 CHECK (must_change_password IN (0, 1)),
    pin_hash                TEXT,
    pin_algo                TEXT    NOT NULL DEFAULT '',
    pin_updated_at_utc      INTEGER,
    failed_attempts         INTEGER NOT NULL DEFAULT 0 CHECK (failed_attempts >= 0),
    locked_until_utc        INTEGER,
    last_login_at_utc       INTEGER,
    last_login_device_id    BLOB,
    is_active               INTEGER NOT NULL DEFAULT 1 CHECK (is_active IN (0, 1)),
    is_deleted              INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version             INTEGER NOT NULL DEFAULT 0,
    created_at_utc          INTEGER NOT NULL,
    updated_at_utc          INTEGER NOT NULL,
    updated_by_user_id      BLOB,
    updated_by_device_id    BLOB
);

-- Key/value settings. Values are text even for numbers.
CREATE TABLE app_settings (
    setting_key        TEXT    NOT NULL PRIMARY KEY,
    setting_value      TEXT    NOT NULL DEFAULT '',
    value_type         TEXT    NOT NULL DEFAULT 'string',
    scope              TEXT    NOT NULL DEFAULT 'Device',
    is_secret          INTEGER NOT NULL DEFAULT 0 CHECK (is_secret IN (0, 1)),
    row_version        INTEGER NOT NULL DEFAULT 0,
    updated_at_utc     INTEGER NOT NULL,
    updated_by_user_id BLOB
);

-- Document numbers and per-device serials; first use of a (name, period) inserts the row.
CREATE TABLE number_sequences (
    sequence_name   TEXT    NOT NULL,
    period_key      TEXT    NOT NULL DEFAULT '',
    prefix          TEXT    NOT NULL DEFAULT '',
    current_value   INTEGER NOT NULL DEFAULT 0 CHECK (current_value >= 0),
    pad_width       INTEGER NOT NULL DEFAULT 1,
    format_template TEXT    NOT NULL DEFAULT '{prefix}{number}',
    updated_at_utc  INTEGER NOT NULL,
    PRIMARY KEY (sequence_name, period_key)
);
