using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using AlsaNor.App;
using AlsaNor.Desktop.Composition;
using AlsaNor.Ui.Dialogs;
using AlsaNor.Ui.Infrastructure;
using AlsaNor.Ui.Web;

namespace AlsaNor.Ui.Shell;

/// <summary>The page's whole UI — the same shell the native window shows: screens in the host, dialogs, keys and print.</summary>
public class CareApp : ComponentBase, IDisposable
{
    /// <summary>The JavaScript runtime — handed to the JS bridge when one is registered.</summary>
    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    /// <summary>The app's whole dependency graph.</summary>
    [Parameter]
    [EditorRequired]
    public CareSession Session { get; set; } = null!;

    /// <summary>Joins the JS bridge to the page's own JavaScript runtime, then starts the POS sale screen composer.</summary>
    protected override async Task OnInitializedAsync()
    {
        // In a native build there is no bridge to join, and nothing is set.
        if (Session.Find<JsBridge>() is { } bridge)
        {
            bridge.Runtime = Js;
        }

        // The composer is started before the first render of the shell, so the sale screen is
        // ready when the host shows it.
        await Session.Get<PosSaleScreenComposer>().StartAsync(CancellationToken.None);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<CascadingValue<CareSession>>(0);
        __builder.AddComponentParameter(1, "Value", Session);
        // IsFixed tells Blazor the session never changes, so descendants are not re-rendered or
        // tracked for it.
        __builder.AddComponentParameter(2, "IsFixed", true);
        __builder.AddComponentParameter(3, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
            // Order matters for stacking: dialogs render above the shell, and print above dialogs.
            // KeyBridge renders nothing.
            __builder2.OpenComponent<AppShell>(4);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(5, "\r\n    ");
            __builder2.OpenComponent<DialogLayer>(6);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(7, "\r\n    ");
            __builder2.OpenComponent<PrintLayer>(8);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(9, "\r\n    ");
            __builder2.OpenComponent<KeyBridge>(10);
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }

    public void Dispose()
    {
    }
}
