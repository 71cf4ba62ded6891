-- 010 Cash session immunity: a closed (or force-closed) session stays closed and stays in
-- the database.

CREATE TRIGGER trg_cash_sessions_no_reopen
BEFORE UPDATE OF status ON cash_sessions
WHEN OLD.status <> 'Open' AND NEW.status IS NOT OLD.status
BEGIN
    SELECT RAISE(ABORT, 'cash_sessions: a closed session cannot be reopened');
END;

CREATE TRIGGER trg_cash_sessions_no_delete
BEFORE DELETE ON cash_sessions
BEGIN
    SELECT RAISE(ABORT, 'cash_sessions: a cash session is never deleted');
END;
