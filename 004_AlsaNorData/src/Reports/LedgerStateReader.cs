using Microsoft.Data.Sqlite;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Reports;

/// <summary>
/// Reads the ledger state the sync gate keeps (<c>sync_gate.ledger_state</c>): a printed report carries the
/// unreliable-ledger stamp whenever the state is anything but <c>reliable</c>. <b>Read-only.</b>
/// </summary>
public sealed class LedgerStateReader
{
    private readonly IMainDbConnectionSource _connections;

    /// <summary>Builds the reader over the main database's read connections.</summary>
    public LedgerStateReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>True when the ledger is not reliable: a period may hold an operation the cloud has not taken.</summary>
    public async Task<bool> IsUnreliableAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT ledger_state FROM sync_gate WHERE id = 1;";
        object? state = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // A missing gate row reads as reliable: there is then no flag to carry.
        return state is string text && !string.Equals(text, "reliable", StringComparison.Ordinal);
    }
}
