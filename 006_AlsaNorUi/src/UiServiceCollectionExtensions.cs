using AlsaNor.Desktop.Composition;
using AlsaNor.Ui.Dialogs;
using AlsaNor.Ui.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace AlsaNor.Ui;

/// <summary>
/// The shell's own services: the key router, the dialog stack, the sale dialogs and the approval
/// prompt that open on it, and the browser print channel. Singleton for the native window, scoped
/// per circuit on the web.
/// </summary>
public static class UiServiceCollectionExtensions
{
    public static IServiceCollection AddAlsaNorUi(this IServiceCollection services, ServiceLifetime lifetime)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.Add(new ServiceDescriptor(typeof(KeyRouter), typeof(KeyRouter), lifetime));
        services.Add(new ServiceDescriptor(typeof(DialogService), typeof(DialogService), lifetime));
        services.Add(new ServiceDescriptor(typeof(ISaleDialogs), typeof(SaleDialogs), lifetime));
        services.Add(new ServiceDescriptor(typeof(IApprovalPrompter), typeof(ApprovalPrompter), lifetime));
        // The print layer draws what the browser printers hand it, one per circuit; the native
        // window prints through the system instead.
        if (lifetime == ServiceLifetime.Scoped) services.AddScoped<AlsaNor.App.BrowserPrintChannel>();
        return services;
    }
}
