/*
 * Sends the four legs of a baseline session (open, upload a chunk, read state, complete) as HTTP
 * requests through one named client and turns each response into a SyncResult through the gate.
 * Each public method checks its arguments, builds a request with a relative path, and hands it to
 * SendAsync, which owns and disposes that request. Transport faults seen while the token is not
 * cancelled become failed results instead of exceptions. Relative paths resolve against the named
 * client's base address.
 */
using System.Net.Http;
using System.Net.Http.Json;
using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

/// <summary>HTTP implementation of the baseline session legs against the named bulk-write client.</summary>
public sealed class BaselineTransport : IBaselineTransport
{
    private readonly IHttpClientFactory _clients;
    private readonly SyncResponseGate _gate;

    /// <param name="clients">The named-client factory (the bulk-timeout client is used).</param>
    /// <param name="gate">The error-envelope gate that classifies responses.</param>
    public BaselineTransport(IHttpClientFactory clients, SyncResponseGate gate)
    {
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(gate);
        _clients = clients;
        _gate = gate;
    }

    /// <inheritdoc />
    public Task<SyncResult<OpenBaselineResponse>> OpenSessionAsync(OpenBaselineRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The request body is serialized with the shared sync JSON options, so its property naming
        // matches the other sync calls.
        var message = new HttpRequestMessage(HttpMethod.Post, "v1/sync/baseline/sessions")
        {
            Content = JsonContent.Create(request, options: SyncJson.Options),
        };
        return SendAsync<OpenBaselineResponse>(message, cancellationToken);
    }

    /// <inheritdoc />
    public Task<SyncResult<BaselineChunkAccepted>> PutChunkAsync(string sessionId, int chunk, byte[] ndjson, string sha256Hex, long rows, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(ndjson);
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256Hex);
        // The NDJSON bytes are sent as they are, with no JSON re-encoding, under the NDJSON media
        // type.
        var content = new ByteArrayContent(ndjson);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-ndjson");
        // Invariant formatting writes the chunk number as plain digits whatever the current
        // culture is.
        var message = new HttpRequestMessage(HttpMethod.Put, FormattableString.Invariant($"v1/sync/baseline/sessions/{sessionId}/chunks/{chunk}"))
        {
            Content = content,
        };
        // The hash and row count travel only as custom headers, since the body holds nothing but
        // the rows; TryAddWithoutValidation skips header value parsing.
        message.Headers.TryAddWithoutValidation("X-Chunk-Sha256", sha256Hex);
        message.Headers.TryAddWithoutValidation("X-Chunk-Rows", rows.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return SendAsync<BaselineChunkAccepted>(message, cancellationToken);
    }

    /// <inheritdoc />
    public Task<SyncResult<BaselineSessionState>> GetSessionAsync(string sessionId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        var message = new HttpRequestMessage(HttpMethod.Get, FormattableString.Invariant($"v1/sync/baseline/sessions/{sessionId}"));
        return SendAsync<BaselineSessionState>(message, cancellationToken);
    }

    /// <inheritdoc />
    public Task<SyncResult<CompleteBaselineResponse>> CompleteAsync(string sessionId, CompleteBaselineRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(request);
        var message = new HttpRequestMessage(HttpMethod.Post, FormattableString.Invariant($"v1/sync/baseline/sessions/{sessionId}/complete"))
        {
            Content = JsonContent.Create(request, options: SyncJson.Options),
        };
        return SendAsync<CompleteBaselineResponse>(message, cancellationToken);
    }

    private async Task<SyncResult<T>> SendAsync<T>(HttpRequestMessage message, CancellationToken cancellationToken) where T : class
    {
        try
        {
            // A client is created from the factory for each call rather than stored, and the
            // response is disposed once the gate has read it.
            using var response = await _clients.CreateClient("alsanor-sync-bulk")
                .SendAsync(message, cancellationToken)
                .ConfigureAwait(false);
            // The attempt is always 1 because each request is sent once here, with no retry loop.
            return await _gate.ReadAsync<T>(response, attempt: 1, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (SyncTransport.IsTransportFault(ex) && !cancellationToken.IsCancellationRequested)
        {
            return SyncResult<T>.Failed(_gate.FromException(ex, attempt: 1));
        }
        finally
        {
            // Disposal in finally releases the message and its content on every path, including
            // thrown exceptions, so a message must not be reused after one send.
            message.Dispose();
        }
    }
}
