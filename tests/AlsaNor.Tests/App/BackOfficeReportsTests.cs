/*
 * Drives the reports screen and its tabs through their view models against a database filled by
 * ReportsSeed. Each test builds and disposes its own rig. StartAsync registers the attendance
 * store, the report gateways and the tab view models as singletons. It then seeds the main
 * database and signs in the seed's owner in place of first-run provisioning. Tests run commands
 * and check the error text and the rows filled, and an empty error string marks a load that
 * succeeded.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Core;
using AlsaNor.Core.Audit;
using AlsaNor.Data;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Printing.Receipts;
using AlsaNor.Tests.Data;

namespace AlsaNor.Tests.App;

/// <summary>The reports screen and its tabs through their view models, gateways and a seeded database.</summary>
public sealed class BackOfficeReportsTests
{
    /// <summary>
    /// Each rig gets its own attendance database file in the temp folder, named with a fresh GUID,
    /// so parallel tests do not share attendance rows. The write gate is built from that file's
    /// connection string.
    /// </summary>
    private static Task<BackOfficeRig> StartAsync() => BackOfficeRig.StartAsync(services =>
    {
        var attendance = Path.Combine(Path.GetTempPath(), "alsanor-attendance-" + Guid.NewGuid().ToString("N") + ".db");
        services.AddSingleton<ISqliteWriteGate>(_ => new WriteGate(new SqliteConnectionStringBuilder { DataSource = attendance }.ToString()));
        services.AddSingleton<AttendanceEventStore>();
        services.AddSingleton<IReportsGateway, ReportsGateway>();
        services.AddSingleton<IIntegrityCheckGateway, IntegrityCheckGateway>();
        services.AddSingleton<ILiveAnalyticsGateway, LiveAnalyticsGateway>();
        services.AddSingleton<LiveAnalyticsViewModel>();
        services.AddSingleton<IAuditLogGateway, AuditLogGateway>();
        services.AddSingleton<AuditLogViewModel>();
        services.AddSingleton<IAttendanceRecordsGateway, AttendanceRecordsGateway>();
        services.AddSingleton<AttendanceRecordsViewModel>();
        services.AddSingleton<IPriceComparisonGateway, PriceComparisonGateway>();
        services.AddSingleton<PriceComparisonViewModel>();
        services.AddSingleton<IDocumentNumberingGateway, DocumentNumberingGateway>();
        services.AddSingleton<DocumentNumberingViewModel>();
        services.AddSingleton<ReportsViewModel>();
    }, async host => (await ReportsSeed.SeedAsync(host)).Owner);

    [Fact]
    public async Task The_day_and_stock_tabs_are_filled_on_the_owners_pin_and_a_bad_date_is_named()
    {
        await using var rig = await StartAsync();
        var vm = rig.Get<ReportsViewModel>();

        // No ApprovalPrompt is set yet, so this first load is refused with the owner-permission
        // message.
        await vm.LoadCommand.ExecuteAsync(null);
        Assert.Equal("عرض التقارير الإدارية يحتاج صلاحية المالك.", vm.ErrorMessageAr);

        // Once the prompt answers with the owner and the PIN "1234", the same command loads.
        // Sessions S-0 and S-1 come back, and the provisional note counts 1 shift still open.
        vm.ApprovalPrompt = rig.OwnerApproves;
        await vm.LoadCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.Equal(["S-0", "S-1"], vm.Sessions.Select(s => s.SessionNumber));
        Assert.Equal("ورديات ما زالت مفتوحة: 1 — الأرقام غير نهائية", vm.DayProvisionalAr);
        Assert.Single(vm.UnapprovedDiscrepancies);
        Assert.Single(vm.StockCountVariances);

        // A day-first date with slashes does not match yyyy-MM-dd, and the error text names that
        // format.
        vm.FromDate = "14/12/2026";
        await vm.LoadCommand.ExecuteAsync(null);
        Assert.Equal("أدخل التواريخ بالصيغة yyyy-MM-dd.", vm.ErrorMessageAr);
    }

    [Fact]
    public async Task The_audit_log_tab_lists_the_price_change()
    {
        await using var rig = await StartAsync();
        // The audit tab is reached through the reports view model and loaded directly, with no
        // approval prompt set, and it is still expected to load without error.
        var vm = rig.Get<ReportsViewModel>().AuditLog;

        await vm.LoadCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        // Assert.Single with a predicate requires exactly one PriceChanged entry among the lines,
        // and that entry's amount impact must be 200.
        var line = Assert.Single(vm.Lines, l => l.Entry.Action == AuditAction.PriceChanged);
        Assert.Equal(200, line.Entry.AmountImpactMinor);
    }

    [Fact]
    public async Task The_dashboard_and_the_forecast_read_the_days_sales_and_the_lots_that_expire()
    {
        // Registers only the dashboard and forecast services, but seeds the same data and signs in
        // the same owner as StartAsync above.
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IDashboardGateway, DashboardGateway>();
            services.AddSingleton<DashboardViewModel>();
            services.AddSingleton<IForecastGateway, ForecastGateway>();
            services.AddSingleton<ForecastViewModel>();
        }, async host => (await ReportsSeed.SeedAsync(host)).Owner);
        var dashboard = rig.Get<DashboardViewModel>();
        var forecast = rig.Get<ForecastViewModel>();

        await dashboard.RefreshCommand.ExecuteAsync(null);
        await forecast.RefreshCommand.ExecuteAsync(null);

        // Both errors are compared as one tuple, so a failure shows the two messages side by side.
        Assert.Equal((string.Empty, string.Empty), (dashboard.ErrorMessageAr, forecast.ErrorMessageAr));
        Assert.Equal(MoneyText.FormatWholeDinars(Money.FromMilli(21_000)), dashboard.TodaySalesText);
        Assert.Contains(dashboard.Critical, line => line.BatchNo == "B-1");
        // Order() sorts the names before the comparison, so the check does not depend on the order
        // the forecast lists them in.
        Assert.Equal(["باراسيتامول", "مورفين"], forecast.Lines.Select(l => l.Row.NameAr).Order());
    }
}
