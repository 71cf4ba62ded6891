-- 002 People and catalogue: customers, suppliers, insurers, and the item master with its
-- categories, dosage forms, manufacturers, barcodes and active ingredients.

CREATE TABLE insurance_companies (
    id                 BLOB    NOT NULL PRIMARY KEY,
    name_ar            TEXT    NOT NULL CHECK (TRIM(name_ar) <> ''),
    name_en            TEXT    NOT NULL DEFAULT '',
    contact            TEXT    NOT NULL DEFAULT '',
    claim_terms_days   INTEGER NOT NULL DEFAULT 0 CHECK (claim_terms_days >= 0),
    is_active          INTEGER NOT NULL DEFAULT 1 CHECK (is_active IN (0, 1)),
    is_deleted         INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version        INTEGER NOT NULL DEFAULT 0,
    created_at_utc     INTEGER NOT NULL,
    created_by_user_id BLOB,
    updated_at_utc     INTEGER NOT NULL,
    updated_by_user_id BLOB
);
CREATE UNIQUE INDEX ux_insurance_companies_name ON insurance_companies (name_ar) WHERE is_deleted = 0;

-- A customer can arrive by sync as a shell from a partial payload, so the descriptive columns
-- and the credit flag admit NULL (read as no). credit_limit_amount NULL means no ceiling at all (unlimited credit).
CREATE TABLE customers (
    id                        BLOB    NOT NULL PRIMARY KEY,
    customer_code             TEXT,
    full_name                 TEXT,
    phone                     TEXT,
    national_id               TEXT,
    address                   TEXT,
    gender                    TEXT,
    allergies_note            TEXT,
    insurance_company_id      BLOB    REFERENCES insurance_companies (id),
    is_credit_allowed         INTEGER DEFAULT 0 CHECK (is_credit_allowed IS NULL OR is_credit_allowed IN (0, 1)),
    credit_limit_amount       INTEGER CHECK (credit_limit_amount IS NULL OR credit_limit_amount >= 0),
    balance_amount            INTEGER NOT NULL DEFAULT 0,
    balance_recomputed_at_utc INTEGER,
    is_deleted                INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version               INTEGER NOT NULL DEFAULT 0,
    created_at_utc            INTEGER NOT NULL,
    updated_at_utc            INTEGER NOT NULL,
    updated_by_user_id        BLOB,
    updated_by_device_id      BLOB
);
CREATE UNIQUE INDEX ux_customers_code ON customers (customer_code)
    WHERE is_deleted = 0 AND customer_code IS NOT NULL;
CREATE INDEX ix_customers_insurance ON customers (insurance_company_id);

CREATE TABLE suppliers (
    id                     BLOB    NOT NULL PRIMARY KEY,
    supplier_code          TEXT    NOT NULL UNIQUE,
    name_ar                TEXT    NOT NULL CHECK (TRIM(name_ar) <> ''),
    contact_person         TEXT    NOT NULL DEFAULT '',
    phone                  TEXT    NOT NULL DEFAULT '',
    address                TEXT    NOT NULL DEFAULT '',
    payment_terms_days     INTEGER NOT NULL DEFAULT 0 CHECK (payment_terms_days >= 0),
    opening_balance_amount INTEGER NOT NULL DEFAULT 0,
    is_active              INTEGER NOT NULL DEFAULT 1 CHECK (is_active IN (0, 1)),
    is_deleted             INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    notes                  TEXT    NOT NULL DEFAULT '',
    row_version            INTEGER NOT NULL DEFAULT 0,
    created_at_utc         INTEGER NOT NULL,
    created_by_user_id     BLOB,
    updated_at_utc         INTEGER NOT NULL,
    updated_by_user_id     BLOB,
    updated_by_device_id   BLOB
);

CREATE TABLE item_categories (
    id                 BLOB    NOT NULL PRIMARY KEY,
    name_ar            TEXT    NOT NULL CHECK (TRIM(name_ar) <> ''),
    name_en            TEXT    NOT NULL DEFAULT '',
    sort_order         INTEGER NOT NULL DEFAULT 0,
    is_system          INTEGER NOT NULL DEFAULT 0 CHECK (is_system IN (0, 1)),
    is_deleted         INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version        INTEGER NOT NULL DEFAULT 0,
    created_at_utc     INTEGER NOT NULL,
    updated_at_utc     INTEGER NOT NULL,
    updated_by_user_id BLOB
);
CREATE UNIQUE INDEX ux_item_categories_name ON item_categories (name_ar) WHERE is_deleted = 0;

CREATE TABLE dosage_forms (
    id                 BLOB    NOT NULL PRIMARY KEY,
    code               TEXT    NOT NULL,
    name_ar            TEXT    NOT NULL CHECK (TRIM(name_ar) <> ''),
    name_en            TEXT    NOT NULL DEFAULT '',
    is_system          INTEGER NOT NULL DEFAULT 0 CHECK (is_system IN (0, 1)),
    is_deleted         INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version        INTEGER NOT NULL DEFAULT 0,
    created_at_utc     INTEGER NOT NULL,
    updated_at_utc     INTEGER NOT NULL,
    updated_by_user_id BLOB
);
CREATE INDEX ix_dosage_forms_code ON dosage_forms (code);
CREATE INDEX ix_dosage_forms_name ON dosage_forms (name_ar);

CREATE TABLE manufacturers (
    id                 BLOB    NOT NULL PRIMARY KEY,
    name_ar            TEXT    NOT NULL CHECK (TRIM(name_ar) <> ''),
    name_en            TEXT    NOT NULL DEFAULT '',
    is_deleted         INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version        INTEGER NOT NULL DEFAULT 0,
    created_at_utc     INTEGER NOT NULL,
    created_by_user_id BLOB,
    updated_at_utc     INTEGER NOT NULL,
    updated_by_user_id BLOB
);
CREATE UNIQUE INDEX ux_manufacturers_name ON manufacturers (name_ar) WHERE is_deleted = 0;

CREATE TABLE items (
    id                    BLOB    NOT NULL PRIMARY KEY,
    sku                   TEXT    NOT NULL UNIQUE,
    name_ar               TEXT    NOT NULL,
    name_en               TEXT             DEFAULT '',
    scientific_name       TEXT    NOT NULL DEFAULT '',
    category_id           BLOB    REFERENCES item_categories (id),
    manufacturer_id       BLOB    REFERENCES manufacturers (id),
    dosage_form_id        BLOB    REFERENCES dosage_forms (id),
    strength_text         TEXT    NOT NULL DEFAULT '',
    pack_description      TEXT    NOT NULL DEFAULT '',
    base_unit_code        TEXT    NOT NULL DEFAULT 'piece',
    units_per_pack        INTEGER NOT NULL DEFAULT 1 CHECK (units_per_pack >= 1),
    units_per_subpack     INTEGER CHECK (units_per_subpack IS NULL OR units_per_subpack >= 1),
    sale_mode             TEXT    NOT NULL DEFAULT 'Pack',
    pack_sale_price       INTEGER NOT NULL DEFAULT 0 CHECK (pack_sale_price >= 0),
    default_sale_price    INTEGER NOT NULL DEFAULT 0 CHECK (default_sale_price >= 0),
    last_purchase_price   INTEGER NOT NULL DEFAULT 0,
    reorder_level_base    INTEGER NOT NULL DEFAULT 0,
    reorder_qty_base      INTEGER NOT NULL DEFAULT 0,
    requires_prescription INTEGER NOT NULL DEFAULT 0 CHECK (requires_prescription IN (0, 1)),
    is_controlled         INTEGER NOT NULL DEFAULT 0 CHECK (is_controlled IN (0, 1)),
    track_batches         INTEGER NOT NULL DEFAULT 1 CHECK (track_batches IN (0, 1)),
    notes                 TEXT    NOT NULL DEFAULT '',
    is_active             INTEGER NOT NULL DEFAULT 1 CHECK (is_active IN (0, 1)),
    is_deleted            INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version           INTEGER NOT NULL DEFAULT 0,
    created_at_utc        INTEGER NOT NULL,
    created_by_user_id    BLOB,
    updated_at_utc        INTEGER NOT NULL,
    updated_by_user_id    BLOB,
    updated_by_device_id  BLOB
);
CREATE INDEX ix_items_name_ar ON items (name_ar);
CREATE INDEX ix_items_category ON items (category_id);

CREATE TABLE item_barcodes (
    id                 BLOB    NOT NULL PRIMARY KEY,
    item_id            BLOB    NOT NULL REFERENCES items (id),
    barcode            TEXT    NOT NULL CHECK (TRIM(barcode) <> ''),
    is_primary         INTEGER NOT NULL DEFAULT 0 CHECK (is_primary IN (0, 1)),
    is_deleted         INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version        INTEGER NOT NULL DEFAULT 0,
    created_at_utc     INTEGER NOT NULL,
    updated_at_utc     INTEGER NOT NULL,
    updated_by_user_id BLOB
);
CREATE UNIQUE INDEX ux_item_barcodes_barcode ON item_barcodes (barcode) WHERE is_deleted = 0;
CREATE INDEX ix_item_barcodes_item ON item_barcodes (item_id);

CREATE TABLE active_ingredients (
    id                 BLOB    NOT NULL PRIMARY KEY,
    name_en            TEXT    NOT NULL CHECK (TRIM(name_en) <> ''),
    name_ar            TEXT    NOT NULL DEFAULT '',
    atc_code           TEXT    NOT NULL DEFAULT '',
    search_normalized  TEXT    NOT NULL DEFAULT '',
    is_deleted         INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    deleted_at_utc     INTEGER,
    row_version        INTEGER NOT NULL DEFAULT 0,
    created_at_utc     INTEGER NOT NULL,
    created_by_user_id BLOB,
    updated_at_utc     INTEGER NOT NULL,
    updated_by_user_id BLOB
);
CREATE UNIQUE INDEX ux_active_ingredients_name_en ON active_ingredients (name_en) WHERE is_deleted = 0;

-- One live link per (item, ingredient); the strength unit is one of the six units.
CREATE TABLE item_ingredients (
    id                 BLOB    NOT NULL PRIMARY KEY,
    item_id            BLOB    NOT NULL REFERENCES items (id),
    ingredient_id      BLOB    NOT NULL REFERENCES active_ingredients (id),
    -- Scaled integer strength (IngredientStore passes it already scaled).
    strength_value     INTEGER NOT NULL DEFAULT 0 CHECK (strength_value >= 0),
    strength_unit      TEXT    NOT NULL CHECK (strength_unit IN ('mg', 'mcg', 'g', 'ml', 'IU', '%')),
    is_primary         INTEGER NOT NULL DEFAULT 0 CHECK (is_primary IN (0, 1)),
    is_deleted         INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    deleted_at_utc     INTEGER,
    row_version        INTEGER NOT NULL DEFAULT 0,
    created_at_utc     INTEGER NOT NULL,
    updated_at_utc     INTEGER NOT NULL,
    updated_by_user_id BLOB
);
CREATE UNIQUE INDEX ux_item_ingredients_live ON item_ingredients (item_id, ingredient_id) WHERE is_deleted = 0;
CREATE INDEX ix_item_ingredients_ingredient ON item_ingredients (ingredient_id);
