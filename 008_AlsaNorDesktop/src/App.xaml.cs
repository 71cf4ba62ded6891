/*
 * Runs the WPF application's lifetime. At startup it checks for the WebView2 runtime, builds and
 * starts the generic host and applies the stored theme. It then shows the main window, with the
 * customer display as a window owned by it. On exit it stops the host within
 * HostFactory.ShutdownTimeout and disposes it. Three global handlers route unhandled exceptions:
 * dispatcher faults are classified as presentation, basket-mutation or fatal, and fatal ones first
 * try to save the in-flight draft, then report through CrashReporter, falling back to a plain
 * message box. Every handler resolves services through _host, so each lookup tolerates a null
 * host.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using AlsaNor.Data.Settings;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.Diagnostics;
using AlsaNor.Desktop.Theme;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Desktop.Views;

namespace AlsaNor.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup builds the host and again after OnExit disposes it, which is why the
    /// fault handlers all reach it through ?. calls.
    /// </summary>
    private IHost? _host;

    public App()
    {
        // Attached in the constructor, before OnStartup, so faults while the host is being built
        // are caught too; then Log() returns null and ShowFatal falls through to ShowLastResort.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Checked before the host is built, so nothing is started on a machine that cannot render
        // the screens.
        if (!WebView2IsInstalled())
        {
            MessageBox.Show(
                "يحتاج البرنامج إلى مكوّن Microsoft Edge WebView2 لعرض الشاشات، وهو غير مثبّت على هذا الجهاز."
                    + Environment.NewLine + Environment.NewLine
                    + "ثبّته من موقع مايكروسوفت (Evergreen Runtime) ثم أعد تشغيل البرنامج، أو تواصل مع الدعم الفني.",
                "CARE", MessageBoxButton.OK, MessageBoxImage.Error,
                MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            // Shutdown does not leave this method, so the return is needed to skip building the
            // host.
            Shutdown(exitCode: 1);
            return;
        }

        // The path comparison ignores case; only a non-default root passes explicit paths, e.g.
        // --data-root D:\Care puts logs under D:\Care\logs and data under D:\Care.
        _host = string.Equals(Program.DataRoot, SingleInstanceGuard.DefaultDataRoot, StringComparison.OrdinalIgnoreCase)
            ? HostFactory.Build()
            : HostFactory.Build([], Path.Combine(Program.DataRoot, "logs"), Program.DataRoot);
        // Blocks the UI thread until hosted services have started, so the services resolved below
        // are ready.
        _host.StartAsync().GetAwaiter().GetResult();

        // Runs before any window is resolved, so the palette is already in the application
        // resources when the windows are created.
        ApplyStoredSettings();

        var mainWindow = _host.Services.GetRequiredService<MainWindow>();
        MainWindow = mainWindow;
        mainWindow.Show();

        var customerWindow = _host.Services.GetRequiredService<CustomerDisplayWindow>();
        // Owning the customer display ties it to the main window in WPF, so it closes and
        // minimizes with it.
        customerWindow.Owner = mainWindow;
        customerWindow.ShowOnSecondaryScreen();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            // The token cancels StopAsync after the timeout; the swallowed
            // OperationCanceledException lets disposal still run.
            using var shutdownTimeout = new CancellationTokenSource(HostFactory.ShutdownTimeout);

            try
            {
                _host.StopAsync(shutdownTimeout.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
            }

            DisposeHost(_host);
            // Cleared so handlers that fire after exit see no host instead of a disposed one.
            _host = null;
        }

        base.OnExit(e);
    }

    private static bool WebView2IsInstalled()
    {
        try
        {
            // An empty version string is treated the same as a missing runtime.
            return !string.IsNullOrEmpty(
                CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Applies the stored theme once, at startup. When the settings cannot be read,
    /// the light theme is used.
    /// </summary>
    private void ApplyStoredSettings()
    {
        // Set before the read, so any failure below leaves the light theme in effect.
        var theme = CareThemeMode.Light;
        try
        {
            var settings = _host!.Services.GetRequiredService<PharmacySettingsStore>()
                .ReadSettingsAsync().GetAwaiter().GetResult();
            theme = CareTheme.Parse(settings.GetValueOrDefault("ui.theme"));
        }
        catch (Exception ex)
        {
            _host!.Services.GetRequiredService<ILogger<App>>().LogWarning(ex,
                "settings.read_failed: ui.theme and scanner.suffix_key could not be read, so the " +
                "light palette and the Enter terminator were used. Both settings are unchanged.");
        }

        CareTheme.Apply(Resources, theme);
    }

    /// <summary>
    /// A fault in the presentation layer is logged and handled, so the shell stays
    /// up and the sale is untouched. A fault thrown while the current basket was
    /// being mutated poisons that draft and is handled as well. Anything else is
    /// reported as fatal.
    /// </summary>
    private void OnDispatcherUnhandledException(
        object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // A presentation fault sets Handled to keep the shell running, a basket-mutation fault
        // marks the draft poisoned and keeps running, and anything else reaches ShowFatal.
        switch (ExceptionClassifier.Classify(e.Exception))
        {
            case FailureScope.Presentation:
                Log()?.LogError(e.Exception,
                    "Unhandled presentation fault; the sale is untouched");
                Say("حدث خطأ في العرض. تم تسجيل التفاصيل، والفاتورة لم تتأثّر.");
                e.Handled = true;
                break;

            case FailureScope.SaleDraftMutation:
                Log()?.LogError(e.Exception,
                    "Unhandled fault during a basket mutation; the draft is poisoned");
                // With no host the draft cannot be marked, but the fault is still marked handled.
                _host?.Services.GetRequiredService<PosSaleViewModel>().MarkPoisoned();
                e.Handled = true;
                break;

            default:
                ShowFatal(e.Exception, "خطأ غير متوقّع أثناء العمل");
                // Leaving it unhandled lets the exception continue, so WPF ends the process once
                // the crash report is dismissed.
                e.Handled = false;
                break;
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log()?.LogError(e.Exception, "Unobserved task exception");
        // Marking it observed means the fault is only logged and does not escalate to the process.
        e.SetObserved();
    }

    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // An exception object that is not an Exception is ignored.
        if (e.ExceptionObject is Exception exception)
        {
            ShowFatal(exception, "خطأ غير متوقّع");
        }
    }

    private void ShowFatal(Exception exception, string contextAr)
    {
        // The draft is saved first, so it survives even if building or showing the crash report
        // fails.
        var rescue = RescueDraft();

        try
        {
            var crashReporter = _host?.Services.GetService<CrashReporter>();
            // No reporter exists before the host is built or after it is disposed.
            if (crashReporter is null)
            {
                ShowLastResort(exception);
                return;
            }

            var report = crashReporter.Capture(exception, contextAr, rescue);
            Present(report);
        }
        catch (Exception failure)
        {
            // Log() may itself return null here, in which case only the message box remains.
            Log()?.LogCritical(failure, "The crash reporter itself failed");
            ShowLastResort(exception);
        }
    }

    /// <summary>
    /// Saves the in-flight draft before the crash is reported.
    /// <see cref="DraftRescue.Failed"/> when saving it failed.
    /// </summary>
    private DraftRescue RescueDraft()
    {
        try
        {
            // When the host or view model is missing this returns the default DraftRescue rather
            // than Failed.
            return _host?.Services.GetService<PosSaleViewModel>()
                ?.SaveDraftBlockingForCrashOnly()
                ?? default;
        }
        catch (Exception failure)
        {
            Log()?.LogCritical(failure,
                "Could not save the in-flight draft during a crash");
            return DraftRescue.Failed;
        }
    }

    /// <summary>
    /// Shows the crash window on the UI thread; from any other thread, falls back
    /// to a message box.
    /// </summary>
    private void Present(CrashReport report)
    {
        // The AppDomain handler can run on a non-UI thread, and CrashWindow is a WPF window that
        // needs the dispatcher thread.
        if (Dispatcher.CheckAccess())
        {
            new CrashWindow(report).ShowDialog();
        }
        else
        {
            MessageBox.Show(report.MessageAr, "CARE", MessageBoxButton.OK, MessageBoxImage.Error,
                MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }
    }

    /// <summary>
    /// Any failure is swallowed because there is nothing left to report it to.
    /// </summary>
    private static void ShowLastResort(Exception exception)
    {
        try
        {
            MessageBox.Show(
                "حدث خطأ غير متوقّع وسيُغلق البرنامج.\n\n" + exception.Message,
                "CARE", MessageBoxButton.OK, MessageBoxImage.Error,
                MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Failures are swallowed because this runs inside the fault handler and must not raise a
    /// second fault.
    /// </summary>
    private void Say(string messageAr)
    {
        try
        {
            var mainViewModel = _host?.Services.GetService<MainViewModel>();
            if (mainViewModel is not null)
            {
                mainViewModel.StatusMessage = messageAr;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns null whenever the host is absent, so callers log with ?. calls.
    /// </summary>
    private ILogger<App>? Log()
    {
        return _host?.Services.GetService<ILogger<App>>();
    }

    private static void DisposeHost(IHost host)
    {
        if (host is IAsyncDisposable asyncHost)
        {
            // Runs DisposeAsync on the thread pool so its continuations do not wait for this UI
            // thread, which is blocked in GetResult.
            Task.Run(() => asyncHost.DisposeAsync().AsTask()).GetAwaiter().GetResult();
        }
        else
        {
            host.Dispose();
        }
    }
}
