-- 034 Item sound key: a phonetic key of the Arabic name (ArabicSoundMap) on items, search
-- terms and catalogue entries, so a misspelt name still finds its item. SoundKeyRebuild fills
-- the keys of existing rows.

ALTER TABLE items ADD COLUMN sound_key TEXT DEFAULT '';
ALTER TABLE item_search_terms ADD COLUMN sound_key TEXT NOT NULL DEFAULT '';
ALTER TABLE drug_catalogue ADD COLUMN sound_key TEXT NOT NULL DEFAULT '';

CREATE INDEX ix_items_sound_key ON items (sound_key);
CREATE INDEX ix_item_search_terms_sound_key ON item_search_terms (sound_key);
CREATE INDEX ix_drug_catalogue_sound_key ON drug_catalogue (sound_key);
