using System.Globalization;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Sync.Wire;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sync;

/// <summary>
/// One baseline upload session: builds the payload, opens a session with its manifest, puts every chunk the server
/// has not yet received (in order), and completes the session. A failed leg ends the run with its failure; the next
/// run opens a session again and the server's received list spares the chunks already sent.
/// </summary>
public sealed class BaselineUploader : IBaselineUploader
{
    private readonly IBaselineSource _source;
    private readonly IBaselineTransport _transport;
    private readonly ICloudCredentialStore _credentials;
    private readonly IClock _clock;
    private readonly ILogger<BaselineUploader> _log;

    public BaselineUploader(
        IBaselineSource source, IBaselineTransport transport, ICloudCredentialStore credentials, IClock clock,
        ILogger<BaselineUploader> log)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        _source = source;
        _transport = transport;
        _credentials = credentials;
        _clock = clock;
        _log = log;
    }

    /// <summary>The gate the last completed upload was answered with, if any.</summary>
    public BaselineGate? LastGate { get; private set; }

    /// <inheritdoc />
    public async Task<BaselineRunResult> UploadAsync(CancellationToken cancellationToken)
    {
        CloudCredentials credentials = _credentials.Current;
        if (!credentials.IsEnrolled)
        {
            return new BaselineRunResult(BaselineOutcome.NotRequested, string.Empty, 0, 0, 0, null);
        }

        BaselinePayload payload = await _source.BuildAsync(cancellationToken).ConfigureAwait(false);
        string generatedAt = DateTimeOffset.FromUnixTimeMilliseconds(_clock.UnixMillisecondsUtc())
            .ToString("O", CultureInfo.InvariantCulture);
        SyncResult<OpenBaselineResponse> opened = await _transport.OpenSessionAsync(
            new OpenBaselineRequest(credentials.DeviceWireId, MainDatabaseSchema.Migrations[^1].Version, generatedAt, payload.Manifest),
            cancellationToken).ConfigureAwait(false);
        if (opened.Value is not { } session)
        {
            return new BaselineRunResult(BaselineOutcome.Failed, string.Empty, 0, 0, 0, opened.Failure);
        }

        var received = session.ReceivedChunks.ToHashSet();
        int uploaded = 0;
        int skipped = 0;
        foreach (BaselineChunk chunk in payload.Chunks)
        {
            if (received.Contains(chunk.Number))
            {
                skipped++;
                continue;
            }

            SyncResult<BaselineChunkAccepted> put = await _transport.PutChunkAsync(
                session.BaselineSessionId, chunk.Number, chunk.Ndjson, chunk.Sha256Hex, chunk.Rows, cancellationToken).ConfigureAwait(false);
            if (put.Failure is { } failure)
            {
                return new BaselineRunResult(BaselineOutcome.Failed, session.BaselineSessionId, uploaded, skipped, 0, failure);
            }

            uploaded++;
        }

        SyncResult<CompleteBaselineResponse> completed = await _transport.CompleteAsync(
            session.BaselineSessionId,
            new CompleteBaselineRequest(payload.Manifest.TotalRows, payload.Manifest.Sha256OfManifest),
            cancellationToken).ConfigureAwait(false);
        if (completed.Value is not { } done)
        {
            return new BaselineRunResult(BaselineOutcome.Failed, session.BaselineSessionId, uploaded, skipped, 0, completed.Failure);
        }

        LastGate = done.Gate;
        _log.LogInformation("sync.baseline: session {Session} completed, {Rows} rows ingested.", session.BaselineSessionId, done.RowsIngested);
        return new BaselineRunResult(BaselineOutcome.Completed, session.BaselineSessionId, uploaded, skipped, done.RowsIngested, null);
    }
}
