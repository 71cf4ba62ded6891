-- 015 Quarantine immunity: a quarantined event's original bytes and hash are evidence and
-- never change; the row is never deleted. Only its resolution may be recorded.

CREATE TRIGGER trg_sync_quarantine_original_final
BEFORE UPDATE ON sync_quarantine
WHEN NEW.id IS NOT OLD.id
  OR NEW.event_id IS NOT OLD.event_id
  OR NEW.txn_id IS NOT OLD.txn_id
  OR NEW.ledger_class IS NOT OLD.ledger_class
  OR NEW.entity_type IS NOT OLD.entity_type
  OR NEW.original_payload IS NOT OLD.original_payload
  OR NEW.original_sha256 IS NOT OLD.original_sha256
  OR NEW.original_size_bytes IS NOT OLD.original_size_bytes
  OR NEW.money_impact_minor IS NOT OLD.money_impact_minor
  OR NEW.quarantined_at_utc IS NOT OLD.quarantined_at_utc
BEGIN
    SELECT RAISE(ABORT, 'sync_quarantine: the quarantined original is final');
END;

CREATE TRIGGER trg_sync_quarantine_no_delete
BEFORE DELETE ON sync_quarantine
BEGIN
    SELECT RAISE(ABORT, 'sync_quarantine: a quarantined event is never deleted');
END;
