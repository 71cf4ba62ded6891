using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Alerts;

/// <summary>
/// Writes to the local alert inbox. A dismissed alert keeps its row, stamped with who dismissed it and when;
/// the producer may then raise a fresh one for the same entity.
/// </summary>
public sealed class AlertStore
{
    private const string DismissSql = """
UPDATE alerts
   SET dismissed_at_utc = @now,
       dismissed_by_user_id = @user
 WHERE id = @id
   AND dismissed_at_utc IS NULL;
""";

    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    /// <summary>Builds the store over the main database's write gate.</summary>
    public AlertStore(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <summary>
    /// Dismisses one open alert on behalf of <paramref name="actingAppUserId"/>. False when no open alert has
    /// this id (unknown, or dismissed already).
    /// </summary>
    public Task<bool> DismissAsync(Guid alertId, Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        long now = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            WriteIntent.On("alerts"),
            async (connection, ct) =>
            {
                await using SqliteCommand command = WriteGate.CreateCommand(connection);
                command.CommandText = DismissSql;
                command.Parameters.AddWithValue("@now", now);
                command.Parameters.AddWithValue("@user", GuidBigEndian.ToBytes(actingAppUserId));
                command.Parameters.AddWithValue("@id", GuidBigEndian.ToBytes(alertId));
                return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) == 1;
            },
            cancellationToken);
    }
}
