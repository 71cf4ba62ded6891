-- 041 One cursor, one row: sync_state holds exactly one row per stream. Duplicates are folded
-- into the row that pulled furthest, and the stream name becomes unique (the cursor upsert's
-- ON CONFLICT(stream_name) target).

DELETE FROM sync_state
 WHERE id NOT IN (
        SELECT (SELECT s2.id FROM sync_state s2
                 WHERE s2.stream_name = s1.stream_name
                 ORDER BY s2.last_pulled_server_seq DESC, s2.updated_at_utc DESC, s2.id DESC
                 LIMIT 1)
          FROM sync_state s1
         GROUP BY s1.stream_name);

DROP INDEX ix_sync_state_stream;
CREATE UNIQUE INDEX ux_sync_state_stream ON sync_state (stream_name);
