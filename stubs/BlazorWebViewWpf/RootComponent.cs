// Part of the stand-in for Microsoft.AspNetCore.Components.WebView.Wpf (see BlazorWebView.cs): the root
// component description, its collection, the initialised event's arguments and the service registration.
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Web.WebView2.Wpf;

namespace Microsoft.AspNetCore.Components.WebView.Wpf
{
    /// <summary>A component rendered into the host page at <see cref="Selector"/>.</summary>
    public sealed class RootComponent
    {
        public string? Selector { get; set; }

        public Type? ComponentType { get; set; }

        public IDictionary<string, object?>? Parameters { get; set; }
    }

    /// <summary>The root components of one <see cref="BlazorWebView"/>.</summary>
    public sealed class RootComponentsCollection : ObservableCollection<RootComponent>
    {
    }
}

namespace Microsoft.AspNetCore.Components.WebView
{
    /// <summary>Carries the WebView2 once it is ready, for its settings to be set.</summary>
    public sealed class BlazorWebViewInitializedEventArgs : EventArgs
    {
        public WebView2 WebView { get; internal set; } = null!;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>Registers the services the Blazor web view needs (the component services of the core package).</summary>
        public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services)
        {
            services.AddBlazorWebView();
            return services;
        }
    }
}
