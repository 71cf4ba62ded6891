/*
 * Posts a ledger flag request to the cloud through the transport. When the server answers with a
 * non-empty ledger state, it stores that state and the current clock time on the gate row with id
 * 1, through the main database write gate. A failed post is only logged as a warning. The
 * transport's result is returned unchanged in every case, so the caller sees the same success or
 * failure the transport reported.
 */
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Sync.Wire;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sync;

/// <summary>
/// Tells the cloud about a local money transaction it must flag (a quarantined money event), and keeps the
/// ledger state the server answers with on the gate row.
/// </summary>
public sealed class LedgerFlagPublisher : ILedgerFlagPublisher
{
    private readonly ISyncTransport _transport;
    private readonly IMainDbWriteGate _gate;
    private readonly AlsaNor.Core.Time.IClock _clock;
    private readonly ILogger<LedgerFlagPublisher> _log;

    public LedgerFlagPublisher(ISyncTransport transport, IMainDbWriteGate gate, AlsaNor.Core.Time.IClock clock, ILogger<LedgerFlagPublisher> log)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        _transport = transport;
        _gate = gate;
        _clock = clock;
        _log = log;
    }

    /// <inheritdoc />
    public async Task<SyncResult<LedgerFlagResponse>> PublishAsync(LedgerFlagRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        SyncResult<LedgerFlagResponse> answer = await _transport.PostLedgerFlagAsync(request, cancellationToken).ConfigureAwait(false);
        // An answer whose ledger state is empty writes nothing to the gate row. Because this is an
        // if/else-if, it then falls through to the failure check instead of overwriting the stored
        // state.
        if (answer.Value is { } flagged && flagged.LedgerState.Length > 0)
        {
            // The timestamp is taken before the write gate is entered, so it marks when the answer
            // was handled rather than when the gated write runs.
            long now = _clock.UnixMillisecondsUtc();
            await _gate.ExecuteAsync(WriteIntent.On("sync_gate"), async (connection, ct) =>
            {
                await using var command = WriteGate.CreateCommand(connection);
                // Only the single gate row with id 1 is touched. If that row does not exist, the
                // update affects no rows and raises no error.
                command.CommandText = "UPDATE sync_gate SET ledger_state = @state, updated_at_utc = @now WHERE id = 1;";
                command.Parameters.AddWithValue("@state", flagged.LedgerState);
                command.Parameters.AddWithValue("@now", now);
                return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
        }
        else if (answer.Failure is { } failure)
        {
            _log.LogWarning("The ledger flag {Flag} was not accepted ({Code}).", request.Flag, failure.Code);
        }

        return answer;
    }
}
