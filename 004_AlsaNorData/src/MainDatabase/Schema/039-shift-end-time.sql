-- 039 Shift end time: a shift preset may name where it ends (minutes after midnight; a value
-- below the start runs past midnight). NULL keeps a shift scheduled from its start alone.

ALTER TABLE work_shifts ADD COLUMN end_minute_of_day INTEGER
    CHECK (end_minute_of_day IS NULL OR end_minute_of_day BETWEEN 0 AND 1439);
