using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Sales;

/// <summary>
/// The cash sessions (shifts) of this device: open one with its float, read it, close it on the
/// counted cash, hand the drawer over to another cashier, and clear a submitted count.
/// <para>
/// A close works out the expected cash (float plus every cash movement of the session) and the
/// nine totals the shift report prints, freezes them onto the row and closes it. A count that
/// differs from the expected cash needs a written reason: without one the count is kept on the
/// open row (so it cannot be changed afterwards without an owner clearing it) and the close is
/// refused with <see cref="CashVarianceReasonRequiredException"/>.
/// </para>
/// </summary>
public sealed class CashSessionStore
{
    private static readonly WriteIntent SessionWrite = WriteIntent.On(
        "cash_sessions", "number_sequences", "outbox_messages", "sync_gate");

    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public CashSessionStore(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>The user's open session on this device, or null when they have none.</summary>
    public async Task<Guid?> FindOpenAsync(Guid appUserId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        return await FindOpenAsync(connection, appUserId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Opens a session for the user on this device with the given float (minor units).</summary>
    /// <exception cref="CashSessionAlreadyOpenException">The user already has an open session here.</exception>
    public Task<OpenedCashSession> OpenAsync(Guid appUserId, long openingFloatMinor, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(openingFloatMinor);
        Guid sessionId = Ids.NewId();
        Guid txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            SessionWrite,
            (connection, ct) => OpenCoreAsync(connection, sessionId, appUserId, openingFloatMinor, txnId, nowUtcMs, ct),
            cancellationToken);
    }

    /// <summary>The open session's status, live expected cash and opener.</summary>
    /// <exception cref="CashSessionNotOpenException">The session is missing or no longer open.</exception>
    public async Task<CashSessionSnapshot> PeekAsync(Guid cashSessionId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        SessionRow row = await ReadOpenRowAsync(connection, cashSessionId, cancellationToken).ConfigureAwait(false);
        long expected = await ShiftTotalsReader.ExpectedCashAsync(connection, cashSessionId, row.Status, null, cancellationToken)
            .ConfigureAwait(false);
        return new CashSessionSnapshot(cashSessionId, row.Status, expected, row.OpenedByUserId);
    }

    /// <summary>Closes the session on the counted cash.</summary>
    /// <exception cref="CashSessionNotOpenException">The session is missing or already closed.</exception>
    /// <exception cref="UnauthorizedAccessException">Another user's session, with no approver.</exception>
    /// <exception cref="CashVarianceReasonRequiredException">The count differs and no reason was given; the count is kept.</exception>
    /// <exception cref="CashCountAlreadySubmittedException">A different count is already on file.</exception>
    public async Task<ClosedCashSession> CloseAsync(
        Guid cashSessionId, Guid appUserId, long countedCashMinor, string varianceReason, Guid? approvedByAppUserId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(countedCashMinor);
        Guid txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        CloseOutcome outcome = await _gate.ExecuteAsync(
            SessionWrite,
            (connection, ct) => CloseCoreAsync(
                connection, cashSessionId, appUserId, countedCashMinor, varianceReason, approvedByAppUserId, txnId, nowUtcMs, ct),
            cancellationToken).ConfigureAwait(false);
        return outcome.Closed ?? throw new CashVarianceReasonRequiredException(cashSessionId, outcome.VarianceMinor);
    }

    /// <summary>
    /// Closes the outgoing cashier's session on the count and, in the same transaction, opens a
    /// session for the receiving cashier on this device with the count as its float.
    /// </summary>
    public async Task<CashDrawerHandover> HandoverAsync(
        Guid fromCashSessionId, Guid fromAppUserId, Guid toAppUserId, long countedCashMinor, string varianceReason,
        Guid? approvedByAppUserId = null, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(countedCashMinor);
        Guid receivedId = Ids.NewId();
        Guid txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        CloseOutcome outcome = await _gate.ExecuteAsync(
            SessionWrite,
            async (connection, ct) =>
            {
                // The receiving cashier may not already hold a drawer here; checked before anything changes.
                if (await FindOpenAsync(connection, toAppUserId, ct).ConfigureAwait(false) is { } existing)
                {
                    throw new CashSessionAlreadyOpenException(existing);
                }

                CloseOutcome closed = await CloseCoreAsync(
                    connection, fromCashSessionId, fromAppUserId, countedCashMinor, varianceReason, approvedByAppUserId,
                    txnId, nowUtcMs, ct).ConfigureAwait(false);
                if (closed.Closed is null)
                {
                    return closed;
                }

                OpenedCashSession received = await OpenCoreAsync(
                    connection, receivedId, toAppUserId, countedCashMinor, txnId, nowUtcMs, ct).ConfigureAwait(false);
                return closed with { Received = received };
            },
            cancellationToken).ConfigureAwait(false);
        return outcome.Closed is { } handedOver
            ? new CashDrawerHandover(handedOver, outcome.Received!)
            : throw new CashVarianceReasonRequiredException(fromCashSessionId, outcome.VarianceMinor);
    }

    /// <summary>Discards a submitted count on an open session so the drawer can be counted again; needs an approver.</summary>
    public Task ClearSubmittedCountAsync(
        Guid cashSessionId, Guid actingAppUserId, Guid? approvedByAppUserId = null, CancellationToken cancellationToken = default)
    {
        Guid approver = approvedByAppUserId
            ?? throw new UnauthorizedAccessException("Clearing a submitted drawer count needs an approving owner.");
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            SessionWrite,
            async (connection, ct) =>
            {
                SessionRow row = await ReadOpenRowAsync(connection, cashSessionId, ct).ConfigureAwait(false);
                await using (SqliteCommand command = WriteGate.CreateCommand(connection))
                {
                    command.CommandText = """
                        UPDATE cash_sessions
                           SET counted_cash_amount = NULL, row_version = row_version + 1, updated_at_utc = @now
                         WHERE id = @id;
                        """;
                    command.Parameters.Add(Blob("@id", cashSessionId));
                    command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                await AppendEventAsync(
                    connection, cashSessionId, OutboxOperation.Update, "count-cleared", actingAppUserId, nowUtcMs,
                    new CanonicalJsonBuilder()
                        .AddId("cash_session_id", cashSessionId)
                        .Add("counted_cash_amount", (long?)null)
                        .Add("cleared_count_amount", row.SubmittedCountMinor)
                        .AddId("approved_by_user_id", approver),
                    ct).ConfigureAwait(false);
                return true;
            },
            cancellationToken);
    }

    /// <summary>Records that the session's Z report was printed, as an event on the session's outbox stream.</summary>
    public Task MarkZReportPrintedAsync(Guid cashSessionId, CancellationToken cancellationToken = default)
    {
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            WriteIntent.On("outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                await AppendEventAsync(
                    connection, cashSessionId, OutboxOperation.Event, "z-report", Guid.Empty, nowUtcMs,
                    new CanonicalJsonBuilder()
                        .AddId("cash_session_id", cashSessionId)
                        .Add("event", "ZReportPrinted")
                        .Add("printed_at_utc", nowUtcMs),
                    ct).ConfigureAwait(false);
                return true;
            },
            cancellationToken);
    }

    private static async Task<Guid?> FindOpenAsync(SqliteConnection connection, Guid appUserId, CancellationToken ct)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            SELECT cs.id FROM cash_sessions cs
              JOIN devices d ON d.id = cs.device_id AND d.is_this_device = 1
             WHERE cs.opened_by_user_id = @user AND cs.status = 'Open'
             ORDER BY cs.opened_at_utc DESC LIMIT 1;
            """;
        command.Parameters.Add(Blob("@user", appUserId));
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is byte[] bytes ? GuidBigEndian.FromBytes(bytes) : null;
    }

    private static async Task<OpenedCashSession> OpenCoreAsync(
        SqliteConnection connection, Guid sessionId, Guid appUserId, long openingFloatMinor, Guid txnId, long nowUtcMs,
        CancellationToken ct)
    {
        if (await FindOpenAsync(connection, appUserId, ct).ConfigureAwait(false) is { } existing)
        {
            throw new CashSessionAlreadyOpenException(existing);
        }

        TenantSettings settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        (Guid deviceId, Guid branchId, string deviceCode, Guid dbInstanceId, string deviceWireId) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        string businessDate = BusinessDateAt(settings, nowUtcMs);
        string sessionNumber = await NumberSequenceAllocator.NextFormattedAsync(
            connection, NumberSequences.CashSession, deviceCode, string.Empty, nowUtcMs, ct).ConfigureAwait(false);

        await using (SqliteCommand command = WriteGate.CreateCommand(connection))
        {
            command.CommandText = """
                INSERT INTO cash_sessions
                    (id, branch_id, session_number, device_id, opened_by_user_id, opened_at_utc, business_date,
                     opening_float_amount, status, created_at_utc, updated_at_utc)
                VALUES (@id, @branch, @number, @device, @user, @now, @date, @float, 'Open', @now, @now);
                """;
            command.Parameters.Add(Blob("@id", sessionId));
            command.Parameters.Add(Blob("@branch", branchId));
            command.Parameters.Add(new SqliteParameter("@number", sessionNumber));
            command.Parameters.Add(Blob("@device", deviceId));
            command.Parameters.Add(Blob("@user", appUserId));
            command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            command.Parameters.Add(new SqliteParameter("@date", businessDate));
            command.Parameters.Add(new SqliteParameter("@float", openingFloatMinor));
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        OutboxContext outbox = new(deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs, appUserId);
        await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
            sessionId, "CashSession", sessionId, OutboxOperation.Insert, "money", "CashSession", sessionId,
            new CanonicalJsonBuilder()
                .AddId("cash_session_id", sessionId)
                .AddId("branch_id", branchId)
                .AddId("device_id", deviceId)
                .AddId("opened_by_user_id", appUserId)
                .Add("session_number", sessionNumber)
                .Add("business_date", businessDate)
                .Add("opened_at_utc", nowUtcMs)
                .Add("opening_float_amount", openingFloatMinor)
                .Add("status", "Open")
                .Build(),
            [], 10), ct).ConfigureAwait(false);
        return new OpenedCashSession(sessionId, sessionNumber, businessDate);
    }

    private static async Task<CloseOutcome> CloseCoreAsync(
        SqliteConnection connection, Guid cashSessionId, Guid appUserId, long counted, string varianceReason,
        Guid? approvedByAppUserId, Guid txnId, long nowUtcMs, CancellationToken ct)
    {
        SessionRow row = await ReadOpenRowAsync(connection, cashSessionId, ct).ConfigureAwait(false);
        if (row.OpenedByUserId != appUserId && approvedByAppUserId is null)
        {
            throw new UnauthorizedAccessException("Closing another user's cash session needs an approving owner.");
        }

        if (row.SubmittedCountMinor is { } submitted && submitted != counted)
        {
            throw new CashCountAlreadySubmittedException(cashSessionId, submitted);
        }

        long expected = await ShiftTotalsReader.ExpectedCashAsync(connection, cashSessionId, row.Status, null, ct).ConfigureAwait(false);
        long variance = checked(counted - expected);
        string reason = varianceReason?.Trim() ?? string.Empty;
        if (variance != 0 && reason.Length == 0)
        {
            // The count is kept on the open row; the refusal is raised once this transaction commits.
            await using SqliteCommand keep = WriteGate.CreateCommand(connection);
            keep.CommandText = "UPDATE cash_sessions SET counted_cash_amount = @counted, updated_at_utc = @now WHERE id = @id;";
            keep.Parameters.Add(Blob("@id", cashSessionId));
            keep.Parameters.Add(new SqliteParameter("@counted", counted));
            keep.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            await keep.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return new CloseOutcome(null, variance, null);
        }

        ShiftTotals totals = await ShiftTotalsReader.ReadLedgerTotalsAsync(connection, cashSessionId, ct).ConfigureAwait(false);
        await using (SqliteCommand command = WriteGate.CreateCommand(connection))
        {
            command.CommandText = """
                UPDATE cash_sessions
                   SET status = 'Closed', closed_by_user_id = @user, closed_at_utc = @now,
                       expected_cash_amount = @expected, counted_cash_amount = @counted, variance_amount = @variance,
                       variance_reason = @reason,
                       total_sales_amount = @sales, total_cash_sales_amount = @cash, total_card_sales_amount = @card,
                       total_credit_sales_amount = @credit, total_refunds_amount = @refunds, total_payins_amount = @payins,
                       total_payouts_amount = @payouts, total_customer_payments_amount = @collections, sales_count = @count,
                       row_version = row_version + 1, updated_at_utc = @now
                 WHERE id = @id AND status = 'Open';
                """;
            command.Parameters.Add(Blob("@id", cashSessionId));
            command.Parameters.Add(Blob("@user", appUserId));
            command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            command.Parameters.Add(new SqliteParameter("@expected", expected));
            command.Parameters.Add(new SqliteParameter("@counted", counted));
            command.Parameters.Add(new SqliteParameter("@variance", variance));
            command.Parameters.Add(new SqliteParameter("@reason", reason));
            command.Parameters.Add(new SqliteParameter("@sales", totals.TotalSalesMinor));
            command.Parameters.Add(new SqliteParameter("@cash", totals.CashSalesMinor));
            command.Parameters.Add(new SqliteParameter("@card", totals.CardSalesMinor));
            command.Parameters.Add(new SqliteParameter("@credit", totals.CreditSalesMinor));
            command.Parameters.Add(new SqliteParameter("@refunds", totals.RefundsMinor));
            command.Parameters.Add(new SqliteParameter("@payins", totals.PayInsMinor));
            command.Parameters.Add(new SqliteParameter("@payouts", totals.PayOutsMinor));
            command.Parameters.Add(new SqliteParameter("@collections", totals.CustomerPaymentsMinor));
            command.Parameters.Add(new SqliteParameter("@count", totals.SalesCount));
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        (Guid deviceId, Guid branchId, _, Guid dbInstanceId, string deviceWireId) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        OutboxContext outbox = new(deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs, appUserId);
        await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
            SaleContextReader.DerivedId(cashSessionId, nowUtcMs, "close"), "CashSession", cashSessionId, OutboxOperation.Update, "money", "CashSession", cashSessionId,
            new CanonicalJsonBuilder()
                .AddId("cash_session_id", cashSessionId)
                .AddId("closed_by_user_id", appUserId)
                .AddId("approved_by_user_id", approvedByAppUserId)
                .Add("status", "Closed")
                .Add("closed_at_utc", nowUtcMs)
                .Add("expected_cash_amount", expected)
                .Add("counted_cash_amount", counted)
                .Add("variance_amount", variance)
                .Add("variance_reason", reason)
                .Add("total_sales_amount", totals.TotalSalesMinor)
                .Add("total_cash_sales_amount", totals.CashSalesMinor)
                .Add("total_card_sales_amount", totals.CardSalesMinor)
                .Add("total_credit_sales_amount", totals.CreditSalesMinor)
                .Add("total_refunds_amount", totals.RefundsMinor)
                .Add("total_payins_amount", totals.PayInsMinor)
                .Add("total_payouts_amount", totals.PayOutsMinor)
                .Add("total_customer_payments_amount", totals.CustomerPaymentsMinor)
                .Add("sales_count", totals.SalesCount)
                .Build(),
            [], 10), ct).ConfigureAwait(false);

        return new CloseOutcome(new ClosedCashSession(cashSessionId, expected, counted, variance), variance, null);
    }

    private static async Task<SessionRow> ReadOpenRowAsync(SqliteConnection connection, Guid cashSessionId, CancellationToken ct)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = "SELECT status, opened_by_user_id, counted_cash_amount FROM cash_sessions WHERE id = @id;";
        command.Parameters.Add(Blob("@id", cashSessionId));
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            throw new CashSessionNotOpenException(cashSessionId, "missing");
        }

        string status = reader.GetString(0);
        if (!string.Equals(status, nameof(CashSessionStatus.Open), StringComparison.Ordinal))
        {
            throw new CashSessionNotOpenException(cashSessionId, status);
        }

        return new SessionRow(status, GuidBigEndian.FromBytes((byte[])reader[1]), reader.IsDBNull(2) ? null : reader.GetInt64(2));
    }

    private static async Task AppendEventAsync(
        SqliteConnection connection, Guid cashSessionId, OutboxOperation operation, string salt, Guid actorUserId, long nowUtcMs,
        CanonicalJsonBuilder payload, CancellationToken ct)
    {
        (Guid deviceId, Guid branchId, _, Guid dbInstanceId, string deviceWireId) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        OutboxContext outbox = new(deviceId, deviceWireId, branchId, dbInstanceId, TxnId.New(), nowUtcMs, actorUserId);
        await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
            SaleContextReader.DerivedId(cashSessionId, nowUtcMs, salt), "CashSession", cashSessionId, operation, "money",
            "CashSession", cashSessionId, payload.Build(), [], 10), ct).ConfigureAwait(false);
    }

    private static string BusinessDateAt(TenantSettings settings, long nowUtcMs) =>
        new BusinessCalendar(new FixedInstantClock(nowUtcMs), settings.TimeZoneId, settings.DayCutoffMinutes).BusinessDate();

    private static SqliteParameter Blob(string name, Guid id) => new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };

    private sealed record SessionRow(string Status, Guid OpenedByUserId, long? SubmittedCountMinor);

    /// <summary>A close that happened (with the session opened for the receiver on a hand-over), or the variance that stopped it.</summary>
    private sealed record CloseOutcome(ClosedCashSession? Closed, long VarianceMinor, OpenedCashSession? Received);

    /// <summary>Pins one operation to one instant.</summary>
    private sealed class FixedInstantClock : IClock
    {
        private readonly long _ms;

        public FixedInstantClock(long ms) => _ms = ms;

        public long UnixMillisecondsUtc() => _ms;
    }
}
