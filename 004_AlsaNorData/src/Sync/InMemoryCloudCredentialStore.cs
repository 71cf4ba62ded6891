/*
 * Holds a single CloudCredentials value for the process lifetime. The constructor seeds it from
 * options, LoadAsync hands it back as an already-completed task, SaveAsync replaces it, and
 * ClearAsync resets it to None.
 */
namespace AlsaNor.Data.Sync;

/// <summary>
/// Credentials held in memory only.
/// </summary>
internal sealed class InMemoryCloudCredentialStore : ICloudCredentialStore
{
    /// <summary>Creates the store, seeded from configuration for the tenant and device.</summary>
    public InMemoryCloudCredentialStore(SyncClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The seed carries no tokens, so IsEnrolled stays false until a save supplies a refresh
        // token.
        Current = new CloudCredentials
        {
            TenantId = options.TenantId,
            DeviceWireId = options.DeviceWireId,
            BaseAddress = options.BaseAddress,
        };
    }

    /// <inheritdoc />
    public CloudCredentials Current { get; private set; }

    /// <inheritdoc />
    public Task<CloudCredentials> LoadAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(Current);

    /// <inheritdoc />
    public Task SaveAsync(CloudCredentials credentials, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        // Swaps in the whole record, and later loads return this instance.
        Current = credentials;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // None also drops the tenant, device id and base address the constructor seeded.
        Current = CloudCredentials.None;
        return Task.CompletedTask;
    }
}
