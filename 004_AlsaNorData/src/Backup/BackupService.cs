using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Backup;

/// <summary>The outcome of one backup run, for the caller and the health screen.</summary>
/// <param name="Taken"><see langword="false"/> when a backup with this same stamp already existed and was
/// left as it was.</param>
/// <param name="DirectoryPath">The published directory of this run.</param>
/// <param name="TakenAtUtcMs">When the run was taken, in milliseconds since the Unix epoch.</param>
/// <param name="Files">The database files that were copied, attendance one included only when present.</param>
/// <param name="PrunedDirectories">How many older runs the retention step deleted.</param>
public sealed record BackupRun(
    bool Taken,
    string DirectoryPath,
    long TakenAtUtcMs,
    IReadOnlyList<BackupFile> Files,
    int PrunedDirectories);

/// <summary>One snapshot file inside a backup run.</summary>
/// <param name="FileName">The file's name alone, not its full path.</param>
/// <param name="Bytes">The file's length once written.</param>
/// <param name="IntegrityVerdict">What <c>PRAGMA integrity_check</c> reported for it.</param>
public sealed record BackupFile(string FileName, long Bytes, string IntegrityVerdict);

/// <summary>
/// Takes care of the device's data: it snapshots the local database(s) into a fresh directory under
/// <c>&lt;DataRoot&gt;\backups</c> together with a short text manifest, then prunes all but the newest
/// <see cref="KeepRuns"/> runs.
/// </summary>
/// <remarks>
/// <para>
/// Atomic publication: copies land in <c>&lt;run&gt;.partial</c> and the directory only takes its final
/// name once every file — including the manifest, written last — is complete. A run that stops for any
/// reason therefore leaves a <c>.partial</c> directory that the next run sweeps away and that
/// <see cref="Prune"/> never counts, instead of a backup that looks taken but is short a file.
/// </para>
/// <para>
/// The copy is written unencrypted; the manifest says so to whoever finds it. Each snapshot is checked
/// with <c>PRAGMA integrity_check</c> before the run is published.
/// </para>
/// </remarks>
public sealed class BackupService
{
    /// <summary>How many runs are kept.</summary>
    public const int KeepRuns = 14;

    private readonly MainDatabaseOptions _options;
    private readonly IClock _clock;
    private readonly ILogger<BackupService> _log;

    /// <summary>Creates a backup service for one terminal.</summary>
    public BackupService(MainDatabaseOptions options, IClock clock, ILogger<BackupService> log)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);

        _options = options;
        _clock = clock;
        _log = log;
    }

    /// <summary>The root directory this terminal keeps its backups under.</summary>
    public string LocalRoot => BackupPaths.LocalRootFor(_options.DataRoot);

    /// <summary>Takes one backup run and prunes older ones.</summary>
    /// <param name="cancellationToken">Stops the run. A run that stops leaves only a sweepable <c>.partial</c>.</param>
    public async Task<BackupRun> RunAsync(CancellationToken cancellationToken = default)
    {
        var takenAtUtcMs = _clock.UnixMillisecondsUtc();
        var root = LocalRoot;
        Directory.CreateDirectory(root);

        var publishedPath = Path.Combine(root, BackupPaths.DirectoryNameFor(takenAtUtcMs));
        // A published directory with the same stamp is left untouched and reported with Taken
        // false, so two runs within one stamp never overwrite each other.
        if (Directory.Exists(publishedPath))
        {
            return new BackupRun(false, publishedPath, takenAtUtcMs, Array.Empty<BackupFile>(), 0);
        }

        var stagingPath = publishedPath + ".partial";
        // A .partial with this name can only be left over from a run that stopped, so it is
        // cleared before staging starts.
        if (Directory.Exists(stagingPath))
        {
            Directory.Delete(stagingPath, recursive: true);
        }

        Directory.CreateDirectory(stagingPath);

        var written = new List<BackupFile>();
        try
        {
            var mainDatabasePath = MainDatabasePaths.For(_options.DataRoot);
            // The main database is required: SnapshotAsync throws when it is absent. The null
            // check only guards the nullable return type.
            written.Add(await SnapshotAsync(
                    mainDatabasePath, Path.Combine(stagingPath, "alsanor.db"), required: true, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("The main database snapshot is required."));

            var attendancePath = AttendanceDatabasePath(_options.DataRoot);
            // The attendance database is optional. When it is absent this returns null and the run
            // goes on without it.
            var attendanceFile = await SnapshotAsync(
                    attendancePath, Path.Combine(stagingPath, "attendance.db"), required: false, cancellationToken)
                .ConfigureAwait(false);
            if (attendanceFile is not null)
            {
                written.Add(attendanceFile);
            }

            // The manifest is written last, so its file list matches exactly what was copied into
            // staging.
            await File.WriteAllTextAsync(
                    Path.Combine(stagingPath, "manifest.txt"), Manifest(takenAtUtcMs, written), cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Any failure, cancellation included, removes the staging directory and rethrows.
            // TryDelete never throws, so the original exception is the one the caller sees.
            TryDelete(stagingPath);
            throw;
        }

        // Publishing happens only after the try block has finished, so a run that threw never gets
        // its final name. A rename is used rather than a copy so that the directory appears
        // complete all at once.
        Directory.Move(stagingPath, publishedPath);
        // Pruning runs after the rename, so the run just taken is one of the KeepRuns that are
        // kept. With 16 published runs, for example, the two oldest are deleted.
        var pruned = Prune(root);

        _log.LogInformation(
            "backup.taken: {Files} database(s) into {Directory}; {Pruned} older run(s) removed.",
            written.Count,
            publishedPath,
            pruned);

        return new BackupRun(true, publishedPath, takenAtUtcMs, written, pruned);
    }

    /// <summary>
    /// Mirrors one published backup run onto a <b>secondary</b> destination — a network share or a second
    /// drive. The primary backup under the terminal's own data root is not affected when this fails.
    /// </summary>
    /// <param name="publishedRunPath">The directory <see cref="RunAsync"/> just published.</param>
    /// <param name="secondaryRoot">
    /// The secondary root. The files are copied as they are; the copy gets no integrity verdict of its own.
    /// </param>
    /// <param name="cancellationToken">Stops the mirror. A run that stops leaves only a sweepable <c>.partial</c>.</param>
    /// <returns>The path of the mirrored copy.</returns>
    public static async Task<string> MirrorAsync(
        string publishedRunPath,
        string secondaryRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publishedRunPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(secondaryRoot);

        // trim before taking the name: a source path that ends with a separator would make GetFileName
        // return "" and every file in this run would be copied on top of the secondary root itself.
        var runName = Path.GetFileName(publishedRunPath.TrimEnd(Path.DirectorySeparatorChar));

        Directory.CreateDirectory(secondaryRoot);
        var targetPath = Path.Combine(secondaryRoot, runName);
        // An existing target counts as already mirrored and is not compared or refreshed.
        if (Directory.Exists(targetPath))
        {
            return targetPath;
        }

        var stagingPath = targetPath + ".partial";
        if (Directory.Exists(stagingPath))
        {
            Directory.Delete(stagingPath, recursive: true);
        }

        Directory.CreateDirectory(stagingPath);

        try
        {
            // plain copies of the published files, not a fresh snapshot taken at the remote end.
            foreach (var file in Directory.EnumerateFiles(publishedRunPath))
            {
                // Cancellation is also checked between files, so a stop between two copies does
                // not start another one.
                cancellationToken.ThrowIfCancellationRequested();

                // Both streams are disposed at the end of each iteration, before the next file is
                // opened.
                await using var source = File.OpenRead(file);

                await using var destination = File.Create(Path.Combine(stagingPath, Path.GetFileName(file)));
                await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
            }
        }
        catch
        {
            TryDelete(stagingPath);
            throw;
        }

        // As with the local run, the mirrored copy only takes its final name once every file has
        // been copied.
        Directory.Move(stagingPath, targetPath);
        return targetPath;
    }

    /// <summary>
    /// Where the attendance database sits for a given data root: beside the main database file.
    /// </summary>
    public static string AttendanceDatabasePath(string dataRoot)
    {
        return Path.Combine(MainDatabasePaths.DirectoryFor(dataRoot), "attendance.db");
    }

    private async Task<BackupFile?> SnapshotAsync(
        string sourceFile,
        string destination,
        bool required,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(sourceFile))
        {
            if (required)
            {
                throw new FileNotFoundException("There is no database to back up.", sourceFile);
            }

            _log.LogInformation("backup.absent: {File} does not exist on this machine and was not copied.", sourceFile);
            return null;
        }

        // The connection string is built with the builder so that a path with special characters
        // is quoted correctly.
        var connectionString = new SqliteConnectionStringBuilder { DataSource = sourceFile }.ToString();
        await SqliteSnapshot.WriteAsync(connectionString, destination, cancellationToken).ConfigureAwait(false);

        // the copy is the file that may travel across the network or sit for weeks, so it is the one that
        // gets checked — reading the source again would say nothing about the thing that was copied.
        var verdict = await SqliteSnapshot.IntegrityCheckAsync(destination, cancellationToken).ConfigureAwait(false);
        // Anything other than the exact verdict "ok" fails the whole run, so no published run
        // holds a snapshot that failed the check.
        if (!string.Equals(verdict, "ok", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"The snapshot of '{sourceFile}' failed PRAGMA integrity_check: {verdict}");
        }

        // The length is read after the check, from the file actually written.
        return new BackupFile(Path.GetFileName(destination), new FileInfo(destination).Length, verdict);
    }

    private static string Manifest(long takenAtUtcMs, IReadOnlyList<BackupFile> files)
    {
        var text = new StringBuilder();
        // The invariant culture keeps the date and the byte counts formatted the same on every
        // machine.
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"AlsaNor — نسخة احتياطية\n");
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"التاريخ (UTC): {DateTimeOffset.FromUnixTimeMilliseconds(takenAtUtcMs).UtcDateTime:yyyy-MM-dd HH:mm:ss}\n");
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"مخطّط قاعدة البيانات: {42}\n");
        text.Append("الملفّات:\n");
        foreach (var file in files)
        {
            text.Append(
                System.Globalization.CultureInfo.InvariantCulture,
                $"  {file.FileName} — {file.Bytes} بايت — integrity_check: {file.IntegrityVerdict}\n");
        }

        // stated in the file itself, so a person finding it on a share does not have to be told.
        text.Append("\nهذه النسخة غير مشفّرة. احفظها في مكان تثق به.\n");
        return text.ToString();
    }

    /// <summary>
    /// Deletes published runs beyond <see cref="KeepRuns"/>, plus any leftover <c>.partial</c> directory.
    /// Ordering is by the clock stamp read from the directory name, newest first.
    /// </summary>
    private static int Prune(string root)
    {
        var published = new List<(long Stamp, string Path)>();
        var deleted = 0;

        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            var name = Path.GetFileName(directory);
            // Only names that parse as a stamp count as published runs. Other directories under
            // the root, apart from .partial ones, are never deleted.
            if (BackupPaths.TryReadStamp(name) is { } stamp)
            {
                published.Add((stamp, directory));
                continue;
            }

            if (name.EndsWith(".partial", StringComparison.Ordinal))
            {
                // Leftover .partial directories count toward the returned number along with the
                // pruned published runs.
                deleted += TryDelete(directory) ? 1 : 0;
            }
        }

        // Sorting by the stamp read from the name, newest first, keeps the order independent of
        // the enumeration order and of file times. Everything from index KeepRuns onward is
        // therefore older than every kept run.
        published.Sort(static (left, right) => right.Stamp.CompareTo(left.Stamp));

        for (var index = KeepRuns; index < published.Count; index++)
        {
            deleted += TryDelete(published[index].Path) ? 1 : 0;
        }

        return deleted;
    }

    private static bool TryDelete(string directory)
    {
        try
        {
            // A directory that is already gone reports false, so callers count only deletions that
            // actually happened.
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
                return true;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // never let cleanup hide the real outcome — the next run tries again.
        }

        return false;
    }
}

/// <summary>One backup run as it sits on disk, which is what the health report counts.</summary>
/// <param name="DirectoryPath">The run's directory.</param>
/// <param name="TakenAtUtcMs">When the run was taken, read from its name.</param>
/// <param name="Bytes">Everything inside it, manifest included.</param>
/// <param name="HasMainDatabase">Whether the main database copy is present in the run.</param>
/// <param name="HasAttendanceDatabase">Whether the attendance database copy is present in the run.</param>
public sealed record BackupEntry(
    string DirectoryPath,
    long TakenAtUtcMs,
    long Bytes,
    bool HasMainDatabase,
    bool HasAttendanceDatabase)
{
    /// <summary>Where the main database copy sits inside this run.</summary>
    public string MainDatabasePath => Path.Combine(DirectoryPath, "alsanor.db");

    /// <summary>Where the attendance copy sits inside this run.</summary>
    public string AttendanceDatabasePath => Path.Combine(DirectoryPath, "attendance.db");
}

/// <summary>
/// Reads a backup root, possibly of another machine. Only a counting and reachability amount of
/// information is taken from it; nothing in it is opened or verified.
/// </summary>
public static class BackupSetReader
{
    /// <summary>Lists published runs under <paramref name="root"/>, oldest last.</summary>
    /// <remarks>A root that cannot be reached at all reads as "no backups", not as an exception.</remarks>
    public static IReadOnlyList<BackupEntry> Read(string root, out bool reachable)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);

        var entries = new List<BackupEntry>();
        string[] directories;
        try
        {
            // A missing root is reported the same as an unreachable one. The list is empty either
            // way and the caller tells the two apart only by reachable.
            if (!Directory.Exists(root))
            {
                reachable = false;
                return entries;
            }

            // The directories are read into an array inside the try block, so a failure to list
            // the root reads as unreachable rather than throwing.
            directories = Directory.GetDirectories(root);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            reachable = false;
            return entries;
        }

        reachable = true;
        foreach (var directory in directories)
        {
            // Only stamped names are listed, so .partial and unrelated directories never appear as
            // runs.
            if (BackupPaths.TryReadStamp(Path.GetFileName(directory)) is not { } stamp)
            {
                continue;
            }

            var bytes = 0L;
            var hasMain = false;
            var hasAttendance = false;
            try
            {
                foreach (var file in Directory.EnumerateFiles(directory))
                {
                    bytes += new FileInfo(file).Length;
                    var fileName = Path.GetFileName(file);
                    // File names are compared without regard to case, because the root may belong
                    // to another machine or file system.
                    hasMain |= string.Equals(fileName, "alsanor.db", StringComparison.OrdinalIgnoreCase);
                    hasAttendance |= string.Equals(fileName, "attendance.db", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // show what was read; an unreadable directory is itself a finding, not a reason to hide the list.
            }

            // A directory that could only be read in part is still listed, with whatever size and
            // flags were gathered before the failure.
            entries.Add(new BackupEntry(directory, stamp, bytes, hasMain, hasAttendance));
        }

        // Sorted newest first, so that index 0 is the newest run that NewestStamp returns.
        entries.Sort(static (left, right) => right.TakenAtUtcMs.CompareTo(left.TakenAtUtcMs));
        return entries;
    }

    /// <summary>
    /// The newest published run on a root, or <see langword="null"/> when there is none, including when
    /// the root cannot be reached at all.
    /// </summary>
    public static long? NewestStamp(string root, out bool reachable)
    {
        var entries = Read(root, out reachable);
        // An empty list, whether because there are no runs or because the root cannot be reached,
        // gives null.
        return entries.Count == 0 ? null : entries[0].TakenAtUtcMs;
    }
}
