/*
 * Keeps staff records, shift presets and the weekday rota in the main SQLite database. Reads open
 * their own read connection and map rows into listings or a rota. Each write checks its arguments
 * first, then reads the clock once and hands one delegate to the write gate, together with a
 * WriteIntent naming every table the delegate touches. Inside the delegate the order is always
 * permission check, then the row writes, then RowSnapshotWriter queues each changed row. Rota
 * dates are tenant-local calendar strings from BusinessCalendar. Assigning or clearing a weekday
 * closes the open assignments rather than overwriting them, so a weekday's history is a chain of
 * date ranges.
 */
using Microsoft.Data.Sqlite;

using AlsaNor.Core.Attendance;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Time;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Hr;

/// <summary>
/// The HR employee file in the main database: <c>employees</c>, the <c>work_shifts</c> presets and
/// the weekly rota in <c>employee_shift_assignments</c>.
/// </summary>
/// <remarks>
/// <para>
/// <b>The rota.</b> An assignment row gives one weekday one shift, in effect from
/// <c>effective_from</c> up to, but not including, <c>effective_to</c> (local calendar dates,
/// <c>yyyy-MM-dd</c>; no end means still in effect). A weekday with no row in effect today, or whose
/// shift preset is deleted, is a day off.
/// </para>
/// <para>
/// <b>Writes.</b> Every write goes through the write gate, is refused unless the acting user may
/// manage staff, and queues the changed row's snapshot for sync (these are master tables).
/// </para>
/// </remarks>
public sealed class EmployeeFileStore
{
    /// <summary>
    /// Runs every write delegate on the connection it supplies; each write here lists
    /// outbox_messages and sync_gate in its intent because the delegate queues a row snapshot.
    /// </summary>
    private readonly IMainDbWriteGate _gate;
    /// <summary>
    /// Used only by the reading methods; writes work on the connection the gate passes in.
    /// </summary>
    private readonly IMainDbConnectionSource _connections;
    /// <summary>
    /// Each write reads this once, before entering the gate, so the created, updated and snapshot
    /// stamps of one call all share one instant.
    /// </summary>
    private readonly IClock _clock;

    public EmployeeFileStore(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);

        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// The employee's weekly rota as it stands today; <see cref="EmployeeRota.Empty"/> when no
    /// weekday has a shift.
    /// </summary>
    public async Task<EmployeeRota> ReadRotaAsync(Guid hrEmployeeId, CancellationToken cancellationToken = default)
    {
        // The connection is disposed through await using, with ConfigureAwait(false) applied to
        // the disposal as well.
        var connection = _connections.OpenRead();
        await using (connection.ConfigureAwait(false))
        {
            // "Today" is the tenant's local calendar date, the same local time the check-in uses
            // to pick the weekday.
            var tenant = await SaleContextReader.ReadTenantAsync(connection, cancellationToken).ConfigureAwait(false);
            // The result is a date string that the query compares with effective_from and
            // effective_to as text; this works because the yyyy-MM-dd form sorts in the same order
            // as the dates.
            var today = new BusinessCalendar(_clock, tenant.TimeZoneId, tenant.DayCutoffMinutes).Today();

            await using var command = connection.CreateCommand();
            // The latest start comes first, so where two rows for one weekday are both in effect
            // the later assignment is the one read.
            command.CommandText =
                """
                SELECT a.weekday, s.start_minute_of_day, s.grace_minutes, s.end_minute_of_day
                FROM employee_shift_assignments a
                JOIN work_shifts s ON s.id = a.work_shift_id AND s.is_deleted = 0
                WHERE a.employee_id = @employee
                  AND a.weekday IS NOT NULL
                  AND a.effective_from <= @today
                  AND (a.effective_to IS NULL OR a.effective_to > @today)
                ORDER BY a.weekday, a.effective_from DESC, a.created_at_utc DESC;
                """;
            // Ids are stored as big-endian 16-byte blobs, so the Guid is converted with
            // GuidBigEndian to match the stored bytes.
            command.Parameters.Add(new SqliteParameter("@employee", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(hrEmployeeId) });
            command.Parameters.Add(new SqliteParameter("@today", today));

            var days = new List<RotaDay>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The column holds the DayOfWeek number, 0 for Sunday through 6 for Saturday, as
                // AssignShiftAsync writes it.
                var weekday = (DayOfWeek)reader.GetInt32(0);
                // Rows arrive grouped by weekday with the preferred row first, so any further row
                // for the same weekday is skipped. Example: two Monday rows are both in effect,
                // one from this week and one from last month; the one from this week is kept.
                if (days.Count > 0 && days[^1].Weekday == weekday)
                    continue;

                // As WorkShiftListing.Schedule: a shift with an end is a window, one without is
                // scheduled from its start alone.
                var schedule = reader.IsDBNull(3)
                    ? ShiftSchedule.At(reader.GetInt32(1), reader.GetInt32(2))
                    : ShiftSchedule.Between(reader.GetInt32(1), reader.GetInt32(3), reader.GetInt32(2));
                // Weekdays arrive in ascending order, so the list holds at most seven entries, one
                // per weekday, in that order.
                days.Add(new RotaDay(weekday, schedule));
            }

            // When no weekday has a row in effect, the shared Empty value is returned instead of a
            // rota built from an empty list.
            return days.Count == 0 ? EmployeeRota.Empty : EmployeeRota.From(days);
        }
    }

    /// <summary>Every employee not deleted, by code.</summary>
    public async Task<IReadOnlyList<EmployeeFile>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Rows are collected in employee_code order, as the query sorts them.
        var rows = new List<EmployeeFile>();
        await using var connection = _connections.OpenRead();
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText =
            """
            SELECT id, employee_code, full_name_ar, job_title, department_ar, phone, employment_status,
                   base_wage_amount, wage_type, attendance_required, hire_date, termination_date
            FROM employees
            WHERE is_deleted = 0
            ORDER BY employee_code;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Columns are read by position in SELECT order. The id blob is converted back from
            // big-endian, attendance_required is read as true only when it is 1, and hire and
            // termination dates may be NULL.
            rows.Add(new EmployeeFile(
                GuidBigEndian.FromBytes((byte[])reader[0]), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetInt64(7), reader.GetString(8),
                reader.GetInt64(9) == 1,
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11)));
        }

        return rows;
    }

    /// <summary>The shift presets not deleted, by start time.</summary>
    public async Task<IReadOnlyList<WorkShiftListing>> ListShiftsAsync(CancellationToken cancellationToken = default)
    {
        // Rows are collected by start minute, with name breaking ties.
        var rows = new List<WorkShiftListing>();
        await using var connection = _connections.OpenRead();
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText =
            """
            SELECT id, name_ar, start_minute_of_day, grace_minutes, end_minute_of_day
            FROM work_shifts
            WHERE is_deleted = 0
            ORDER BY start_minute_of_day, name_ar;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A NULL end_minute_of_day becomes a null end, meaning the shift is scheduled from its
            // start alone.
            rows.Add(new WorkShiftListing(
                GuidBigEndian.FromBytes((byte[])reader[0]), reader.GetString(1), reader.GetInt32(2), reader.GetInt32(3),
                reader.IsDBNull(4) ? null : reader.GetInt32(4)));
        }

        return rows;
    }

    /// <summary>
    /// Adds an employee to the file, Active from today. A blank code takes the next
    /// <c>EMP-</c> code.
    /// </summary>
    /// <exception cref="ArgumentException">The name is blank, the wage negative or the wage type unknown.</exception>
    /// <exception cref="UnauthorizedAccessException">The actor may not manage staff.</exception>
    public Task<Guid> CreateAsync(
        string employeeCode,
        string fullNameAr,
        string jobTitle,
        string departmentAr,
        string phone,
        long baseWageMilli,
        string wageType,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the gate is entered, so invalid input throws without any database
        // work.
        ArgumentException.ThrowIfNullOrWhiteSpace(fullNameAr);
        RequireWage(baseWageMilli, wageType);
        // The id is made here so the insert, the queued snapshot and the return value all carry
        // the same id.
        var employeeId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("employees", "number_sequences", "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                // The permission check comes first inside the delegate, so a refused actor causes
                // no code allocation and no insert.
                await ActorAuthority.RequireAsync(connection, actingAppUserId, PosPermission.ManageStaff, ct).ConfigureAwait(false);
                var today = await TodayAsync(connection, nowUtcMs, ct).ConfigureAwait(false);
                var branchId = await SaleContextReader.ReadThisBranchAsync(connection, ct).ConfigureAwait(false);
                // A blank code is drawn from the EmployeeCode sequence; the allocator is also
                // given the employees table and its employee_code column, which is why
                // number_sequences is in the write intent. A code that is given is only trimmed.
                var code = string.IsNullOrWhiteSpace(employeeCode)
                    ? await NumberSequenceAllocator.NextFreeFormattedAsync(
                        connection, NumberSequences.EmployeeCode, "employees", "employee_code", nowUtcMs, ct).ConfigureAwait(false)
                    : employeeCode.Trim();

                await using var command = WriteGate.CreateCommand(connection);
                // A new employee starts Active, with attendance required and today as the hire
                // date; the created and updated stamps and users start out equal.
                command.CommandText =
                    """
                    INSERT INTO employees
                        (id, employee_code, full_name_ar, job_title, department_ar, phone, employment_status,
                         base_wage_amount, wage_type, attendance_required, hire_date, branch_id,
                         created_at_utc, created_by_user_id, updated_at_utc, updated_by_user_id)
                    VALUES
                        (@id, @code, @name, @job, @department, @phone, 'Active',
                         @wage, @wageType, 1, @today, @branch,
                         @now, @user, @now, @user);
                    """;
                command.Parameters.Add(Blob("@id", employeeId));
                command.Parameters.Add(new SqliteParameter("@code", code));
                command.Parameters.Add(new SqliteParameter("@name", fullNameAr.Trim()));
                // Missing optional text is stored as an empty string, which is why ListAsync reads
                // these columns with GetString and no null check.
                command.Parameters.Add(new SqliteParameter("@job", jobTitle ?? string.Empty));
                command.Parameters.Add(new SqliteParameter("@department", departmentAr ?? string.Empty));
                command.Parameters.Add(new SqliteParameter("@phone", phone ?? string.Empty));
                command.Parameters.Add(new SqliteParameter("@wage", baseWageMilli));
                command.Parameters.Add(new SqliteParameter("@wageType", wageType));
                command.Parameters.Add(new SqliteParameter("@today", today));
                command.Parameters.Add(Blob("@branch", branchId));
                command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                command.Parameters.Add(Blob("@user", actingAppUserId));
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                // The snapshot is queued on the same connection after the insert, so it reflects
                // the row just written.
                await RowSnapshotWriter.QueueAsync(connection, "employees", employeeId, actingAppUserId, nowUtcMs, ct).ConfigureAwait(false);
                return employeeId;
            },
            cancellationToken);
    }

    /// <summary>Changes an employee's job, department and wage.</summary>
    /// <exception cref="UnknownEmployeeException">No such employee.</exception>
    public Task SetEmploymentAsync(
        Guid employeeId,
        string jobTitle,
        string departmentAr,
        long baseWageMilli,
        string wageType,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        // Unlike CreateAsync, no name is taken here, so only the wage and wage type are checked.
        RequireWage(baseWageMilli, wageType);
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("employees", "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                await ActorAuthority.RequireAsync(connection, actingAppUserId, PosPermission.ManageStaff, ct).ConfigureAwait(false);
                await using var command = WriteGate.CreateCommand(connection);
                // Only a live employee matches; row_version goes up by one on each change.
                command.CommandText =
                    """
                    UPDATE employees
                       SET job_title = @job, department_ar = @department, base_wage_amount = @wage,
                           wage_type = @wageType, row_version = row_version + 1,
                           updated_at_utc = @now, updated_by_user_id = @user
                     WHERE id = @id AND is_deleted = 0;
                    """;
                command.Parameters.Add(Blob("@id", employeeId));
                command.Parameters.Add(new SqliteParameter("@job", jobTitle ?? string.Empty));
                command.Parameters.Add(new SqliteParameter("@department", departmentAr ?? string.Empty));
                command.Parameters.Add(new SqliteParameter("@wage", baseWageMilli));
                command.Parameters.Add(new SqliteParameter("@wageType", wageType));
                command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                command.Parameters.Add(Blob("@user", actingAppUserId));
                // Zero rows affected means the id is unknown or the employee is deleted; the throw
                // happens before any snapshot is queued.
                if (await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                {
                    throw new UnknownEmployeeException(employeeId);
                }

                await RowSnapshotWriter.QueueAsync(connection, "employees", employeeId, actingAppUserId, nowUtcMs, ct).ConfigureAwait(false);
                // The bool exists only to give the delegate a result type; the public method
                // exposes it as a plain Task.
                return true;
            },
            cancellationToken);
    }

    /// <summary>Adds a shift preset.</summary>
    public Task<Guid> CreateShiftAsync(
        string nameAr,
        int startMinuteOfDay,
        int graceMinutes,
        int? endMinuteOfDay,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        // Bad names, start minutes, grace minutes or end minutes throw here, before the gate is
        // entered.
        RequireShift(nameAr, startMinuteOfDay, graceMinutes, endMinuteOfDay);
        var shiftId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("work_shifts", "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                await ActorAuthority.RequireAsync(connection, actingAppUserId, PosPermission.ManageStaff, ct).ConfigureAwait(false);
                var branchId = await SaleContextReader.ReadThisBranchAsync(connection, ct).ConfigureAwait(false);
                await using var command = WriteGate.CreateCommand(connection);
                command.CommandText =
                    """
                    INSERT INTO work_shifts
                        (id, name_ar, start_minute_of_day, grace_minutes, end_minute_of_day, branch_id,
                         created_at_utc, updated_at_utc, updated_by_user_id)
                    VALUES (@id, @name, @start, @grace, @end, @branch, @now, @now, @user);
                    """;
                command.Parameters.Add(Blob("@id", shiftId));
                // The shared parameters (@name, @start, @grace, @end, @now, @user) are the ones
                // UpdateShiftAsync also uses; only the insert adds @branch.
                AddShiftParameters(command, nameAr, startMinuteOfDay, graceMinutes, endMinuteOfDay, nowUtcMs, actingAppUserId);
                command.Parameters.Add(Blob("@branch", branchId));
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                await RowSnapshotWriter.QueueAsync(connection, "work_shifts", shiftId, actingAppUserId, nowUtcMs, ct).ConfigureAwait(false);
                return shiftId;
            },
            cancellationToken);
    }

    /// <summary>Changes a shift preset; false when there is no such live preset.</summary>
    public Task<bool> UpdateShiftAsync(
        Guid workShiftId,
        string nameAr,
        int startMinuteOfDay,
        int graceMinutes,
        int? endMinuteOfDay,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        RequireShift(nameAr, startMinuteOfDay, graceMinutes, endMinuteOfDay);
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("work_shifts", "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                await ActorAuthority.RequireAsync(connection, actingAppUserId, PosPermission.ManageStaff, ct).ConfigureAwait(false);
                await using var command = WriteGate.CreateCommand(connection);
                command.CommandText =
                    """
                    UPDATE work_shifts
                       SET name_ar = @name, start_minute_of_day = @start, grace_minutes = @grace,
                           end_minute_of_day = @end, row_version = row_version + 1,
                           updated_at_utc = @now, updated_by_user_id = @user
                     WHERE id = @id AND is_deleted = 0;
                    """;
                command.Parameters.Add(Blob("@id", workShiftId));
                AddShiftParameters(command, nameAr, startMinuteOfDay, graceMinutes, endMinuteOfDay, nowUtcMs, actingAppUserId);
                // Unlike SetEmploymentAsync, a missing or deleted preset returns false instead of
                // throwing, and nothing is queued.
                if (await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                {
                    return false;
                }

                await RowSnapshotWriter.QueueAsync(connection, "work_shifts", workShiftId, actingAppUserId, nowUtcMs, ct).ConfigureAwait(false);
                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Gives a weekday of the employee's rota a shift from today on: the assignment in effect for
    /// that weekday ends today and the new one starts today.
    /// </summary>
    /// <exception cref="UnknownEmployeeException">No such employee.</exception>
    /// <exception cref="ArgumentException">No such live shift preset.</exception>
    public Task<Guid> AssignShiftAsync(
        Guid employeeId,
        DayOfWeek weekday,
        Guid workShiftId,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        var assignmentId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("employee_shift_assignments", "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                await ActorAuthority.RequireAsync(connection, actingAppUserId, PosPermission.ManageStaff, ct).ConfigureAwait(false);
                // Both existence checks run before any assignment is ended, so an unknown employee
                // or preset leaves the rota untouched.
                if (!await ExistsAsync(connection, "SELECT COUNT(*) FROM employees WHERE id = @id AND is_deleted = 0;", employeeId, ct).ConfigureAwait(false))
                {
                    throw new UnknownEmployeeException(employeeId);
                }

                if (!await ExistsAsync(connection, "SELECT COUNT(*) FROM work_shifts WHERE id = @id AND is_deleted = 0;", workShiftId, ct).ConfigureAwait(false))
                {
                    throw new ArgumentException(FormattableString.Invariant($"Shift {workShiftId} does not exist."), nameof(workShiftId));
                }

                // The date is taken at the write's instant, so ending the old assignment and
                // starting the new one use the same day.
                var today = await TodayAsync(connection, nowUtcMs, ct).ConfigureAwait(false);
                // Closing the open assignments first leaves one open row per weekday: the old row
                // ends today and the new row starts today. Because effective_to is exclusive, the
                // two ranges meet without overlapping.
                await EndDayAsync(connection, employeeId, weekday, today, nowUtcMs, actingAppUserId, ct).ConfigureAwait(false);
                // Only the device and branch are used from the identity tuple.
                var (deviceId, branchId, _, _, _) = await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

                await using var command = WriteGate.CreateCommand(connection);
                command.CommandText =
                    """
                    INSERT INTO employee_shift_assignments
                        (id, employee_id, work_shift_id, weekday, effective_from, branch_id, device_id,
                         assigned_by_user_id, created_at_utc, updated_at_utc)
                    VALUES (@id, @employee, @shift, @weekday, @today, @branch, @device, @user, @now, @now);
                    """;
                command.Parameters.Add(Blob("@id", assignmentId));
                command.Parameters.Add(Blob("@employee", employeeId));
                command.Parameters.Add(Blob("@shift", workShiftId));
                // The weekday is stored as its DayOfWeek number, the form ReadRotaAsync casts
                // back.
                command.Parameters.Add(new SqliteParameter("@weekday", (int)weekday));
                command.Parameters.Add(new SqliteParameter("@today", today));
                command.Parameters.Add(Blob("@branch", branchId));
                command.Parameters.Add(Blob("@device", deviceId));
                command.Parameters.Add(Blob("@user", actingAppUserId));
                command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                await RowSnapshotWriter.QueueAsync(connection, "employee_shift_assignments", assignmentId, actingAppUserId, nowUtcMs, ct).ConfigureAwait(false);
                return assignmentId;
            },
            cancellationToken);
    }

    /// <summary>Makes a weekday of the employee's rota a day off from today on.</summary>
    public Task ClearDayAsync(
        Guid employeeId,
        DayOfWeek weekday,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("employee_shift_assignments", "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                await ActorAuthority.RequireAsync(connection, actingAppUserId, PosPermission.ManageStaff, ct).ConfigureAwait(false);
                var today = await TodayAsync(connection, nowUtcMs, ct).ConfigureAwait(false);
                // This is the same ending step AssignShiftAsync uses, with no insert after it, so
                // from today no row is in effect and ReadRotaAsync treats the weekday as a day
                // off. When nothing is open, no row changes.
                await EndDayAsync(connection, employeeId, weekday, today, nowUtcMs, actingAppUserId, ct).ConfigureAwait(false);
                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Ends today every assignment of the weekday still in effect; one that would only have started
    /// today is ended before it began.
    /// </summary>
    private static async Task EndDayAsync(
        SqliteConnection connection, Guid employeeId, DayOfWeek weekday, string today, long nowUtcMs, Guid actingAppUserId,
        CancellationToken ct)
    {
        // The ids are gathered and the reader disposed before any update runs, so the updates and
        // snapshot writes run with no reader open on the connection.
        var ended = new List<Guid>();
        await using (var select = WriteGate.CreateCommand(connection))
        {
            // This matches every assignment of the weekday not yet ended by today, including ones
            // whose effective_from is later than today.
            select.CommandText =
                """
                SELECT id FROM employee_shift_assignments
                WHERE employee_id = @employee AND weekday = @weekday
                  AND (effective_to IS NULL OR effective_to > @today);
                """;
            select.Parameters.Add(Blob("@employee", employeeId));
            select.Parameters.Add(new SqliteParameter("@weekday", (int)weekday));
            select.Parameters.Add(new SqliteParameter("@today", today));
            await using var reader = await select.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                ended.Add(GuidBigEndian.FromBytes((byte[])reader[0]));
            }
        }

        foreach (var id in ended)
        {
            await using var update = WriteGate.CreateCommand(connection);
            // An assignment in effect since last month gets effective_to today, so it stops
            // counting from today. One that starts today gets effective_to equal to today, its own
            // start. One due next week gets effective_to equal to its own effective_from. In the
            // last two cases the range is empty and never takes effect.
            update.CommandText =
                """
                UPDATE employee_shift_assignments
                   SET effective_to = CASE WHEN effective_from > @today THEN effective_from ELSE @today END,
                       updated_at_utc = @now
                 WHERE id = @id;
                """;
            update.Parameters.Add(Blob("@id", id));
            update.Parameters.Add(new SqliteParameter("@today", today));
            update.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // Each ended row queues its own snapshot with the same actor and instant.
            await RowSnapshotWriter.QueueAsync(connection, "employee_shift_assignments", id, actingAppUserId, nowUtcMs, ct).ConfigureAwait(false);
        }
    }

    /// <summary>The tenant's local calendar date at the write's instant.</summary>
    private static async Task<string> TodayAsync(SqliteConnection connection, long nowUtcMs, CancellationToken ct)
    {
        var tenant = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        // FixedInstantPayrollClock pins the calendar to nowUtcMs, so the date written matches the
        // instant stamped on the rows even if the delegate runs later than the clock read.
        return new BusinessCalendar(new FixedInstantPayrollClock(nowUtcMs), tenant.TimeZoneId, tenant.DayCutoffMinutes).Today();
    }

    private static async Task<bool> ExistsAsync(SqliteConnection connection, string sql, Guid id, CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = sql;
        command.Parameters.Add(Blob("@id", id));
        // COUNT comes back as a long; any other scalar is treated as not found.
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is long count && count > 0;
    }

    private static void RequireWage(long baseWageMilli, string wageType)
    {
        // A wage of zero is accepted; only negative values throw.
        ArgumentOutOfRangeException.ThrowIfNegative(baseWageMilli);
        // A null wage type is refused before the lookup; any other value must be in WageTypes.All.
        if (wageType is null || !WageTypes.All.Contains(wageType))
        {
            throw new ArgumentException(FormattableString.Invariant($"'{wageType}' is not a wage type."), nameof(wageType));
        }
    }

    private static void RequireShift(string nameAr, int startMinuteOfDay, int graceMinutes, int? endMinuteOfDay)
    {
        // Start and end are minutes of the day, 0 through 1439 (00:00 to 23:59). Grace has no
        // upper bound, and the end is not compared with the start.
        ArgumentException.ThrowIfNullOrWhiteSpace(nameAr);
        ArgumentOutOfRangeException.ThrowIfNegative(startMinuteOfDay);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(startMinuteOfDay, 1439);
        ArgumentOutOfRangeException.ThrowIfNegative(graceMinutes);
        if (endMinuteOfDay is { } end && (end < 0 || end > 1439))
        {
            throw new ArgumentOutOfRangeException(nameof(endMinuteOfDay), end, "A shift ends between 00:00 and 23:59.");
        }
    }

    private static void AddShiftParameters(
        SqliteCommand command, string nameAr, int start, int grace, int? end, long nowUtcMs, Guid actingAppUserId)
    {
        command.Parameters.Add(new SqliteParameter("@name", nameAr.Trim()));
        command.Parameters.Add(new SqliteParameter("@start", start));
        command.Parameters.Add(new SqliteParameter("@grace", grace));
        // A null end is written as DBNull, so the column is NULL, which both readers take as a
        // start-only shift.
        command.Parameters.Add(new SqliteParameter("@end", end is { } value ? value : DBNull.Value));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(Blob("@user", actingAppUserId));
    }

    /// <summary>
    /// This builds the big-endian blob parameter used for every id the writes bind.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };
}
