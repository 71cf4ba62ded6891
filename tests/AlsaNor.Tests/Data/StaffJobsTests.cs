/*
 * Each test starts a fresh main database host, provisions the first owner and files one
 * monthly-waged employee at 600,000 minor units. It then drives the staff services (rota shifts,
 * the discipline ladder, or a drawer advance repaid through payroll) and disposes the host before
 * deleting its data root. The owner id from StartAsync is the acting user for every write, and
 * ScalarAsync reads single values back straight from the database.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core.Hr;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Data.Hr;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Tests.Data;

public sealed class StaffJobsTests
{
    /// <summary>
    /// Returns the host undisposed, so each caller owns it and releases it in its finally block.
    /// </summary>
    private static async Task<(MainDatabaseHost Host, Guid OwnerId, Guid EmployeeId)> StartAsync()
    {
        var host = await MainDatabaseHost.StartAsync();
        SignedInUser owner = await host.Get<FirstRunProvisioner>().ProvisionAsync(
            new FirstRunDetails("صيدلية الشفاء", "07700000000", "بغداد", "1234"));
        // The first argument is left empty, and the next test expects this employee to be filed as
        // EMP-0001.
        Guid employeeId = await host.Get<EmployeeFileStore>().CreateAsync(
            string.Empty, "سارة كاظم", "صيدلانية", "الصيدلية", string.Empty, 600_000, WageTypes.Monthly, owner.AppUserId);
        return (host, owner.AppUserId, employeeId);
    }

    [Fact]
    public async Task An_employee_is_filed_under_the_next_code_with_a_rota_day()
    {
        var (host, owner, employeeId) = await StartAsync();
        try
        {
            var files = host.Get<EmployeeFileStore>();
            EmployeeFile filed = Assert.Single(await files.ListAsync());
            Assert.Equal((employeeId, "EMP-0001", EmploymentStatuses.Active), (filed.Id, filed.EmployeeCode, filed.EmploymentStatus));

            // The shift times are written as hours times 60, so 8 * 60 is 480 and 14 * 60 is 840
            // minutes.
            Guid morning = await files.CreateShiftAsync("صباحي", 8 * 60, 10, 14 * 60, owner);
            await files.AssignShiftAsync(employeeId, DayOfWeek.Sunday, morning, owner);
            Assert.Equal(DayOfWeek.Sunday, Assert.Single((await files.ReadRotaAsync(employeeId)).Days).Weekday);
            // Clearing Sunday, the only assigned day, leaves the rota with no days at all.
            await files.ClearDayAsync(employeeId, DayOfWeek.Sunday, owner);
            Assert.Empty((await files.ReadRotaAsync(employeeId)).Days);
        }
        finally
        {
            // The host is disposed before its data root is deleted, so the database is closed
            // first.
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    [Fact]
    public async Task The_discipline_ladder_records_the_next_rung_and_refuses_a_skipped_one()
    {
        var (host, owner, employeeId) = await StartAsync();
        try
        {
            var discipline = host.Get<EmployeeDisciplineService>();
            await discipline.RecordAsync(employeeId, DisciplineLevel.Grace, 0, "تأخّر عشر دقائق", owner);
            // Going from Grace straight to Penalty skips Warning. The refused record is not kept:
            // the history read below holds only Grace and Warning.
            await Assert.ThrowsAsync<DisciplineOutOfOrderException>(
                () => discipline.RecordAsync(employeeId, DisciplineLevel.Penalty, 5000, "تأخّر ثانٍ", owner));
            await discipline.RecordAsync(employeeId, DisciplineLevel.Warning, 0, "تأخّر ثانٍ", owner);

            Assert.Equal([DisciplineLevel.Grace, DisciplineLevel.Warning],
                (await discipline.ReadHistoryAsync(employeeId)).Select(record => record.Level));
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    [Fact]
    public async Task An_advance_from_the_drawer_is_deducted_on_a_payslip_and_the_payslip_is_reversed_once()
    {
        var (host, owner, employeeId) = await StartAsync();
        try
        {
            Guid session = await PurchasingRig.OpenCashSessionAsync(host, owner);
            Guid cashier = await host.Get<AppUserStore>().CreateAsync("sara", "سارة", PosRole.Cashier, "5678", owner);
            // The same grant made by a cashier is refused, while the owner's grant succeeds.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(
                () => host.Get<EmployeeAdvanceService>().GrantAsync(employeeId, session, 50_000, "سلفة", cashier));
            GrantedAdvance advance = await host.Get<EmployeeAdvanceService>().GrantAsync(employeeId, session, 50_000, "سلفة", owner);
            var payroll = host.Get<PayrollService>();
            Assert.Equal(50_000, await payroll.ReadAdvanceBalanceAsync(employeeId));
            // Drawer movements are signed, so an advance of 50,000 leaves the drawer as -50,000.
            Assert.Equal(-50_000, await ScalarAsync(host, "SELECT amount FROM cash_movements WHERE id = @id;", advance.CashMovementId));

            await host.Get<EmployeeDisciplineService>().RecordAsync(employeeId, DisciplineLevel.Grace, 0, "تأخّر", owner);
            // The 20,000 argument is the advance repayment. The net is 600,000 − 20,000 + 10,000 =
            // 590,000, and the balance falls from 50,000 to 30,000.
            IssuedPayslip slip = await payroll.IssueAsync(employeeId, "2026-11-01", "2026-11-30", 20_000,
                [new PayslipAddition(10_000, "مكافأة", true)], [], owner);
            Assert.Equal(600_000 - 20_000 + 10_000, slip.NetMinor);
            Assert.Equal(30_000, await payroll.ReadAdvanceBalanceAsync(employeeId));

            // A reversal is issued as its own payslip with the negated net, here −590,000. A
            // second reversal of the same slip throws.
            IssuedPayslip reversal = await payroll.ReverseAsync(slip.PayslipId, owner);
            Assert.Equal(-slip.NetMinor, reversal.NetMinor);
            Assert.True((await payroll.ReadDetailAsync(reversal.PayslipId))!.IsReversal);
            await Assert.ThrowsAsync<PayslipAlreadyReversedException>(() => payroll.ReverseAsync(slip.PayslipId, owner));
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    /// <summary>
    /// Binds the id as big-endian GUID bytes to match how ids are stored. If the query returns no
    /// row, the null result makes the long cast throw.
    /// </summary>
    private static async Task<long> ScalarAsync(MainDatabaseHost host, string sql, Guid id)
    {
        await using SqliteConnection connection = host.Get<IMainDbConnectionSource>().OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(id)));
        return (long)(await command.ExecuteScalarAsync())!;
    }
}
