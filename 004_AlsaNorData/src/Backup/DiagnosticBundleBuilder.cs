/*
 * Builds the zip an operator sends with a support request: one clock reading names the file, dates
 * the report header and feeds the backup warnings, so all three agree. WriteAsync calls
 * ComposeReportAsync first, which runs every SQL query on one read connection and then reads
 * backup health, and only then creates the zip. It writes report.txt and then up to MaxLogFiles
 * log files into it. Each report section comes from SectionAsync, which prints the first column of
 * every row, or "(none)" when the query returns no rows.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Backup;

/// <summary>
/// Writes a diagnostic bundle, which is what an operator attaches to a support request.
/// WHAT IS IN IT:
///
///   1. report.txt holds:
///      - the schema version and the migrations this build knows;
///      - the PRAGMA integrity_check result;
///      - the PRAGMA foreign_key_check verdict, which gives how many violations and in which tables,
///        not the row content;
///      - the sync gate state and this device's registration;
///      - the outbox broken down by status;
///      - open alerts by type and users counted by role;
///      - row counts for the main tables and the latest integrity passes;
///      - backup health for both destinations.
///      It holds counts and verdicts only. There are no customer names, no prescriptions and no PIN hashes.
///   2. logs/ holds the last MaxLogFiles files from the log directory, whole.
///
/// WHAT IS DELIBERATELY LEFT OUT: the database file itself, the WAL/SHM files, every config file and
/// any backup archive.
///
/// The queries run on their own read connection.
/// </summary>
public sealed class DiagnosticBundleBuilder
{
    /// <summary>Newest-first cap on log files.</summary>
    public const int MaxLogFiles = 5;

    /// <summary>Cap on the `integrity_checks` rows the report lists.</summary>
    public const int MaxIntegrityRows = 50;

    /// <summary>
    /// Gives the single read connection that ComposeReportAsync opens and disposes once per report.
    /// </summary>
    private readonly IMainDbConnectionSource _connections;
    /// <summary>
    /// Only DataRoot is read from these options, and only for the report header.
    /// </summary>
    private readonly MainDatabaseOptions _options;
    /// <summary>
    /// Read only after the SQLite connection is disposed, so backup probing never holds the
    /// database open.
    /// </summary>
    private readonly BackupDestinationReader _backups;
    private readonly IClock _clock;
    private readonly ILogger<DiagnosticBundleBuilder> _log;

    public DiagnosticBundleBuilder(
        IMainDbConnectionSource connections,
        MainDatabaseOptions options,
        BackupDestinationReader backups,
        IClock clock,
        ILogger<DiagnosticBundleBuilder> log)
    {
        // All five dependencies are required; a null fails here rather than midway through writing
        // a bundle.
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(backups);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);

        _connections = connections;
        _options = options;
        _backups = backups;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// Writes `alsanor-diagnostics-YYYYMMDD-HHMMSSZ.zip` into <paramref name="destinationRoot"/> and
    /// returns what it wrote.
    ///
    /// A missing <paramref name="logDirectory"/>, or one with no log files in it, is not an error:
    /// the bundle is still written, with no log files in it.
    /// </summary>
    public async Task<DiagnosticBundle> WriteAsync(
        string destinationRoot,
        string logDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationRoot);

        // Taken once and passed down, so the file name, header and BackupHealthRules.Assess all
        // see the same instant.
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        // Creating a directory that already exists is a no-op, so repeated calls into the same
        // root are fine.
        Directory.CreateDirectory(destinationRoot);

        // Second-level resolution means two bundles written in the same second get the same name,
        // and the later File.Create replaces the earlier file.
        string path = Path.Combine(
            destinationRoot,
            string.Create(
                CultureInfo.InvariantCulture,
                $"alsanor-diagnostics-{DateTimeOffset.FromUnixTimeMilliseconds(nowUtcMs).UtcDateTime:yyyyMMdd-HHmmss}Z.zip"));

        // The report is built before the zip is opened, so a failing query throws before any
        // archive file exists, though the directory may already have been created.
        string report = await ComposeReportAsync(nowUtcMs, cancellationToken).ConfigureAwait(false);

        int logsCopied = 0;
        await using (var output = File.Create(path))
        {
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
            {
                // report.txt is added before the logs, so it is the first entry in the archive.
                await WriteEntryAsync(zip, "report.txt", report, cancellationToken).ConfigureAwait(false);
                logsCopied = await CopyLogsAsync(zip, logDirectory, cancellationToken).ConfigureAwait(false);
            } // dispose here so the central directory is on disk before the length is read
        }

        // This is the compressed size on disk, not the sum of the entry contents.
        long bytes = new FileInfo(path).Length;
        _log.LogInformation(
            "diagnostics.written: {Path}, {Logs} log file(s), {Bytes} bytes.", path, logsCopied, bytes);

        return new DiagnosticBundle(path, logsCopied, bytes);
    }

    /// <summary>
    /// Takes nowUtcMs from the caller instead of reading the clock, so WriteAsync and the report
    /// share one timestamp.
    /// </summary>
    internal async Task<string> ComposeReportAsync(long nowUtcMs, CancellationToken cancellationToken)
    {
        var text = new StringBuilder();
        Head(text, nowUtcMs);

        await using (var connection = _connections.OpenRead())
        {
            text.AppendLine("== SCHEMA ==");
            // ScalarTextAsync returns only the first column of the first row, and "(null)" when
            // there is none.
            string userVersion = await ScalarTextAsync(connection, "PRAGMA user_version;", cancellationToken).ConfigureAwait(false);
            text.AppendLine(string.Create(
                CultureInfo.InvariantCulture,
                $"user_version   : {userVersion}"));
            text.AppendLine(string.Create(
                CultureInfo.InvariantCulture,
                $"build expects  : {42}"));
            text.AppendLine();

            text.AppendLine("== MIGRATIONS THIS BUILD KNOWS ==");
            // {migration.Version,3} right-aligns the version in three characters: version 7 prints
            // as "    7  " followed by the name.
            foreach (SchemaMigration migration in MainDatabaseSchema.Migrations)
            {
                text.AppendLine(string.Create(
                    CultureInfo.InvariantCulture, $"  {migration.Version,3}  {migration.Name}"));
            }

            text.AppendLine();
            text.AppendLine("== INTEGRITY ==");
            // integrity_check can return several rows of messages, but only the first is kept; a
            // healthy database reports "ok".
            string integrity = await ScalarTextAsync(connection, "PRAGMA integrity_check;", cancellationToken).ConfigureAwait(false);
            text.AppendLine(string.Create(
                CultureInfo.InvariantCulture,
                $"integrity_check   : {integrity}"));
            string foreignKeys = await ForeignKeyVerdictAsync(connection, cancellationToken).ConfigureAwait(false);
            text.AppendLine(string.Create(
                CultureInfo.InvariantCulture,
                $"foreign_key_check : {foreignKeys}"));
            text.AppendLine();

            // SQLite's || yields NULL when any operand is NULL; COALESCE keeps a NULL block_reason
            // from blanking the line. With no row for id 1, SectionAsync prints "(none)".
            await SectionAsync(text, connection, "SYNC GATE",
                """
                SELECT 'gate_state=' || gate_state
                     || ' | block_reason=' || COALESCE(block_reason, '')
                     || ' | recovery_pull_required=' || recovery_pull_required
                     || ' | restore_in_progress=' || restore_in_progress
                     || ' | ledger_state=' || ledger_state
                  FROM sync_gate WHERE id = 1;
                """,
                cancellationToken).ConfigureAwait(false);

            // The correlated subquery prints '?' when the branch row is missing. If several
            // devices carry is_this_device = 1, each prints a line.
            await SectionAsync(text, connection, "DEVICE",
                """
                SELECT 'device_code=' || device_code
                     || ' | branch=' || COALESCE((SELECT name_ar FROM branches WHERE id = devices.branch_id), '?')
                     || ' | is_active=' || is_active
                  FROM devices WHERE is_this_device = 1;
                """,
                cancellationToken).ConfigureAwait(false);

            // One line per distinct status, sorted by status, in the form "<status> = <count>".
            await SectionAsync(text, connection, "OUTBOX BY STATUS",
                "SELECT status || ' = ' || COUNT(*) FROM outbox_messages GROUP BY status ORDER BY status;",
                cancellationToken).ConfigureAwait(false);

            // Only alerts with no dismissed_at_utc count as open.
            await SectionAsync(text, connection, "ALERTS OPEN BY TYPE",
                """
                SELECT alert_type || ' = ' || COUNT(*) FROM alerts
                 WHERE dismissed_at_utc IS NULL GROUP BY alert_type ORDER BY alert_type;
                """,
                cancellationToken).ConfigureAwait(false);

            // Only role and count are selected, so no user columns beyond role reach the report.
            await SectionAsync(text, connection, "USERS BY ROLE (no names, no hashes)",
                "SELECT role || ' = ' || COUNT(*) FROM app_users GROUP BY role ORDER BY role;",
                cancellationToken).ConfigureAwait(false);

            // Scalar subqueries always produce exactly one row; an empty table contributes 0, not
            // a missing field.
            await SectionAsync(text, connection, "ROW COUNTS",
                """
                SELECT 'items=' || (SELECT COUNT(*) FROM items)
                     || ' | batches=' || (SELECT COUNT(*) FROM item_batches)
                     || ' | movements=' || (SELECT COUNT(*) FROM stock_movements)
                     || ' | sales=' || (SELECT COUNT(*) FROM sales)
                     || ' | sale_lines=' || (SELECT COUNT(*) FROM sale_lines)
                     || ' | customers=' || (SELECT COUNT(*) FROM customers)
                     || ' | suppliers=' || (SELECT COUNT(*) FROM suppliers)
                     || ' | cash_sessions=' || (SELECT COUNT(*) FROM cash_sessions)
                     || ' | audit_log=' || (SELECT COUNT(*) FROM audit_log);
                """,
                cancellationToken).ConfigureAwait(false);

            // The section title and the SQL LIMIT both interpolate MaxIntegrityRows, so they stay
            // in step at 50. Rows come newest first by started_at_utc.
            await SectionAsync(text, connection, $"LAST {MaxIntegrityRows} INTEGRITY PASSES (verdicts only)",
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"""
                    SELECT started_at_utc || '  ' || check_type || '  ' || trigger_reason || '  ' || result
                           || '  rows=' || rows_checked
                      FROM integrity_checks ORDER BY started_at_utc DESC LIMIT {MaxIntegrityRows};
                    """),
                cancellationToken).ConfigureAwait(false);
        }

        BackupHealth health = await _backups.ReadHealthAsync(cancellationToken).ConfigureAwait(false);

        text.AppendLine("== BACKUPS ==");
        text.AppendLine(string.Create(
            CultureInfo.InvariantCulture,
            $"newest local     : {Stamp(health.NewestLocalAtUtcMs)}"));
        // The path is printed only when a second destination is configured.
        text.AppendLine(string.Create(
            CultureInfo.InvariantCulture,
            $"second destination: {(health.SecondaryConfigured ? health.SecondaryPath : "(none configured)")}"));
        text.AppendLine(string.Create(
            CultureInfo.InvariantCulture, $"  reachable      : {health.SecondaryReachable}"));
        text.AppendLine(string.Create(
            CultureInfo.InvariantCulture,
            $"  newest there   : {Stamp(health.NewestSecondaryAtUtcMs)}"));

        // Every warning that Assess returns for this instant is printed with its TextAr string,
        // one line each.
        foreach (BackupWarning warning in BackupHealthRules.Assess(nowUtcMs, health))
        {
            text.AppendLine(string.Create(
                CultureInfo.InvariantCulture, $"  WARNING        : {warning.TextAr}"));
        }

        return text.ToString();
    }

    /// <summary>
    /// Writes the report header: the generation time in UTC, the OS, the process bitness, the data
    /// root and the exclusion notice.
    /// </summary>
    private void Head(StringBuilder text, long nowUtcMs)
    {
        text.AppendLine("AlsaNor — حزمة تشخيص / diagnostic bundle");
        text.AppendLine(string.Create(
            CultureInfo.InvariantCulture,
            $"generated (UTC): {DateTimeOffset.FromUnixTimeMilliseconds(nowUtcMs).UtcDateTime:yyyy-MM-dd HH:mm:ss}"));
        text.AppendLine(string.Create(CultureInfo.InvariantCulture, $"os             : {Environment.OSVersion}"));
        text.AppendLine(string.Create(
            CultureInfo.InvariantCulture, $"64-bit process : {Environment.Is64BitProcess}"));
        text.AppendLine(string.Create(CultureInfo.InvariantCulture, $"data root      : {_options.DataRoot}"));
        text.AppendLine();
        text.AppendLine("This file contains NO PINs, NO PIN hashes, NO customer names or phone numbers,");
        text.AppendLine("NO prescriptions and NO database. See DiagnosticBundleBuilder for the full list.");
        text.AppendLine();
    }

    private static async Task<int> CopyLogsAsync(
        ZipArchive zip, string logDirectory, CancellationToken cancellationToken)
    {
        // A null, blank or nonexistent log directory yields 0 copied, and WriteAsync still
        // finishes the bundle.
        if (string.IsNullOrWhiteSpace(logDirectory) || !Directory.Exists(logDirectory))
        {
            return 0;
        }

        var files = new List<FileInfo>();
        // Only top-level files are taken, with no filter on extension.
        foreach (string candidate in Directory.EnumerateFiles(logDirectory))
        {
            files.Add(new FileInfo(candidate));
        }

        // Newest first by last write time, not by file name.
        files.Sort((left, right) => right.LastWriteTimeUtc.CompareTo(left.LastWriteTimeUtc));

        int copied = 0;
        // Skipped files don't count toward the cap, so the next-newest file takes their place.
        // With eight files and the second one locked, files 1, 3, 4, 5 and 6 are copied.
        for (int i = 0; i < files.Count && copied < MaxLogFiles; i++)
        {
            try
            {
                // The entry uses the bare file name under logs/, so files from one flat directory
                // cannot collide.
                await using Stream entry = zip.CreateEntry("logs/" + files[i].Name).Open();
                // FileShare.ReadWrite allows opening a log that another process still has open for
                // writing.
                await using var source = new FileStream(
                    files[i].FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                await source.CopyToAsync(entry, cancellationToken).ConfigureAwait(false);
                copied++;
            }
            catch (IOException)
            {
                // A log file can be mid-roll; skipping it beats refusing to write the whole bundle.
            }
            catch (UnauthorizedAccessException)
            {
                // Equally skipped, so one locked file cannot throw away the rest of the evidence.
            }
        }

        return copied;
    }

    /// <summary>
    /// Encoding.UTF8.GetBytes emits no byte-order mark, so report.txt is plain UTF-8, including the
    /// Arabic header text.
    /// </summary>
    private static async Task WriteEntryAsync(
        ZipArchive zip, string name, string content, CancellationToken cancellationToken)
    {
        await using Stream entry = zip.CreateEntry(name).Open();
        byte[] bytes = Encoding.UTF8.GetBytes(content);
        await entry.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }

    private static async Task SectionAsync(
        StringBuilder text, SqliteConnection connection, string title, string sql, CancellationToken cancellationToken)
    {
        text.AppendLine(string.Create(CultureInfo.InvariantCulture, $"== {title} =="));

        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        bool any = false;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            any = true;
            // Only column 0 is read; each section query concatenates its fields into that one text
            // column.
            text.AppendLine(string.Create(CultureInfo.InvariantCulture, $"  {reader.GetValue(0)}"));
        }

        if (!any)
        {
            text.AppendLine("  (none)");
        }

        text.AppendLine();
    }

    /// <summary>
    /// Each row of foreign_key_check is one violation with the child table name in column 0. Every
    /// row is counted, but only the first ten table names are listed, duplicates included. Twelve
    /// violations in one table print "12 violation(s): " followed by that table name ten times.
    /// </summary>
    private static async Task<string> ForeignKeyVerdictAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_key_check;";
        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        int violations = 0;
        var tables = new StringBuilder();

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            violations++;

            if (violations <= 10)
            {
                tables.Append(reader.GetValue(0)).Append(' ');
            }
        }

        // Zero rows gives "ok", matching the form of the integrity_check line.
        return violations == 0
            ? "ok"
            : string.Create(CultureInfo.InvariantCulture, $"{violations} violation(s): {tables}");
    }

    private static async Task<string> ScalarTextAsync(
        SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        // When the command produces no row the scalar is null, and "(null)" is returned so the
        // report line is never empty.
        return (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))?.ToString() ?? "(null)";
    }

    /// <summary>
    /// Formats a nullable UTC millisecond time as "yyyy-MM-dd HH:mm:ss" plus "Z", or "(never)" when
    /// no backup time exists.
    /// </summary>
    private static string Stamp(long? utcMs) =>
        utcMs is null
            ? "(never)"
            : DateTimeOffset.FromUnixTimeMilliseconds(utcMs.Value).UtcDateTime
                .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "Z";
}
