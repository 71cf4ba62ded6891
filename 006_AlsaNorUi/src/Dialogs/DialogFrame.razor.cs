using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>
/// The shared frame every dialog stands inside — owns the surface and the key
/// route.
///
/// <para><b>Keys.</b> A dialog is a window the keyboard reaches first: its
/// route is pushed when it is initialized and released when it is disposed.
/// Escape runs <c>OnEscape</c> or else cancels the dialog; <c>OnKey</c> sees
/// every other chord first, and <c>OnEnter</c> answers Enter when
/// <c>OnKey</c> did not.</para>
///
/// <para><b>Head.</b> A fragment shown beside the <see cref="Title"/> in the
/// dialog's head.</para>
/// </summary>
public class DialogFrame : ComponentBase, IDisposable
{
    private ElementReference _root;
    private IDisposable? _keys;

    [CascadingParameter] private CareSession Session { get; set; } = null!;

    [Inject] private IJSRuntime Js { get; set; } = null!;

    /// <summary>The open record Escape cancels. Null leaves Escape to
    /// <see cref="OnEscape"/> alone.</summary>
    [Parameter] public DialogReference? Dialog { get; set; }

    [Parameter] public string? Title { get; set; }

    /// <summary>Extra CSS class on the dialog surface.</summary>
    [Parameter] public string? Size { get; set; }

    /// <summary>Moves focus to the first focusable element inside the dialog
    /// after the first render.</summary>
    [Parameter] public bool FocusFirst { get; set; } = true;

    [Parameter] public RenderFragment? Head { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? Footer { get; set; }

    /// <summary>What Enter does here, for the few dialogs Enter acknowledges.</summary>
    [Parameter] public Func<Task<bool>>? OnEnter { get; set; }

    /// <summary>A chord the dialog claims before Enter is looked at.</summary>
    [Parameter] public Func<string, Task<bool>>? OnKey { get; set; }

    [Parameter] public Func<Task>? OnEscape { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog " + Size);
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-label", Title);
        builder.AddElementReferenceCapture(5, element => _root = element);

        if (!string.IsNullOrEmpty(Title) || Head is not null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "dialog-head");
            builder.OpenElement(8, "h2");
            builder.AddAttribute(9, "class", "h-dialog grow");
            builder.AddContent(10, Title);
            builder.CloseElement();
            builder.AddMarkupContent(11, " ");
            builder.AddContent(12, Head);
            builder.CloseElement();
        }

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "dialog-body");
        builder.AddContent(15, ChildContent);
        builder.CloseElement();

        if (Footer is not null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "dialog-foot");
            builder.AddContent(18, Footer);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Pushed with alwaysActive so this dialog's route keeps receiving keys while it is open;
        // the handle is kept to release the route in Dispose.
        _keys = Session.Get<KeyRouter>().Push(HandleAsync, modal: true);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && FocusFirst)
        {
            // Runs only on the first render, so later re-renders never pull focus back from the
            // field the user moved to; a lost JS connection is ignored.
            try { await Js.InvokeVoidAsync("trio.focusFirstIn", _root); }
            catch (JSDisconnectedException) { }
        }
    }

    private async Task<bool> HandleAsync(string chord)
    {
        if (chord == "Escape")
        {
            // Escape is always claimed, whether or not a handler or dialog record exists, so it
            // never falls through to a route beneath the dialog.
            if (OnEscape is { } escape) await escape();
            else Dialog?.Cancel();
            return true;
        }
        // OnKey sees Enter too; only if it declines does OnEnter get a turn, and a chord neither
        // claims returns false to the router.
        if (OnKey is { } action && await action(chord)) return true;
        return chord == "Enter" && OnEnter is { } acknowledge && await acknowledge();
    }

    /// <summary>
    /// Releasing the route on dispose returns keys to whatever was beneath this dialog.
    /// </summary>
    public void Dispose() => _keys?.Dispose();
}
