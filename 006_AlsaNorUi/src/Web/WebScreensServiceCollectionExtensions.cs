using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using AlsaNor.Ui.Web;

namespace AlsaNor.Ui.Web;

/// <summary>
/// The web host's services, as one registration both its composition root and its tests call (so the
/// test app is built exactly like production).
///
/// <para>
/// It registers the attendance LAN services without their hosted service, the enrollment client, the
/// printer options and renderer, the app and UI orchestration (scoped per circuit), and the browser
/// substitutes for file downloads, export destination, grid printer and import source, plus
/// <see cref="BrowserReceiptPrinter"/> and <see cref="BrowserPrintQueue"/> as the print ports.
/// </para>
/// </summary>
public static class WebScreensServiceCollectionExtensions
{
    public static IServiceCollection AddAlsaNorWebScreens(this IServiceCollection services,
        string dataRoot, string logDirectory)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The data directory is derived from dataRoot, so a blank root is rejected before anything
        // is registered.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);

        // The LAN attendance hosted service never runs in this host.
        AlsaNor.Attendance.AttendanceServiceCollectionExtensions.AddAttendanceLan(services,
            new AlsaNor.Attendance.Hosting.AttendanceLanOptions
            {
                DataDirectory = Path.Combine(dataRoot, "data"),
            });
        // Removes only the attendance LAN hosted service, leaving the rest of the attendance
        // registrations in place. The loop walks backwards so each RemoveAt leaves the indexes
        // still to be visited unchanged.
        for (var i = services.Count - 1; i >= 0; i--)
        {
            if (services[i].ServiceType == typeof(Microsoft.Extensions.Hosting.IHostedService)
                && services[i].ImplementationType == typeof(AlsaNor.Attendance.Hosting.AttendanceLanHostedService))
                services.RemoveAt(i);
        }
        // TryAdd keeps any enrolment client, printer options or renderer registered before this
        // call, so a test can substitute its own first.
        services.TryAddSingleton<AlsaNor.Data.Sync.IEnrolmentClient,
            AlsaNor.Data.Sync.EnrolmentClient>();
        services.TryAddSingleton(new AlsaNor.Hardware.Printing.PrinterOptions());
        services.TryAddSingleton<AlsaNor.Printing.Receipts.ReceiptRenderer>();

        // The app and UI services are scoped, so each browser circuit gets its own instances
        // instead of sharing state with other users.
        AlsaNor.App.AppServiceCollectionExtensions.AddAlsaNorApp(services, ServiceLifetime.Scoped,
            new AlsaNor.App.AlsaNorAppOptions
            {
                LogDirectory = logDirectory,
            });
        UiServiceCollectionExtensions.AddAlsaNorUi(services, ServiceLifetime.Scoped);
        services.AddSingleton<AlsaNor.App.IHostFacts, AlsaNor.App.WebHostFacts>();

        services.AddScoped<JsBridge>();
        services.AddScoped<AlsaNor.App.IFileDownloads, BrowserFileDownloads>();
        services.AddScoped<AlsaNor.Desktop.Services.IExportDestination, BrowserExportDestination>();
        services.AddScoped<AlsaNor.Desktop.Services.IGridPrinter, BrowserGridPrinter>();
        // Registered once as itself and exposed as IImportFileSource through the factory, so both
        // resolve to the same instance within a scope.
        services.AddScoped<BrowserImportSource>();
        services.AddScoped<AlsaNor.Desktop.ViewModels.IImportFileSource>(
            sp => sp.GetRequiredService<BrowserImportSource>());
        services.AddScoped<AlsaNor.Hardware.Printing.IReceiptPrinter, BrowserReceiptPrinter>();
        services.AddScoped<AlsaNor.Hardware.Printing.IPrintQueue, BrowserPrintQueue>();
        return services;
    }

    /// <summary>
    /// Makes the attendance tables the staff and reports screens read: on the desktop the attendance LAN
    /// service's start makes them, and <see cref="AddAlsaNorWebScreens"/> leaves that service out.
    /// </summary>
    public static async Task EnsureAttendanceTablesAsync(this IServiceProvider services)
    {
        await services.GetRequiredService<AlsaNor.Attendance.Redemption.AttendanceRedemptionStore>().EnsureSchemaAsync().ConfigureAwait(false);
        await services.GetRequiredService<AlsaNor.Attendance.Employees.EmployeeStore>().EnsureSchemaAsync().ConfigureAwait(false);
        await services.GetRequiredService<AlsaNor.Attendance.CheckIn.AttendanceEventStore>().EnsureSchemaAsync().ConfigureAwait(false);
        await services.GetRequiredService<AlsaNor.Attendance.Devices.EmployeeDeviceStore>().EnsureSchemaAsync().ConfigureAwait(false);
    }
}
