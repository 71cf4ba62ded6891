using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

/// <summary>
/// The HTTP side of <see cref="ISyncTransport"/> over the "alsanor-sync" named client: push a batch, ask after a
/// batch, pull a page, post a ledger flag, and probe whether the cloud answers at all. Every answer goes through
/// the shared <see cref="SyncResponseGate"/>; a call that gets no answer comes back as a failure, never a throw.
/// </summary>
public sealed class SyncTransport : ISyncTransport
{
    /// <summary>Where a batch is pushed.</summary>
    public const string PushRoute = "v1/sync/push";

    /// <summary>Where a pushed batch's answer is asked for again, by batch id.</summary>
    public const string BatchRoute = "v1/sync/push/";

    /// <summary>Where pages of other devices' changes are pulled from.</summary>
    public const string PullRoute = "v1/sync/pull";

    /// <summary>Where a ledger flag is posted.</summary>
    public const string LedgerFlagRoute = "v1/sync/ledger-flags";

    /// <summary>The cheap route that tells whether the cloud answers.</summary>
    public const string PingRoute = "v1/sync/ping";

    private readonly IHttpClientFactory _clients;
    private readonly SyncResponseGate _gate;

    public SyncTransport(IHttpClientFactory clients, SyncResponseGate gate)
    {
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(gate);
        _clients = clients;
        _gate = gate;
    }

    /// <summary>
    /// Whether <paramref name="exception"/> is the network failing a call (refused, reset, timed out, TLS) rather
    /// than a fault in this program; the callers turn such a fault into a <see cref="SyncFailure"/>.
    /// </summary>
    public static bool IsTransportFault(Exception exception) =>
        exception is HttpRequestException or TaskCanceledException or TimeoutException or IOException
            or System.Security.Authentication.AuthenticationException;

    /// <inheritdoc />
    public Task<SyncResult<PushResponse>> PushAsync(PushRequest request, string batchId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(batchId);
        var message = new HttpRequestMessage(HttpMethod.Post, PushRoute)
        {
            Content = JsonContent.Create(request, options: SyncJson.Options),
        };
        message.Headers.TryAddWithoutValidation("Idempotency-Key", batchId);
        return SendAsync<PushResponse>(message, cancellationToken);
    }

    /// <inheritdoc />
    public Task<SyncResult<PushResponse>> GetBatchAsync(string batchId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(batchId);
        return SendAsync<PushResponse>(
            new HttpRequestMessage(HttpMethod.Get, BatchRoute + Uri.EscapeDataString(batchId)), cancellationToken);
    }

    /// <inheritdoc />
    public Task<SyncResult<PullPage>> PullAsync(string cursor, int limit, bool includeOwn, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        string query = string.Create(CultureInfo.InvariantCulture,
            $"{PullRoute}?cursor={Uri.EscapeDataString(cursor ?? string.Empty)}&limit={limit}&include_own={(includeOwn ? "true" : "false")}");
        return SendAsync<PullPage>(new HttpRequestMessage(HttpMethod.Get, query), cancellationToken);
    }

    /// <inheritdoc />
    public Task<SyncResult<LedgerFlagResponse>> PostLedgerFlagAsync(LedgerFlagRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var message = new HttpRequestMessage(HttpMethod.Post, LedgerFlagRoute)
        {
            Content = JsonContent.Create(request, options: SyncJson.Options),
        };
        return SendAsync<LedgerFlagResponse>(message, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<bool> IsOnlineAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, PingRoute);
            using HttpResponseMessage response = await _clients.CreateClient("alsanor-sync")
                .SendAsync(message, cancellationToken).ConfigureAwait(false);
            _gate.ObserveHeaders(response);
            // Any answer under 500 is the cloud answering, even a refusal.
            return (int)response.StatusCode < 500;
        }
        catch (Exception ex) when (IsTransportFault(ex) && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    private async Task<SyncResult<T>> SendAsync<T>(HttpRequestMessage message, CancellationToken cancellationToken) where T : class
    {
        try
        {
            using HttpResponseMessage response = await _clients.CreateClient("alsanor-sync")
                .SendAsync(message, cancellationToken).ConfigureAwait(false);
            return await _gate.ReadAsync<T>(response, attempt: 1, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransportFault(ex) && !cancellationToken.IsCancellationRequested)
        {
            return SyncResult<T>.Failed(_gate.FromException(ex, attempt: 1));
        }
        catch (JsonException ex)
        {
            return SyncResult<T>.Failed(new SyncFailure("MALFORMED_BODY", ex.Message, null, 0, false, null, 1));
        }
        finally
        {
            message.Dispose();
        }
    }
}
