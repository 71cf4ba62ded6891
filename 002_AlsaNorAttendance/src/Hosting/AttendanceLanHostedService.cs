using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Attendance.Devices;
using AlsaNor.Attendance.Employees;
using AlsaNor.Attendance.Keys;
using AlsaNor.Attendance.Networking;
using AlsaNor.Attendance.Redemption;
using AlsaNor.Attendance.Scanning;
using AlsaNor.Attendance.Tokens;
using AlsaNor.Core.Time;

namespace AlsaNor.Attendance.Hosting;

/// <summary>
/// Owns the attendance feature's own Kestrel server: on startup it ensures the
/// stores' schemas exist, seeds demo employees on a fresh install, creates the
/// device key, and binds the preferred TCP port, falling back to the next ones
/// when it is taken, before mapping the HTTP endpoints; on shutdown it stops
/// and disposes the server. Any startup failure is converted into a single
/// soft, Arabic-worded status message (<see cref="AttendanceStatus"/>) rather
/// than propagating, so the sales window still starts.
/// </summary>
public sealed class AttendanceLanHostedService : IHostedService, IAsyncDisposable
{
    /// <summary>
    /// The exact, soft Arabic message a startup failure produces.
    /// </summary>
    public const string BindFailureArabicMessage =
        "تعذّر تفعيل الحضور عبر الشبكة المحلية على هذا الجهاز. البيع يعمل بشكل طبيعي، " +
        "ويمكن إعادة المحاولة لاحقًا من إعدادات الحضور، أو التحقق من إعدادات جدار حماية ويندوز.";

    private readonly AttendanceLanOptions _options;
    private readonly ILanEndpointProvider _lanEndpointProvider;
    private readonly IDeviceKeyStore _keyStore;
    private readonly AttendanceRedemptionStore _redemptionStore;
    private readonly AttendanceScanService _scanService;
    private readonly EmployeeStore _employeeStore;
    private readonly AttendanceEventStore _eventStore;
    private readonly EmployeeDeviceStore _deviceStore;
    private readonly AttendanceCheckInService _checkInService;
    private readonly IClock _clock;
    private readonly AttendanceStatus _status;
    private readonly ILogger<AttendanceLanHostedService> _logger;

    private WebApplication? _app;

    /// <summary>
    /// Builds the hosted service over the shared services it drives.
    /// </summary>
    public AttendanceLanHostedService(
        AttendanceLanOptions options,
        ILanEndpointProvider lanEndpointProvider,
        IDeviceKeyStore keyStore,
        AttendanceRedemptionStore redemptionStore,
        AttendanceScanService scanService,
        EmployeeStore employeeStore,
        AttendanceEventStore eventStore,
        EmployeeDeviceStore deviceStore,
        AttendanceCheckInService checkInService,
        IClock clock,
        AttendanceStatus status,
        ILogger<AttendanceLanHostedService> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(lanEndpointProvider);
        ArgumentNullException.ThrowIfNull(keyStore);
        ArgumentNullException.ThrowIfNull(redemptionStore);
        ArgumentNullException.ThrowIfNull(scanService);
        ArgumentNullException.ThrowIfNull(employeeStore);
        ArgumentNullException.ThrowIfNull(eventStore);
        ArgumentNullException.ThrowIfNull(checkInService);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(logger);
        _options = options;
        _lanEndpointProvider = lanEndpointProvider;
        _keyStore = keyStore;
        _redemptionStore = redemptionStore;
        _scanService = scanService;
        _employeeStore = employeeStore;
        _eventStore = eventStore;
        // deviceStore is checked inline here, unlike the other parameters, and it throws the same
        // ArgumentNullException.
        _deviceStore = deviceStore ?? throw new ArgumentNullException(nameof(deviceStore));
        _checkInService = checkInService;
        _clock = clock;
        _status = status;
        _logger = logger;
    }

    /// <summary>
    /// Ensures storage exists, captures the LAN endpoints, and brings up the
    /// attendance HTTP server; never throws - a failure records the soft Arabic
    /// status message and the sales window still starts.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Every step sits inside one try, so a failed schema, key or bind gives the same single
        // soft message and _app stays null.
        try
        {
            // Capture the LAN endpoints once on this background startup path.
            _lanEndpointProvider.Refresh();

            // Storage exists and demo data is seeded before the first
            // connection is accepted - awaited one at a time, every one.
            await _redemptionStore.EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            await _employeeStore.EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            // Seeding runs after the employee schema exists and before the server accepts
            // requests. That way the first phone never sees an empty picker on a fresh install.
            await SeedEmployeesIfEmptyAsync(cancellationToken).ConfigureAwait(false);
            await _eventStore.EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            await _deviceStore.EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);

            // Create the device key on first run. A failure here is caught by
            // the catch below and only degrades this feature.
            _keyStore.GetOrCreate();

            (WebApplication app, int port) = await StartKestrelWithPortFallbackAsync(cancellationToken).ConfigureAwait(false);
            // _app is assigned only after a successful start, so StopAsync and DisposeAsync touch
            // only a server that was running.
            _app = app;
            _status.ReportRunning(port);
            _logger.LogInformation("Attendance LAN endpoint listening on TCP port {Port}.", port);
        }
        catch (Exception exception)
        {
            // The exception detail goes only to the log. The status carries only the fixed Arabic
            // text meant for staff.
            _status.ReportFailed(BindFailureArabicMessage);
            _logger.LogError(exception, "Failed to start the attendance LAN endpoint: {ArabicMessage}", BindFailureArabicMessage);
        }
    }

    /// <summary>Graceful shutdown: stops and disposes the attendance server.</summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // When startup failed there is no server to stop, but the status is still set to stopped
        // below.
        if (_app is not null)
        {
            await _app.StopAsync(cancellationToken).ConfigureAwait(false);
            await _app.DisposeAsync().ConfigureAwait(false);
            _app = null;
        }

        // This clears IsRunning and BoundPort but leaves any earlier failure message in place.
        _status.ReportStopped();
    }

    /// <summary>
    /// Seeds the demo employees on a fresh install only, logging each seeded
    /// name. The PIN is deliberately <b>not</b> logged here.
    /// </summary>
    private async Task SeedEmployeesIfEmptyAsync(CancellationToken cancellationToken)
    {
        // When seeding is disabled, the clock is never read and nothing is logged.
        if (!_options.SeedDemoEmployees)
        {
            return;
        }

        // One timestamp is taken and passed in, so every employee seeded in this run shares the
        // same creation time.
        long nowUnixMillisecondsUtc = _clock.UnixMillisecondsUtc();
        IReadOnlyList<EmployeeSeedData.SeedEmployee> seeded =
            await EmployeeSeedData.SeedIfEmptyAsync(_employeeStore, nowUnixMillisecondsUtc, cancellationToken).ConfigureAwait(false);
        // The list is empty when the store already had employees, so nothing is logged on later
        // starts.
        foreach (EmployeeSeedData.SeedEmployee employee in seeded)
        {
            // Deliberately no PIN in the log: ordinary log sinks are not the
            // place a staff PIN belongs.
            _logger.LogInformation("Seeded demo employee {FullName}. Their PIN is printed by the attendance field-test tool, never here.", employee.FullName);
        }
    }

    /// <summary>
    /// Builds and binds the attendance Kestrel server, retrying on the next
    /// port up through <see cref="AttendanceLanOptions.FallbackPortCount"/> when
    /// the preferred one is taken. Kestrel only reports a port that is
    /// actually in use at <see cref="WebApplication.StartAsync"/> time, so the
    /// failed server is disposed before the next attempt and a fully-built one
    /// is returned on the first success.
    /// </summary>
    private async Task<(WebApplication App, int Port)> StartKestrelWithPortFallbackAsync(CancellationToken cancellationToken)
    {
        int lastAttemptedPort = _options.BasePort;
        // The range is inclusive at both ends, so with the defaults 47821 through 47830 are tried,
        // ten ports in all. A FallbackPortCount of zero tries only BasePort, and a negative one
        // tries nothing and falls straight to the throw.
        for (int candidatePort = _options.BasePort; candidatePort <= _options.BasePort + _options.FallbackPortCount; candidatePort++)
        {
            // Each attempt's Kestrel callback reads this per-iteration copy, so the port it binds
            // is the one this attempt was built for.
            int portAttempt = candidatePort;
            // Tracked only so the final exception names the real end of the range that was tried.
            lastAttemptedPort = portAttempt;
            // A fresh builder is needed per attempt, because a built WebApplication cannot be
            // rebound to another port.
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            // Deliberately no ASP.NET Core default logging providers: only
            // this service's own _logger reports on the attendance server.
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(serverOptions =>
            {
                serverOptions.AddServerHeader = false;
                // Every LAN interface by default, not just loopback - a phone on the
                // same Wi-Fi must be able to reach this server.
                serverOptions.Listen(_options.ListenAddress, portAttempt);
            });

            WebApplication app = builder.Build();
            AttendanceEndpoints.Map(app, _scanService, _checkInService);

            try
            {
                // The bind happens here and not at Build, so a taken port only shows up at this
                // point.
                await app.StartAsync(cancellationToken).ConfigureAwait(false);
                return (app, portAttempt);
            }
            catch (IOException)
            {
                // AddressAlreadyInUseException is an IOException: the port is
                // taken - dispose this attempted server (it is not running) and
                // try the next one, bounded by FallbackPortCount.
                await app.DisposeAsync().ConfigureAwait(false);
            }
        }

        // This is reached only when every candidate threw IOException. Any other exception leaves
        // the loop earlier, without disposing that attempt's app. Either way StartAsync turns the
        // failure into the soft status.
        throw new InvalidOperationException(FormattableString.Invariant($"Could not bind any TCP port in {_options.BasePort}-{lastAttemptedPort}."));
    }

    /// <summary>Disposes the attendance server, if one is running, without stopping it first.</summary>
    public async ValueTask DisposeAsync()
    {
        // Unlike StopAsync, this leaves the status untouched.
        if (_app is not null)
        {
            await _app.DisposeAsync().ConfigureAwait(false);
            _app = null;
        }
    }
}
