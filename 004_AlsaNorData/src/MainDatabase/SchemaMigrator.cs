using System.Globalization;

namespace AlsaNor.Data.MainDatabase;

/// <summary>
/// Brings the main database's schema to <see cref="MainDatabaseSchema.CurrentVersion"/>: every entry of
/// <see cref="MainDatabaseSchema.Migrations"/> above the file's <c>PRAGMA user_version</c> runs in order,
/// each in its own gated transaction together with the <c>user_version</c> it brings the file to.
/// </summary>
public sealed class SchemaMigrator
{
    private readonly IMainDbWriteGate _gate;

    public SchemaMigrator(IMainDbWriteGate gate)
    {
        ArgumentNullException.ThrowIfNull(gate);
        _gate = gate;
    }

    /// <summary>Applies the migrations the file has not had yet.</summary>
    /// <returns>How many migrations were applied; 0 for a file already current.</returns>
    /// <exception cref="InvalidOperationException">The file's schema is newer than this program's.</exception>
    public async Task<int> MigrateAsync(CancellationToken cancellationToken = default)
    {
        int applied = 0;
        foreach (SchemaMigration migration in MainDatabaseSchema.Migrations)
        {
            bool ran = await _gate.ExecuteAsync(WriteIntent.NoTables, async (connection, ct) =>
            {
                await using var read = WriteGate.CreateCommand(connection);
                read.CommandText = "PRAGMA user_version;";
                long version = (long)(await read.ExecuteScalarAsync(ct).ConfigureAwait(false) ?? 0L);
                if (version > MainDatabaseSchema.CurrentVersion)
                {
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.InvariantCulture,
                        "The main database is at schema version {0}, newer than this program's {1}.",
                        version, MainDatabaseSchema.CurrentVersion));
                }

                if (version >= migration.Version)
                {
                    return false;
                }

                await using var command = WriteGate.CreateCommand(connection);
                command.CommandText = migration.Sql;
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                // PRAGMA takes no parameters; the version is an int from the list above.
                command.CommandText = string.Format(
                    CultureInfo.InvariantCulture, "PRAGMA user_version = {0};", migration.Version);
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                return true;
            }, cancellationToken).ConfigureAwait(false);

            if (ran)
            {
                applied++;
            }
        }

        return applied;
    }
}
