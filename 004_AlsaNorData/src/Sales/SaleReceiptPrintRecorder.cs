using Microsoft.Data.Sqlite;
using AlsaNor.Core.Time;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sales;

/// <summary>
/// Counts a printed receipt against its sale — the tally is the trail that a copy was reprinted, and
/// printing twice marks the paper rather than the ledger.
/// </summary>
public sealed class SaleReceiptPrintRecorder
{
    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    public SaleReceiptPrintRecorder(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <summary>Adds one print to the sale's tally.</summary>
    public Task RecordPrintedAsync(Guid saleId, CancellationToken cancellationToken = default)
    {
        // The timestamp is taken once, before the write gate runs the callback, so a wait on the
        // gate does not shift the recorded time.
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync<bool>(
            WriteIntent.On(["sales"]),
            async (connection, ct) =>
            {
                await using SqliteCommand command = WriteGate.CreateCommand(connection);
                command.CommandText =
                    """
                    UPDATE sales
                       SET printed_count  = printed_count + 1,
                           updated_at_utc = @now
                     WHERE id = @sale;
                    """;
                command.Parameters.Add(new SqliteParameter("@sale", GuidBigEndian.ToBytes(saleId)));
                command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                // The affected row count is not checked; an unknown sale id updates nothing and
                // still completes normally.
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                return true;
            },
            cancellationToken);
    }
}
