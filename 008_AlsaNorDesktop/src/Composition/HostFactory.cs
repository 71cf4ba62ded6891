using System.Diagnostics;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Core.Import;
using AlsaNor.Attendance;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.App;
using AlsaNor.Data.Sync;
using AlsaNor.Hardware;
using AlsaNor.Ocr;
using AlsaNor.Ui;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Debugging;
using Serilog.Events;
using AlsaNor.Hardware.Printing;
using AlsaNor.Desktop.Services;

namespace AlsaNor.Desktop.Composition;

/// <summary>
/// The single composition root — the host owns the lifetime, the
/// container, the option binding, the configuration resolution, and
/// the logger configuration. Every service the desktop needs registers
/// here.
/// </summary>
public static class HostFactory
{
    /// <summary>
    /// Timestamps carry the UTC offset (zzz), so entries stay comparable when the machine's zone or
    /// daylight saving changes mid-session.
    /// </summary>
    private const string LogTemplate =
        "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// One line per Serilog self-log fallback write; the fallback file
    /// is rolled to <c>.old</c> once it crosses this size at the next
    /// fallback write.
    /// </summary>
    internal const long SelfLogFallbackFileSizeCeilingBytes = 262_144;

    /// <summary>
    /// The rolling-file sink's daily file names ride the host's local
    /// date.
    /// </summary>
    internal const bool LogRollingUsesUtcTimestamp = false;

    /// <summary>
    /// The self-log's destination — a fixed temp-directory file
    /// nothing else holds. Names the process: Windows keeps
    /// <c>%TEMP%</c> machine-wide, so a fixed unprefixed name could
    /// belong to another application.
    /// </summary>
    internal static readonly string SelfLogFallbackFilePath = Path.Combine(
        Path.GetTempPath(),
        "AlsaNor.Desktop.SerilogSelfLog.log");

    /// <summary>
    /// Kept static because the self-log handler is installed before the container exists, so it
    /// cannot take the registered IClock.
    /// </summary>
    private static readonly IClock SelfLogClock = new SystemClock();

    /// <summary>
    /// Applies to the whole stop sequence, shared across all hosted services, since they stop one
    /// after another.
    /// </summary>
    public static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(12);

    public static string DefaultLogDirectory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlsaNor",
            "logs");

    /// <summary>
    /// Logs and the database get separate default roots here, unlike the two-argument overload,
    /// which puts both under the log directory.
    /// </summary>
    public static IHost Build()
        => Build(Array.Empty<string>(), DefaultLogDirectory, SingleInstanceGuard.DefaultDataRoot);

    public static IHost Build(string[] args, string logDirectory)
        => Build(args, logDirectory, logDirectory);

    /// <param name="dataRoot">
    /// The main SQLite database's directory — distinct from
    /// <paramref name="logDirectory"/>, which may sit beside it
    /// (<see cref="DefaultLogDirectory"/>, be custom-overridden)
    /// or outside it entirely.
    /// </param>
    public static IHost Build(string[] args, string logDirectory, string dataRoot)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);

        // Created before the logger is configured so the rolling-file sink's first write has a
        // directory to land in.
        Directory.CreateDirectory(logDirectory);

        // Serilog's contract: no logger statement, however broken the
        // logging configuration itself is, may throw into app code —
        // so its internal diagnostics route to a file rather than the
        // void.
        EnableSerilogSelfLog();

        var builder = Host.CreateApplicationBuilder(args);

        builder.Services.Configure<HostOptions>(options =>
        {
            // The host owns and stops background services, so a
            // faulting one must stop the host rather than run
            // detached for the app's whole session.
            options.BackgroundServiceExceptionBehavior =
                BackgroundServiceExceptionBehavior.StopHost;
            options.ShutdownTimeout = ShutdownTimeout;
            // Hosted services start and stop one at a time in registration order, so a service
            // registered later may rely on an earlier one being up.
            options.ServicesStartConcurrently = false;
            options.ServicesStopConcurrently = false;
        });

        builder.Logging.ClearProviders();
        // Built eagerly rather than from configuration, so logging works even if appsettings.json
        // is missing or malformed.
        var logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Hosting.Lifetime", LogEventLevel.Information)
            .MinimumLevel.Override(
                "System.Net.Http.HttpClient",
                LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.Debug(outputTemplate: LogTemplate)
            .WriteTo.File(
                Path.Combine(logDirectory, "alsanor-.log"),
                outputTemplate: LogTemplate,
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 8 * 1024 * 1024,
                retainedFileCountLimit: 60,
                flushToDiskInterval: TimeSpan.FromSeconds(2),
                rollOnFileSizeLimit: true,
                buffered: false)
            .CreateLogger();
        // dispose: true hands the logger to the container, so disposing the host flushes and
        // closes the log file.
        builder.Services.AddSerilog(logger, dispose: true);

        // The desktop's credential store and device facts, both keyed
        // to the selected data root.
        builder.Services.AddSingleton<IClock, SystemClock>();
        builder.Services.AddMainDatabase(new MainDatabaseOptions { DataRoot = dataRoot });
        builder.Services.AddSingleton<ICloudCredentialStore>(sp =>
            new DpapiCloudCredentialStore(
                dataRoot,
                sp.GetRequiredService<IMainDbWriteGate>(),
                sp.GetRequiredService<IMainDbConnectionSource>(),
                sp.GetRequiredService<IClock>(),
                sp.GetRequiredService<ILogger<DpapiCloudCredentialStore>>(),
                System.Security.Cryptography.DataProtectionScope.LocalMachine));
        // Device facts read the same data root as the credential store, so both describe the same
        // installation.
        builder.Services.AddSingleton<IDeviceFacts>(sp =>
            new WindowsDeviceFacts(
                dataRoot,
                sp.GetRequiredService<IMainDbConnectionSource>(),
                sp.GetRequiredService<ILogger<WindowsDeviceFacts>>()));
        builder.Services.AddSingleton<IEnrolmentClient, EnrolmentClient>();
        builder.Services.AddSyncClient(new SyncClientOptions());
        builder.Services.AddTillServices();
        builder.Services.AddSingleton<IEmployeeRotaSource, EmployeeFileRotaSource>();
        builder.Services.AddAttendanceLan(new AlsaNor.Attendance.Hosting.AttendanceLanOptions
        {
            DataDirectory = Path.Combine(dataRoot, "data"),
        });

        // The main window and the windows it opens.
        builder.Services.AddSingleton<Views.MainWindow>();
        builder.Services.AddSingleton<SecondWindowService>();
        builder.Services.AddSingleton<ViewModels.AttendanceKioskViewModel>();
        builder.Services.AddSingleton<Views.AttendanceKioskWindow>();
        AddHardware(builder, dataRoot);
        AddPointOfSale(builder.Services);

        builder.Services.AddAlsaNorApp(
            ServiceLifetime.Singleton,
            new AlsaNorAppOptions { LogDirectory = logDirectory });
        builder.Services.AddWpfBlazorWebView();
        builder.Services.AddAlsaNorUi(ServiceLifetime.Singleton);

        // The desktop's host-shell port adapters.
        builder.Services.AddSingleton<IHostFacts, DesktopHostFacts>();
        builder.Services.AddSingleton<IFileDownloads, WpfFileDownloads>();
        builder.Services.AddSingleton<IWindowControl, WpfWindowControl>();
        builder.Services.AddSingleton<IInvoiceCamera, WpfInvoiceCamera>();

        // The collection itself is registered so later code can inspect what was composed; after
        // Build it must be treated as read-only.
        builder.Services.AddSingleton<IServiceCollection>(builder.Services);
        return builder.Build();
    }

    private static void AddHardware(HostApplicationBuilder builder, string dataRoot)
    {
        // Options are bound once, here, before the container exists; the singletons built from
        // them never see later edits to the settings.
        var printerOptions = new PrinterOptions();
        builder.Configuration.GetSection("Printer").Bind(printerOptions);
        // The configured supported paper width is authoritative over
        // appsettings.json for the process lifetime: the receipt
        // formatter's column width, the transport's raster mode word
        // and the bit image's row width are all singletons built
        // from these options.
        if (ConfiguredPaperWidthDots(dataRoot) is { } dotsPerLine)
        {
            printerOptions.DotsPerLine = dotsPerLine;
        }
        // A printer name saved in the settings overrides the
        // configured one.
        if (ConfiguredPrinterName(dataRoot) is { } printerName)
        {
            printerOptions.WindowsPrinterName = printerName;
        }
        builder.Services.AddAlsaNorHardware(printerOptions);
        // No destination configured yet (missing, or blank) — the
        // process still comes up so every other screen works; a
        // receipt attempt goes through the unconfigured transport
        // and is refused.
        if (UnconfiguredPrinterTransport.IsUnconfigured(printerOptions))
        {
            // Registered after AddAlsaNorHardware so that, as the last registration, it is the one
            // the container resolves for a single IPrinterTransport.
            builder.Services.AddSingleton<IPrinterTransport>(
                _ => new UnconfiguredPrinterTransport());
        }
    }

    private static string? ConfiguredPrinterName(string dataRoot)
    {
        try
        {
            // Reads the database directly with a read-only connection because the container, and
            // with it the write gate, does not exist yet.
            var databaseFile = MainDatabasePaths.For(dataRoot);
            // On first run there is no database file yet; returning null here avoids SQLite
            // creating an empty file or failing on a missing table.
            if (!File.Exists(databaseFile))
            {
                return null;
            }
            using var connection = new SqliteConnection(
                MainDatabasePaths.ReadOnlyConnectionStringFor(dataRoot));
            connection.Open();
            using var select = connection.CreateCommand();
            select.CommandText =
                "SELECT setting_value FROM app_settings WHERE setting_key = 'printer.name';";
            // A whitespace-only saved name counts as unset, so the configured name stays in force.
            return select.ExecuteScalar() is string configured && configured.Trim().Length > 0
                ? configured.Trim()
                : null;
        }
        catch (SqliteException)
        {
            // An unreadable database never strands hardware
            // construction.
            return null;
        }
    }

    /// <summary>
    /// The configured supported paper width (58/80 mm), if any — the
    /// only two widths <c>PrinterCapabilities</c> knows, so an unknown
    /// stored value falls back to appsettings/default geometry rather
    /// than fabricating one.
    /// </summary>
    private static int? ConfiguredPaperWidthDots(string dataRoot)
    {
        try
        {
            var databaseFile = MainDatabasePaths.For(dataRoot);
            if (!File.Exists(databaseFile))
            {
                return null;
            }
            using var connection = new SqliteConnection(
                MainDatabasePaths.ReadOnlyConnectionStringFor(dataRoot));
            connection.Open();
            using var select = connection.CreateCommand();
            select.CommandText =
                "SELECT setting_value FROM app_settings WHERE setting_key = 'printer.paper_width_mm';";
            // A non-text or missing value gives null and falls through to the default branch.
            var configured = select.ExecuteScalar() as string;
            // Only the exact strings "58" and "80" match; "80mm" or " 80" keep the appsettings
            // geometry.
            return configured switch
            {
                "58" => PrinterCapabilities.Default58Mm.DotsPerLine,
                "80" => PrinterCapabilities.Default80Mm.DotsPerLine,
                _ => null,
            };
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <summary>
    /// The point-of-sale's host-shell registrations and its OCR
    /// readers. The sale-screen composer runs as a hosted service
    /// resolved from its own registration, so the hosted service and
    /// its consumers share one instance.
    /// </summary>
    private static void AddPointOfSale(IServiceCollection services)
    {
        // A factory instead of AddHostedService<T>, so the host runs the same singleton that
        // consumers resolve, not a second instance.
        services.AddHostedService(provider => provider.GetRequiredService<PosSaleScreenComposer>());

        // The customer-facing display window.
        services.AddSingleton<Views.CustomerDisplayWindow>();

        // The window's platform adapters: the import dialog, the save
        // dialog, the grid printer — and one OCR reader per language
        // the platform can read.
        services.AddSingleton<ViewModels.IImportFileSource, OpenFileDialogImportSource>();
        services.AddSingleton<IExportDestination, SaveFileDialogDestination>();
        services.AddSingleton<IGridPrinter, GridPrinter>();
        foreach (var (culture, label) in new[]
                 {
                     ("en-US", "محرّك ويندوز (إنجليزي)"),
                     ("ar-SA", "محرّك ويندوز (عربي)"),
                 })
        {
            // A language the platform cannot read yields null and is left out, so the set of
            // readers can be empty.
            if (WindowsPageTextReader.For(culture, label) is { } reader)
            {
                services.AddSingleton<IPageTextReader>(reader);
            }
        }
    }

    /// <summary>
    /// Routing Serilog's SelfLog to a plain temp-directory file nothing
    /// else writes. A fallback that itself throws (disk full) is
    /// swallowed: a sink diagnostic must never become the logging
    /// failure it was meant to surface.
    /// </summary>
    private static void EnableSerilogSelfLog()
    {
        SelfLog.Enable(message =>
        {
            try
            {
                // Debug.WriteLine is tried separately so its failure cannot skip the durable file
                // write below.
                System.Diagnostics.Debug.WriteLine(message);
            }
            catch
            {
                // Debug tracing is optional; the fallback temp file
                // below is the durable self-log destination.
            }

            try
            {
                // Rolled before the append, so the file can exceed the ceiling by one message; at
                // most two files, about 256 KiB each, are kept.
                RollSelfLogFallbackFileIfOverCeiling();
                var recordedAtUnixMilliseconds =
                    SelfLogClock.UnixMillisecondsUtc();
                File.AppendAllText(
                    SelfLogFallbackFilePath,
                    $"{DateTimeOffset.FromUnixTimeMilliseconds(recordedAtUnixMilliseconds):O} {message}{Environment.NewLine}");
            }
            catch
            {
                // A sink diagnostic must never become the logging
                // failure it was meant to surface.
            }
        });
    }

    private static void RollSelfLogFallbackFileIfOverCeiling()
    {
        var fallbackFile = new FileInfo(SelfLogFallbackFilePath);
        if (!fallbackFile.Exists || fallbackFile.Length < SelfLogFallbackFileSizeCeilingBytes)
        {
            return;
        }
        var rolledFile = SelfLogFallbackFilePath + ".old";
        // overwrite: true replaces the previous .old file, so only the latest rolled generation
        // survives.
        File.Move(SelfLogFallbackFilePath, rolledFile, overwrite: true);
    }
}
