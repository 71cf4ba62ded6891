using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Reports;

/// <summary>
/// Whether this device's ledger is marked unreliable (<c>sync_gate.ledger_state</c> is anything but
/// <c>reliable</c>), so printed reports can carry the stamp that says their figures may be incomplete.
/// </summary>
public sealed class LedgerStateReader
{
    private readonly IMainDbConnectionSource _connections;

    public LedgerStateReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>True when the ledger state is not <c>reliable</c>; a missing gate row reads as reliable.</summary>
    public async Task<bool> IsUnreliableAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _connections.OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT ledger_state FROM sync_gate LIMIT 1;";
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string state
            && !string.Equals(state, "reliable", StringComparison.Ordinal);
    }
}
