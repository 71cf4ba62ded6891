-- 042 Debt write-off approver: a customer payment records who approved it, so a write-off
-- of customer debt names the owner who allowed it.

ALTER TABLE customer_payments ADD COLUMN approved_by_user_id BLOB REFERENCES app_users (id);
