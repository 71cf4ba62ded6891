// Part of the stand-in for Microsoft.AspNetCore.Components.WebView.Wpf (see BlazorWebView.cs): runs the renderer's
// work on the window's WPF dispatcher, as the package does.
namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>The Blazor dispatcher over a WPF dispatcher thread.</summary>
internal sealed class WpfComponentDispatcher : Dispatcher
{
    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    public WpfComponentDispatcher(System.Windows.Threading.Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public override bool CheckAccess() => _dispatcher.CheckAccess();

    public override Task InvokeAsync(Action workItem) =>
        CheckAccess() ? Run(workItem) : _dispatcher.InvokeAsync(workItem).Task;

    public override Task InvokeAsync(Func<Task> workItem) =>
        CheckAccess() ? workItem() : _dispatcher.InvokeAsync(workItem).Task.Unwrap();

    public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem) =>
        CheckAccess() ? Task.FromResult(workItem()) : _dispatcher.InvokeAsync(workItem).Task;

    public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem) =>
        CheckAccess() ? workItem() : _dispatcher.InvokeAsync(workItem).Task.Unwrap();

    private static Task Run(Action workItem)
    {
        workItem();
        return Task.CompletedTask;
    }
}
