-- 031 Search layers: the item search document (one row per item, kept by ItemSearchDocRebuild),
-- its FTS5 word index, and the search terms (synonyms) that also find an item.
-- The document triggers trg_isd_ai / trg_isd_ad / trg_isd_au keep the index in step; the
-- rebuild drops and restores all three as a set.

CREATE TABLE item_search_docs (
    doc_id          INTEGER PRIMARY KEY,
    item_id         BLOB    NOT NULL UNIQUE REFERENCES items (id),
    name_ar         TEXT    NOT NULL DEFAULT '',
    name_en         TEXT    NOT NULL DEFAULT '',
    scientific_name TEXT    NOT NULL DEFAULT '',
    sku             TEXT    NOT NULL DEFAULT '',
    updated_at_utc  INTEGER NOT NULL
);

CREATE VIRTUAL TABLE items_fts USING fts5(
    name_ar, name_en, scientific_name, sku,
    content = 'item_search_docs',
    content_rowid = 'doc_id',
    tokenize = 'unicode61 remove_diacritics 2'
);

CREATE TRIGGER trg_isd_ai AFTER INSERT ON item_search_docs
BEGIN
    INSERT INTO items_fts (rowid, name_ar, name_en, scientific_name, sku)
    VALUES (NEW.doc_id, NEW.name_ar, NEW.name_en, NEW.scientific_name, NEW.sku);
END;

CREATE TRIGGER trg_isd_ad AFTER DELETE ON item_search_docs
BEGIN
    INSERT INTO items_fts (items_fts, rowid, name_ar, name_en, scientific_name, sku)
    VALUES ('delete', OLD.doc_id, OLD.name_ar, OLD.name_en, OLD.scientific_name, OLD.sku);
END;

CREATE TRIGGER trg_isd_au AFTER UPDATE ON item_search_docs
BEGIN
    INSERT INTO items_fts (items_fts, rowid, name_ar, name_en, scientific_name, sku)
    VALUES ('delete', OLD.doc_id, OLD.name_ar, OLD.name_en, OLD.scientific_name, OLD.sku);
    INSERT INTO items_fts (rowid, name_ar, name_en, scientific_name, sku)
    VALUES (NEW.doc_id, NEW.name_ar, NEW.name_en, NEW.scientific_name, NEW.sku);
END;

-- Extra words that find an item (a synonym, a local name), normalised for matching, with their kind,
-- source and evidence.
CREATE TABLE item_search_terms (
    id                 BLOB    NOT NULL PRIMARY KEY,
    item_id            BLOB    NOT NULL REFERENCES items (id),
    term               TEXT    NOT NULL CHECK (TRIM(term) <> ''),
    term_normalized    TEXT    NOT NULL,
    -- What the term is (Trade, Foreign, Scientific, Shorthand, Synonym...), where it came from
    -- (SearchTermSource: Catalogue, Manual, Learned) and how often a sale chose the item for it.
    kind               TEXT    NOT NULL DEFAULT 'Synonym',
    source             TEXT    NOT NULL DEFAULT 'Manual' CHECK (source IN ('Catalogue', 'Manual', 'Learned')),
    evidence_count     INTEGER NOT NULL DEFAULT 0 CHECK (evidence_count >= 0),
    is_deleted         INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1)),
    row_version        INTEGER NOT NULL DEFAULT 0,
    created_at_utc     INTEGER NOT NULL,
    created_by_user_id BLOB,
    updated_at_utc     INTEGER NOT NULL,
    updated_by_user_id BLOB
);
CREATE UNIQUE INDEX ux_item_search_terms_live ON item_search_terms (item_id, term_normalized) WHERE is_deleted = 0;
CREATE INDEX ix_item_search_terms_normalized ON item_search_terms (term_normalized);
