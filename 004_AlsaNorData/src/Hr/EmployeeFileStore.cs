using Microsoft.Data.Sqlite;

using AlsaNor.Core.Attendance;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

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
/// </remarks>
public sealed class EmployeeFileStore
{
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public EmployeeFileStore(IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);

        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// The employee's weekly rota as it stands today; <see cref="EmployeeRota.Empty"/> when no
    /// weekday has a shift.
    /// </summary>
    public async Task<EmployeeRota> ReadRotaAsync(Guid hrEmployeeId, CancellationToken cancellationToken = default)
    {
        var connection = _connections.OpenRead();
        await using (connection.ConfigureAwait(false))
        {
            // "Today" is the tenant's local calendar date, the same local time the check-in uses
            // to pick the weekday.
            var tenant = await SaleContextReader.ReadTenantAsync(connection, cancellationToken).ConfigureAwait(false);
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
            command.Parameters.Add(new SqliteParameter("@employee", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(hrEmployeeId) });
            command.Parameters.Add(new SqliteParameter("@today", today));

            var days = new List<RotaDay>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var weekday = (DayOfWeek)reader.GetInt32(0);
                if (days.Count > 0 && days[^1].Weekday == weekday)
                    continue;

                // As WorkShiftListing.Schedule: a shift with an end is a window, one without is
                // scheduled from its start alone.
                var schedule = reader.IsDBNull(3)
                    ? ShiftSchedule.At(reader.GetInt32(1), reader.GetInt32(2))
                    : ShiftSchedule.Between(reader.GetInt32(1), reader.GetInt32(3), reader.GetInt32(2));
                days.Add(new RotaDay(weekday, schedule));
            }

            return days.Count == 0 ? EmployeeRota.Empty : EmployeeRota.From(days);
        }
    }
}
