-- 037 Therapeutic group: a catalogue entry's therapeutic classification, a path written
-- "system / group / ..." and browsed one level at a time.

ALTER TABLE drug_catalogue ADD COLUMN therapeutic_group TEXT NOT NULL DEFAULT '';
CREATE INDEX ix_drug_catalogue_therapeutic_group ON drug_catalogue (therapeutic_group);
