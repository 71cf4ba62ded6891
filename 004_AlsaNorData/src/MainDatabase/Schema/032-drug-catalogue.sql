-- 032 Drug catalogue: a reference list of drugs imported from an outside source, searchable
-- before the pharmacy stocks them; pulling an entry creates an item and remembers which.

CREATE TABLE drug_catalogue (
    id                 BLOB    NOT NULL PRIMARY KEY,
    source_name        TEXT    NOT NULL,
    catalogue_code     TEXT    NOT NULL,
    trade_name_ar      TEXT    NOT NULL DEFAULT '',
    trade_name_en      TEXT    NOT NULL DEFAULT '',
    scientific_name_ar TEXT    NOT NULL DEFAULT '',
    scientific_name_en TEXT    NOT NULL DEFAULT '',
    company_ar         TEXT    NOT NULL DEFAULT '',
    company_en         TEXT    NOT NULL DEFAULT '',
    dosage_form_ar     TEXT    NOT NULL DEFAULT '',
    dosage_form_en     TEXT    NOT NULL DEFAULT '',
    strength_text      TEXT    NOT NULL DEFAULT '',
    pack_description   TEXT    NOT NULL DEFAULT '',
    search_normalized  TEXT    NOT NULL DEFAULT '',
    pulled_item_id     BLOB    REFERENCES items (id),
    pulled_at_utc      INTEGER,
    is_deleted         INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version        INTEGER NOT NULL DEFAULT 0,
    created_at_utc     INTEGER NOT NULL,
    updated_at_utc     INTEGER NOT NULL
);
-- The import upserts on (source_name, catalogue_code) among live rows.
CREATE UNIQUE INDEX ux_drug_catalogue_source_code ON drug_catalogue (source_name, catalogue_code) WHERE is_deleted = 0;
CREATE INDEX ix_drug_catalogue_search ON drug_catalogue (search_normalized);
CREATE INDEX ix_drug_catalogue_trade_name ON drug_catalogue (trade_name_ar, trade_name_en, catalogue_code);
