-- 008 Sale status transitions: a sale moves Parked -> Completed, Parked -> Voided or
-- Completed -> Voided, and never back.

CREATE TRIGGER trg_sales_status_transition
BEFORE UPDATE OF status ON sales
WHEN NEW.status IS NOT OLD.status
 AND NOT ((OLD.status = 'Parked'    AND NEW.status IN ('Completed', 'Voided'))
       OR (OLD.status = 'Completed' AND NEW.status = 'Voided'))
BEGIN
    SELECT RAISE(ABORT, 'sales: status may only move Parked -> Completed/Voided or Completed -> Voided');
END;
