/*
 * Shows a print request from the session's BrowserPrintChannel as an overlay, then asks the page's
 * JavaScript to print it. The Requested handler hops onto the renderer via InvokeAsync, stores the
 * request and flags a pending print. The next OnAfterRenderAsync clears the flag and calls
 * trio.print, so printing happens only after the sheet is in the page. The Print button prints the
 * same sheet again, Close removes it, and Dispose unsubscribes from the channel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using AlsaNor.App;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Shell;

/// <summary>Hosts the same print request the native window prints: it renders the supplied document, asks the browser to print it, and removes it from the page when closed.</summary>
public class PrintLayer : ComponentBase, IDisposable
{
    /// <summary>
    /// Null when the session has no print channel; then nothing is subscribed and the layer never
    /// shows.
    /// </summary>
    private BrowserPrintChannel? _channel;
    /// <summary>
    /// The request currently on screen. A new request replaces it, and Close clears it.
    /// </summary>
    private PrintRequest? _current;
    /// <summary>
    /// Set per incoming request and cleared after one print call, so ordinary re-renders do not
    /// print again.
    /// </summary>
    private bool _printPending;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The sheet shows either the request's PNG image or its HTML.
        if (_current is { } job)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "print-overlay");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "col gap-12");
            __builder.AddAttribute(4, "style", "align-items:center");
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "print-sheet");
            // The sheet width follows the request: 80 millimetres yields width:80mm, while zero or
            // a negative value falls back to 210mm.
            __builder.AddAttribute(7, "style", WidthStyle(job));
            string? pngBase64 = job.ImagePngBase64;

            // An image takes precedence over HTML. With neither, the sheet renders empty but the
            // buttons still show.
            if (pngBase64 is not null)
            {
                __builder.OpenElement(8, "img");
                __builder.AddAttribute(9, "src", "data:image/png;base64," + pngBase64);
                __builder.AddAttribute(10, "alt", job.Title);
                __builder.AddAttribute(11, "style", "width:100%");
                __builder.CloseElement();
            }
            else
            {
                string? html = job.Html;

                if (html is not null)
                {
                    // The cast to MarkupString inserts the HTML as markup rather than as escaped
                    // text.
                    __builder.AddContent(12, (MarkupString)html);
                }
            }

            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\n            ");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "row");
            __builder.OpenComponent<Btn>(16);
            __builder.AddComponentParameter(17, "Kind", "primary");
            __builder.AddComponentParameter(18, "Text", "طباعة");
            __builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create(this, PrintAgainAsync));
            __builder.CloseComponent();
            __builder.AddMarkupContent(20, "\n                ");
            __builder.OpenComponent<Btn>(21);
            __builder.AddComponentParameter(22, "Text", "إغلاق");
            __builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create(this, Close));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    [CascadingParameter]
    private CareSession Session { get; set; } = null!;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    protected override void OnInitialized()
    {
        // A build without a print channel simply never prints.
        _channel = Session.Find<BrowserPrintChannel>();

        if (_channel is not null)
        {
            _channel.Requested += OnRequested;
        }
    }

    /// <summary>
    /// The channel may raise the event off the renderer's context, so the state change and the
    /// re-render are marshalled through InvokeAsync.
    /// </summary>
    private void OnRequested(object? _, PrintRequest request) => InvokeAsync(() => {
        _current = request;
        _printPending = true;
        StateHasChanged();
    });

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_printPending)
        {
            // The document is in the tree before the print dialog reads the page.
            _printPending = false;
            // Called once per request, after the render that put the sheet into the page.
            await Js.InvokeVoidAsync("trio.print");
        }
    }

    private async Task PrintAgainAsync() => await Js.InvokeVoidAsync("trio.print");

    /// <summary>
    /// The Btn callback re-renders this component afterwards, which removes the overlay from the
    /// page.
    /// </summary>
    private void Close() => _current = null;

    private static string WidthStyle(PrintRequest job) => job.WidthMillimetres > 0 ? $"width:{job.WidthMillimetres}mm" : "width:210mm";

    /// <summary>
    /// Unsubscribes only when a channel was found, mirroring OnInitialized, so a disposed layer no
    /// longer receives requests.
    /// </summary>
    public void Dispose()
    {
        if (_channel is not null)
        {
            _channel.Requested -= OnRequested;
        }
    }
}
