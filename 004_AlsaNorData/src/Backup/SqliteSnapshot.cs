/*
 * Makes and inspects SQLite backup files. WriteAsync copies a live database into a new file with
 * VACUUM INTO, and IntegrityCheckAsync opens such a file read-only through OpenForInspectionAsync
 * and runs SQLite's integrity check on it.
 */
using Microsoft.Data.Sqlite;

namespace AlsaNor.Data.Backup;

public static class SqliteSnapshot
{
    public static async Task WriteAsync(
        string sourceConnectionString,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceConnectionString);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        // An existing file at the destination is never replaced, and the call fails before the
        // source database is opened.
        if (File.Exists(destinationPath))
            throw new IOException($"A backup already exists at '{destinationPath}'.");

        await using var source = await SqliteConnectionConfigurator.OpenConfiguredAsync(
            sourceConnectionString, cancellationToken).ConfigureAwait(false);

        await using var command = source.CreateCommand();
        command.CommandText = "VACUUM INTO @destination;";
        command.Parameters.Add(new SqliteParameter("@destination", destinationPath));

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<string> IntegrityCheckAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenForInspectionAsync(filePath, cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";

        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);

        // SQLite answers ok for a healthy file. Only the first value of the report is returned,
        // and a missing or non-text value becomes no result.
        return result as string ?? "no result";
    }

    public static async Task<SqliteConnection> OpenForInspectionAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // Read-only mode keeps inspection from changing the file, and pooling is off so that
        // disposing the connection releases the file instead of keeping it open in a pool.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = filePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };

        var connection = new SqliteConnection(builder.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
