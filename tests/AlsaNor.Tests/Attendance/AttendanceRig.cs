using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Attendance;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Attendance.Devices;
using AlsaNor.Attendance.Employees;
using AlsaNor.Attendance.Hosting;
using AlsaNor.Attendance.Keys;
using AlsaNor.Attendance.Networking;
using AlsaNor.Attendance.Redemption;
using AlsaNor.Attendance.Tokens;
using AlsaNor.Core.Time;

namespace AlsaNor.Tests.Attendance;

/// <summary>A settable clock.</summary>
internal sealed class FakeClock : IClock
{
    public long Now { get; set; }

    public long UnixMillisecondsUtc() => Now;
}

/// <summary>
/// The attendance services as <c>AddAttendanceLan</c> joins them, over a temp data folder, with a
/// settable clock, the kiosk's LAN address pinned to 127.0.0.1 and the server on loopback.
/// </summary>
internal sealed class AttendanceRig : IAsyncDisposable
{
    public const string Pin = "4321";

    /// <summary>2026-03-10 09:00:00 UTC.</summary>
    public static readonly long Start = new DateTimeOffset(2026, 3, 10, 9, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

    private readonly string _root = Path.Combine(Path.GetTempPath(), "alsanor-att-" + Guid.NewGuid().ToString("N"));

    /// <param name="host">The host's own registrations, made before <c>AddAttendanceLan</c> as the desktop host makes them.</param>
    public AttendanceRig(int basePort = AttendanceLanOptions.DefaultPort, Action<IServiceCollection>? host = null)
    {
        Clock.Now = Start;
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IClock>(Clock);
        services.AddSingleton(new BusinessCalendar(Clock));
        host?.Invoke(services);
        services.AddAttendanceLan(new AttendanceLanOptions
        {
            DataDirectory = Path.Combine(_root, "data"),
            BasePort = basePort,
            ListenAddress = System.Net.IPAddress.Loopback,
            SeedDemoEmployees = false,
        });
        Services = services.BuildServiceProvider();
        Services.GetRequiredService<ILanEndpointProvider>().ManualOverrideIpv4 =
            IpAddressCodec.ToUInt32(System.Net.IPAddress.Loopback);
    }

    public FakeClock Clock { get; } = new();

    public ServiceProvider Services { get; }

    public AttendanceCheckInService CheckIn => Services.GetRequiredService<AttendanceCheckInService>();

    public AttendanceEventStore Events => Services.GetRequiredService<AttendanceEventStore>();

    public EmployeeStore Employees => Services.GetRequiredService<EmployeeStore>();

    public DeviceKeys Keys => Services.GetRequiredService<IDeviceKeyStore>().GetOrCreate();

    /// <summary>Creates every table the hosted service would.</summary>
    public async Task EnsureSchemaAsync()
    {
        await Services.GetRequiredService<AttendanceRedemptionStore>().EnsureSchemaAsync();
        await Employees.EnsureSchemaAsync();
        await Events.EnsureSchemaAsync();
        await Services.GetRequiredService<EmployeeDeviceStore>().EnsureSchemaAsync();
    }

    public Task<Guid> AddEmployeeAsync(string name) => Employees.CreateAsync(name, Pin, Clock.Now);

    /// <summary>What the kiosk shows now.</summary>
    public string KioskToken() => Services.GetRequiredService<QrTokenIssuer>().Issue(Keys, AttendanceLanOptions.DefaultPort).TokenText;

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        ClearPool(Path.Combine(_root, "data"));
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>Closes the pooled handles of this attendance.db only: clearing every pool in the process closes those
    /// of the tests running beside it.</summary>
    public static void ClearPool(string dataDirectory) =>
        Microsoft.Data.Sqlite.SqliteConnection.ClearPool(new Microsoft.Data.Sqlite.SqliteConnection(
            new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = Path.Combine(dataDirectory, AttendanceServiceCollectionExtensions.DatabaseFileName) }.ToString()));
}
