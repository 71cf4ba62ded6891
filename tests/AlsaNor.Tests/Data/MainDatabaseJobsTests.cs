/*
 * Exercises the main database end to end through MainDatabaseHost: startup creation, migration and
 * seeding; first-run owner provisioning; PIN checks and lockout; settings storage; the restricted
 * write mode; numbered document sequences; and tamper detection in the audit and outbox chains.
 * Most tests start a fresh host on their own temp root and provision the owner with the shared
 * Pharmacy details. In a finally block they dispose the host before deleting its root. The tamper
 * tests edit a row over a raw SqliteConnection, bypassing the services, then expect the verifier
 * to name the first altered sequence number.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Security;
using AlsaNor.Core.Time;
using AlsaNor.Data;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Settings;
using AlsaNor.Data.Sync;

namespace AlsaNor.Tests.Data;

public sealed class MainDatabaseJobsTests
{
    /// <summary>
    /// Shared first-run details; the tests below verify the owner's PIN as "1234" after
    /// provisioning with them.
    /// </summary>
    private static readonly FirstRunDetails Pharmacy = new("صيدلية الشفاء", "07700000000", "بغداد", "1234");

    [Fact]
    public async Task Starting_on_an_empty_data_root_creates_migrates_and_seeds_once()
    {
        string root;
        string before;
        // This first host is disposed at the end of the block, before a second host starts on the
        // same root.
        await using (var host = await MainDatabaseHost.StartAsync())
        {
            root = host.DataRoot;
            Assert.True(File.Exists(MainDatabasePaths.For(root)));
            before = await SnapshotAsync(host);
            // After the first start the snapshot must report schema version 42 and exactly one
            // seeded devices row.
            Assert.Contains("user_version=42", before, StringComparison.Ordinal);
            Assert.Contains("devices=1", before, StringComparison.Ordinal);
        }

        try
        {
            // A restart on the existing root must leave every table count and the version
            // unchanged, so migration and seeding must not run again.
            await using var again = await MainDatabaseHost.StartAsync(root);
            Assert.Equal(before, await SnapshotAsync(again));
        }
        finally
        {
            MainDatabaseHost.Delete(root);
        }
    }

    [Fact]
    public async Task First_run_creates_the_owner_and_refuses_a_second_run()
    {
        await using var host = await MainDatabaseHost.StartAsync();
        try
        {
            SignedInUser owner = await host.Get<FirstRunProvisioner>().ProvisionAsync(Pharmacy);

            Assert.Equal(PosRole.Owner, owner.Role);
            Assert.Equal(PosRole.Owner, await host.Get<IPinAuthenticator>().ReadActiveRoleAsync(owner.AppUserId));
            Assert.Equal("صيدلية الشفاء", (await host.Get<PharmacySettingsStore>().ReadIdentityAsync()).PharmacyNameAr);
            // Once first run has completed on this database, provisioning again is refused rather
            // than creating a second owner.
            await Assert.ThrowsAsync<FirstRunAlreadyCompletedException>(
                () => host.Get<FirstRunProvisioner>().ProvisionAsync(Pharmacy));
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    [Fact]
    public async Task A_pin_is_verified_refused_and_locked_out_after_five_misses()
    {
        await using var host = await MainDatabaseHost.StartAsync();
        try
        {
            SignedInUser owner = await host.Get<FirstRunProvisioner>().ProvisionAsync(Pharmacy);
            IPinAuthenticator pins = host.Get<IPinAuthenticator>();

            Assert.Equal(PinVerifyOutcome.Ok, (await pins.VerifyPinAsync(owner.AppUserId, "1234")).Outcome);
            Assert.Equal(PinVerifyOutcome.UnknownUser, (await pins.VerifyPinAsync(Guid.NewGuid(), "1234")).Outcome);

            PinVerifyResult last = null!;
            // Misses one to four report WrongPin; the fifth trips the lockout, so the outcome
            // becomes LockedOut and a lock expiry is set.
            for (int miss = 1; miss <= 5; miss++)
            {
                last = await pins.VerifyPinAsync(owner.AppUserId, "9999");
                Assert.Equal(miss < 5 ? PinVerifyOutcome.WrongPin : PinVerifyOutcome.LockedOut, last.Outcome);
            }

            Assert.NotNull(last.LockedUntilUnixMs);
            // While locked, the right PIN is refused too.
            Assert.Equal(PinVerifyOutcome.LockedOut, (await pins.VerifyPinAsync(owner.AppUserId, "1234")).Outcome);
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    [Fact]
    public async Task Settings_are_saved_and_read_back()
    {
        await using var host = await MainDatabaseHost.StartAsync();
        try
        {
            SignedInUser owner = await host.Get<FirstRunProvisioner>().ProvisionAsync(Pharmacy);
            var store = host.Get<PharmacySettingsStore>();

            await store.SaveSettingsAsync(
                new Dictionary<string, string> { ["sale.near_expiry_warn_days"] = "45", ["ui.theme"] = "dark" },
                owner.AppUserId);

            IReadOnlyDictionary<string, string> read = await store.ReadSettingsAsync();
            Assert.Equal("45", read["sale.near_expiry_warn_days"]);
            Assert.Equal("dark", read["ui.theme"]);
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    [Fact]
    public async Task Restricted_mode_refuses_tenant_wide_settings()
    {
        await using var host = await MainDatabaseHost.StartAsync();
        try
        {
            SignedInUser owner = await host.Get<FirstRunProvisioner>().ProvisionAsync(Pharmacy);
            // Switching the write guard to Restricted, with the reason "hard_lock", must make the
            // tenant-wide settings write throw WriteBlockedException.
            host.Get<WriteGuard>().SetMode(WriteMode.Restricted, "hard_lock");

            await Assert.ThrowsAsync<WriteBlockedException>(() => host.Get<PharmacySettingsStore>().SaveSettingsAsync(
                new Dictionary<string, string> { ["sale.near_expiry_warn_days"] = "45" }, owner.AppUserId));
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    [Fact]
    public async Task A_numbered_document_sequence_advances()
    {
        await using var host = await MainDatabaseHost.StartAsync();
        try
        {
            IMainDbWriteGate gate = host.Get<IMainDbWriteGate>();
            long now = host.Get<IClock>().UnixMillisecondsUtc();
            // Each call runs inside the write gate declared for number_sequences, reads this
            // device's code and allocates the next sale invoice number. The value now is read
            // once, so both calls pass the same timestamp.
            Task<string> NextAsync() => gate.ExecuteAsync(WriteIntent.On("number_sequences"), async (connection, ct) =>
            {
                var (_, _, deviceCode, _, _) = await SaleContextReader.ReadDeviceIdentityAsync(connection, ct);
                return await NumberSequenceAllocator.NextFormattedAsync(
                    connection, NumberSequences.SaleInvoice, deviceCode, "2605", now, ct);
            });

            string first = await NextAsync();
            string second = await NextAsync();

            // Only the suffix is checked: the fixed segment passed in, then a six-digit counter
            // going from 000001 to 000002 across the two calls.
            Assert.EndsWith("-2605-000001", first, StringComparison.Ordinal);
            Assert.EndsWith("-2605-000002", second, StringComparison.Ordinal);
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    [Fact]
    public async Task The_audit_chain_verifies_and_detects_a_tampered_row()
    {
        await using var host = await MainDatabaseHost.StartAsync();
        try
        {
            SignedInUser owner = await host.Get<FirstRunProvisioner>().ProvisionAsync(Pharmacy);
            // The verifier is expected to find three chained audit rows after provisioning plus
            // this one PIN check.
            await host.Get<IPinAuthenticator>().VerifyPinAsync(owner.AppUserId, "1234");
            var verifier = host.Get<AuditChainVerifier>();

            AuditChainVerification intact = await verifier.VerifyAsync();
            Assert.True(intact.IsIntact);
            Assert.Equal(3, intact.RowsChecked);

            await using (var connection = new SqliteConnection(MainDatabasePaths.ConnectionStringFor(host.DataRoot)))
            {
                await connection.OpenAsync();
                await using var tamper = connection.CreateCommand();
                // Editing the note of row 2 directly, bypassing the audit writer, must make
                // verification report its first break at chain_seq 2.
                tamper.CommandText = "UPDATE audit_log SET note = 'edited' WHERE chain_seq = 2;";
                await tamper.ExecuteNonQueryAsync();
            }

            AuditChainVerification broken = await verifier.VerifyAsync();
            Assert.False(broken.IsIntact);
            Assert.Equal(2, broken.FirstBrokenChainSeq);
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    [Fact]
    public async Task Outbox_rows_written_by_a_user_edit_verify_and_a_tampered_row_is_detected()
    {
        await using var host = await MainDatabaseHost.StartAsync();
        try
        {
            SignedInUser owner = await host.Get<FirstRunProvisioner>().ProvisionAsync(Pharmacy);
            var users = host.Get<AppUserStore>();
            // Creating the cashier and then changing its PIN are the two edits after which the
            // verifier expects two outbox rows.
            Guid cashier = await users.CreateAsync("cashier", "أمين الصندوق", PosRole.Cashier, "5678", owner.AppUserId);
            await users.SetPinAsync(cashier, "8765", owner.AppUserId);
            var verifier = host.Get<OutboxChainVerifier>();

            OutboxChainVerification intact = await verifier.VerifyAsync();
            Assert.True(intact.IsIntact);
            Assert.Equal(2, intact.RowsVerified);

            await using (var connection = new SqliteConnection(MainDatabasePaths.ConnectionStringFor(host.DataRoot)))
            {
                await connection.OpenAsync();
                await using var tamper = connection.CreateCommand();
                // Overwriting the payload of device_seq 1 behind the services must make
                // verification fail at that first row.
                tamper.CommandText = "UPDATE outbox_messages SET payload = '{}' WHERE device_seq = 1;";
                await tamper.ExecuteNonQueryAsync();
            }

            OutboxChainVerification broken = await verifier.VerifyAsync();
            Assert.False(broken.IsIntact);
            Assert.Equal(1, broken.FirstBrokenDeviceSeq);
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    /// <summary>
    /// The schema version and the row count of every table, as one string; <c>integrity_checks</c> is left
    /// out, as every launch records its startup check there.
    /// </summary>
    private static async Task<string> SnapshotAsync(MainDatabaseHost host)
    {
        // Uses the service's read connection, so the counts come from the same database file the
        // host writes.
        await using SqliteConnection connection = host.Get<IMainDbConnectionSource>().OpenRead();
        var parts = new List<string>();
        await using (var version = connection.CreateCommand())
        {
            version.CommandText = "PRAGMA user_version;";
            parts.Add("user_version=" + await version.ExecuteScalarAsync());
        }

        var tables = new List<string>();
        await using (var list = connection.CreateCommand())
        {
            // Lists user tables by name, skipping SQLite's internal tables, any table whose name
            // starts with items_fts or items_tri, and integrity_checks. Ordering by name keeps the
            // string comparable between starts.
            list.CommandText = "SELECT name FROM sqlite_schema WHERE type = 'table' AND name NOT LIKE 'sqlite_%' " +
                               "AND name NOT LIKE 'items_fts%' AND name NOT LIKE 'items_tri%' " +
                               "AND name <> 'integrity_checks' ORDER BY name;";
            await using var reader = await list.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                tables.Add(reader.GetString(0));
            }
        }

        foreach (string table in tables)
        {
            await using var count = connection.CreateCommand();
            // Table names come from sqlite_schema and are double-quoted as identifiers.
            count.CommandText = $"SELECT COUNT(*) FROM \"{table}\";";
            parts.Add(table + "=" + await count.ExecuteScalarAsync());
        }

        // Example result: "user_version=42;devices=1;..." with one name=count pair per table, in
        // name order.
        return string.Join(";", parts);
    }
}
