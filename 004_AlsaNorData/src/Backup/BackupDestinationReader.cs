using Microsoft.Data.Sqlite;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Backup;

/// <summary>
/// Reads where the backups go — the local root under the data root and the optional second destination in
/// the <c>backup.secondary_path</c> setting — and what each holds. <b>Read-only.</b>
/// </summary>
public sealed class BackupDestinationReader
{
    /// <summary>The setting naming the second destination (a network share or a second drive).</summary>
    public const string SecondaryPathKey = "backup.secondary_path";

    private readonly IMainDbConnectionSource _connections;
    private readonly MainDatabaseOptions _options;

    /// <summary>Builds the reader over the main database's read connections and the data root.</summary>
    public BackupDestinationReader(IMainDbConnectionSource connections, MainDatabaseOptions options)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(options);
        _connections = connections;
        _options = options;
    }

    /// <summary>The second destination, or <see langword="null"/> when none is set.</summary>
    public async Task<string?> ReadSecondaryRootAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT setting_value FROM app_settings WHERE setting_key = @key;";
        command.Parameters.AddWithValue("@key", SecondaryPathKey);
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value is string path && !string.IsNullOrWhiteSpace(path) ? path.Trim() : null;
    }

    /// <summary>The newest run on each destination and whether the second one can be reached.</summary>
    public async Task<BackupHealth> ReadHealthAsync(CancellationToken cancellationToken = default)
    {
        long? local = BackupSetReader.NewestStamp(BackupPaths.LocalRootFor(_options.DataRoot), out _);
        string? secondary = await ReadSecondaryRootAsync(cancellationToken).ConfigureAwait(false);
        if (secondary is null)
        {
            return new BackupHealth(local, false, string.Empty, false, null);
        }

        long? newestThere = BackupSetReader.NewestStamp(secondary, out bool reachable);
        return new BackupHealth(local, true, secondary, reachable, newestThere);
    }
}
