-- 030 Wholesale price: an item's wholesale pack price and the customers who buy at it.
-- 0 means the item has no wholesale price and sells at retail to everyone.

ALTER TABLE items ADD COLUMN pack_wholesale_price INTEGER NOT NULL DEFAULT 0 CHECK (pack_wholesale_price >= 0);
-- NULL (a customer shell from a partial sync payload) reads as retail.
ALTER TABLE customers ADD COLUMN is_wholesale INTEGER DEFAULT 0 CHECK (is_wholesale IS NULL OR is_wholesale IN (0, 1));
