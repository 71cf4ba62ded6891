/*
 * Fetches restore data over HTTP: a JSON POST opens a restore session, then chunks are fetched one
 * at a time by their 1-based index as raw bytes along with their digest header. Both methods
 * create the bulk named client per call and send a single request. Error responses go through the
 * shared response gate. Transport faults become failed results unless cancellation was requested.
 * The request message is disposed in a finally block whatever the outcome.
 */
using System.Net.Http.Json;

using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

/// <summary>
/// <see cref="IRestoreTransport"/> over the sync pipeline's bulk named client. The chunk
/// stream arrives as raw bytes — deliberately not base64 inside a JSON envelope — together
/// with the digest header it is checked against.
/// </summary>
public sealed class RestoreTransport : IRestoreTransport
{
    /// <summary>Carries the chunk's SHA-256 digest.</summary>
    public const string ChunkDigestHeader = "X-Chunk-Sha256";

    private readonly IHttpClientFactory _clients;
    private readonly SyncResponseGate _gate;

    public RestoreTransport(IHttpClientFactory clients, SyncResponseGate gate)
    {
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(gate);

        _clients = clients;
        _gate = gate;
    }

    public async Task<SyncResult<OpenRestoreResponse>> OpenSessionAsync(
        OpenRestoreRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var message = new HttpRequestMessage(HttpMethod.Post, "v1/sync/restore/sessions")
        {
            Content = JsonContent.Create(request, options: SyncJson.Options)
        };

        try
        {
            using HttpResponseMessage response = await _clients
                .CreateClient("alsanor-sync-bulk")
                .SendAsync(message, cancellationToken)
                .ConfigureAwait(false);

            // Every call here is one try, so the gate is always told attempt 1.
            return await _gate
                .ReadAsync<OpenRestoreResponse>(response, attempt: 1, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (SyncTransport.IsTransportFault(exception) && !cancellationToken.IsCancellationRequested)
        {
            // When the token is cancelled the filter is false, so the cancellation exception
            // reaches the caller instead of becoming a failed result.
            return SyncResult<OpenRestoreResponse>.Failed(_gate.FromException(exception, attempt: 1));
        }
        finally
        {
            message.Dispose();
        }
    }

    public async Task<SyncResult<RestoreChunkBody>> GetChunkAsync(
        string sessionId,
        int chunk,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        // Chunk indexes start at 1, so 0 or a negative index throws before any request is sent.
        ArgumentOutOfRangeException.ThrowIfLessThan(chunk, 1);

        var message = new HttpRequestMessage(
            HttpMethod.Get,
            FormattableString.Invariant($"v1/sync/restore/sessions/{sessionId}/chunks/{chunk}"));

        try
        {
            using HttpResponseMessage response = await _clients
                .CreateClient("alsanor-sync-bulk")
                .SendAsync(message, cancellationToken)
                .ConfigureAwait(false);

            // Error responses use the gate's usual reading, so they fail the same way the JSON
            // calls do.
            if (!response.IsSuccessStatusCode)
            {
                return await _gate
                    .ReadAsync<RestoreChunkBody>(response, attempt: 1, cancellationToken)
                    .ConfigureAwait(false);
            }

            // The success path skips ReadAsync, so the gate sees the headers only through this
            // explicit call.
            _gate.ObserveHeaders(response);

            byte[] bytes = await response.Content
                .ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);

            // A missing header or a null first value gives an empty digest string, and the digest
            // is not compared with the bytes here.
            string digest = response.Headers.TryGetValues(ChunkDigestHeader, out IEnumerable<string>? values)
                ? values.FirstOrDefault() ?? string.Empty
                : string.Empty;

            return SyncResult<RestoreChunkBody>.Ok(new RestoreChunkBody(bytes, digest));
        }
        catch (Exception exception) when (SyncTransport.IsTransportFault(exception) && !cancellationToken.IsCancellationRequested)
        {
            return SyncResult<RestoreChunkBody>.Failed(_gate.FromException(exception, attempt: 1));
        }
        finally
        {
            message.Dispose();
        }
    }
}
