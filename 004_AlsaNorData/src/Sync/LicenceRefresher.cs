using System.Net.Http;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

/// <summary>
/// The till's quiet refetch of its own licence lease. The answer is read through the shared <see cref="SyncResponseGate"/>
/// and a readable lease is handed to the <see cref="LicenceStore"/>; transport faults leave the stored lease standing.
/// </summary>
public sealed class LicenceRefresher : ILicenceRefresher
{
    /// <summary>The refetch route on the sync client's base address.</summary>
    public const string Route = "v1/licence";

    private readonly IHttpClientFactory _clients;
    private readonly SyncResponseGate _gate;
    private readonly ICloudCredentialStore _credentials;
    private readonly LicenceStore _store;
    private readonly ILogger<LicenceRefresher> _log;

    /// <summary>Creates a refresher over the sync transport's client factory, response gate, credential store and licence store.</summary>
    public LicenceRefresher(
        IHttpClientFactory clients, SyncResponseGate gate, ICloudCredentialStore credentials, LicenceStore store, ILogger<LicenceRefresher> log)
    {
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(log);
        _clients = clients;
        _gate = gate;
        _credentials = credentials;
        _store = store;
        _log = log;
    }

    /// <inheritdoc />
    public Task LoadAsync(CancellationToken cancellationToken) => _store.LoadAsync(cancellationToken);

    /// <inheritdoc />
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // A till that is not enrolled sends no request, so whatever lease is already published
        // stays in place.
        if (!_credentials.Current.IsEnrolled)
        {
            return;
        }

        // Only transport faults are swallowed, and only while the caller has not cancelled.
        // Cancellation and every other exception reach the caller.
        try
        {
            var client = _clients.CreateClient("alsanor-sync");
            // Route is relative, so the base address of the named client decides where the request
            // goes.
            using var message = new HttpRequestMessage(HttpMethod.Get, Route);
            using var response = await client.SendAsync(message, cancellationToken).ConfigureAwait(false);

            // Exempt from the up-to-date brake
            var read = await _gate.ReadAsync<LicenceResponse>(response, SyncBrake.Exempt, cancellationToken).ConfigureAwait(false);
            // When AcceptAsync rejects a lease, the store logs it. Its false result is not acted
            // on here.
            if (read.Value is { } licence)
            {
                await _store.AcceptAsync(licence, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                _log.LogDebug("The licence was not renewed this time ({Code}); the stored lease stands.", read.Failure?.Code);
            }
        }
        catch (Exception ex) when (SyncTransport.IsTransportFault(ex) && !cancellationToken.IsCancellationRequested)
        {
            _log.LogDebug(ex, "The licence could not be fetched; the stored lease stands.");
        }
    }
}
