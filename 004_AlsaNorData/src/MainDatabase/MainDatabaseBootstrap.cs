using System.Globalization;
using Microsoft.Data.Sqlite;

namespace AlsaNor.Data.MainDatabase;

/// <summary>
/// The bits of main-database startup that do not belong inside
/// <see cref="SchemaMigrator"/>, which is about a schema version and nothing else.
/// </summary>
/// <remarks>
/// <para>
/// <c>page_size</c> and <c>auto_vacuum</c> are <b>file header</b> values: they
/// take effect when the file is created, and a pragma executed against an
/// existing file does not change them.
/// </para>
/// <para>
/// <c>page_size</c> is 4096 and <c>auto_vacuum</c> is <c>INCREMENTAL</c>,
/// which lets the file shrink as rows are freed without a full <c>VACUUM</c>.
/// </para>
/// </remarks>
public static class MainDatabaseBootstrap
{
    /// <summary>
    /// The page size the main database is created with.
    /// </summary>
    public const int PageSizeBytes = 4096;

    /// <summary>
    /// <c>auto_vacuum = INCREMENTAL</c>. Chosen before a row is ever written:
    /// SQLite cannot turn incremental vacuum on for an existing file short of a
    /// <c>VACUUM</c>.
    /// </summary>
    public const int AutoVacuumIncremental = 2;

    /// <summary>
    /// Sets and checks the main database file's header values and WAL mode.
    /// Must be the first thing to touch a new file: <c>page_size</c> and
    /// <c>auto_vacuum</c> are ignored once a header exists.
    /// </summary>
    public static async Task PrepareFileAsync(string connectionString, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Order matters, per SQLite: on a file with no header these set it.
        await ExecuteAsync(connection, $"PRAGMA page_size = {PageSizeBytes};", cancellationToken).ConfigureAwait(false);
        await ExecuteAsync(connection, "PRAGMA auto_vacuum = INCREMENTAL;", cancellationToken).ConfigureAwait(false);

        // journal_mode=WAL is a persistent, file-level setting, which is why
        // it lives here next to the header values rather than inside the seed.
        await ExecuteAsync(connection, "PRAGMA journal_mode = WAL;", cancellationToken).ConfigureAwait(false);

        await AssertPragmaAsync(connection, "PRAGMA page_size;", (long)PageSizeBytes, cancellationToken).ConfigureAwait(false);
        await AssertPragmaAsync(connection, "PRAGMA auto_vacuum;", (long)AutoVacuumIncremental, cancellationToken).ConfigureAwait(false);
        // journal_mode reports its value in lower case, so the expected value is the string "wal".
        await AssertPragmaAsync(connection, "PRAGMA journal_mode;", "wal", cancellationToken).ConfigureAwait(false);
    }

    private static async Task ExecuteAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <remarks>
    /// A silent mismatch here would leave the file's header and the running
    /// process disagreeing. The failure message names recreating or
    /// vacuuming the database rather than a bare SQLite error.
    /// </remarks>
    private static async Task AssertPragmaAsync(
        SqliteConnection connection,
        string sql,
        object expected,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        object? actual = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);

        if (!Equals(actual, expected))
        {
            throw new InvalidOperationException(string.Format(
                CultureInfo.InvariantCulture,
                "'{0}' returned '{1}' but the main database requires '{2}'. " +
                "The file header was written before this ran; recreate the database or VACUUM it.",
                sql, actual, expected));
        }
    }
}
