using Microsoft.Data.Sqlite;

namespace AlsaNor.Data.MainDatabase;

/// <summary>
/// The way code in this assembly opens the front office database for reading: configured through
/// <see cref="SqliteConnectionConfigurator"/> and bound to the read-only connection string. The write paths
/// do not take this at all; they use <see cref="IMainDbWriteGate"/>.
/// </summary>
public sealed class MainDbConnectionSource : IMainDbConnectionSource
{
    private readonly string _connectionString;

    /// <summary>Binds to the one database path <see cref="MainDatabasePaths"/> resolves.</summary>
    public MainDbConnectionSource(MainDatabaseOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The read-only string is bound once at construction; a later change to options.DataRoot
        // does not move this source.
        _connectionString = MainDatabasePaths.ReadOnlyConnectionStringFor(options.DataRoot);
    }

    /// <inheritdoc />
    public SqliteConnection OpenRead()
    {
        // Each call opens a new connection that the caller owns and must dispose.
        return SqliteConnectionConfigurator.OpenConfigured(_connectionString);
    }
}
