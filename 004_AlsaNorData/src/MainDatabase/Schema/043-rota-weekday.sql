-- 043 Rota weekday: an employee's rota names one shift per weekday (0 = Sunday ... 6 = Saturday,
-- the numbering of System.DayOfWeek), so each shift assignment row says which weekday it covers.
-- NULL is a row written before the rota had weekdays; it covers no day.

ALTER TABLE employee_shift_assignments ADD COLUMN weekday INTEGER
    CHECK (weekday IS NULL OR weekday BETWEEN 0 AND 6);
