/*
 * Runs backup, restore and diagnostics end to end on real database files. The first test seeds a
 * database, points backup.secondary_path at a temp folder and restarts with BackupScheduler
 * hosted. It polls health until the mirror appears, lists the local and mirrored sets and refuses
 * a set with a newer schema. It then restores the local set over an edit and checks after a
 * restart that the seeded data is back. The second test writes a diagnostic bundle and opens the
 * zip to check its entries and report.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core.Time;
using AlsaNor.Data;
using AlsaNor.Data.Backup;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Tests.Data;

public sealed class BackupJobsTests
{

    [Fact]
    public async Task A_scheduled_backup_is_mirrored_its_health_read_and_a_restore_brings_the_data_back()
    {
        string secondary = Path.Combine(Path.GetTempPath(), "alsanor-mirror-" + Guid.NewGuid().ToString("N"));
        string root;
        SeededPharmacy seed;
        // The seeding host is disposed at the end of this block, before the scheduler host opens
        // the same root.
        await using (var first = await MainDatabaseHost.StartAsync())
        {
            root = first.DataRoot;
            seed = await ReportsSeed.SeedAsync(first);
            await ExecAsync(root, "UPDATE app_settings SET setting_value = @path WHERE setting_key = 'backup.secondary_path';", ("@path", secondary));
        }

        try
        {
            // The scheduler takes the first run on start, as there is none yet, and mirrors it.
            await using var host = await MainDatabaseHost.StartAsync(root, services =>
            {
                services.AddHostedService<BackupScheduler>();
            });
            BackupDestinationReader destinations = host.Get<BackupDestinationReader>();
            BackupHealth health = await destinations.ReadHealthAsync();
            // Up to 100 polls, 100 ms apart (about ten seconds), for the scheduler's first run to
            // reach the mirror.
            for (int wait = 0; wait < 100 && health.NewestSecondaryAtUtcMs is null; wait++)
            {
                await Task.Delay(100);
                health = await destinations.ReadHealthAsync();
            }

            Assert.NotNull(health.NewestLocalAtUtcMs);
            // The mirror's newest set carries the same time as the newest local set.
            Assert.Equal((true, secondary, true, health.NewestLocalAtUtcMs),
                (health.SecondaryConfigured, health.SecondaryPath, health.SecondaryReachable, health.NewestSecondaryAtUtcMs));
            // One hour after the newest backup gives no warning. Eight days after gives at least
            // one urgent warning.
            Assert.Empty(BackupHealthRules.Assess(health.NewestLocalAtUtcMs!.Value + 3_600_000, health));
            Assert.Contains(BackupHealthRules.Assess(health.NewestLocalAtUtcMs!.Value + (8L * 86_400_000L), health), w => w.IsUrgent);

            DatabaseRestoreService restore = host.Get<DatabaseRestoreService>();
            IReadOnlyList<BackupEntry> sets = restore.List(await destinations.ReadSecondaryRootAsync());
            // Listing from the secondary root yields two sets: the one under the local root and
            // its mirror.
            Assert.Equal(2, sets.Count);
            BackupEntry local = sets.Single(s => s.DirectoryPath.StartsWith(BackupPaths.LocalRootFor(root), StringComparison.Ordinal));
            BackupEntry mirrored = sets.Single(s => s != local);
            RestorePreview preview = await restore.PreviewAsync(local);
            Assert.Equal((true, 42L, 2L, 2L), (preview.CanRestore, preview.SchemaVersion, preview.Sales, preview.Items));

            // A backup from a newer schema is refused and changes nothing.
            await ExecFileAsync(mirrored.MainDatabasePath, "PRAGMA user_version = 43;");
            // Raising user_version to 43 puts the mirror above the current schema version, 42.
            Assert.False((await restore.PreviewAsync(mirrored)).CanRestore);
            Assert.False((await restore.RestoreAsync(mirrored)).Restored);

            // Renaming the seeded item gives the restore something to undo.
            await ExecAsync(root, "UPDATE items SET name_ar = 'تغيّر' WHERE sku = 'A-100';");
            RestoreOutcome outcome = await restore.RestoreAsync(local);
            Assert.True(outcome.Restored);
            // The restore leaves a safety copy of the database it replaced.
            Assert.True(File.Exists(Path.Combine(outcome.SafetyCopyPath!, "alsanor.db")));
            // The host is disposed before a fresh one starts on the same root, so the check reads
            // the restored file.
            await host.DisposeAsync();

            await using var restarted = await MainDatabaseHost.StartAsync(root);
            await using SqliteConnection read = restarted.Get<IMainDbConnectionSource>().OpenRead();
            await using SqliteCommand check = read.CreateCommand();
            check.CommandText = "SELECT (SELECT name_ar FROM items WHERE sku = 'A-100') || '/' || (SELECT COUNT(*) FROM sales);";
            // The seeded name and both sales are back.
            Assert.Equal("مورفين/2", await check.ExecuteScalarAsync());
        }
        finally
        {
            MainDatabaseHost.Delete(root);
            MainDatabaseHost.Delete(secondary);
        }
    }

    [Fact]
    public async Task The_diagnostic_bundle_is_written_with_the_report_and_the_logs()
    {
        await using var host = await MainDatabaseHost.StartAsync();
        string logs = Path.Combine(host.DataRoot, "logs");
        try
        {
            await host.Get<FirstRunProvisioner>().ProvisionAsync(ReportsSeed.Pharmacy);
            // One log file is written so the bundle has something to pack.
            Directory.CreateDirectory(logs);
            await File.WriteAllTextAsync(Path.Combine(logs, "app.log"), "started");

            DiagnosticBundle bundle = await host.Get<DiagnosticBundleBuilder>().WriteAsync(Path.Combine(host.DataRoot, "out"), logs);

            Assert.Equal(1, bundle.LogFiles);
            using ZipArchive zip = ZipFile.OpenRead(bundle.ZipPath);
            Assert.Equal(["logs/app.log", "report.txt"], zip.Entries.Select(e => e.FullName).Order());
            using var reader = new StreamReader(zip.GetEntry("report.txt")!.Open());
            string report = await reader.ReadToEndAsync();
            Assert.Contains("user_version   : 42", report, StringComparison.Ordinal);
            Assert.Contains("Owner = 1", report, StringComparison.Ordinal);
            // No backup ran in this host, so the report carries the no-backup warning.
            Assert.Contains("WARNING        : لا توجد أي نسخة احتياطية", report, StringComparison.Ordinal);
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    private static Task ExecAsync(string root, string sql, params (string Name, object Value)[] values) =>
        ExecFileAsync(MainDatabasePaths.For(root), sql, values);

    private static async Task ExecFileAsync(string file, string sql, params (string Name, object Value)[] values)
    {
        // Pooling is off so that no pooled connection keeps the file open after this call.
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        await connection.OpenAsync();
        await ReportsSeed.Exec(connection, sql, values);
    }
}
