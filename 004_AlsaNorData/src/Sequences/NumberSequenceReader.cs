/*
 * Reads every row of the number_sequences table on a read connection and returns them as
 * NumberSequenceState records. Rows come ordered by sequence name, then period key descending. The
 * reader keeps only the connection source; each ReadAllAsync call opens and disposes its own
 * connection, command and data reader, so calls share no state and can run in any order.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sequences;

/// <summary>
/// One row of the <c>number_sequences</c> table.
/// </summary>
public sealed record NumberSequenceState(
    string SequenceName,
    string PeriodKey,
    string Prefix,
    long CurrentValue,
    int PadWidth,
    string FormatTemplate,
    long UpdatedAtUtcMs);

/// <summary>
/// Read-only view of the number sequence counters.
/// </summary>
public sealed class NumberSequenceReader
{
    /// <summary>
    /// Descending period keys put the latest period first within a sequence, so "2605" comes before
    /// "2604", and a perpetual sequence's empty key comes last.
    /// </summary>
    internal const string AllSql = """
        SELECT sequence_name, period_key, prefix, current_value, pad_width,
               format_template, updated_at_utc
          FROM number_sequences
         ORDER BY sequence_name ASC, period_key DESC;
        """;

    private readonly IMainDbConnectionSource _connections;

    public NumberSequenceReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    public async Task<IReadOnlyList<NumberSequenceState>> ReadAllAsync(
        CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = AllSql;
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        var rows = new List<NumberSequenceState>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Ordinals follow AllSql's SELECT list, so reordering its columns means changing these
            // indexes too.
            rows.Add(new NumberSequenceState(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt64(3),
                reader.GetInt32(4),
                reader.GetString(5),
                reader.GetInt64(6)));
        }
        // An empty table gives an empty list, not null.
        return rows;
    }
}
