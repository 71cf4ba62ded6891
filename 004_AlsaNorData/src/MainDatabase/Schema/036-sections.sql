-- 036 Sections: the register of a branch's storage sections. A batch's location_code stays
-- free text; a section whose code matches it names that shelf, and a code with no section is
-- reported as unregistered rather than refused.

CREATE TABLE sections (
    id             BLOB    NOT NULL PRIMARY KEY,
    branch_id      BLOB    NOT NULL REFERENCES branches (id),
    code           TEXT    NOT NULL CHECK (TRIM(code) <> ''),
    name_ar        TEXT    NOT NULL CHECK (TRIM(name_ar) <> ''),
    kind           TEXT    NOT NULL DEFAULT 'Shelf'
                           CHECK (kind IN ('Shelf', 'Fridge', 'Controlled', 'Quarantine')),
    sort_order     INTEGER NOT NULL DEFAULT 0,
    notes          TEXT    NOT NULL DEFAULT '',
    is_deleted     INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    deleted_at_utc INTEGER,
    row_version    INTEGER NOT NULL DEFAULT 0,
    created_at_utc INTEGER NOT NULL,
    updated_at_utc INTEGER NOT NULL
);
CREATE UNIQUE INDEX ux_sections_branch_code ON sections (branch_id, code) WHERE is_deleted = 0;
