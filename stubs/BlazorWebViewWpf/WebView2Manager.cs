// Part of the stand-in for Microsoft.AspNetCore.Components.WebView.Wpf (see BlazorWebView.cs): the bridge between
// the real WebViewManager (Microsoft.AspNetCore.Components.WebView) and one CoreWebView2.
using System.Linq;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.FileProviders;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>
/// Serves the app origin from the host page's folder and the framework script, and carries the render
/// batches and events between the renderer and the page.
/// </summary>
internal sealed class WebView2Manager : WebViewManager
{
    private readonly CoreWebView2 _core;

    public WebView2Manager(
        CoreWebView2 core,
        IServiceProvider services,
        Dispatcher dispatcher,
        Uri appBaseUri,
        IFileProvider fileProvider,
        JSComponentConfigurationStore jsComponents,
        string hostPageRelativePath)
        : base(services, dispatcher, appBaseUri, fileProvider, jsComponents, hostPageRelativePath)
    {
        _core = core;
    }

    protected override void NavigateCore(Uri absoluteUri) => _core.Navigate(absoluteUri.AbsoluteUri);

    protected override void SendMessage(string message) => _core.PostWebMessageAsString(message);

    /// <summary>Answers a request on the app origin; a document request falls back on the host page.</summary>
    public void Serve(CoreWebView2WebResourceRequestedEventArgs e)
    {
        var allowFallback = e.ResourceContext == CoreWebView2WebResourceContext.Document;
        if (TryGetResponseContent(e.Request.Uri, allowFallback, out var status, out var statusMessage,
                out var content, out var headers))
        {
            var headerText = string.Join("\r\n", headers.Select(h => $"{h.Key}: {h.Value}"));
            e.Response = _core.Environment.CreateWebResourceResponse(content, status, statusMessage, headerText);
        }
    }

    /// <summary>Hands a message from the page to the renderer.</summary>
    public void Receive(CoreWebView2WebMessageReceivedEventArgs e) =>
        MessageReceived(new Uri(e.Source), e.TryGetWebMessageAsString());
}
