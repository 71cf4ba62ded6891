using Microsoft.Data.Sqlite;

namespace AlsaNor.Data;

/// <summary>
/// Opens a connection and applies the per-connection settings every connection of this program runs
/// with: foreign keys enforced and a busy timeout, so a reader or writer waits on a lock instead of
/// failing at once.
/// </summary>
public static class SqliteConnectionConfigurator
{
    private const string PragmasSql = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000;";

    /// <summary>Opens <paramref name="connectionString"/> and configures it. The caller owns the connection.</summary>
    public static SqliteConnection OpenConfigured(string connectionString)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        var connection = new SqliteConnection(connectionString);
        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = PragmasSql;
            command.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>Opens <paramref name="connectionString"/> and configures it. The caller owns the connection.</summary>
    public static async Task<SqliteConnection> OpenConfiguredAsync(
        string connectionString,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        var connection = new SqliteConnection(connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = PragmasSql;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
