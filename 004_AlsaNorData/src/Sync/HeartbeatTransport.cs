using Microsoft.Extensions.Logging;
using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

/// <summary>
/// Puts one <see cref="HeartbeatRequest"/> on the wire and classifies what comes
/// back.
/// </summary>
/// <remarks>
/// No retry: the heartbeat is periodic, so a failed beat is followed by the next
/// tick rather than repeated.
/// </remarks>
public sealed class HeartbeatTransport : IHeartbeatTransport
{
    /// <summary>The cloud route a heartbeat is posted to.</summary>
    public const string Route = "v1/devices/heartbeat";

    private readonly System.Net.Http.IHttpClientFactory _clients;
    private readonly SyncResponseGate _gate;
    private readonly ILogger<HeartbeatTransport> _log;

    /// <summary>Creates the transport.</summary>
    public HeartbeatTransport(
        System.Net.Http.IHttpClientFactory httpClientFactory,
        SyncResponseGate gate,
        ILogger<HeartbeatTransport> log)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(log);

        _clients = httpClientFactory;
        _gate = gate;
        _log = log;
    }

    /// <inheritdoc />
    public async Task<SyncResult<HeartbeatResponse>> BeatAsync(
        HeartbeatRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The message and its JSON body are disposed after the send, so each beat builds a new
        // request.
        using var message = new System.Net.Http.HttpRequestMessage(
            System.Net.Http.HttpMethod.Post, Route)
        {
            Content = System.Net.Http.Json.JsonContent.Create(request, options: SyncJson.Options),
        };

        try
        {
            using var response = await _clients
                .CreateClient("alsanor-sync")
                .SendAsync(message, cancellationToken)
                .ConfigureAwait(false);

            // A response that arrived, whatever its status code, is classified by the gate rather
            // than thrown, so a rejected beat still comes back as a result.
            return await _gate
                .ReadAsync<HeartbeatResponse>(response, attempt: 1, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (SyncTransport.IsTransportFault(ex) && !cancellationToken.IsCancellationRequested)
        {
            _log.LogDebug(ex, "The heartbeat could not reach the server.");
            // Attempts is one because there is no retry here; the next periodic tick sends a fresh
            // beat.
            return SyncResult<HeartbeatResponse>.Failed(_gate.FromException(ex, attempt: 1));
        }
    }
}
