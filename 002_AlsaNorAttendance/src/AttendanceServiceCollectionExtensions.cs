using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Attendance.Devices;
using AlsaNor.Attendance.Employees;
using AlsaNor.Attendance.Hosting;
using AlsaNor.Attendance.Keys;
using AlsaNor.Attendance.Networking;
using AlsaNor.Attendance.Redemption;
using AlsaNor.Attendance.Scanning;
using AlsaNor.Attendance.Tokens;
using AlsaNor.Data;

namespace AlsaNor.Attendance;

/// <summary>
/// Registers the LAN attendance feature over <c>attendance.db</c> in
/// <see cref="AttendanceLanOptions.DataDirectory"/>, with <see cref="AttendanceLanHostedService"/>
/// as a hosted service. The host supplies <c>IClock</c>, <c>BusinessCalendar</c> and logging.
/// </summary>
public static class AttendanceServiceCollectionExtensions
{
    /// <summary>The attendance database's file name, beside the main database.</summary>
    public const string DatabaseFileName = "attendance.db";

    /// <summary>The device key file on Windows (DPAPI-protected).</summary>
    public const string DpapiKeyFileName = "attendance-device-keys.dpapi";

    /// <summary>The device key file elsewhere (the plain stand-in).</summary>
    public const string PlainKeyFileName = "attendance-device-keys.bin";

    public static IServiceCollection AddAttendanceLan(this IServiceCollection services, AttendanceLanOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.DataDirectory);

        // SQLite creates the file but not its folder, so the folder exists before the gate opens.
        Directory.CreateDirectory(options.DataDirectory);

        services.AddSingleton(options);
        services.AddSingleton<AttendanceStatus>();

        services.AddSingleton<ILanInterfaceEnumerator, SystemLanInterfaceEnumerator>();
        services.AddSingleton<INetworkChangeSource, SystemNetworkChangeSource>();
        services.AddSingleton<ILanEndpointProvider, LanEndpointProvider>();

        services.AddSingleton<IDeviceKeyStore>(_ => OperatingSystem.IsWindows()
            ? new DpapiDeviceKeyStore(Path.Combine(options.DataDirectory, DpapiKeyFileName))
            : new PlainFileDeviceKeyStore(Path.Combine(options.DataDirectory, PlainKeyFileName)));

        string connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(options.DataDirectory, DatabaseFileName),
        }.ToString();
        services.AddSingleton<ISqliteWriteGate>(_ => new WriteGate(connectionString));

        services.AddSingleton<EmployeePinAttemptLimiter>();
        services.AddSingleton<EmployeeStore>();
        services.AddSingleton<EmployeeDeviceStore>();
        services.AddSingleton<DeviceAssertionVerifier>();
        services.AddSingleton<AttendanceTokenVerifier>();
        services.AddSingleton<AttendanceRedemptionStore>();
        services.AddSingleton<AttendanceScanService>();
        services.AddSingleton<AttendanceEventStore>();
        // A host that reads rotas from the HR files registers its own source, before or after this.
        services.TryAddSingleton<IEmployeeRotaSource, UnknownRotaSource>();
        services.AddSingleton<AttendanceCheckInService>();
        services.AddSingleton<QrTokenIssuer>();

        // Registered by implementation type: the web host removes it by that type.
        services.AddHostedService<AttendanceLanHostedService>();
        return services;
    }
}
