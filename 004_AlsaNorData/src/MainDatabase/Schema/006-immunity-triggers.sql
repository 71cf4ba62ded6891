-- 006 Immunity triggers: a committed sale's figures, its lines and its payments are final.
-- A correction is a new row (a return or a void), never an edit or a delete.

CREATE TRIGGER trg_sales_no_delete
BEFORE DELETE ON sales
WHEN OLD.status <> 'Parked'
BEGIN
    SELECT RAISE(ABORT, 'sales: a committed sale cannot be deleted');
END;

-- Status, the void fields, the print count, notes and the bookkeeping columns may change;
-- the invoice's identity and money may not once it is no longer Parked.
CREATE TRIGGER trg_sales_immutable_figures
BEFORE UPDATE ON sales
WHEN OLD.status <> 'Parked' AND (
       NEW.id IS NOT OLD.id
    OR NEW.branch_id IS NOT OLD.branch_id
    OR NEW.invoice_number IS NOT OLD.invoice_number
    OR NEW.sale_datetime_utc IS NOT OLD.sale_datetime_utc
    OR NEW.business_date IS NOT OLD.business_date
    OR NEW.cash_session_id IS NOT OLD.cash_session_id
    OR NEW.app_user_id IS NOT OLD.app_user_id
    OR NEW.customer_id IS NOT OLD.customer_id
    OR NEW.device_id IS NOT OLD.device_id
    OR NEW.subtotal_amount IS NOT OLD.subtotal_amount
    OR NEW.line_discount_amount IS NOT OLD.line_discount_amount
    OR NEW.invoice_discount_amount IS NOT OLD.invoice_discount_amount
    OR NEW.taxable_base_amount IS NOT OLD.taxable_base_amount
    OR NEW.tax_amount IS NOT OLD.tax_amount
    OR NEW.rounding_adjustment_amount IS NOT OLD.rounding_adjustment_amount
    OR NEW.total_amount IS NOT OLD.total_amount
    OR NEW.paid_amount IS NOT OLD.paid_amount
    OR NEW.change_amount IS NOT OLD.change_amount
    OR NEW.credit_amount IS NOT OLD.credit_amount
    OR NEW.insurance_amount IS NOT OLD.insurance_amount
    OR NEW.cost_of_goods_amount IS NOT OLD.cost_of_goods_amount
    OR NEW.payment_method IS NOT OLD.payment_method)
BEGIN
    SELECT RAISE(ABORT, 'sales: a committed sale''s figures are final');
END;

CREATE TRIGGER trg_sale_lines_no_update
BEFORE UPDATE ON sale_lines
BEGIN
    SELECT RAISE(ABORT, 'sale_lines: an invoice line is final once stored');
END;

CREATE TRIGGER trg_sale_lines_no_delete
BEFORE DELETE ON sale_lines
BEGIN
    SELECT RAISE(ABORT, 'sale_lines: an invoice line is final once stored');
END;

CREATE TRIGGER trg_sale_payments_no_update
BEFORE UPDATE ON sale_payments
BEGIN
    SELECT RAISE(ABORT, 'sale_payments: a payment row is final once stored');
END;

CREATE TRIGGER trg_sale_payments_no_delete
BEFORE DELETE ON sale_payments
BEGIN
    SELECT RAISE(ABORT, 'sale_payments: a payment row is final once stored');
END;
