using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using AlsaNor.Desktop.Blazor;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Desktop.Views;

[SuppressMessage(
    "Reliability",
    "CA1001:Types that own disposable fields should be disposable",
    Justification = "The CASHIER and specialist terminals are matching owned kiosk windows; this value-only window hides and reopens.")]
public partial class MainWindow : Window
{
    private readonly AttendanceKioskWindow? _attendanceKioskWindow;
    private readonly Composition.ShellNavigator? _shell;

    public MainWindow(
        MainViewModel viewModel,
        IServiceProvider services,
        AttendanceKioskWindow? attendanceKioskWindow = null,
        Composition.ShellNavigator? shell = null)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(services);
        InitializeComponent();
        // The title reads the SAME product-labeled presentation the update check uses —
        // one place; never a bare number. The literal is the localization-check's target.
        Title = "CARE " + AppVersion.Display;
        // The desktop auto-updater runs AFTER the shell shows and never blocks it.
        Loaded += async (_, _) =>
        {
            // Awaited inside Loaded, so the shell is already on screen before the check starts.
            await Updates.UpdateService.CheckAndApplyAsync(CancellationToken.None);
        };
        // The view model gets the navigator before it becomes DataContext, so bindings see it from
        // their first read.
        viewModel.Shell = shell;
        DataContext = viewModel;
        _attendanceKioskWindow = attendanceKioskWindow;
        _shell = shell;
        if (shell is not null)
        {
            // Subscribed only when a navigator exists. Without one, the kiosk can still be opened
            // by calling OpenAttendanceKiosk directly.
            shell.AttendanceKioskRequested += (_, _) => OpenAttendanceKiosk();
        }

        WebView.Services = services;
        // "#app" must match the host element in the page the WebView loads, or DesktopRoot has
        // nowhere to render.
        WebView.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(DesktopRoot) });
        // Settings can only be set once CoreWebView2 exists, which is why they wait for this
        // event.
        WebView.BlazorWebViewInitialized += OnWebViewInitialized;
    }

    private void OnWebViewInitialized(object? sender, BlazorWebViewInitializedEventArgs e)
    {
        // The embedded web app's browser chrome is switched off: accelerator keys,
        // the status bar, the default context menus and zoom.
        e.WebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        e.WebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
        e.WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        e.WebView.CoreWebView2.Settings.IsZoomControlEnabled = false;
    }

    public void OpenAttendanceKiosk()
    {
        // With no kiosk window injected, the request is silently ignored.
        if (_attendanceKioskWindow is null)
        {
            return;
        }

        if (_attendanceKioskWindow.IsVisible)
        {
            _attendanceKioskWindow.Activate();
            return;
        }

        // Reopen the SAME kiosk window rather than building a new one.
        _attendanceKioskWindow.OpenKiosk();
    }

    private WindowStyle _styleBeforeFullScreen;
    private ResizeMode _resizeBeforeFullScreen;
    private WindowState _stateBeforeFullScreen;
    private bool _isFullScreen;

    public void ToggleFullScreen()
    {
        if (!_isFullScreen)
        {
            // Saved only when entering, so toggling twice restores exactly what the user had
            // before.
            _styleBeforeFullScreen = WindowStyle;
            _resizeBeforeFullScreen = ResizeMode;
            _stateBeforeFullScreen = WindowState;

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Setting Normal first forces a real state change. A window that is already maximized
            // would otherwise keep its old, framed size.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized; // re-maximized so the borderless window fills the screen

            _isFullScreen = true;
        }
        else
        {
            WindowStyle = _styleBeforeFullScreen;
            ResizeMode = _resizeBeforeFullScreen;
            WindowState = _stateBeforeFullScreen;

            _isFullScreen = false;
        }
    }
}
