/*
 * Opens a separate WPF window with its own BlazorWebView for a destination key, but only after
 * SecondWindowPolicy allows that key. A window is recorded in _open before it is shown and dropped
 * again when it closes. A repeat Open for a key that is still open therefore activates the
 * existing window instead of creating a second one. Build maps each key to a screen type, a new
 * view-model and a title, and Open passes the type and model to SecondScreenRoot.
 */
using AlsaNor.Ui.Screens;
using AlsaNor.App;
using System.Globalization;
using System.Windows;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Desktop.Blazor;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Desktop.Composition;

/// <summary>
/// Opened is false both for a policy refusal and for a window that is already open. MessageAr is
/// empty only when a new window was opened.
/// </summary>
public sealed record SecondWindowOutcome(
    bool Opened,
    string MessageAr
)
{
    public static SecondWindowOutcome Refused(string messageAr) => new(false, messageAr);
}

/// <summary>
/// Opens a second OS window for a named destination, each carrying its
/// own BlazorWebView. Only destinations <see cref="SecondWindowPolicy"/>
/// allows may open; a destination already open is brought to the front.
/// </summary>
public sealed class SecondWindowService
{
    private readonly IServiceProvider _services;
    /// <summary>
    /// Keys are compared ordinally, so keys that differ only in case are tracked as different
    /// windows.
    /// </summary>
    private readonly Dictionary<string, Window> _open = new(StringComparer.Ordinal);

    public SecondWindowService(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
    }

    public SecondWindowOutcome Open(string destinationKey, Window? owner = null)
    {
        if (!SecondWindowPolicy.MayOpen(destinationKey))
        {
            return SecondWindowOutcome.Refused(SecondWindowPolicy.RefusalAr(destinationKey));
        }

        var key = destinationKey;
        // A duplicate key brings the window already on screen to the front and reports Opened as
        // false.
        if (_open.TryGetValue(key, out var existing))
        {
            existing.Activate();
            return new SecondWindowOutcome(false, "النافذة مفتوحة أصلًا.");
        }

        // Build throws InvalidOperationException for any key the policy allows but its switch does
        // not map.
        var (screenType, model, title) = Build(key);

        var webview = new BlazorWebView
        {
            HostPage = "wwwroot\\index.html",
            Services = _services,
            RootComponents =
            {
                new RootComponent
                {
                    // The screen type and model reach SecondScreenRoot as the parameters named
                    // ScreenType and Model.
                    Selector = "#app",
                    ComponentType = typeof(SecondScreenRoot),
                    Parameters = new Dictionary<string, object?>
                    {
                        ["ScreenType"] = screenType,
                        ["Model"] = model,
                    },
                },
            },
        };

        var window = new Window
        {
            Title = string.Create(CultureInfo.InvariantCulture, $"CARE — {title}"),
            Content = webview,
            Width = 1100,
            Height = 720,
            Owner = owner,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
        };
        // Removing the key on Closed means a later Open for the same key builds a fresh window and
        // a fresh view-model.
        window.Closed += (_, _) =>
        {
            _open.Remove(key);
        };

        // The window is recorded before Show, so it is already tracked while it comes up.
        _open[key] = window;
        window.Show();

        // The first data load runs after Show: the dashboard refreshes and reports load. Any other
        // model gets no initial command.
        if (model is DashboardViewModel dashboard)
        {
            dashboard.RefreshCommand.Execute(null);
        }
        else if (model is ReportsViewModel reports)
        {
            reports.LoadCommand.Execute(null);
        }

        return new SecondWindowOutcome(true, string.Empty);
    }

    public bool IsOpen(string destinationKey) => _open.ContainsKey(destinationKey);

    /// <summary>
    /// Each call creates a new view-model through ActivatorUtilities, which fills its constructor
    /// dependencies from the service provider given to this service.
    /// </summary>
    private (Type ScreenType, object Model, string Title) Build(string destinationKey) => destinationKey switch
    {
        // The dashboard screen with its own view-model.
        "Dashboard" => (
            typeof(DashboardView),
            ActivatorUtilities.CreateInstance<DashboardViewModel>(_services),
            "لوحة التحكم"),
        // The reports screen with its own view-model.
        "Reports" => (
            typeof(ReportsView),
            ActivatorUtilities.CreateInstance<ReportsViewModel>(_services),
            "التقارير"),
        _ => throw new InvalidOperationException(
            $"'{destinationKey}' is on SecondWindowPolicy.Readable and this method cannot build it."),
    };
}
