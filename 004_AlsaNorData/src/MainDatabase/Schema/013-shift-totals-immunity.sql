-- 013 Shift totals immunity: the figures a closed shift was signed off with -- expected,
-- counted and variance, and the totals printed on its shift report -- are final.

CREATE TRIGGER trg_cash_sessions_totals_final
BEFORE UPDATE ON cash_sessions
WHEN OLD.status <> 'Open' AND (
       NEW.opening_float_amount IS NOT OLD.opening_float_amount
    OR NEW.expected_cash_amount IS NOT OLD.expected_cash_amount
    OR NEW.counted_cash_amount IS NOT OLD.counted_cash_amount
    OR NEW.variance_amount IS NOT OLD.variance_amount
    OR NEW.total_sales_amount IS NOT OLD.total_sales_amount
    OR NEW.total_cash_sales_amount IS NOT OLD.total_cash_sales_amount
    OR NEW.total_card_sales_amount IS NOT OLD.total_card_sales_amount
    OR NEW.total_credit_sales_amount IS NOT OLD.total_credit_sales_amount
    OR NEW.total_refunds_amount IS NOT OLD.total_refunds_amount
    OR NEW.total_payins_amount IS NOT OLD.total_payins_amount
    OR NEW.total_payouts_amount IS NOT OLD.total_payouts_amount
    OR NEW.total_customer_payments_amount IS NOT OLD.total_customer_payments_amount
    OR NEW.sales_count IS NOT OLD.sales_count)
BEGIN
    SELECT RAISE(ABORT, 'cash_sessions: a closed shift''s totals are final');
END;
