-- 035 Trigram index: a second FTS5 index over the item search document with the trigram
-- tokenizer, for substring matches inside a word. The three document triggers are replaced
-- so they keep both indexes in step, and the new index is filled from the documents.

CREATE VIRTUAL TABLE items_tri USING fts5(
    name_ar, name_en, scientific_name, sku,
    content = 'item_search_docs',
    content_rowid = 'doc_id',
    tokenize = 'trigram'
);

DROP TRIGGER trg_isd_ai;
DROP TRIGGER trg_isd_ad;
DROP TRIGGER trg_isd_au;

CREATE TRIGGER trg_isd_ai AFTER INSERT ON item_search_docs
BEGIN
    INSERT INTO items_fts (rowid, name_ar, name_en, scientific_name, sku)
    VALUES (NEW.doc_id, NEW.name_ar, NEW.name_en, NEW.scientific_name, NEW.sku);
    INSERT INTO items_tri (rowid, name_ar, name_en, scientific_name, sku)
    VALUES (NEW.doc_id, NEW.name_ar, NEW.name_en, NEW.scientific_name, NEW.sku);
END;

CREATE TRIGGER trg_isd_ad AFTER DELETE ON item_search_docs
BEGIN
    INSERT INTO items_fts (items_fts, rowid, name_ar, name_en, scientific_name, sku)
    VALUES ('delete', OLD.doc_id, OLD.name_ar, OLD.name_en, OLD.scientific_name, OLD.sku);
    INSERT INTO items_tri (items_tri, rowid, name_ar, name_en, scientific_name, sku)
    VALUES ('delete', OLD.doc_id, OLD.name_ar, OLD.name_en, OLD.scientific_name, OLD.sku);
END;

CREATE TRIGGER trg_isd_au AFTER UPDATE ON item_search_docs
BEGIN
    INSERT INTO items_fts (items_fts, rowid, name_ar, name_en, scientific_name, sku)
    VALUES ('delete', OLD.doc_id, OLD.name_ar, OLD.name_en, OLD.scientific_name, OLD.sku);
    INSERT INTO items_fts (rowid, name_ar, name_en, scientific_name, sku)
    VALUES (NEW.doc_id, NEW.name_ar, NEW.name_en, NEW.scientific_name, NEW.sku);
    INSERT INTO items_tri (items_tri, rowid, name_ar, name_en, scientific_name, sku)
    VALUES ('delete', OLD.doc_id, OLD.name_ar, OLD.name_en, OLD.scientific_name, OLD.sku);
    INSERT INTO items_tri (rowid, name_ar, name_en, scientific_name, sku)
    VALUES (NEW.doc_id, NEW.name_ar, NEW.name_en, NEW.scientific_name, NEW.sku);
END;

INSERT INTO items_tri (items_tri) VALUES ('rebuild');
