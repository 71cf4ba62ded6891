/*
 * Runs the sync client end to end against a sync server started in process on loopback, with a
 * fresh server and fresh tills for every test because xUnit builds a new class instance per test.
 * Each SyncTill owns a temporary main database with the sync client registered, hands out its
 * services through Get, and writes sales or raw outbox events through the write gate so the next
 * TurnAsync has something to push. Tests must keep the call order the client needs: provision to
 * get an owner, enrol, upload the baseline, then take turns. The first till a test enrols becomes
 * the tenant's first device, so later tills enrol as additional devices.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Data;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Settings;
using AlsaNor.Data.Sync;
using AlsaNor.Stubs.SyncServer;

namespace AlsaNor.Tests.Data;

/// <summary>The sync client's jobs, each against the sync server stand-in on loopback.</summary>
public sealed class SyncJobsTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs, hence the null-forgiving initialiser.
    /// </summary>
    private SyncServerStandIn _server = null!;
    /// <summary>
    /// Set by a test that disposes the server mid-test, so DisposeAsync does not dispose it a
    /// second time.
    /// </summary>
    private bool _serverStopped;
    /// <summary>
    /// Every till made through StartAsync is recorded here, so its host and data root are torn down
    /// even when an assertion fails.
    /// </summary>
    private readonly List<SyncTill> _tills = [];

    public async Task InitializeAsync()
    {
        // Tills never assume a port; they reach this server only through BaseAddress.
        _server = await SyncServerStandIn.StartAsync(0);
        // Registers the tenant whose branch and password SyncTill.EnrolAsync sends by default, so
        // enrolment with those constants succeeds.
        _server.AddTenant(SyncTill.Branch, SyncTill.Password, "صيدلية الشفاء");
    }

    public async Task DisposeAsync()
    {
        // Tills are disposed before the server; each till's disposal also deletes its data root.
        foreach (SyncTill till in _tills)
        {
            await till.DisposeAsync();
        }

        if (!_serverStopped)
        {
            await _server.DisposeAsync();
        }
    }

    [Fact]
    public async Task A_device_enrols_and_keeps_the_address_it_enrolled_with()
    {
        SyncTill till = await StartAsync();

        // A rejected attempt comes first to show it leaves the till free to enrol afterwards.
        Assert.Equal(EnrolmentStatus.Rejected, (await till.EnrolAsync("wrong")).Status);
        EnrolmentResult enrolled = await till.EnrolAsync();

        Assert.Equal(EnrolmentStatus.Enrolled, enrolled.Status);
        CloudCredentials credentials = till.Get<ICloudCredentialStore>().Current;
        Assert.True(credentials.IsEnrolled);
        Assert.Equal(_server.BaseAddress, credentials.BaseAddress);
        // The device wire id the till stored must be one the server recorded under the same
        // tenant.
        Assert.Contains(credentials.DeviceWireId, _server.DeviceIds(credentials.TenantId));
        // The first device of a pharmacy owes its baseline before it pushes.
        Assert.True(enrolled.BaselineRequired);
        // The gate is read from the till's own database, so the server's baseline demand has been
        // persisted locally.
        Assert.Equal("awaiting_baseline", await till.GateAsync());
        // Enrolling again reports AlreadyEnrolled rather than adding a second device.
        Assert.Equal(EnrolmentStatus.AlreadyEnrolled, (await till.EnrolAsync()).Status);
    }

    [Fact]
    public async Task A_baseline_is_uploaded_and_reopens_the_push()
    {
        SyncTill till = await StartAsync();
        // Provisioning first gives the baseline at least the owner's rows, so RowsIngested is
        // above zero.
        await till.ProvisionAsync();
        await till.EnrolAsync();

        BaselineRunResult run = await till.Get<IBaselineRunner>().RunOnceAsync(CancellationToken.None);

        Assert.Equal(BaselineOutcome.Completed, run.Outcome);
        Assert.True(run.RowsIngested > 0);
        // The server's stored row count for the tenant must match what the client reports as
        // ingested.
        Assert.Equal((int)run.RowsIngested, _server.BaselineRowCount(till.Get<ICloudCredentialStore>().Current.TenantId));
        Assert.Equal("normal", await till.GateAsync());
        // Once the gate is back to normal, a second run finds nothing owed.
        Assert.Equal(BaselineOutcome.NotRequested, (await till.Get<IBaselineRunner>().RunOnceAsync(CancellationToken.None)).Outcome);
    }

    [Fact]
    public async Task A_fresh_device_restores_from_the_server_before_it_may_write()
    {
        SyncTill first = await StartEnrolledAsync();
        // This till is never provisioned; enrolling it after the first device makes the server
        // recommend a restore.
        SyncTill fresh = await StartAsync();

        EnrolmentResult enrolled = await fresh.EnrolAsync();
        Assert.True(enrolled.RestoreRecommended);
        Assert.Equal(WriteMode.Restricted, fresh.Get<IWriteGuard>().Mode);

        // One turn runs startup and a cycle, and the cycle performs the owed recovery.
        SyncCycleOutcome turn = await fresh.TurnAsync();

        Assert.Equal(RecoveryOutcome.Completed, turn.Recovery?.Outcome);
        Assert.Equal(WriteMode.Normal, fresh.Get<IWriteGuard>().Mode);
        // The owner row exists on the fresh till under the first till's id, so the restore carried
        // the first till's identity rows across.
        Assert.Equal("owner", await fresh.ScalarAsync("SELECT username FROM app_users WHERE id = @id;", first.Owner));
    }

    [Fact]
    public async Task A_sale_committed_on_one_till_is_pushed_and_pulled_into_the_other()
    {
        SyncTill a = await StartEnrolledAsync();
        SyncTill b = await StartAsync();
        await b.EnrolAsync();
        // B takes one turn after enrolling so its owed restore is finished before A sells.
        await b.TurnAsync();

        // The commit writes two outbox rows, the cash session and the sale, and both must reach B.
        Guid saleId = await a.CommitSaleAsync("INV-000042", 15_000);
        SyncCycleOutcome pushed = await a.TurnAsync();
        Assert.True(pushed.Push?.Attempted);
        Assert.Null(pushed.Push?.Failure);
        SyncCycleOutcome pulled = await b.TurnAsync();

        Assert.True(pulled.Pull.Received);
        Assert.Equal(15_000L, await b.ScalarAsync("SELECT total_amount FROM sales WHERE id = @id;", saleId));
        Assert.Equal("Completed", await b.ScalarAsync("SELECT status FROM sales WHERE id = @id;", saleId));
        // Every outbox row on A, session and sale alike, ends Acked after the push.
        Assert.Equal(0L, await a.ScalarAsync("SELECT COUNT(*) FROM outbox_messages WHERE status <> 'Acked';"));
    }

    [Fact]
    public async Task A_heartbeat_hard_lock_restricts_writes_and_only_an_owed_restore_is_bypassed_by_the_owner()
    {
        SyncTill till = await StartEnrolledAsync();
        string device = till.Get<ICloudCredentialStore>().Current.DeviceWireId;
        var identity = new PharmacyIdentity("صيدلية النور", "07700000001", "بغداد", "شكرا");

        // The server holds the gate per device and returns it in the heartbeat answer;
        // BeatOnceAsync applies it to the write guard.
        _server.SetGate(device, "hard_lock");
        Assert.Equal("hard_lock", (await till.Get<ISyncHeartbeatReporter>().BeatOnceAsync(CancellationToken.None)).GateState);
        Assert.Equal(WriteMode.Restricted, till.Get<IWriteGuard>().Mode);
        // Under restriction a settings save throws WriteBlockedException rather than writing.
        await Assert.ThrowsAsync<WriteBlockedException>(() => till.Get<PharmacySettingsStore>().SaveIdentityAsync(identity, till.Owner));
        // A hard lock is not an owed restore, so the owner's bypass has nothing to lift.
        Assert.Equal(EmergencyBypassOutcome.NothingToBypass, (await till.BypassAsync()).Outcome);

        _server.SetGate(device, "awaiting_recovery_pull");
        await till.Get<ISyncHeartbeatReporter>().BeatOnceAsync(CancellationToken.None);
        // With the gate naming the owed recovery pull, the same owner credentials are authorised.
        Assert.Equal(EmergencyBypassOutcome.Authorised, (await till.BypassAsync()).Outcome);

        // The next heartbeat still names the owed restore; the bypass's window keeps the till selling.
        await till.Get<ISyncHeartbeatReporter>().BeatOnceAsync(CancellationToken.None);
        // The gate still names the owed restore, yet the mode stays Normal and the save below
        // succeeds.
        Assert.Equal(WriteMode.Normal, till.Get<IWriteGuard>().Mode);
        await till.Get<PharmacySettingsStore>().SaveIdentityAsync(identity, till.Owner);
    }

    [Fact]
    public async Task The_licence_refresh_is_refused_and_the_till_goes_on_selling()
    {
        SyncTill till = await StartEnrolledAsync();

        // The server refuses the refresh and counts the refusal in LicenceRefusals.
        await till.Get<ILicenceRefresher>().RefreshAsync(CancellationToken.None);

        Assert.Equal(1, _server.LicenceRefusals);
        // Nothing is cached in memory or in app_settings after the refusal.
        Assert.Null(till.Get<LicenceStore>().Current);
        Assert.Null(await till.ScalarAsync("SELECT setting_value FROM app_settings WHERE setting_key = 'licence.lease';"));
        // Selling does not depend on holding a licence lease.
        Guid saleId = await till.CommitSaleAsync("INV-000007", 2_500);
        Assert.Equal(2_500L, await till.ScalarAsync("SELECT total_amount FROM sales WHERE id = @id;", saleId));
    }

    [Fact]
    public async Task The_status_reader_shows_the_queue_the_conflicts_and_the_quarantine()
    {
        SyncTill a = await StartEnrolledAsync();
        SyncTill b = await StartAsync();
        await b.EnrolAsync();
        await b.TurnAsync();

        // B sells a line of an invoice A never receives: A files a conflict when it arrives.
        await b.AppendAsync("SaleLine", "money", new CanonicalJsonBuilder()
            .AddId("sale_line_id", Guid.NewGuid()).AddId("sale_id", Guid.NewGuid()).AddId("branch_id", SaleContextReaderBranch)
            .AddId("item_id", Guid.NewGuid()).AddId("item_batch_id", Guid.NewGuid()).Add("item_name_snapshot", "باراسيتامول")
            .Add("line_no", 1L).Add("draft_line_no", 1L).Add("qty_base", 1L).Add("units_per_pack_snapshot", 10L)
            .Add("unit_price", 500L).Add("gross_amount", 500L).Add("line_total_amount", 500L).Build());
        // B pushes the orphan line; A receives it on its next turn.
        await b.TurnAsync();
        // A money event of a kind the server does not know is quarantined.
        await a.AppendAsync("GiftCard", "money", new CanonicalJsonBuilder().Add("amount", 9_000L).Build());
        // This one turn pulls B's line, which A files as a conflict, and pushes the GiftCard
        // event, which the server rejects into quarantine.
        await a.TurnAsync();
        // Appended after A's last turn, this row is never sent, so it is the single Pending row in
        // the queue.
        await a.AppendAsync("Sale", "money", "{}");

        SyncConflictReader reader = a.Get<SyncConflictReader>();
        SyncQueueRow queued = Assert.Single(await reader.ReadQueueAsync());
        Assert.Equal("Pending", queued.Status);
        Assert.Equal("MissingForeignKey", Assert.Single(await reader.ReadConflictsAsync()).ConflictType);
        SyncQuarantineRow quarantined = Assert.Single(await reader.ReadQuarantineAsync());
        // The quarantined row's money impact is taken from the payload's amount of 9_000.
        Assert.Equal(("GiftCard", "unknown_entity_type", 9_000L),
            (quarantined.EntityType, quarantined.ServerErrorCode, quarantined.MoneyImpactMinor));
        SyncStatusFacts facts = await a.Get<SyncStatusReader>().ReadAsync();
        // One pending Sale row, one dead-lettered GiftCard row, and that row's 9_000 as the
        // dead-lettered value.
        Assert.Equal((1, 1, 9_000L), (facts.PendingCount, facts.DeadLetteredCount, facts.DeadLetteredValueMinor));
    }

    [Fact]
    public async Task A_push_that_gets_no_answer_leaves_its_rows_to_be_sent_again()
    {
        SyncTill till = await StartEnrolledAsync();
        // This commit leaves two outbox rows, the cash session and the sale.
        await till.CommitSaleAsync("INV-000100", 1_000);
        // The flag is set before disposing, so DisposeAsync skips the server.
        _serverStopped = true;
        await _server.DisposeAsync();

        SyncCycleOutcome turn = await till.TurnAsync();

        Assert.Equal(SyncErrorCodes.Network, turn.Push?.Failure?.Code);
        // One failed push counts as one consecutive failure in the circuit breaker.
        Assert.Equal(1, till.Get<ISyncCircuitBreaker>().ConsecutiveFailures);
        SyncStatusFacts facts = await till.Get<SyncStatusReader>().ReadAsync();
        // Both rows leave Pending for Failed, none is lost, which keeps them for the next send.
        Assert.Equal((0, 2), (facts.PendingCount, facts.FailedCount));
        // With no HTTP response the recorded error carries status 0 and the network code.
        Assert.StartsWith("HTTP 0 NETWORK", (string?)await till.ScalarAsync("SELECT last_error FROM sync_state;"));
    }

    [Fact]
    public async Task An_expired_access_token_is_refreshed_and_the_push_goes_through()
    {
        SyncTill till = await StartEnrolledAsync();
        ICloudCredentialStore store = till.Get<ICloudCredentialStore>();
        CloudCredentials before = store.Current;
        // The record copy with expiry 0 makes the stored access token count as expired before the
        // push.
        await store.SaveAsync(before with { AccessTokenExpiresAtUnixMs = 0 });
        await till.CommitSaleAsync("INV-000200", 1_000);

        SyncCycleOutcome turn = await till.TurnAsync();

        Assert.Null(turn.Push?.Failure);
        // The turn fetched a new access token before pushing.
        Assert.NotEqual(before.AccessToken, store.Current.AccessToken);
        // The refresh token in use before is kept as PreviousRefreshToken, so refreshing rotated
        // it.
        Assert.Equal(before.RefreshToken, store.Current.PreviousRefreshToken);
    }

    [Fact]
    public async Task A_page_pulled_again_is_applied_once()
    {
        SyncTill a = await StartEnrolledAsync();
        SyncTill b = await StartAsync();
        await b.EnrolAsync();
        await b.TurnAsync();
        await a.CommitSaleAsync("INV-000300", 4_000);
        await a.TurnAsync();
        await b.TurnAsync();

        // Overwrites B's stored pull cursor through the write gate; the turn below must still
        // receive a page, as the assertion checks.
        await b.Get<IMainDbWriteGate>().ExecuteAsync(WriteIntent.On("sync_state"), async (connection, ct) =>
        {
            // Writes use WriteGate.CreateCommand on the gate's connection, the same way
            // CommitSaleAsync builds its inserts.
            await using SqliteCommand reset = WriteGate.CreateCommand(connection);
            reset.CommandText = "UPDATE sync_state SET last_pull_cursor = '';";
            return await reset.ExecuteNonQueryAsync(ct);
        });
        SyncCycleOutcome again = await b.TurnAsync();

        Assert.True(again.Pull.Received);
        // One sale and no conflicts after the second pull show the reapplied page did not
        // duplicate or clash with the first.
        Assert.Equal(1L, await b.ScalarAsync("SELECT COUNT(*) FROM sales;"));
        Assert.Equal(0L, await b.ScalarAsync("SELECT COUNT(*) FROM sync_conflicts;"));
    }

    /// <summary>
    /// The seeded default branch id, so the orphan sale line names a branch the receiving till
    /// knows.
    /// </summary>
    private static readonly Guid SaleContextReaderBranch = MainDatabaseSeeder.SeedIds.DefaultBranch;

    private async Task<SyncTill> StartAsync()
    {
        // Every till passes through here, which registers it for disposal.
        SyncTill till = await SyncTill.StartAsync(_server.BaseAddress);
        _tills.Add(till);
        return till;
    }

    /// <summary>A till with its owner, enrolled as the pharmacy's first device, its baseline uploaded.</summary>
    private async Task<SyncTill> StartEnrolledAsync()
    {
        SyncTill till = await StartAsync();
        await till.ProvisionAsync();
        await till.EnrolAsync();
        // A failed baseline stops the test here instead of surfacing as a confusing later failure.
        Assert.Equal(BaselineOutcome.Completed, (await till.Get<IBaselineRunner>().RunOnceAsync(CancellationToken.None)).Outcome);
        return till;
    }
}

/// <summary>
/// One till for the sync tests: a main database in a temp data root with <c>AddSyncClient</c> registered the way
/// the hosts do, without the two background loops (the tests take the turns themselves).
/// </summary>
internal sealed class SyncTill : IAsyncDisposable
{
    /// <summary>
    /// Must match the tenant InitializeAsync registers on the server, or enrolment is rejected.
    /// </summary>
    public const string Branch = "alshifa";
    public const string Password = "secret";

    private readonly MainDatabaseHost _host;
    /// <summary>
    /// The sync server address sent in every enrolment input.
    /// </summary>
    private readonly Uri _server;

    private SyncTill(MainDatabaseHost host, Uri server)
    {
        _host = host;
        _server = server;
    }

    /// <summary>
    /// Guid.Empty until ProvisionAsync runs; used as the user on sales, outbox contexts and bypass
    /// requests.
    /// </summary>
    public Guid Owner { get; private set; }

    public T Get<T>() where T : notnull => _host.Get<T>();

    public static async Task<SyncTill> StartAsync(Uri server)
    {
        // The callback edits the service collection before the host builds it.
        MainDatabaseHost host = await MainDatabaseHost.StartAsync(configure: services =>
        {
            // Each till gets its own device facts, so two tills in one test count as two
            // installations.
            services.AddSingleton<IDeviceFacts, TestDeviceFacts>();
            services.AddSyncClient(new SyncClientOptions());
            services.AddSingleton<IEnrolmentClient, EnrolmentClient>();
            // Removes the hosted services of the flush and watchdog loops; ToArray snapshots the
            // matches because removing from the collection while enumerating it would throw.
            foreach (ServiceDescriptor loop in services.Where(d => d.ServiceType == typeof(IHostedService)
                && (d.ImplementationType == typeof(OutboxFlushService) || d.ImplementationType == typeof(SyncWatchdogService))).ToArray())
            {
                services.Remove(loop);
            }
        });
        return new SyncTill(host, server);
    }

    /// <summary>
    /// The last provisioning detail, 1234, is the same value BypassAsync presents.
    /// </summary>
    public async Task ProvisionAsync() =>
        Owner = (await Get<FirstRunProvisioner>().ProvisionAsync(new FirstRunDetails("صيدلية الشفاء", "07700000000", "بغداد", "1234"))).AppUserId;

    /// <summary>
    /// The password defaults to the registered one; tests pass another value to get a rejection.
    /// </summary>
    public Task<EnrolmentResult> EnrolAsync(string password = Password) =>
        Get<IEnrolmentClient>().EnrolAsync(new EnrolmentInput(Branch, password, "till", _server), CancellationToken.None);

    /// <summary>
    /// Each turn runs StartupAsync before RunAsync, the way the loops would at boot.
    /// </summary>
    public async Task<SyncCycleOutcome> TurnAsync()
    {
        ISyncCycle cycle = Get<ISyncCycle>();
        await cycle.StartupAsync(CancellationToken.None);
        return await cycle.RunAsync(CancellationToken.None);
    }

    /// <summary>
    /// Owner id, the 1234 credential from provisioning and the confirmation word the bypass
    /// requires.
    /// </summary>
    public Task<EmergencyBypassResult> BypassAsync() =>
        Get<EmergencyBypass>().AuthoriseAsync(Owner, "1234", EmergencyBypass.ConfirmationWord);

    /// <summary>
    /// Reads the gate state straight from the local database; the null-forgiving operator assumes a
    /// row exists.
    /// </summary>
    public async Task<string> GateAsync() =>
        (await OutboxFlusher.ReadGateStateAsync(Get<IMainDbConnectionSource>(), CancellationToken.None))!;

    /// <summary>
    /// Returns the raw scalar, so SQLite integers arrive as long, which is why tests compare
    /// against long literals.
    /// </summary>
    public async Task<object?> ScalarAsync(string sql, Guid? id = null)
    {
        // A read connection suffices; queries here never pass through the write gate.
        await using SqliteConnection connection = Get<IMainDbConnectionSource>().OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        if (id is { } key)
        {
            // Ids are stored as big-endian byte blobs, so the parameter is converted the same way
            // to match.
            command.Parameters.AddWithValue("@id", GuidBigEndian.ToBytes(key));
        }

        return await command.ExecuteScalarAsync();
    }

    /// <summary>Writes one outbox event the way every write service does, in its own transaction.</summary>
    public Task AppendAsync(string entityType, string ledgerClass, string payloadJson) =>
        Get<IMainDbWriteGate>().ExecuteAsync(WriteIntent.On("outbox_messages", "sync_gate"), async (connection, ct) =>
        {
            // One fresh id fills all three id slots of the row, with an empty list where a sale
            // lists its session.
            Guid id = Guid.NewGuid();
            await OutboxWriter.AppendAsync(connection, await ContextAsync(connection, ct),
                new OutboxRow(id, entityType, id, OutboxOperation.Insert, ledgerClass, entityType, id, payloadJson, [], 10), ct);
            return id;
        });

    /// <summary>
    /// A cash sale as the sale commit writes it: the drawer session it is rung up in and the sale, each row with
    /// its outbox event, in one transaction.
    /// </summary>
    public Task<Guid> CommitSaleAsync(string invoiceNumber, long total) =>
        Get<IMainDbWriteGate>().ExecuteAsync(WriteIntent.On("cash_sessions", "sales", "outbox_messages", "sync_gate"), async (connection, ct) =>
        {
            // Read once, so both outbox rows share one transaction id and timestamp.
            OutboxContext context = await ContextAsync(connection, ct);
            // The same instant stamps the table rows and the payloads.
            long now = context.NowUtcMs;
            Guid sessionId = Guid.NewGuid();
            Guid saleId = Guid.NewGuid();
            // Both inserts run as one command text within the gate's transaction.
            await using (SqliteCommand insert = WriteGate.CreateCommand(connection))
            {
                insert.CommandText = """
                    INSERT INTO cash_sessions (id, branch_id, session_number, device_id, opened_by_user_id, opened_at_utc,
                                               business_date, status, created_at_utc, updated_at_utc)
                    VALUES (@session, @branch, @number, @device, @user, @now, '2026-12-14', 'Open', @now, @now);
                    INSERT INTO sales (id, branch_id, invoice_number, sale_datetime_utc, business_date, cash_session_id,
                                       app_user_id, device_id, subtotal_amount, total_amount, paid_amount, payment_method,
                                       status, created_at_utc, updated_at_utc)
                    VALUES (@sale, @branch, @invoice, @now, '2026-12-14', @session, @user, @device, @total, @total, @total,
                            'Cash', 'Completed', @now, @now);
                    """;
                insert.Parameters.AddWithValue("@session", GuidBigEndian.ToBytes(sessionId));
                insert.Parameters.AddWithValue("@sale", GuidBigEndian.ToBytes(saleId));
                insert.Parameters.AddWithValue("@branch", GuidBigEndian.ToBytes(context.BranchId));
                insert.Parameters.AddWithValue("@device", GuidBigEndian.ToBytes(context.DeviceId));
                insert.Parameters.AddWithValue("@user", GuidBigEndian.ToBytes(Owner));
                insert.Parameters.AddWithValue("@number", "S-" + invoiceNumber);
                insert.Parameters.AddWithValue("@invoice", invoiceNumber);
                insert.Parameters.AddWithValue("@total", total);
                insert.Parameters.AddWithValue("@now", now);
                await insert.ExecuteNonQueryAsync(ct);
            }

            // The session event is appended first; the sale's event below lists sessionId in its
            // list.
            await OutboxWriter.AppendAsync(connection, context, new OutboxRow(sessionId, "CashSession", sessionId, OutboxOperation.Insert,
                "money", "CashSession", sessionId, new CanonicalJsonBuilder()
                    .AddId("cash_session_id", sessionId).AddId("branch_id", context.BranchId).Add("session_number", "S-" + invoiceNumber)
                    .Add("opened_at_utc", now).Add("business_date", "2026-12-14").Add("status", "Open").Build(), [], 10), ct);
            await OutboxWriter.AppendAsync(connection, context, new OutboxRow(saleId, "Sale", saleId, OutboxOperation.Insert,
                "money", "Sale", saleId, new CanonicalJsonBuilder()
                    .AddId("sale_id", saleId).AddId("branch_id", context.BranchId).Add("invoice_number", invoiceNumber)
                    .Add("business_date", "2026-12-14").AddId("cash_session_id", sessionId).Add("subtotal_amount", total)
                    .Add("total_amount", total).Add("paid_amount", total).Add("payment_method", "Cash").Add("status", "Completed").Build(),
                [sessionId], 10), ct);
            return saleId;
        });

    /// <summary>
    /// Reads the device, branch, instance and wire id from the database and mints a new TxnId on
    /// each call.
    /// </summary>
    private async Task<OutboxContext> ContextAsync(SqliteConnection connection, CancellationToken ct)
    {
        (Guid device, Guid branch, _, Guid instance, string wire) = await SaleContextReader.ReadDeviceIdentityAsync(connection, ct);
        return new OutboxContext(device, wire, branch, instance, TxnId.New(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Owner);
    }

    /// <summary>
    /// The data root is deleted only after the host is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _host.DisposeAsync();
        MainDatabaseHost.Delete(_host.DataRoot);
    }

    /// <summary>The facts a till reports at enrolment; each test till is its own installation.</summary>
    internal sealed class TestDeviceFacts : IDeviceFacts
    {
        /// <summary>
        /// A random id per instance makes the fingerprint, data root and root id unique to each
        /// till.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N");

        public string AppVersion => "1.0.0-test";
        public string OsVersion => Environment.OSVersion.VersionString;
        public string MachineFingerprint => "machine-" + _id;
        public long MonotonicUptimeMs => Environment.TickCount64;
        public string BinaryInstallScope => "per-user";
        public string DataScope => "per-user";
        public string DataRoot => "/tmp/" + _id;

        public Task<string> DataRootIdAsync(CancellationToken cancellationToken = default) => Task.FromResult("root-" + _id);

        /// <summary>
        /// Reports no local rows at enrolment.
        /// </summary>
        public Task<IReadOnlyDictionary<string, long>> LocalRowCountsAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyDictionary<string, long>>(new Dictionary<string, long>());
    }
}
