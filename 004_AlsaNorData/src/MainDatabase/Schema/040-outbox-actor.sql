-- 040 Outbox actor: the session user responsible for each outbox change, carried on the wire
-- so the receiving side applies it under that user. NULL for setup and device-only events.

ALTER TABLE outbox_messages ADD COLUMN actor_user_id BLOB;
