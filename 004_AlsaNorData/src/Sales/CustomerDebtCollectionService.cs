/*
 * Records a customer's debt collection, or the single reversal of one, as one callback run through
 * the main-database write gate. Each public method validates its input, fixes a row id, a
 * transaction id and an instant, and then hands a callback to the gate. The callback reads tenant
 * settings and device identity, checks the cash session, and allocates a payment number and a
 * device sequence. It then inserts the customer_payments row, adds the signed amount to the cached
 * customer balance, writes a cash_movements row only for cash, and appends outbox envelopes. The
 * reversal path also writes a critical audit entry, and every timestamp and the business date come
 * from the one captured instant.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Pricing;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Sales;

/// <summary>
/// Applies a <see cref="DebtPaymentRequest"/> and reverses a collection once. Either operation appends a
/// <c>CashMovement</c> only where money physically moved — a cash collection or its reversal — verifies an open
/// <c>CashSession</c>, and lowers or raises the balance by addition so a concurrent event misses neither.
/// </summary>
public sealed class CustomerDebtCollectionService
{
    /// <summary>
    /// IsCash compares against this value ordinally, so only the exact spelling counts as cash.
    /// </summary>
    private const string CashMethod = "Cash";
    private const string CashMovementType = "CustomerPayment";
    /// <summary>
    /// Serves as the cash movement's reference_doc_type and as the entity type of the payment's
    /// outbox envelope.
    /// </summary>
    private const string ReferenceDocType = "CustomerPayment";
    /// <summary>
    /// This is SQLite's primary result code for a constraint violation. ReverseCoreAsync filters
    /// the reversal insert's exception on it.
    /// </summary>
    private const int SqliteConstraintErrorCode = 19;

    /// <summary>
    /// CollectAsync checks the method against this list with Array.IndexOf, which compares strings
    /// ordinally, so the casing must match exactly. A reversal copies the original's method and
    /// does not check it again.
    /// </summary>
    private static readonly string[] Methods = ["Cash", "Card", "Transfer", "Cheque", "Adjustment"];

    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly AlsaNor.Core.Time.IClock _clock;

    /// <summary>
    /// All three dependencies are required. The service keeps no per-call state, so concurrent
    /// calls share only the gate, the connection source and the clock.
    /// </summary>
    public CustomerDebtCollectionService(IMainDbWriteGate gate, IMainDbConnectionSource connections, AlsaNor.Core.Time.IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>Records a collection that lowers the customer's balance, and the cash movement when it was cash.</summary>
    public Task<DebtPaymentResult> CollectAsync(DebtPaymentRequest request, CancellationToken cancellationToken = default)
    {
        // Every check in this method runs before anything reaches the gate, so a rejected request
        // touches no database state.
        ArgumentNullException.ThrowIfNull(request);
        if (request.AmountMinor <= 0L)
        {
            // A collection is positive money coming in; the negative row belongs to ReverseAsync alone.
            throw new ArgumentOutOfRangeException(
                nameof(request), request.AmountMinor,
                "A collection is positive money coming in; the negative row belongs to ReverseAsync alone.");
        }

        // An unknown method is rejected here, and the message lists all five accepted values.
        if (Array.IndexOf(Methods, request.Method) < 0)
        {
            throw new ArgumentException(
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"customer_payments.method must be one of {string.Join(", ", Methods)}; '{request.Method}' was given."),
                nameof(request));
        }

        // The payment id, transaction id and instant are fixed outside the callback, so every row,
        // derived id and envelope written inside it shares them.
        Guid paymentId = Ids.NewId();
        Guid txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        // Collection and reversal declare the same table list. The callback does all its reads and
        // writes on the connection that the gate supplies.
        return _gate.ExecuteAsync(
            WriteIntent.On("customer_payments", "cash_movements", "number_sequences",
                           "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            (connection, ct) => CollectCoreAsync(connection, request, paymentId, txnId, nowUtcMs, ct),
            cancellationToken);
    }

    /// <summary>Appends the negative row, points <c>reverses_payment_id</c> at the original, and undoes the cash movement.</summary>
    public Task<DebtPaymentResult> ReverseAsync(Guid customerPaymentId, Guid appUserId, string reason, CancellationToken cancellationToken = default)
    {
        // Neither the payment id nor the user id is checked here. An unknown payment fails inside
        // the gate as an ArgumentException from ReadOriginalAsync.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        Guid reversalId = Ids.NewId();
        Guid txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("customer_payments", "cash_movements", "number_sequences",
                           "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            (connection, ct) => ReverseCoreAsync(
                connection, customerPaymentId, appUserId, reason, reversalId, txnId, nowUtcMs, ct),
            cancellationToken);
    }

    private static async Task<DebtPaymentResult> CollectCoreAsync(
        SqliteConnection connection, DebtPaymentRequest request, Guid paymentId, Guid txnId, long nowUtcMs, CancellationToken ct)
    {
        TenantSettings settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        // The hand-entered amount is checked against the tenant's currency decimals, which is why
        // the settings are read before any write.
        HandEnteredMoney.RequireWholeDisplayUnits(SaleMoneyInput.DebtPayment, request.AmountMinor, settings.CurrencyDecimals);

        (Guid deviceId, Guid branchId, string deviceCode, Guid dbInstanceId, string deviceWireId) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        // The calendar reads the captured instant instead of the live clock, so the business date
        // agrees with received_at_utc even when the gate call runs near the day cutoff.
        BusinessCalendar calendar = new(new FixedInstantClock(nowUtcMs), settings.TimeZoneId, settings.DayCutoffMinutes);
        string businessDate = calendar.BusinessDate();

        // A cash payment with no session throws. For any method, a named session must be open in
        // this device's branch, and a non-cash collection may carry a null session.
        Guid? cashSessionId = await ResolveSessionAsync(connection, request.CashSessionId, request.Method, branchId, ct)
            .ConfigureAwait(false);

        // Each payment advances two counters: a formatted payment number keyed by the device code
        // and a bare per-device sequence. Reversals draw from the same two counters, so a reversal
        // receives its own next number.
        string paymentNumber = await NumberSequenceAllocator.NextFormattedAsync(
            connection, NumberSequences.CustomerPayment, deviceCode, string.Empty, nowUtcMs, ct).ConfigureAwait(false);
        long deviceSequence = await NumberSequenceAllocator.NextValueAsync(
            connection, NumberSequences.DeviceSeqCustomerPayments, string.Empty, nowUtcMs, ct).ConfigureAwait(false);

        // A null reference or null notes are stored as empty strings rather than NULL. A
        // collection has no reverses_payment_id.
        await InsertPaymentAsync(
            connection, new PaymentRow(
                paymentId, branchId, paymentNumber, deviceSequence, request.CustomerId, request.SaleId,
                cashSessionId, nowUtcMs, businessDate, request.AmountMinor, request.Method, request.Reference ?? string.Empty,
                ReversesPaymentId: null, request.AppUserId, deviceId, request.Notes ?? string.Empty, request.ApprovedByUserId), ct)
            .ConfigureAwait(false);

        // A collection lowers what the customer owes; adding the negative keeps a concurrent event's change.
        await CustomerStore.AddToBalanceAsync(
            connection, request.CustomerId, checked(-request.AmountMinor), nowUtcMs, ct).ConfigureAwait(false);

        // A card, transfer, or cheque reduces a debt but adds nothing to a drawer, so no CashMovement row exists.
        Guid? cashMovementId = null;
        string drawerReason = string.Empty;
        if (IsCash(request.Method))
        {
            // The movement id is derived from the payment id, the instant and a tag. The
            // reversal's audit entry is derived the same way with a different tag.
            cashMovementId = SaleContextReader.DerivedId(paymentId, nowUtcMs, "cash");
            drawerReason = string.Create(CultureInfo.InvariantCulture, $"Debt collection {paymentNumber}");
            // The session cannot be null here, because ResolveSessionAsync throws for a cash
            // payment without a session.
            await InsertCashMovementAsync(
                connection, cashMovementId.Value, branchId, cashSessionId!.Value, paymentId, request.AmountMinor,
                request.AppUserId, deviceId, nowUtcMs, drawerReason, ct).ConfigureAwait(false);
        }

        // The balance is read after the add on the same connection, so it includes this
        // collection. For example, a customer who owes 12000 and pays 5000 is returned with a
        // balance of 7000.
        long balanceAfter = await CustomerStore.ReadCachedBalanceAsync(connection, request.CustomerId, ct).ConfigureAwait(false);

        OutboxContext outbox = new(deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs, request.AppUserId);
        // The payment envelope is appended first. The cash movement envelope that follows names
        // this payment id in its list argument.
        await AppendPaymentEnvelopeAsync(
            connection, outbox, paymentId, request.CustomerId, request.SaleId, branchId, cashSessionId,
            paymentNumber, businessDate, request.AmountMinor, request.Method, request.Reference ?? string.Empty,
            null, request.ApprovedByUserId, request.Notes ?? string.Empty, ct).ConfigureAwait(false);
        if (cashMovementId.HasValue)
        {
            await AppendCashMovementEnvelopeAsync(
                connection, outbox, cashMovementId.Value, branchId, cashSessionId!.Value, paymentId,
                request.CustomerId, request.AmountMinor, drawerReason, ct).ConfigureAwait(false);
        }

        // The result carries the positive collected amount, not the negative balance change.
        return new DebtPaymentResult(paymentId, paymentNumber, request.AmountMinor, balanceAfter);
    }

    private static async Task<DebtPaymentResult> ReverseCoreAsync(
        SqliteConnection connection, Guid customerPaymentId, Guid appUserId, string reason, Guid reversalId,
        Guid txnId, long nowUtcMs, CancellationToken ct)
    {
        // ReadOriginalAsync throws an ArgumentException when the id matches no row.
        Original original = await ReadOriginalAsync(connection, customerPaymentId, ct).ConfigureAwait(false);
        // Any row with an amount of zero or less is refused. A reversal row is negative, so
        // reversing a reversal fails here, before any number is allocated.
        if (original.AmountMinor <= 0L)
        {
            throw new PaymentAlreadyReversedException(
                customerPaymentId, "Only a positive collection can be reversed; this row is itself a reversal or a credit.");
        }

        TenantSettings settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        (Guid deviceId, Guid branchId, string deviceCode, Guid dbInstanceId, string deviceWireId) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        BusinessCalendar calendar = new(new FixedInstantClock(nowUtcMs), settings.TimeZoneId, settings.DayCutoffMinutes);
        string businessDate = calendar.BusinessDate();

        // The reversal books into the original's session, which must still be open. An original
        // without a session skips this check.
        await RequireSessionOpenAsync(connection, original.CashSessionId, branchId, ct).ConfigureAwait(false);

        // These counters advance before the duplicate-reversal check in the insert below.
        string paymentNumber = await NumberSequenceAllocator.NextFormattedAsync(
            connection, NumberSequences.CustomerPayment, deviceCode, string.Empty, nowUtcMs, ct).ConfigureAwait(false);
        long deviceSequence = await NumberSequenceAllocator.NextValueAsync(
            connection, NumberSequences.DeviceSeqCustomerPayments, string.Empty, nowUtcMs, ct).ConfigureAwait(false);

        // The original amount is positive here, so negating it cannot overflow. For example, 5000
        // becomes -5000, and that value is used for the row, the movement, the audit entry and the
        // envelope.
        long reversedAmount = checked(-original.AmountMinor);

        try
        {
            // The reference is cleared, the reason is stored as notes and no approver is set.
            // reverses_payment_id carries the original id.
            await InsertPaymentAsync(
                connection, new PaymentRow(
                    reversalId, branchId, paymentNumber, deviceSequence, original.CustomerId, original.SaleId,
                    original.CashSessionId, nowUtcMs, businessDate, reversedAmount, original.Method, string.Empty,
                    customerPaymentId, appUserId, deviceId, reason, ApprovedByUserId: null), ct)
                .ConfigureAwait(false);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SqliteConstraintErrorCode)
        {
            // ux_cp_reverses admits exactly one row per original id: a second answers with this exception.
            throw new PaymentAlreadyReversedException(
                customerPaymentId, "ux_cp_reverses admits one reversal per payment; this collection already has one.", ex);
        }

        // Adding the positive original restores the amount the negative row lowered.
        await CustomerStore.AddToBalanceAsync(
            connection, original.CustomerId, original.AmountMinor, nowUtcMs, ct).ConfigureAwait(false);

        Guid? cashMovementId = null;
        string drawerReason = string.Empty;
        // Whether the reversal counts as cash follows the original's method. A cash original
        // always has a session, because its collection required one.
        if (IsCash(original.Method))
        {
            // Recording the error as one signed movement keeps every session report a plain sum.
            cashMovementId = SaleContextReader.DerivedId(reversalId, nowUtcMs, "cash");
            // The drawer text names the original payment number together with the caller's reason.
            drawerReason = string.Create(CultureInfo.InvariantCulture, $"Reversal of {original.PaymentNumber}: {reason}");
            await InsertCashMovementAsync(
                connection, cashMovementId.Value, branchId, original.CashSessionId!.Value, reversalId, reversedAmount,
                appUserId, deviceId, nowUtcMs, drawerReason, ct).ConfigureAwait(false);
        }

        // The balance read here includes the restored amount. For example, a balance of 7000 after
        // the collection comes back as 12000.
        long balanceAfter = await CustomerStore.ReadCachedBalanceAsync(connection, original.CustomerId, ct).ConfigureAwait(false);

        // Only reversals write an audit entry. It points at the original payment id rather than
        // the reversal row, and it carries the negative amount and the reason.
        await AuditLogWriter.AppendAsync(
            connection, new AuditEntry(
                SaleContextReader.DerivedId(reversalId, nowUtcMs, "audit"), nowUtcMs, businessDate, appUserId, deviceId,
                "CustomerPaymentReversed", "Critical", "customer_payment", customerPaymentId, string.Empty, string.Empty,
                reversedAmount, reason), ct).ConfigureAwait(false);

        OutboxContext outbox = new(deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs, appUserId);
        // This envelope mirrors the inserted reversal row: it has the new id, a link to the
        // original, an empty reference and no approver.
        await AppendPaymentEnvelopeAsync(
            connection, outbox, reversalId, original.CustomerId, original.SaleId, branchId, original.CashSessionId,
            paymentNumber, businessDate, reversedAmount, original.Method, string.Empty,
            customerPaymentId, null, reason, ct).ConfigureAwait(false);
        if (cashMovementId.HasValue)
        {
            await AppendCashMovementEnvelopeAsync(
                connection, outbox, cashMovementId.Value, branchId, original.CashSessionId!.Value, reversalId,
                original.CustomerId, reversedAmount, drawerReason, ct).ConfigureAwait(false);
        }

        // The result carries the reversal's own number and the negative amount.
        return new DebtPaymentResult(reversalId, paymentNumber, reversedAmount, balanceAfter);
    }

    /// <summary>
    /// The comparison is ordinal, matching the exact spelling in the Methods list.
    /// </summary>
    private static bool IsCash(string method) => string.Equals(method, CashMethod, StringComparison.Ordinal);

    // Cash always needs a drawer, and the caller must name it.
    private static async Task<Guid?> ResolveSessionAsync(
        SqliteConnection connection, Guid requested, string method, Guid branchId, CancellationToken ct)
    {
        // An empty Guid from the request means that no session was named.
        Guid? cashSessionId = requested == Guid.Empty ? null : requested;
        if (cashSessionId is null && IsCash(method))
        {
            // The exception carries Guid.Empty because no session id exists to report.
            throw new CashSessionNotOpenException(Guid.Empty, "Missing");
        }

        // A card, transfer or cheque payment that names a session still has that session verified.
        await RequireSessionOpenAsync(connection, cashSessionId, branchId, ct).ConfigureAwait(false);
        return cashSessionId;
    }

    private static Task RequireSessionOpenAsync(
        SqliteConnection connection, Guid? cashSessionId, Guid branchId, CancellationToken ct)
    {
        // A null session needs no check. A non-null id must be an open session in the given
        // branch.
        return cashSessionId is { } id
            ? SaleContextReader.RequireOpenCashSessionAsync(connection, id, branchId, ct)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Reads only the fields a reversal copies or checks.
    /// </summary>
    private static async Task<Original> ReadOriginalAsync(SqliteConnection connection, Guid customerPaymentId, CancellationToken ct)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText =
            """
            SELECT customer_id, sale_id, cash_session_id, amount, method, payment_number
              FROM customer_payments
             WHERE id = @id;
            """;
        // Ids are stored as big-endian blobs, so the lookup parameter uses the same encoding.
        command.Parameters.Add(Blob("@id", customerPaymentId));

        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            throw new ArgumentException(
                string.Create(CultureInfo.InvariantCulture, $"Customer payment {customerPaymentId} does not exist; there is nothing to reverse."),
                nameof(customerPaymentId));
        }

        // The customer id is required, while the sale and session columns may be NULL and are
        // mapped to null.
        Guid customerId = GuidBigEndian.FromBytes((byte[])reader[0]);
        Guid? saleId = reader.IsDBNull(1) ? null : GuidBigEndian.FromBytes((byte[])reader[1]);
        Guid? cashSessionId = reader.IsDBNull(2) ? null : GuidBigEndian.FromBytes((byte[])reader[2]);
        // The column order follows the SELECT list: the amount is read as Int64, and the method
        // and payment number as text.
        return new Original(customerId, saleId, cashSessionId, reader.GetInt64(3), reader.GetString(4), reader.GetString(5));
    }

    private static async Task InsertPaymentAsync(SqliteConnection connection, PaymentRow row, CancellationToken ct)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText =
            """
            INSERT INTO customer_payments
                (id, branch_id, payment_number, device_sequence, customer_id, sale_id,
                 cash_session_id, received_at_utc, business_date, amount, method, reference,
                 reverses_payment_id, app_user_id, approved_by_user_id, device_id, notes,
                 created_at_utc)
            VALUES
                (@id, @branchId, @number, @deviceSeq, @customerId, @saleId,
                 @sessionId, @now, @businessDate, @amount, @method, @reference,
                 @reverses, @userId, @approver, @deviceId, @notes, @now);
            """;
        command.Parameters.Add(Blob("@id", row.PaymentId));
        command.Parameters.Add(Blob("@branchId", row.BranchId));
        command.Parameters.Add(new SqliteParameter("@number", row.PaymentNumber));
        command.Parameters.Add(new SqliteParameter("@deviceSeq", row.DeviceSequence));
        command.Parameters.Add(Blob("@customerId", row.CustomerId));
        // NullableBlob writes DBNull for an absent id, so a missing sale, session, reversal link
        // or approver becomes SQL NULL.
        command.Parameters.Add(NullableBlob("@saleId", row.SaleId));
        command.Parameters.Add(NullableBlob("@sessionId", row.CashSessionId));
        command.Parameters.Add(new SqliteParameter("@now", row.NowUtcMs));
        command.Parameters.Add(new SqliteParameter("@businessDate", row.BusinessDate));
        command.Parameters.Add(new SqliteParameter("@amount", row.AmountMinor));
        command.Parameters.Add(new SqliteParameter("@method", row.Method));
        command.Parameters.Add(new SqliteParameter("@reference", row.Reference));
        command.Parameters.Add(NullableBlob("@reverses", row.ReversesPaymentId));
        command.Parameters.Add(Blob("@userId", row.AppUserId));
        command.Parameters.Add(NullableBlob("@approver", row.ApprovedByUserId));
        command.Parameters.Add(Blob("@deviceId", row.DeviceId));
        command.Parameters.Add(new SqliteParameter("@notes", row.Notes));

        // Under a reversal, a constraint failure raised here is turned into
        // PaymentAlreadyReversedException by the caller.
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A collection and its reversal use the same movement type and reference type. Only the sign
    /// of amountMinor tells them apart.
    /// </summary>
    private static async Task InsertCashMovementAsync(
        SqliteConnection connection, Guid cashMovementId, Guid branchId, Guid cashSessionId, Guid customerPaymentId,
        long amountMinor, Guid appUserId, Guid deviceId, long nowUtcMs, string reason, CancellationToken ct)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText =
            """
            INSERT INTO cash_movements
                (id, branch_id, cash_session_id, movement_type, amount, occurred_at_utc,
                 reference_doc_type, reference_doc_id, reason, app_user_id, device_id, created_at_utc)
            VALUES
                (@id, @branchId, @sessionId, @movementType, @amount, @now,
                 @refType, @refId, @reason, @userId, @deviceId, @now);
            """;
        command.Parameters.Add(Blob("@id", cashMovementId));
        command.Parameters.Add(Blob("@branchId", branchId));
        command.Parameters.Add(Blob("@sessionId", cashSessionId));
        // The movement type and the reference doc type come from the class constants, so every row
        // written here has the same pair.
        command.Parameters.Add(new SqliteParameter("@movementType", CashMovementType));
        command.Parameters.Add(new SqliteParameter("@amount", amountMinor));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(new SqliteParameter("@refType", ReferenceDocType));
        command.Parameters.Add(Blob("@refId", customerPaymentId));
        command.Parameters.Add(new SqliteParameter("@reason", reason));
        command.Parameters.Add(Blob("@userId", appUserId));
        command.Parameters.Add(Blob("@deviceId", deviceId));

        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A null sale, session, reversal link or approver is passed to AddId as null rather than
    /// dropped by this method.
    /// </summary>
    private static Task AppendPaymentEnvelopeAsync(
        SqliteConnection connection, OutboxContext outbox, Guid paymentId, Guid customerId, Guid? saleId, Guid branchId,
        Guid? cashSessionId, string paymentNumber, string businessDate, long amountMinor, string method, string reference,
        Guid? reversesPaymentId, Guid? approvedByUserId, string notes, CancellationToken ct)
    {
        string payloadCbor = new CanonicalJsonBuilder()
            .AddId("customer_payment_id", paymentId)
            .AddId("branch_id", branchId)
            .AddId("customer_id", customerId)
            .AddId("sale_id", saleId)
            .AddId("cash_session_id", cashSessionId)
            .Add("payment_number", paymentNumber)
            .Add("business_date", businessDate)
            .Add("amount", amountMinor)
            .Add("method", method)
            .Add("reference", reference)
            .AddId("reverses_payment_id", reversesPaymentId)
            .AddId("approved_by_user_id", approvedByUserId)
            .Add("notes", notes)
            .Build();

        // The payment id serves as both the envelope row id and the entity id, and the list
        // argument is empty.
        OutboxRow row = new(
            paymentId, ReferenceDocType, paymentId, OutboxOperation.Insert, "money", "Customer", customerId,
            payloadCbor, [], 10);
        return OutboxWriter.AppendAsync(connection, outbox, row, ct);
    }

    private static Task AppendCashMovementEnvelopeAsync(
        SqliteConnection connection, OutboxContext outbox, Guid cashMovementId, Guid branchId, Guid cashSessionId,
        Guid customerPaymentId, Guid customerId, long amountMinor, string reason, CancellationToken ct)
    {
        string payloadCbor = new CanonicalJsonBuilder()
            .AddId("cash_movement_id", cashMovementId)
            .AddId("branch_id", branchId)
            .AddId("cash_session_id", cashSessionId)
            .Add("movement_type", CashMovementType)
            .Add("amount", amountMinor)
            .Add("ref_type", ReferenceDocType)
            .AddId("ref_id", customerPaymentId)
            .Add("note", reason)
            .Build();

        // The list argument names the payment that this movement records. Both envelopes carry the
        // "money" and "Customer" values and the customer id.
        OutboxRow row = new(
            cashMovementId, "CashMovement", cashMovementId, OutboxOperation.Insert, "money", "Customer", customerId,
            payloadCbor, [customerPaymentId], 10);
        return OutboxWriter.AppendAsync(connection, outbox, row, ct);
    }

    /// <summary>
    /// Every Guid parameter goes through GuidBigEndian, which matches how ReadOriginalAsync decodes
    /// the stored blobs.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };

    /// <summary>
    /// The parameter keeps the Blob type even when its value is DBNull.
    /// </summary>
    private static SqliteParameter NullableBlob(string name, Guid? id) =>
        id is { } value ? Blob(name, value) : new SqliteParameter(name, SqliteType.Blob) { Value = DBNull.Value };

    /// <summary>
    /// These are the original payment's fields that ReverseCoreAsync copies or checks.
    /// </summary>
    private sealed record Original(Guid CustomerId, Guid? SaleId, Guid? CashSessionId, long AmountMinor, string Method, string PaymentNumber);

    /// <summary>
    /// Both inserts use this one shape: a collection passes a null ReversesPaymentId, and a
    /// reversal passes a null ApprovedByUserId.
    /// </summary>
    private sealed record PaymentRow(
        Guid PaymentId, Guid BranchId, string PaymentNumber, long DeviceSequence, Guid CustomerId, Guid? SaleId, Guid? CashSessionId,
        long NowUtcMs, string BusinessDate, long AmountMinor, string Method, string Reference, Guid? ReversesPaymentId,
        Guid AppUserId, Guid DeviceId, string Notes, Guid? ApprovedByUserId);

    /// <summary>Pins one operation to one instant so its rows cannot land a millisecond apart.</summary>
    private sealed class FixedInstantClock : AlsaNor.Core.Time.IClock
    {
        /// <summary>
        /// The captured instant is returned unchanged on every call.
        /// </summary>
        private readonly long _ms;
        public FixedInstantClock(long ms) => _ms = ms;
        public long UnixMillisecondsUtc() => _ms;
    }
}
