using System.Globalization;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Sales;

/// <summary>
/// Records and reverses petty-cash expenses. One expense is one <c>PayOut</c>
/// (or, when it reverses its original, a <c>PayIn</c>) on the open cash
/// session, recorded in a single main-database write: the <c>cash_movements</c>
/// row, the <c>expenses</c> row, their outbox payload, the mirrored
/// <c>AuditLog</c> entry, and the chain links for both — atomically.
///
/// <para>
/// The money movement is a real <c>cash_movements</c> row, not a payload-only
/// fact: a supplier payment or a sale made with cash must subtract against the
/// same session balance the expense does (ADR-005).
/// </para>
///
/// <para>
/// The CHECK constraint pins a <c>PayOut</c> amount negative. The movement is
/// the session's single signed fact, so the negation lives here rather than in
/// a second column that could disagree with it.
/// </para>
/// </summary>
public sealed class ExpenseService
{
    /// <summary>The entity type recorded in the audit log.</summary>
    public const string EntityType = "expense";

    /// <summary>
    /// Every table this service may write is declared to the write gate up front; a write to a
    /// table missing from this list would fall outside the declared intent.
    /// </summary>
    private static readonly string[] WrittenTables =
    {
        "expenses", "cash_movements", "outbox_messages", "sync_gate", "audit_log", "audit_chain",
    };

    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    public ExpenseService(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <summary>
    /// Records an expense against the open session. Zero persisted rows on
    /// any failure: the write gate rolls the transaction back and surfaces the
    /// exception to the caller, with nothing committed.
    /// </summary>
    public Task<RecordedExpense> RecordAsync(ExpenseRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Zero and negative amounts are refused here because the sign is applied later from the
        // movement type; a negative input would flip a PayOut positive.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(request.AmountMinor, nameof(request.AmountMinor));

        // Ids, transaction id and timestamp are taken once, before the gate runs, so every row
        // written in the transaction shares them.
        var expenseId = Ids.NewId();
        var movementId = Ids.NewId();
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(WriteIntent.On(WrittenTables), async (connection, ct) =>
            await WriteCoreAsync(connection, request, expenseId, movementId, null, txnId, nowUtcMs, ct).ConfigureAwait(false),
            cancellationToken);
    }

    /// <summary>
    /// Reverses an earlier expense: one offsetting <c>PayIn</c>, written as its
    /// own <c>expenses</c> row carrying <c>reverses_expense_id</c> and a
    /// mandatory note. The original is never mutated — its
    /// <c>output_document_id</c> and every other column are immutable after
    /// write (ADR-003) — so the drawer's running total returns to what it was
    /// by recording a fact, and the reason is carried into sync with it.
    /// </summary>
    public Task<RecordedExpense> ReverseAsync(Guid expenseId, string noteAr, Guid appUserId, Guid? approvedByUserId, CancellationToken cancellationToken = default)
    {
        // The note is required for a reversal because it becomes the recorded reason on both the
        // movement and the expense row.
        ArgumentNullException.ThrowIfNull(noteAr);

        var reversalId = Ids.NewId();
        var movementId = Ids.NewId();
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(WriteIntent.On(WrittenTables), async (connection, ct) =>
            await ReverseCoreAsync(connection, expenseId, noteAr, appUserId, approvedByUserId, reversalId, movementId, txnId, nowUtcMs, ct).ConfigureAwait(false),
            cancellationToken);
    }

    private static async Task<RecordedExpense> ReverseCoreAsync(
        SqliteConnection connection,
        Guid originalId,
        string noteAr,
        Guid appUserId,
        Guid? approvedByUserId,
        Guid reversalId,
        Guid movementId,
        Guid txnId,
        long nowUtcMs,
        CancellationToken ct)
    {
        // An id with no expenses row fails before anything is written.
        if (await ReadExpenseAsync(connection, originalId, ct).ConfigureAwait(false) is not { } original)
        {
            throw new UnknownExpenseException(originalId);
        }

        // Reversing a reversal would record a PayOut silently re-cancelling the
        // spend the first reversal already undid — "voiding the void".
        // The service must refuse to cause that state.
        //
        // UX DEVIATION: a user corrects a wrong reversal by recording a fresh
        // expense with an accurate note.
        if (original.ReversesExpenseId is not null)
        {
            throw new ExpenseAlreadyReversedException(originalId);
        }

        // At most one reversal per original. The single-transaction write gate
        // serialises writers, so this check-then-insert cannot race.
        if (await HasReversalAsync(connection, originalId, ct).ConfigureAwait(false))
        {
            throw new ExpenseAlreadyReversedException(originalId);
        }

        // The reversal copies the original's session, category and amount but takes the new note
        // and users, so it offsets exactly the amount that was paid out.
        var request = new ExpenseRequest(original.CashSessionId, original.ExpenseCategoryId, original.AmountMinor, noteAr, appUserId, approvedByUserId);
        // The reversal is stamped against the original's session; if that session is no longer
        // open, the open-session check rejects the reversal.
        return await WriteCoreAsync(connection, request, reversalId, movementId, originalId, txnId, nowUtcMs, ct).ConfigureAwait(false);
    }

    private static async Task<RecordedExpense> WriteCoreAsync(
        SqliteConnection connection,
        ExpenseRequest request,
        Guid expenseId,
        Guid movementId,
        Guid? reversesExpenseId,
        Guid txnId,
        long nowUtcMs,
        CancellationToken ct)
    {
        var settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        // Branch and device come from the device identity in the database, not from the request,
        // so the branch check below compares against where this device is.
        var (deviceId, branchId, _, dbInstanceId, deviceWireId) = await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        // The business date is fixed from the same instant stamped on every row, so the movement,
        // expense, payload and audit entry cannot fall on different sides of the day cutoff.
        var businessDate = new BusinessCalendar(new FixedInstantExpenseClock(nowUtcMs), settings.TimeZoneId, settings.DayCutoffMinutes).BusinessDate();

        // Stamp the open session, so an expense recorded while the clerk has
        // switched branch cannot land its movement — and its drawer balance —
        // in the wrong branch's reconciliation.
        await SaleContextReader.RequireOpenCashSessionAsync(connection, request.CashSessionId, branchId, ct).ConfigureAwait(false);

        var isReversal = reversesExpenseId is not null;
        var movementType = isReversal ? "PayIn" : "PayOut";
        // Only the movement carries the sign: recording 2500 gives a PayOut of -2500 and its
        // reversal a PayIn of +2500, so the session balance nets to zero while both expenses rows
        // keep the positive 2500.
        var signedAmount = isReversal ? request.AmountMinor : -request.AmountMinor;

        await InsertMovementAsync(connection, movementId, branchId, request.CashSessionId, movementType, signedAmount, expenseId, request.NoteAr, request.AppUserId, deviceId, nowUtcMs, ct).ConfigureAwait(false);
        // The expense row points at the movement and the movement points back at the expense, so
        // both ids are allocated before either insert.
        await InsertExpenseAsync(connection, expenseId, branchId, request, movementId, reversesExpenseId, deviceId, nowUtcMs, businessDate, ct).ConfigureAwait(false);

        var payload = new CanonicalJsonBuilder()
            .AddId("expense_id", expenseId)
            .AddId("cash_movement_id", movementId)
            .AddId("branch_id", branchId)
            .AddId("cash_session_id", request.CashSessionId)
            .AddId("expense_category_id", request.ExpenseCategoryId)
            .Add("movement_type", movementType)
            .Add("amount", signedAmount)
            .Add("business_date", businessDate)
            .Add("note", request.NoteAr)
            .AddId("app_user_id", request.AppUserId)
            .AddId("approved_by_user_id", request.ApprovedByUserId)
            .AddId("reverses_expense_id", reversesExpenseId)
            .Add("ref_type", "Manual")
            .AddId("ref_id", expenseId)
            .Build();

        var outbox = new OutboxContext(deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs, request.AppUserId);

        // Inside the same transaction, after the rows above: a failed outbox or
        // audit surface rolls the whole expense back.
        await OutboxWriter.AppendAsync(
            connection,
            outbox,
            new OutboxRow(movementId, "CashMovement", movementId, OutboxOperation.Insert, "money", "CashSession", request.CashSessionId, payload, Array.Empty<Guid>(), 100),
            ct).ConfigureAwait(false);

        // The audit id is derived from the expense id and timestamp rather than drawn fresh, so it
        // stays the same for the same expense and instant.
        await AuditLogWriter.AppendAsync(
            connection,
            new AuditEntry(
                Id: SaleContextReader.DerivedId(expenseId, nowUtcMs, "expense-audit"),
                OccurredAtUnixMs: nowUtcMs,
                BusinessDate: businessDate,
                AppUserId: request.AppUserId,
                DeviceId: deviceId,
                Action: "EmergencyModeUsed",
                Severity: "Warning",
                EntityType: EntityType,
                EntityId: expenseId,
                BeforeJson: string.Empty,
                AfterJson: payload,
                AmountImpactMinor: signedAmount,
                Note: string.Create(CultureInfo.InvariantCulture, $"{(isReversal ? "Expense reversed" : "Expense recorded")}: {signedAmount} milli, category {request.ExpenseCategoryId}, approved_by={request.ApprovedByUserId:D}.")),
            ct).ConfigureAwait(false);

        // The returned amount is the unsigned request amount, not the signed movement amount.
        return new RecordedExpense(expenseId, movementId, request.AmountMinor);
    }

    private static async Task InsertMovementAsync(
        SqliteConnection connection,
        Guid movementId,
        Guid branchId,
        Guid cashSessionId,
        string movementType,
        long signedAmount,
        Guid expenseId,
        string reason,
        Guid appUserId,
        Guid deviceId,
        long nowUtcMs,
        CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
INSERT INTO cash_movements
    (id, branch_id, cash_session_id, movement_type, amount, occurred_at_utc,
     reference_doc_type, reference_doc_id, reason, app_user_id, device_id,
     created_at_utc)
VALUES
    (@id, @branch, @session, @type, @amount, @now,
     'Manual', @expense, @reason, @user, @device, @now);
""";
        command.Parameters.Add(Blob("@id", movementId));
        command.Parameters.Add(Blob("@branch", branchId));
        command.Parameters.Add(Blob("@session", cashSessionId));
        command.Parameters.Add(new SqliteParameter("@type", movementType));
        command.Parameters.Add(new SqliteParameter("@amount", signedAmount));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(Blob("@expense", expenseId));
        command.Parameters.Add(new SqliteParameter("@reason", reason));
        command.Parameters.Add(Blob("@user", appUserId));
        command.Parameters.Add(Blob("@device", deviceId));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static async Task InsertExpenseAsync(
        SqliteConnection connection,
        Guid expenseId,
        Guid branchId,
        ExpenseRequest request,
        Guid movementId,
        Guid? reversesExpenseId,
        Guid deviceId,
        long nowUtcMs,
        string businessDate,
        CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
INSERT INTO expenses
    (id, branch_id, cash_session_id, cash_movement_id, expense_category_id,
     amount, occurred_at_utc, business_date, note, app_user_id, device_id,
     approved_by_user_id, reverses_expense_id, created_at_utc)
VALUES
    (@id, @branch, @session, @movement, @category,
     @amount, @now, @businessDate, @note, @user, @device,
     @approver, @reverses, @now);
""";
        command.Parameters.Add(Blob("@id", expenseId));
        command.Parameters.Add(Blob("@branch", branchId));
        command.Parameters.Add(Blob("@session", request.CashSessionId));
        command.Parameters.Add(Blob("@movement", movementId));
        command.Parameters.Add(Blob("@category", request.ExpenseCategoryId));
        command.Parameters.Add(new SqliteParameter("@amount", request.AmountMinor));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(new SqliteParameter("@businessDate", businessDate));
        command.Parameters.Add(new SqliteParameter("@note", request.NoteAr));
        command.Parameters.Add(Blob("@user", request.AppUserId));
        command.Parameters.Add(Blob("@device", deviceId));
        command.Parameters.Add(NullableBlob("@approver", request.ApprovedByUserId));
        command.Parameters.Add(NullableBlob("@reverses", reversesExpenseId));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static async Task<ExistingExpense?> ReadExpenseAsync(SqliteConnection connection, Guid expenseId, CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
SELECT cash_session_id, expense_category_id, amount, reverses_expense_id
  FROM expenses
 WHERE id = @id;
""";
        command.Parameters.Add(Blob("@id", expenseId));

        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        // Ids are stored as big-endian blobs; reading must use the same byte order that Blob
        // writes with.
        var cashSessionId = GuidBigEndian.FromBytes((byte[])reader[0]);
        var categoryId = GuidBigEndian.FromBytes((byte[])reader[1]);
        var amount = reader.GetInt64(2);
        // A NULL reverses_expense_id marks an ordinary expense; a value marks the row as a
        // reversal.
        Guid? reverses = reader.IsDBNull(3) ? null : GuidBigEndian.FromBytes((byte[])reader[3]);

        return new ExistingExpense(cashSessionId, categoryId, amount, reverses);
    }

    private static async Task<bool> HasReversalAsync(SqliteConnection connection, Guid expenseId, CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        // Any row at all means the original already has a reversal; the value selected is never
        // read, only whether one exists.
        command.CommandText = "SELECT 1 FROM expenses WHERE reverses_expense_id = @id;";
        command.Parameters.Add(Blob("@id", expenseId));
        // ExecuteScalar returns null when no row matches, which is what marks the original as not
        // yet reversed.
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Every Guid column is bound through this helper so reads and writes agree on byte order.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid value) => new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(value) };

    /// <summary>
    /// A missing optional id is bound as SQL NULL, not as the bytes of an empty Guid.
    /// </summary>
    private static SqliteParameter NullableBlob(string name, Guid? value)
    {
        return value is { } guid
            ? Blob(name, guid)
            : new SqliteParameter(name, SqliteType.Blob) { Value = DBNull.Value };
    }

    /// <summary>
    /// Holds only the columns a reversal needs to copy or check.
    /// </summary>
    private readonly record struct ExistingExpense(Guid CashSessionId, Guid ExpenseCategoryId, long AmountMinor, Guid? ReversesExpenseId);
}

/// <summary>No expense exists with the given id.</summary>
public sealed class UnknownExpenseException : Exception
{
    public UnknownExpenseException(Guid expenseId)
        : base(string.Create(CultureInfo.InvariantCulture, $"Expense {expenseId} does not exist."))
    {
        ExpenseId = expenseId;
    }

    public UnknownExpenseException()
        : base("That expense does not exist.")
    {
        // No id is known for this constructor, so ExpenseId is left as Guid.Empty.
        ExpenseId = Guid.Empty;
    }

    public UnknownExpenseException(string message, Exception innerException) : base(message, innerException)
    {
        ExpenseId = Guid.Empty;
    }

    public Guid ExpenseId { get; }
}

/// <summary>
/// The original expense is already reversed, or is itself a reversal. Reversing
/// a reversal would silently re-cancel the spend it undid; reversing twice
/// records the drawer state twice.
/// </summary>
public sealed class ExpenseAlreadyReversedException : Exception
{
    public ExpenseAlreadyReversedException(Guid expenseId)
        : base(string.Create(CultureInfo.InvariantCulture, $"Expense {expenseId} is already reversed, or is itself a reversal."))
    {
        ExpenseId = expenseId;
    }

    public ExpenseAlreadyReversedException()
        : base("That expense is already reversed.")
    {
        // No id is known for this constructor, so ExpenseId is left as Guid.Empty.
        ExpenseId = Guid.Empty;
    }

    public ExpenseAlreadyReversedException(string message, Exception innerException) : base(message, innerException)
    {
        ExpenseId = Guid.Empty;
    }

    public Guid ExpenseId { get; }
}
