using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Shell;

/// <summary>Bridges browser keys and the barcode scanner's typing into the KeyRouter. It renders no markup of its own; everything is routed through the same path a native build uses.</summary>
public class KeyBridge : ComponentBase, IAsyncDisposable
{
    private DotNetObjectReference<KeyBridge>? _self;
    private KeyRouter _router = null!;

    /// <summary>The session that supplies the key router.</summary>
    [CascadingParameter]
    private CareSession Session { get; set; } = null!;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    protected override void OnInitialized() => _router = Session.Get<KeyRouter>();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Nothing to render — the bridge is behavioural, like KeyRouter itself.
    }

    /// <summary>
    /// Listeners attach only after the first render, because JS interop is not available while
    /// prerendering.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        _self = DotNetObjectReference.Create(this);
        await Js.InvokeVoidAsync("trio.attachKeys", _self);
        await Js.InvokeVoidAsync("trio.attachScanner", _self);
    }

    /// <summary>A document key, as a chord name. `false` means no binding handled it, and the browser keeps the key.</summary>
    [JSInvokable]
    public async Task<bool> OnKey(string chord)
    {
        bool handled = false;
        // JS calls arrive off the renderer's context. InvokeAsync moves routing onto it, so
        // handlers can update components safely.
        await InvokeAsync(async () => handled = await _router.RouteAsync(chord));
        return handled;
    }

    /// <summary>A barcode-scanner line, exactly as a native build delivers it.</summary>
    [JSInvokable]
    public Task OnScan(string code) => InvokeAsync(() => _router.ScanAsync(code));

    /// <summary>Removes the document listeners — the page can outlive this bridge, and a leftover listener would fight the next one. A dead circuit makes both calls meaningless: the listeners die with the page.</summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await Js.InvokeVoidAsync("trio.detachKeys");
            await Js.InvokeVoidAsync("trio.detachScanner");
        }
        catch (JSDisconnectedException)
        {
            // Circuit already gone — the listeners die with the page.
        }
        catch (InvalidOperationException)
        {
            // JS interop is not available — there is nothing to detach.
        }

        // The reference is freed after detaching, so JS never calls into a disposed object.
        _self?.Dispose();
    }
}
