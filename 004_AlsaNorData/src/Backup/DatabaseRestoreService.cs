using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Backup;

/// <summary>
/// Replaces the live databases with the contents of a chosen backup, AFTER taking a safety copy
/// of what is about to be replaced — which is the whole point of the word "safety": a wrong pick
/// must never be a dead end. The caller is expected to ask the user to restart afterwards: the
/// running process still holds the old files open, and writing them back under a live pool is
/// exactly the corruption this avoids.
/// </summary>
public sealed class DatabaseRestoreService
{
    /// <summary>
    /// Where the take-before-replacing copies are filed. Kept under the LOCAL backup root so the
    /// retention sweep — which only deletes names carrying its prefix — never counts them as
    /// mirror sets and never removes them.
    /// </summary>
    public const string SafetyPrefix = "pre-restore-";

    private readonly MainDatabaseOptions _options;
    private readonly WriteGuard _guard;
    private readonly IClock _clock;
    private readonly ILogger<DatabaseRestoreService> _log;

    public DatabaseRestoreService(MainDatabaseOptions options, WriteGuard guard, IClock clock, ILogger<DatabaseRestoreService> log)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(guard);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        _options = options;
        _guard = guard;
        _clock = clock;
        _log = log;
    }

    /// <summary>Every set the app can see — the local root and the mirror, when one is given.</summary>
    public IReadOnlyList<BackupEntry> List(string? secondaryRoot)
    {
        // Read problems reported through the out parameter are ignored here. Whatever sets could
        // be read are listed, local ones first.
        List<BackupEntry> sets = [.. BackupSetReader.Read(BackupPaths.LocalRootFor(_options.DataRoot), out _)];
        // A blank or whitespace mirror path is treated as having no mirror, not as a path to read.
        if (!string.IsNullOrWhiteSpace(secondaryRoot))
        {
            sets.AddRange(BackupSetReader.Read(secondaryRoot, out _));
        }

        return sets;
    }

    /// <summary>
    /// Opens the chosen set READ-ONLY and describes it, refusing anything that cannot be trusted:
    /// an unreadable file, a failed integrity check, a database written by a NEWER app, or one that
    /// is already broken. Nothing here changes the live database.
    /// </summary>
    public async Task<RestorePreview> PreviewAsync(BackupEntry entry, CancellationToken cancellationToken = default)
    {
        // This is the highest user_version this build understands. A set above it is refused
        // rather than opened by code that does not know its tables.
        const int SupportedSchemaVersion = 42;

        ArgumentNullException.ThrowIfNull(entry);
        if (!entry.HasMainDatabase)
        {
            return Refused(entry, "هذه النسخة لا تحتوي قاعدة البيانات الرئيسية، فلا يمكن الاسترجاع منها.");
        }

        string integrity;
        try
        {
            integrity = await SqliteSnapshot.IntegrityCheckAsync(entry.MainDatabasePath, cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException ex)
        {
            _log.LogWarning(ex, "restore.unreadable: {File} could not be opened.", entry.MainDatabasePath);
            return Refused(entry, "تعذّر فتح ملف النسخة — قد يكون تالفًا أو ناقصًا.");
        }

        // The check runs before anything counts rows, so the counts are never shown for a file
        // SQLite itself reports as damaged.
        if (!string.Equals(integrity, "ok", StringComparison.Ordinal))
        {
            return Refused(entry, "فحص سلامة النسخة فشل، فلا تُستعمل للاسترجاع.");
        }

        SqliteConnection connection = await SqliteSnapshot.OpenForInspectionAsync(entry.MainDatabasePath, cancellationToken).ConfigureAwait(false);
        await using var connectionScope = connection.ConfigureAwait(false);

        long schema = await ScalarAsync(connection, "PRAGMA user_version;", cancellationToken).ConfigureAwait(false);
        if (schema > SupportedSchemaVersion)
        {
            // A newer schema still reports its version and attendance flag but zero counts,
            // because the tables may not match what the queries below expect.
            return new RestorePreview(
                entry.DirectoryPath,
                entry.TakenAtUtcMs,
                schema,
                integrity,
                0,
                0,
                0,
                0,
                entry.HasAttendanceDatabase,
                RefusalAr: string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"هذه النسخة من إصدار أحدث (مخطّط {schema}) من إصدار البرنامج على هذا الجهاز " +
                    $"(مخطّط {SupportedSchemaVersion}). حدِّث البرنامج أولًا."));
        }

        // The counts come from the backup's own connection and are only there to let the user
        // recognise the set. They have no effect on whether it can be restored.
        long invoices = await ScalarAsync(connection, "SELECT COUNT(*) FROM sales;", cancellationToken).ConfigureAwait(false);
        long items = await ScalarAsync(connection, "SELECT COUNT(*) FROM items;", cancellationToken).ConfigureAwait(false);
        long movements = await ScalarAsync(connection, "SELECT COUNT(*) FROM stock_movements;", cancellationToken).ConfigureAwait(false);
        long customers = await ScalarAsync(connection, "SELECT COUNT(*) FROM customers;", cancellationToken).ConfigureAwait(false);
        return new RestorePreview(
            entry.DirectoryPath,
            entry.TakenAtUtcMs,
            schema,
            integrity,
            invoices,
            items,
            movements,
            customers,
            entry.HasAttendanceDatabase,
            RefusalAr: string.Empty);
    }

    /// <summary>
    /// Replaces the live databases with the chosen set. The CURRENT pair is copied into a
    /// take-before-replacing folder FIRST, and only then is the live one overwritten — so a wrong
    /// pick is undone by restoring that folder, not written off. On success the caller must prompt
    /// for a restart: the running process still holds the old files open.
    /// </summary>
    public async Task<RestoreOutcome> RestoreAsync(BackupEntry entry, CancellationToken cancellationToken = default)
    {
        RestorePreview preview = await PreviewAsync(entry, cancellationToken).ConfigureAwait(false);
        // A refused preview returns before write mode is restricted or any folder is created, so a
        // refusal leaves the live state untouched.
        if (!preview.CanRestore)
        {
            return new RestoreOutcome(false, string.Empty, preview.RefusalAr);
        }

        // Nothing may write to SQLite while the files underneath it are being swapped.
        _guard.SetMode(WriteMode.Restricted, "جارٍ الاسترجاع من نسخة احتياطية.");

        string live = MainDatabasePaths.For(_options.DataRoot);
        string safety = Path.Combine(
            BackupPaths.LocalRootFor(_options.DataRoot),
            SafetyPrefix + BackupPaths.DirectoryNameFor(_clock.UnixMillisecondsUtc())["backup-".Length..]);
        // The safety folder is created before any live file is touched. If a snapshot below
        // throws, nothing has been replaced yet.
        Directory.CreateDirectory(safety);

        // Copy the CURRENT databases aside first, consistently — they are the only undo.
        await SqliteSnapshot.WriteAsync(
            new SqliteConnectionStringBuilder { DataSource = live }.ToString(),
            Path.Combine(safety, "alsanor.db"),
            cancellationToken).ConfigureAwait(false);
        string liveAttendance = BackupService.AttendanceDatabasePath(_options.DataRoot);
        // The attendance database is optional. When it is absent there is nothing to set aside,
        // and the safety folder holds only alsanor.db.
        if (File.Exists(liveAttendance))
        {
            await SqliteSnapshot.WriteAsync(
                new SqliteConnectionStringBuilder { DataSource = liveAttendance }.ToString(),
                Path.Combine(safety, "attendance.db"),
                cancellationToken).ConfigureAwait(false);
        }

        // Windows refuses to overwrite (or delete) a file with pooled handles still open on it,
        // so the pools on both live databases are cleared before a single byte is replaced.
        MainDatabasePaths.ClearPooledHandlesFor(_options.DataRoot);
        // The pool for the attendance file is cleared even when that file does not exist, so both
        // connection strings always start clean before the swap.
        SqliteConnection.ClearPool(new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = liveAttendance }.ToString()));

        ReplaceDatabaseFile(entry.MainDatabasePath, live);
        // A set without attendance data leaves the live attendance file as it was. Only the main
        // database is guaranteed to be replaced.
        if (entry.HasAttendanceDatabase)
        {
            ReplaceDatabaseFile(entry.AttendanceDatabasePath, liveAttendance);
        }

        // The restored file is whatever it is; run it through the normal bootstrap so an OLDER
        // schema is brought up to date instead of being handed to the app as is.
        string connectionString = MainDatabasePaths.ConnectionStringFor(_options.DataRoot);
        // The file is prepared and then migrated through the same write gate the app uses. A
        // restored set with an older schema therefore ends up at the current version, and
        // PreviewAsync already refused any newer one.
        await MainDatabaseBootstrap.PrepareFileAsync(connectionString, cancellationToken).ConfigureAwait(false);
        using (MainDbWriteGate gate = new(connectionString, _guard))
        {
            await new SchemaMigrator(gate).MigrateAsync(cancellationToken).ConfigureAwait(false);
        }

        _log.LogWarning(
            "restore.completed: the database was replaced from {Backup}. The copy it replaced is at {Safety}. A restart is required.",
            entry.DirectoryPath,
            safety);
        return new RestoreOutcome(
            true,
            safety,
            "تمّت الاستعادة. أغلق البرنامج وأعد تشغيله الآن — ما يظهر على الشاشة الآن يخصّ قاعدة البيانات السابقة.");
    }

    /// <summary>
    /// Puts <paramref name="source"/> in place of <paramref name="destination"/> with no
    /// windows-of-doubt: the destination's -wal/-shm companions go first, because a stale
    /// write-ahead log left next to a NEW main file would be replayed onto it the next time the
    /// database opens — overwriting the restored data with frames that no longer apply.
    /// </summary>
    internal static void ReplaceDatabaseFile(string source, string destination)
    {
        // Live main file, -wal and -shm are all removed before the copy. File.Delete does nothing
        // when a file is absent, so a database that never left companions still goes through.
        File.Delete(destination);
        File.Delete(destination + "-wal");
        File.Delete(destination + "-shm");
        // File.Copy without overwrite throws if the destination still exists, so the deletes above
        // must come first. A failure here leaves no live main file, and the safety folder is then
        // the only copy.
        File.Copy(source, destination);
    }

    private static RestorePreview Refused(BackupEntry entry, string reasonAr) => new(
        entry.DirectoryPath,
        entry.TakenAtUtcMs,
        SchemaVersion: 0,
        IntegrityVerdict: string.Empty,
        Sales: 0,
        Items: 0,
        StockMovements: 0,
        Customers: 0,
        entry.HasAttendanceDatabase,
        RefusalAr: reasonAr);

    private static async Task<long> ScalarAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = sql;
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // An empty result or NULL counts as 0. Invariant culture keeps the conversion independent
        // of the machine's locale.
        return value is null or DBNull ? 0 : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
    }
}
