/*
 * Reads one page of undismissed alerts over a single read connection. It first takes the newest
 * rows up to the caller's limit. A separate count of every undismissed alert follows, so a screen
 * can tell how many lie beyond the page. Ids are stored as big-endian GUID bytes and converted
 * back on read.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Alerts;

/// <summary>Reads the open alerts of the local inbox, newest first. <b>Read-only.</b></summary>
public sealed class AlertInboxReader
{
    /// <summary>
    /// Sorting by id after the timestamp fixes the order when two alerts share a millisecond.
    /// </summary>
    private const string OpenSql = """
SELECT id, alert_type, severity, entity_type, entity_id, title_ar, body_ar, created_at_utc
  FROM alerts
 WHERE dismissed_at_utc IS NULL
 ORDER BY created_at_utc DESC, id
 LIMIT @take;
""";

    private readonly IMainDbConnectionSource _connections;

    /// <summary>Builds the reader over the main database's read connections.</summary>
    public AlertInboxReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>At most <paramref name="take"/> open alerts, and the count of every open alert.</summary>
    public async Task<AlertInboxPage> ReadOpenAsync(int take = 50, CancellationToken cancellationToken = default)
    {
        // A zero or negative take is refused before any connection opens.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(take);

        await using SqliteConnection connection = _connections.OpenRead();
        var rows = new List<AlertInboxRow>();
        // The block disposes the first command and its reader before the count query runs on the
        // same connection.
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = OpenSql;
            command.Parameters.AddWithValue("@take", take);
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Fields follow the SELECT column order. A NULL entity_id maps to null.
                rows.Add(new AlertInboxRow(
                    GuidBigEndian.FromBytes((byte[])reader[0]),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.IsDBNull(4) ? null : GuidBigEndian.FromBytes((byte[])reader[4]),
                    reader.GetString(5),
                    reader.GetString(6),
                    reader.GetInt64(7)));
            }
        }

        await using SqliteCommand count = connection.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM alerts WHERE dismissed_at_utc IS NULL;";
        // The count runs as a second query. A null scalar is treated as zero.
        long open = (long)(await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) ?? 0L);
        return new AlertInboxPage(rows, (int)open);
    }
}
