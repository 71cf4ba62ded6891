-- 007 Diagnostic views: read-only views an operator (or the diagnostic bundle) can query to
-- see where a stored balance disagrees with the ledger it is derived from.

-- Batches whose qty_on_hand_base differs from the sum of their stock movements.
CREATE VIEW v_batch_balance_drift AS
SELECT b.id                AS item_batch_id,
       b.branch_id         AS branch_id,
       b.item_id           AS item_id,
       b.qty_on_hand_base  AS stored_qty_base,
       COALESCE((SELECT SUM(m.qty_delta) FROM stock_movements m WHERE m.item_batch_id = b.id), 0)
                           AS ledger_qty_base
  FROM item_batches b
 WHERE b.is_deleted = 0
   AND b.qty_on_hand_base <>
       COALESCE((SELECT SUM(m.qty_delta) FROM stock_movements m WHERE m.item_batch_id = b.id), 0);

-- Customers whose balance_amount differs from credit sales less payments.
CREATE VIEW v_customer_balance_drift AS
SELECT c.id             AS customer_id,
       c.balance_amount AS stored_balance_amount,
       COALESCE((SELECT SUM(s.credit_amount) FROM sales s
                  WHERE s.customer_id = c.id AND s.status <> 'Voided'), 0)
     - COALESCE((SELECT SUM(p.amount) FROM customer_payments p
                  WHERE p.customer_id = c.id), 0)
                        AS ledger_balance_amount
  FROM customers c
 WHERE c.is_deleted = 0
   AND c.balance_amount <>
       COALESCE((SELECT SUM(s.credit_amount) FROM sales s
                  WHERE s.customer_id = c.id AND s.status <> 'Voided'), 0)
     - COALESCE((SELECT SUM(p.amount) FROM customer_payments p
                  WHERE p.customer_id = c.id), 0);

-- Outbox rows by status.
CREATE VIEW v_outbox_status AS
SELECT status, COUNT(*) AS row_count, MIN(sequence) AS first_sequence, MAX(sequence) AS last_sequence
  FROM outbox_messages
 GROUP BY status;
