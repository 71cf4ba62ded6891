/*
 * Stands up a real main database for tests without a generic host. StartAsync builds a service
 * collection with logging, the system clock and AddMainDatabase, with the backup and
 * integrity-audit schedulers turned off, and then starts every registered hosted service by hand.
 * DisposeAsync reverses this: it stops those services, disposes the provider and clears pooled
 * handles for the data root. Delete removes the directory afterwards, once every host on that root
 * is disposed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AlsaNor.Core.Time;
using AlsaNor.Data;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Integrity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Search;
using AlsaNor.Data.Settings;
using AlsaNor.Data.Sync;

namespace AlsaNor.Tests.Data;

/// <summary>
/// A main database in a temp data root, composed by <c>AddMainDatabase</c> (its schedulers off) and started
/// through <see cref="MainDatabaseHostedService"/>.
/// </summary>
internal sealed class MainDatabaseHost : IAsyncDisposable
{
    private MainDatabaseHost(string dataRoot, ServiceProvider services)
    {
        DataRoot = dataRoot;
        Services = services;
    }

    public string DataRoot { get; }

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static async Task<MainDatabaseHost> StartAsync(string? dataRoot = null, Action<IServiceCollection>? configure = null)
    {
        // Without a root given, each call gets its own temp directory named with a fresh GUID in
        // "N" form, so tests never share a database by accident.
        dataRoot ??= Path.Combine(Path.GetTempPath(), "alsanor-data-" + Guid.NewGuid().ToString("N"));
        var options = new MainDatabaseOptions
        {
            DataRoot = dataRoot, RunBackupScheduler = false, RunIntegrityAuditScheduler = false,
        };

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IClock, SystemClock>();
        services.AddMainDatabase(options);
        // Runs after AddMainDatabase, so a test's own registrations come later and take precedence
        // when a single service is resolved.
        configure?.Invoke(services);

        ServiceProvider provider = services.BuildServiceProvider();
        // Stands in for the generic host's startup: hosted services are started in resolution
        // order, each awaited before the next.
        foreach (IHostedService hosted in provider.GetServices<IHostedService>())
        {
            await hosted.StartAsync(CancellationToken.None);
        }

        return new MainDatabaseHost(dataRoot, provider);
    }

    private bool _disposed;

    public async ValueTask DisposeAsync()
    {
        // Makes a second call a no-op. Tests dispose in a finally block and again through await
        // using, and services must not be stopped or the provider disposed twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (IHostedService hosted in Services.GetServices<IHostedService>())
        {
            await hosted.StopAsync(CancellationToken.None);
        }

        await Services.DisposeAsync();
        MainDatabasePaths.ClearPooledHandlesFor(DataRoot);
    }

    /// <summary>Deletes a data root made by <see cref="StartAsync"/>, once every host on it is disposed.</summary>
    public static void Delete(string dataRoot)
    {
        if (Directory.Exists(dataRoot))
        {
            Directory.Delete(dataRoot, recursive: true);
        }
    }
}
