using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sync;

/// <summary>
/// Registration surface for the sync client. One call keeps Program.cs down to a line
/// and keeps every lifetime decision in one place.
/// </summary>
/// <remarks>
/// The handler chains are built by hand. <c>AddStandardResilienceHandler</c> is
/// deliberately not used: it ships a total-request timeout, and a total-request timeout
/// is a bounded request dressed up as an unbounded one — the single-connection client
/// shape this sync client most needs to avoid. The pipeline is authentication and TLS
/// pinning, and nothing else.
/// </remarks>
public static class SyncClientServiceCollectionExtensions
{
    /// <summary>
    /// Wires the transport, the heartbeat, the circuit breaker and their named clients.
    /// </summary>
    /// <remarks>
    /// The caller is expected to have added a main-database reader; nothing is added here.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="services"/> or <paramref name="options"/> is <see langword="null"/>.</exception>
    public static IServiceCollection AddSyncClient(this IServiceCollection services, SyncClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);

        // Registered as the instance itself, so every consumer resolves this same options object.
        services.AddSingleton(options);
        // TryAdd keeps a store or device-facts implementation the host registered before this
        // call. Only when none exists is the in-memory or unknown default used.
        services.TryAddSingleton<ICloudCredentialStore, InMemoryCloudCredentialStore>();
        services.TryAddSingleton<IDeviceFacts, UnknownDeviceFacts>();
        services.AddSingleton<ICloudTokenRefresher, CloudTokenRefresher>();
        // Transient because the client factory builds a new handler chain for each handler
        // lifetime, and a delegating handler cannot be reused once its inner handler is set.
        services.AddTransient<CloudAuthHandler>();
        services.AddSingleton<ISyncRandom, SyncRandom>();
        services.AddSingleton<ISyncBackoff, SyncBackoff>();
        services.AddSingleton<ISyncHlc, ObservedHlc>();
        services.AddSingleton<ISyncCircuitBreaker, SyncCircuitBreaker>();
        services.AddSingleton<SyncResponseGate>();
        services.AddSingleton<ISyncTransport, SyncTransport>();
        services.AddSingleton<IBaselineTransport, BaselineTransport>();
        services.AddSingleton<IBaselineSource>(static sp =>
            new BaselineSource(sp.GetRequiredService<IMainDbConnectionSource>(), 8 * 1024 * 1024));
        services.AddSingleton<IBaselineUploader, BaselineUploader>();
        services.AddSingleton<IBaselineRunner, BaselineRunner>();
        services.AddSingleton<IOutboxFlusher, OutboxFlusher>();
        services.AddSingleton<ILedgerFlagPublisher, LedgerFlagPublisher>();
        services.AddSingleton<ISyncHeartbeat, SyncHeartbeat>();
        services.AddSingleton<ISyncPullChannel, SyncPullChannel>();
        services.AddSingleton<IRestoreTransport, RestoreTransport>();
        services.AddSingleton<IRecoveryPath, RecoveryPath>();
        services.AddSingleton<EmergencyBypass>();
        services.AddSingleton<SyncStatusService>();
        // Forwarding to the concrete registration makes the interface and the class resolve to one
        // shared instance. Mapping the interface to the type directly would create a second
        // instance. The same holds for the cadence and wake pairs below.
        services.AddSingleton<ISyncStatusSource>(static sp => sp.GetRequiredService<SyncStatusService>());
        services.AddSingleton<SyncCadence>();
        services.AddSingleton<ISyncCadence>(static sp => sp.GetRequiredService<SyncCadence>());
        services.AddSingleton<SyncWake>();
        services.AddSingleton<ISyncWake>(static sp => sp.GetRequiredService<SyncWake>());
        services.AddSingleton<ISyncCycle, SyncCycle>();

        // The foreground-active branch is registered unconditionally.
        services.AddHostedService<OutboxFlushService>();

        services.AddSingleton<IHeartbeatTransport, HeartbeatTransport>();
        services.AddSingleton<ISyncHeartbeatReporter, SyncHeartbeatReporter>();

        services.TryAddSingleton<LicenceStore>();
        services.AddSingleton<ILicenceRefresher, LicenceRefresher>();
        services.AddHostedService<SyncWatchdogService>();

        // Both named sync clients share the base address, the headers, the auth handler and the
        // TLS settings. Only the per-attempt timeout differs.
        AddNamedClient(services, "alsanor-sync", options, options.InteractiveTimeout);
        AddNamedClient(services, "alsanor-sync-bulk", options, options.BulkTimeout);
        AddBareAuthClient(services, "alsanor-auth", options, options.InteractiveTimeout);

        return services;
    }

    /// <summary>
    /// The till's background services: credential loading, baseline upload, the cloud
    /// heartbeat and the tenant profile publisher.
    /// </summary>
    public static IServiceCollection AddTillServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The host starts hosted services in registration order, so credential loading starts
        // before the baseline, heartbeat and profile services.
        services.AddHostedService<CloudCredentialLoadService>();
        services.AddHostedService<BaselineUploadService>();
        services.AddHostedService<CloudHeartbeatService>();
        services.AddHostedService<TenantProfilePublisher>();
        return services;
    }

    private static void AddNamedClient(
        IServiceCollection services,
        string name,
        SyncClientOptions options,
        TimeSpan readTimeout)
    {
        services.AddHttpClient(name, client =>
            {
                client.BaseAddress = options.BaseAddress;

                // Per attempt: this is not a deadline on the operation.
                client.Timeout = readTimeout;

                // An empty tenant or device value sends no header at all rather than an empty one.
                if (options.TenantId.Length > 0)
                {
                    client.DefaultRequestHeaders.TryAddWithoutValidation("X-AlsaNor-Tenant", options.TenantId);
                }

                if (options.DeviceWireId.Length > 0)
                {
                    client.DefaultRequestHeaders.TryAddWithoutValidation("X-AlsaNor-Device", options.DeviceWireId);
                }
            })
            .AddHttpMessageHandler<CloudAuthHandler>()
            .ConfigurePrimaryHttpMessageHandler(() => CreateHandler(options));
    }

    // This client carries no tenant or device header and no auth handler.
    private static void AddBareAuthClient(
        IServiceCollection services,
        string name,
        SyncClientOptions options,
        TimeSpan readTimeout)
    {
        services.AddHttpClient(name, client =>
            {
                client.BaseAddress = options.BaseAddress;
                client.Timeout = readTimeout;
            })
            .ConfigurePrimaryHttpMessageHandler(() => CreateHandler(options));
    }

    private static SocketsHttpHandler CreateHandler(SyncClientOptions options)
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = options.ConnectTimeout,
            AutomaticDecompression = DecompressionMethods.All
        };

        // With no pins the callback stays unset, and the platform's default certificate validation
        // applies unchanged.
        if (options.CertificatePins.Count > 0)
        {
            handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, sslPolicyErrors) =>
            {
                // The pin is checked, and the chain must also build without errors.
                TlsPinning.Verify(certificate as X509Certificate2, options.CertificatePins);
                return sslPolicyErrors == SslPolicyErrors.None;
            };
        }

        return handler;
    }
}
