-- 016 Open the seeded gate: a new database is usable before it is enrolled, so the gate a
-- database was seeded with is opened. seed-once.sql now seeds the gate as 'normal'; this
-- opens the gate of a database seeded earlier that is still waiting for activation and has
-- never been enrolled.

UPDATE sync_gate
   SET gate_state           = 'normal',
       local_writes_blocked = 0,
       block_reason         = '',
       updated_at_utc       = CAST(strftime('%s', 'now') AS INTEGER) * 1000
 WHERE id = 1
   AND gate_state = 'awaiting_activation'
   AND NOT EXISTS (SELECT 1 FROM devices
                    WHERE is_this_device = 1 AND enrolled_device_id IS NOT NULL
                      AND enrolled_device_id <> '');
