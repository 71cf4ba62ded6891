/*
 * Registers the receipt-printing stack as singletons: the options, the renderer, a transport
 * chosen by the configured kind, the ESC/POS printer and one print queue. Capabilities are built
 * before anything is registered, so an invalid width throws at startup rather than at first print.
 * The container must already supply IClock and the loggers, because GetRequiredService throws
 * otherwise.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core.Time;
using AlsaNor.Hardware.Printing;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Hardware;

public static class HardwareServiceCollectionExtensions
{
    public static IServiceCollection AddAlsaNorHardware(this IServiceCollection services,
        PrinterOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);

        PrinterCapabilities capabilities = options.ToCapabilities(); // validates the configured width

        services.AddSingleton(options);
        services.AddSingleton<ReceiptRenderer>();
        // Any transport kind other than WindowsRaw or Tcp falls back to the byte-capturing fake.
        services.AddSingleton<IPrinterTransport>(_ => options.Transport switch
        {
            PrinterTransportKind.WindowsRaw => new WindowsRawPrintTransport(
                options.WindowsPrinterName, "AlsaNor Receipt"),
            PrinterTransportKind.Tcp => new TcpPrinterTransport(options.TcpHost, options.TcpPort),
            _ => new FakePrinterTransport(),
        });
        services.AddSingleton<IReceiptPrinter>(provider => new GenericEscPosPrinter(
            provider.GetRequiredService<IPrinterTransport>(),
            provider.GetRequiredService<ReceiptRenderer>(),
            capabilities,
            provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<GenericEscPosPrinter>>()));
        services.AddSingleton(provider => new PrintQueueService(
            provider.GetRequiredService<IReceiptPrinter>(), options,
            provider.GetRequiredService<IClock>(),
            provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PrintQueueService>>()));
        // Both this and the hosted-service registration forward to the concrete singleton, so the
        // queue callers see is the same instance the host runs.
        services.AddSingleton<IPrintQueue>(provider => provider.GetRequiredService<PrintQueueService>());
        services.AddHostedService(provider => provider.GetRequiredService<PrintQueueService>());
        return services;
    }
}
