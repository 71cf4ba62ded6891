-- 019 Receipt footer thanks: the pharmacy's own thank-you line under every receipt.

ALTER TABLE tenant ADD COLUMN receipt_footer_thanks TEXT NOT NULL DEFAULT '';
