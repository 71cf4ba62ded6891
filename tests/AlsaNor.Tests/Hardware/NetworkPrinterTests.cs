/*
 * Drives the receipt printer as the program's service container builds it, over TCP to an
 * EscPosPrinterStandIn on loopback, and checks the bytes that arrive. Each test gets a new device
 * on a port the OS chooses, and a container composed against that port. Two tests instead compose
 * their own container: one against a port nobody listens on, one against a listener that never
 * replies. Assertions read the device's received bytes through a polling helper, so they run once
 * the stream looks complete or after about five seconds.
 */
using System.Net;
using System.Net.Sockets;
using AlsaNor.Core.Time;
using AlsaNor.Hardware;
using AlsaNor.Hardware.Printing;
using AlsaNor.Printing.Receipts;
using AlsaNor.Stubs.EscPosPrinter;
using Microsoft.Extensions.DependencyInjection;

namespace AlsaNor.Tests.Hardware;

/// <summary>The printer as the program composes it, over raw TCP to the stand-in printer on 127.0.0.1.</summary>
public sealed class NetworkPrinterTests : IAsyncLifetime
{
    private EscPosPrinterStandIn _device = null!;
    private ServiceProvider _services = null!;

    public Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, which is read back through _device.Port; each run
        // also gets its own temp folder for the device.
        _device = EscPosPrinterStandIn.Start(0, Directory.CreateTempSubdirectory("alsanor-escpos-").FullName);
        _services = Compose(_device.Port);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The container, and the printer it owns, is disposed before the device it connects to.
        await _services.DisposeAsync();
        await _device.DisposeAsync();
    }

    [Fact]
    public async Task Sample_receipt_reaches_the_printer_as_raster_bands_then_a_cut()
    {
        var printer = _services.GetRequiredService<IReceiptPrinter>();
        var receipt = SampleReceipts.PharmacyDemo();

        await printer.PrintAsync(receipt);

        // Printing can return before the device has read everything, so this waits until the
        // stream ends with the three trailing cut bytes.
        var bytes = await ReceivedAsync(b => b.AsSpan().EndsWith(new byte[] { 0x1D, 0x56, 0x01 }));
        // The same receipt rendered at 576 dots gives the height that the raster stream must
        // account for.
        using var bitmap = _services.GetRequiredService<ReceiptRenderer>().Render(receipt, 576);
        Assert.Equal([0x1B, 0x40], bytes[..2]);
        // Each rendered row must reach the device either as a raster row or as one dot of feed, so
        // the two counts sum to the bitmap height.
        var (feedDots, rasterRows) = EscPosStreamAccounting.Measure(bytes);
        Assert.Equal(bitmap.Height, feedDots + rasterRows);
        Assert.All(EscPosStreamAccounting.BandHeights(bytes), h => Assert.InRange(h, 1, 255));
        Assert.Equal(PrinterStatus.Ready, await printer.GetStatusAsync());
    }

    [Theory]
    [InlineData(DrawerPin.Pin2, 0x00)]
    [InlineData(DrawerPin.Pin5, 0x01)]
    public async Task Cash_drawer_is_kicked_on_the_chosen_pin(DrawerPin pin, byte m)
    {
        var printer = _services.GetRequiredService<IReceiptPrinter>();

        await printer.OpenCashDrawerAsync(pin);
        await printer.OpenCashDrawerRealtimeAsync(pin);

        // The two kicks together send ten bytes, so the wait ends once that many have arrived.
        var bytes = await ReceivedAsync(b => b.Length >= 10);
        // Each kick is five bytes and carries m, which the inline data sets to 0x00 for Pin2 and
        // 0x01 for Pin5.
        Assert.Equal([0x1B, 0x70, m, 50, 100, 0x10, 0x14, 0x01, m, 0x01], bytes);
    }

    [Fact]
    public async Task Receipt_for_a_printer_that_does_not_answer_is_recorded_as_a_failure()
    {
        // Nothing listens on this port, so every connection attempt for the job fails and the
        // queue has to record it.
        var silentPort = ClosedPort();
        await using var services = Compose(silentPort);
        var queue = services.GetRequiredService<PrintQueueService>();
        var raised = new List<PrintFailure>();
        queue.Failed += (_, failure) => raised.Add(failure);
        await queue.StartAsync(CancellationToken.None);
        var job = new PrintJob(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), SampleReceipts.PharmacyDemo(), KickDrawer: true);

        await queue.EnqueueAsync(job);
        // DrainAsync waits up to ten seconds for the queue to finish the job before the queue is
        // stopped.
        await queue.DrainAsync(TimeSpan.FromSeconds(10));
        await queue.StopAsync(CancellationToken.None);

        // There must be exactly one failure, matched by job id and sale id, and the Failed event
        // must have raised that same failure once.
        var failure = Assert.Single(queue.RecentFailures);
        Assert.Equal((job.JobId, job.SaleId), (failure.JobId, failure.SaleId));
        Assert.Equal([failure], raised);
    }

    [Fact]
    public async Task Status_of_a_printer_that_keeps_silent_is_offline()
    {
        // The listener is started but never accepts or answers, so the OS completes the connection
        // while the status request gets no reply.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            await using var services = Compose(((IPEndPoint)listener.LocalEndpoint).Port);

            var status = await services.GetRequiredService<IReceiptPrinter>().GetStatusAsync();

            Assert.Equal(PrinterStatus.Offline, status);
        }
        finally
        {
            listener.Stop();
        }
    }

    private static ServiceProvider Compose(int port)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IClock, SystemClock>();
        services.AddAlsaNorHardware(new PrinterOptions
        {
            Transport = PrinterTransportKind.Tcp,
            TcpHost = "127.0.0.1",
            TcpPort = port,
        });
        return services.BuildServiceProvider();
    }

    /// <summary>A loopback port nothing listens on.</summary>
    private static int ClosedPort()
    {
        // Binding to port 0 and then stopping yields a loopback port that was free a moment ago
        // and has no listener afterwards.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private async Task<byte[]> ReceivedAsync(Func<byte[], bool> complete)
    {
        var bytes = _device.ReceivedBytes();
        // It polls up to 250 times, 20 ms apart, for about five seconds in all; if the stream
        // never completes, the partial bytes are returned and the caller's assertions fail.
        for (var i = 0; i < 250 && !complete(bytes); i++)
        {
            await Task.Delay(20);
            bytes = _device.ReceivedBytes();
        }

        return bytes;
    }
}
