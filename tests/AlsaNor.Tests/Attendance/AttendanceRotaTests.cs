/*
 * Checks that an arrival is stamped against the shift assigned in the main database's employee
 * file. The test starts a main database host and registers its connection source, its write gate,
 * EmployeeFileStore and EmployeeFileRotaSource before AddAttendanceLan. It seeds an HR employee, a
 * shift and a Tuesday assignment with raw SQL. It links an attendance employee to that HR id and
 * punches In. The host is disposed and its folder deleted in finally, even when the test fails.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Core.Attendance;
using AlsaNor.Core.Ids;
using AlsaNor.Data.Hr;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Tests.Data;

namespace AlsaNor.Tests.Attendance;

public sealed class AttendanceRotaTests
{
    [Fact]
    public async Task An_arrival_is_stamped_against_the_days_shift_in_the_employee_file()
    {
        var mainDb = await MainDatabaseHost.StartAsync();
        try
        {
            // As the desktop host joins them: the employee file store over the main database, and
            // EmployeeFileRotaSource registered before AddAttendanceLan.
            await using var rig = new AttendanceRig(host: services =>
            {
                // The rota source draws on these four registrations, so they must be in place
                // before AddAttendanceLan runs.
                services.AddSingleton(mainDb.Get<IMainDbConnectionSource>());
                services.AddSingleton(mainDb.Get<IMainDbWriteGate>());
                services.AddSingleton<EmployeeFileStore>();
                services.AddSingleton<IEmployeeRotaSource, EmployeeFileRotaSource>();
            });
            await rig.EnsureSchemaAsync();

            // AttendanceRig.Start is Tuesday 2026-03-10, 12:00 in Baghdad; Tuesday's shift starts
            // 11:30 with 10 minutes' grace.
            Guid hrId = Ids.NewId();
            // Rows are written straight into the employee, shift and assignment tables, so no HR
            // service is needed to seed them.
            await using (var connection = new SqliteConnection(MainDatabasePaths.ConnectionStringFor(mainDb.DataRoot)))
            {
                await connection.OpenAsync();
                await using var command = connection.CreateCommand();
                // 690 minutes is 11:30 local time. The assignment runs from 2026-03-01 on weekday
                // 2, the Tuesday of the punch.
                command.CommandText =
                    """
                    INSERT INTO employees (id, employee_code, full_name_ar, created_at_utc, updated_at_utc)
                    VALUES (@hr, 'E-1', 'سارة حسن', 0, 0);
                    INSERT INTO work_shifts (id, name_ar, start_minute_of_day, grace_minutes, created_at_utc, updated_at_utc)
                    VALUES (@shift, 'صباحي', 690, 10, 0, 0);
                    INSERT INTO employee_shift_assignments (id, employee_id, work_shift_id, effective_from, weekday, created_at_utc, updated_at_utc)
                    VALUES (@row, @hr, @shift, '2026-03-01', 2, 0, 0);
                    """;
                // Ids are bound as GuidBigEndian bytes, matching how the main database stores
                // them.
                command.Parameters.AddWithValue("@hr", GuidBigEndian.ToBytes(hrId));
                command.Parameters.AddWithValue("@shift", GuidBigEndian.ToBytes(Ids.NewId()));
                command.Parameters.AddWithValue("@row", GuidBigEndian.ToBytes(Ids.NewId()));
                await command.ExecuteNonQueryAsync();
            }

            // Linking to hrId is what lets the rota source find this employee's shift.
            Guid sara = await rig.Employees.CreateLinkedAsync("سارة حسن", AttendanceRig.Pin, hrId, rig.Clock.Now);

            AttendanceCheckInResult result = await rig.CheckIn.SubmitAsync(rig.KioskToken(), sara, AttendanceRig.Pin, AttendanceDirection.In, null);

            Assert.Equal(AttendanceCheckInOutcome.Success, result.Kind);
            // The punch is at 12:00 local time and the shift starts at 11:30. The lateness is 30
            // minutes, counted from the shift start rather than from the end of the 10-minute
            // grace.
            Assert.Equal(new AttendancePunctualityStamp(AttendancePunctuality.Late, 30), Assert.Single(rig.Events.ListRecent(10)).Punctuality);
        }
        finally
        {
            // The host is disposed before its folder is deleted, so no open handle blocks the
            // delete.
            await mainDb.DisposeAsync();
            MainDatabaseHost.Delete(mainDb.DataRoot);
        }
    }
}
