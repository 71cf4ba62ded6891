// Stand-in for the Microsoft.AspNetCore.Components.WebView.Wpf package (BlazorWebView), which the package
// registry here does not serve. It keeps only the members the desktop shell (008) uses: HostPage, Services,
// RootComponents and BlazorWebViewInitialized. On Windows it does the host control's work: it puts a WebView2
// in the window, serves the host page's folder on the app origin, runs the root components through the real
// WebViewManager of Microsoft.AspNetCore.Components.WebView and carries the messages both ways. Static assets
// of Razor class libraries (_content/...) are served only if they were copied under the host page's folder.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.FileProviders;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>
/// A WPF control that hosts Blazor root components in a WebView2.
/// </summary>
public sealed class BlazorWebView : ContentControl, IAsyncDisposable
{
    /// <summary>The origin the page is served on; the WebView2 never reaches the network for it.</summary>
    private const string AppOrigin = "https://0.0.0.0/";

    /// <summary>
    /// blazor.webview.js talks to the host through <c>window.external</c>; WebView2 carries it over
    /// <c>chrome.webview</c>.
    /// </summary>
    private const string BridgeScript = """
        window.external = {
            sendMessage: message => { window.chrome.webview.postMessage(message); },
            receiveMessage: callback => { window.chrome.webview.addEventListener('message', e => callback(e.data)); }
        };
        """;

    private readonly WebView2 _webView = new();
    private WebView2Manager? _manager;
    private bool _started;

    public BlazorWebView()
    {
        Content = _webView;
        Loaded += async (_, _) => await StartAsync();
    }

    /// <summary>The host page, relative to the application folder (e.g. <c>wwwroot\index.html</c>).</summary>
    public string? HostPage { get; set; }

    /// <summary>The container the root components resolve their services from.</summary>
    public IServiceProvider? Services { get; set; }

    /// <summary>The components rendered into the host page, each at its selector.</summary>
    public RootComponentsCollection RootComponents { get; } = new();

    /// <summary>Raised once the WebView2 is ready, before the host page loads.</summary>
    public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

    private async Task StartAsync()
    {
        if (_started || HostPage is null || Services is null)
        {
            return;
        }

        _started = true;
        await _webView.EnsureCoreWebView2Async();
        var core = _webView.CoreWebView2;
        BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs { WebView = _webView });

        var hostPagePath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, HostPage));
        var contentRoot = Path.GetDirectoryName(hostPagePath)!;
        var fileProvider = new PhysicalFileProvider(contentRoot);
        _manager = new WebView2Manager(
            core,
            Services,
            new WpfComponentDispatcher(Dispatcher),
            new Uri(AppOrigin),
            fileProvider,
            new JSComponentConfigurationStore(),
            Path.GetFileName(hostPagePath));

        await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript);
        core.AddWebResourceRequestedFilter(AppOrigin + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) => _manager.Serve(e);
        core.WebMessageReceived += (_, e) => _manager.Receive(e);

        foreach (var root in RootComponents)
        {
            await _manager.AddRootComponentAsync(
                root.ComponentType!,
                root.Selector!,
                root.Parameters is null
                    ? ParameterView.Empty
                    : ParameterView.FromDictionary(root.Parameters));
        }

        _manager.Navigate("/");
    }

    public async ValueTask DisposeAsync()
    {
        if (_manager is not null)
        {
            await _manager.DisposeAsync();
        }

        _webView.Dispose();
    }
}
