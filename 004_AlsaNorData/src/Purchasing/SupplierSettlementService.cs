/*
 * Records supplier payments and discounts as a single write through the main database write gate.
 * Each public method validates its request and folds it into one Settlement shape. RecordAsync
 * then fixes the ids and the instant and hands RecordCoreAsync to the gate. Inside the gate the
 * steps run in a fixed order: check authority, read tenant and device context, check the supplier,
 * the invoice balance and the cash session, allocate a number, then write the cash movement, the
 * settlement row and the invoice update, followed by the outbox and audit rows.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Purchasing;

/// <summary>
/// Settles what the pharmacy owes a supplier: a payment (cash from the drawer, or by transfer,
/// cheque or card) or a discount the supplier grants. Each is one <c>supplier_settlements</c> row
/// against the supplier's account and, optionally, one posted purchase invoice.
/// </summary>
/// <remarks>
/// A cash payment leaves the drawer as a negative <c>PayOut</c> cash movement of an open session
/// of this branch, exactly like an expense, so the session still balances at closing. A discount
/// moves only what is owed; nothing leaves the drawer. Settling against an invoice moves its paid
/// amount and payment status, and never past what it still owes.
/// </remarks>
public sealed class SupplierSettlementService
{
    /// <summary>
    /// Used as the audit entry's entity type. The outbox row uses the separate name
    /// "SupplierSettlement".
    /// </summary>
    private const string EntityType = "supplier_settlement";

    /// <summary>
    /// Every write runs through this gate, declared against the tables RecordAsync lists.
    /// </summary>
    private readonly IMainDbWriteGate _gate;
    /// <summary>
    /// Read once per write, in RecordAsync. Everything inside the gate uses that single instant.
    /// </summary>
    private readonly IClock _clock;

    public SupplierSettlementService(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <summary>Records a payment to the supplier.</summary>
    /// <exception cref="InvalidSupplierSettlementException">The amount is not positive, the method is
    /// empty, a cash payment names no session, or the invoice is not this supplier's or is owed less.</exception>
    /// <exception cref="CashSessionNotOpenException">A cash payment names a session that is not open here.</exception>
    /// <exception cref="UnauthorizedAccessException">The approver (or the actor) may not settle supplier accounts.</exception>
    public Task<RecordedSupplierSettlement> RecordPaymentAsync(
        SupplierPaymentRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // All request checks run before the gate is entered, so a rejected request never reaches
        // the database.
        RequirePositive(request.AmountMinor);
        if (string.IsNullOrWhiteSpace(request.PaymentMethod))
        {
            throw new InvalidSupplierSettlementException("اختر طريقة الدفع.", nameof(request));
        }

        // The comparison is ordinal, so only the exact value "Cash" counts as cash. For example,
        // "cash" in lower case needs no session and records no drawer movement.
        bool isCash = string.Equals(request.PaymentMethod, "Cash", StringComparison.Ordinal);
        if (isCash && request.CashSessionId is null)
        {
            throw new InvalidSupplierSettlementException(
                "الدفع نقدًا يخرج من الدرج، فافتح ورديّة أوّلًا.", nameof(request));
        }

        // A non-cash payment drops any session id it was given. Because RecordAsync creates a
        // movement id only when a session id is present, no cash movement is written for it. The
        // method is trimmed and the reason is left empty.
        var settlement = new Settlement(
            "Payment", request.SupplierId, request.AmountMinor, request.PaymentMethod.Trim(), string.Empty,
            request.NoteAr ?? string.Empty, request.PurchaseInvoiceId, isCash ? request.CashSessionId : null,
            request.AppUserId, request.ApprovedByUserId, PosPermission.SupplierSettlementOwnerApprove);
        return RecordAsync(settlement, cancellationToken);
    }

    /// <summary>Records a discount the supplier grants against what the pharmacy owes.</summary>
    /// <exception cref="InvalidSupplierSettlementException">The amount is not positive, the reason is
    /// empty, or the invoice is not this supplier's or is owed less.</exception>
    /// <exception cref="UnauthorizedAccessException">The approver (or the actor) may not write off supplier debt.</exception>
    public Task<RecordedSupplierSettlement> RecordDiscountAsync(
        SupplierSettlementDiscountRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequirePositive(request.AmountMinor);
        if (string.IsNullOrWhiteSpace(request.ReasonAr))
        {
            throw new InvalidSupplierSettlementException("اكتب سبب الخصم.", nameof(request));
        }

        // A discount never names a session and stores an empty payment method. Its reason is
        // required and trimmed, and it is checked against a different permission from payments.
        var settlement = new Settlement(
            "Discount", request.SupplierId, request.AmountMinor, string.Empty, request.ReasonAr.Trim(),
            request.NoteAr ?? string.Empty, request.PurchaseInvoiceId, null,
            request.AppUserId, request.ApprovedByUserId, PosPermission.WriteOffSupplierDebt);
        return RecordAsync(settlement, cancellationToken);
    }

    private static void RequirePositive(long amountMinor)
    {
        // Zero and negative amounts are rejected. The only upper bound is the invoice's remaining
        // balance, and that is checked later, inside the gate.
        if (amountMinor <= 0)
        {
            throw new InvalidSupplierSettlementException("المبلغ يجب أن يكون أكبر من صفر.", nameof(amountMinor));
        }
    }

    private Task<RecordedSupplierSettlement> RecordAsync(Settlement settlement, CancellationToken cancellationToken)
    {
        // Ids and the instant are fixed before the gate, so every row of this write shares them.
        var settlementId = Ids.NewId();
        // The movement id exists only when a cash session is named. RecordCoreAsync writes a
        // cash_movements row only when both ids are present.
        Guid? movementId = settlement.CashSessionId is null ? null : Ids.NewId();
        // The transaction id is passed to the outbox context, so it is shared by the outbox rows
        // this write appends.
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        // The intent lists every table the core step reads or writes, from the settlement and cash
        // rows through the invoice, number sequences, outbox, sync and audit tables.
        return _gate.ExecuteAsync(
            WriteIntent.On(
                "supplier_settlements", "cash_movements", "purchase_invoices", "number_sequences",
                "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            (connection, ct) => RecordCoreAsync(connection, settlement, settlementId, movementId, txnId, nowUtcMs, ct),
            cancellationToken);
    }

    private static async Task<RecordedSupplierSettlement> RecordCoreAsync(
        SqliteConnection connection,
        Settlement s,
        Guid settlementId,
        Guid? movementId,
        Guid txnId,
        long nowUtcMs,
        CancellationToken ct)
    {
        // The one who approved it answers for it; without an approver the actor must hold the right.
        await ActorAuthority.RequireAsync(connection, s.ApprovedByUserId ?? s.AppUserId, s.Permission, ct).ConfigureAwait(false);
        // The tenant settings supply the time zone and the day cutoff. The device identity
        // supplies the branch and the device code that the session check and the number allocation
        // depend on.
        var settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        var (deviceId, branchId, deviceCode, dbInstanceId, deviceWireId) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        // A clock frozen at nowUtcMs makes the business date describe the same instant stored on
        // the rows, even if the gate waits before running this step.
        var calendar = new BusinessCalendar(new FixedInstantClock(nowUtcMs), settings.TimeZoneId, settings.DayCutoffMinutes);
        var businessDate = calendar.BusinessDate();

        // A deleted supplier counts as missing, so nothing can be settled against it.
        if (!await SupplierExistsAsync(connection, s.SupplierId, ct).ConfigureAwait(false))
        {
            throw new InvalidSupplierSettlementException("المورّد غير موجود.", nameof(s.SupplierId));
        }

        if (s.PurchaseInvoiceId is { } invoiceId)
        {
            // The lookup returns null when the invoice is missing, belongs to another supplier, or
            // is not posted. The amount owed subtracts every earlier settlement, payments and
            // discounts alike. For example, with a total of 100000, a payment of 30000 and a
            // discount of 10000, 60000 is owed: 60000 is accepted and 60001 is rejected.
            long owed = await ReadInvoiceOwedAsync(connection, invoiceId, s.SupplierId, ct).ConfigureAwait(false)
                ?? throw new InvalidSupplierSettlementException(
                    "الفاتورة ليست فاتورة شراء مرحَّلة لهذا المورّد.", nameof(s.PurchaseInvoiceId));
            if (s.AmountMinor > owed)
            {
                throw new InvalidSupplierSettlementException(
                    FormattableString.Invariant($"المبلغ أكبر مما بقي على الفاتورة ({owed})."), nameof(s.AmountMinor));
            }
        }

        // The named session must be open in this device's branch. Otherwise the call throws before
        // any number is taken or any row is written.
        if (s.CashSessionId is { } sessionId)
        {
            await SaleContextReader.RequireOpenCashSessionAsync(connection, sessionId, branchId, ct).ConfigureAwait(false);
        }

        // The number is allocated only after every check has passed. It is keyed by the device
        // code and the calendar's invoice period.
        string number = await NumberSequenceAllocator.NextFormattedAsync(
            connection, NumberSequences.SupplierSettlement, deviceCode, calendar.InvoicePeriodKey(), nowUtcMs, ct).ConfigureAwait(false);

        // The drawer movement is written before the settlement row, and the settlement row stores
        // the movement's id. Both rows also carry the other's id, so either can be traced from the
        // other.
        if (s.CashSessionId is { } session && movementId is { } movement)
        {
            await using var cash = WriteGate.CreateCommand(connection);
            cash.CommandText = """
                INSERT INTO cash_movements
                    (id, branch_id, cash_session_id, movement_type, amount, occurred_at_utc,
                     reference_doc_type, reference_doc_id, reason, app_user_id, device_id, created_at_utc)
                VALUES
                    (@id, @branch, @session, 'PayOut', @amount, @now,
                     'SupplierSettlement', @settlement, @reason, @user, @device, @now);
                """;
            cash.Parameters.Add(Blob("@id", movement));
            cash.Parameters.Add(Blob("@branch", branchId));
            cash.Parameters.Add(Blob("@session", session));
            // The amount is stored negative so the drawer balance falls. The cash book reader sums
            // these amounts, and it classes a PayOut that references a SupplierSettlement as a
            // supplier payment.
            cash.Parameters.Add(new SqliteParameter("@amount", -s.AmountMinor));
            cash.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            cash.Parameters.Add(Blob("@settlement", settlementId));
            // The reason text carries the settlement number just allocated, which is why
            // allocation happens first.
            cash.Parameters.Add(new SqliteParameter("@reason", "تسديد مورّد " + number));
            cash.Parameters.Add(Blob("@user", s.AppUserId));
            cash.Parameters.Add(Blob("@device", deviceId));
            await cash.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // The settlement row itself stores the amount as a positive value. For a discount, the
        // method is empty and the session and movement columns are null.
        await using (var insert = WriteGate.CreateCommand(connection))
        {
            insert.CommandText = """
                INSERT INTO supplier_settlements
                    (id, branch_id, settlement_number, settlement_type, supplier_id, purchase_invoice_id,
                     amount, payment_method, reason_ar, note_ar, cash_session_id, cash_movement_id,
                     business_date, occurred_at_utc, app_user_id, approved_by_user_id, device_id, created_at_utc)
                VALUES
                    (@id, @branch, @number, @type, @supplier, @invoice,
                     @amount, @method, @reason, @note, @session, @movement,
                     @date, @now, @user, @approver, @device, @now);
                """;
            insert.Parameters.Add(Blob("@id", settlementId));
            insert.Parameters.Add(Blob("@branch", branchId));
            insert.Parameters.Add(new SqliteParameter("@number", number));
            insert.Parameters.Add(new SqliteParameter("@type", s.Type));
            insert.Parameters.Add(Blob("@supplier", s.SupplierId));
            // NullableBlob writes a database NULL when the invoice, session, movement or approver
            // is absent.
            insert.Parameters.Add(NullableBlob("@invoice", s.PurchaseInvoiceId));
            insert.Parameters.Add(new SqliteParameter("@amount", s.AmountMinor));
            insert.Parameters.Add(new SqliteParameter("@method", s.PaymentMethod));
            insert.Parameters.Add(new SqliteParameter("@reason", s.ReasonAr));
            insert.Parameters.Add(new SqliteParameter("@note", s.NoteAr));
            insert.Parameters.Add(NullableBlob("@session", s.CashSessionId));
            insert.Parameters.Add(NullableBlob("@movement", movementId));
            insert.Parameters.Add(new SqliteParameter("@date", businessDate));
            insert.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            insert.Parameters.Add(Blob("@user", s.AppUserId));
            insert.Parameters.Add(NullableBlob("@approver", s.ApprovedByUserId));
            insert.Parameters.Add(Blob("@device", deviceId));
            await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // This update must run after the settlement insert, because the SUM in its CASE includes
        // the new row. For example, on an invoice of 100000 with 70000 already paid, a discount of
        // 30000 leaves paid_amount at 70000 but brings the sum to 100000, so the status becomes
        // 'Paid'.
        if (s.PurchaseInvoiceId is { } settledInvoice)
        {
            // The paid amount counts payments; the status counts every settlement against the invoice.
            await using var update = WriteGate.CreateCommand(connection);
            update.CommandText = """
                UPDATE purchase_invoices
                   SET paid_amount    = paid_amount + @paid,
                       payment_status = CASE
                           WHEN (SELECT COALESCE(SUM(amount), 0) FROM supplier_settlements
                                  WHERE purchase_invoice_id = @id) >= total_amount THEN 'Paid'
                           ELSE 'Partial' END,
                       row_version    = row_version + 1,
                       updated_at_utc = @now
                 WHERE id = @id;
                """;
            // Only payments raise paid_amount. A discount adds zero here and still counts toward
            // the status.
            update.Parameters.Add(new SqliteParameter("@paid", s.Type == "Payment" ? s.AmountMinor : 0L));
            update.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            update.Parameters.Add(Blob("@id", settledInvoice));
            await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // The same canonical payload is used twice: as the outbox body and as the audit entry's
        // after-state.
        var payload = new CanonicalJsonBuilder()
            .AddId("supplier_settlement_id", settlementId)
            .AddId("branch_id", branchId)
            .Add("settlement_number", number)
            .Add("settlement_type", s.Type)
            .AddId("supplier_id", s.SupplierId)
            .AddId("purchase_invoice_id", s.PurchaseInvoiceId)
            .Add("amount", s.AmountMinor)
            .Add("payment_method", s.PaymentMethod)
            .Add("reason_ar", s.ReasonAr)
            .Add("note_ar", s.NoteAr)
            .AddId("cash_session_id", s.CashSessionId)
            .AddId("cash_movement_id", movementId)
            .Add("business_date", businessDate)
            .Build();
        var context = new OutboxContext(deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs, s.AppUserId);
        // The outbox row reuses the settlement id as its own id and as the entity id. It is filed
        // under the supplier as parent, has no dependencies, and is in the money ledger class.
        await OutboxWriter.AppendAsync(connection, context, new OutboxRow(
            Id: settlementId,
            EntityType: "SupplierSettlement",
            EntityId: settlementId,
            Operation: OutboxOperation.Insert,
            LedgerClass: "money",
            ParentType: "Supplier",
            ParentId: s.SupplierId,
            PayloadJson: payload,
            DependsOn: Array.Empty<Guid>(),
            Priority: 100), ct).ConfigureAwait(false);

        // The audit amount impact is the negated amount, for payments and discounts alike. The
        // entry has no before-state.
        await AuditLogWriter.AppendAsync(connection, new AuditEntry(
            Id: SaleContextReader.DerivedId(settlementId, nowUtcMs, "supplier-settlement-audit"),
            OccurredAtUnixMs: nowUtcMs,
            BusinessDate: businessDate,
            AppUserId: s.AppUserId,
            DeviceId: deviceId,
            Action: AuditAction.SettingChanged,
            Severity: "Warning",
            EntityType: EntityType,
            EntityId: settlementId,
            BeforeJson: string.Empty,
            AfterJson: payload,
            AmountImpactMinor: -s.AmountMinor,
            Note: FormattableString.Invariant($"Supplier {s.Type.ToLowerInvariant()} {number}: {s.AmountMinor} to {s.SupplierId:D}.")),
            ct).ConfigureAwait(false);

        // The movement id in the result is null for any payment that is not cash and for every
        // discount.
        return new RecordedSupplierSettlement(settlementId, number, s.Type, s.AmountMinor, movementId);
    }

    private static async Task<bool> SupplierExistsAsync(SqliteConnection connection, Guid supplierId, CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = "SELECT COUNT(*) FROM suppliers WHERE id = @id AND is_deleted = 0;";
        command.Parameters.Add(Blob("@id", supplierId));
        // Microsoft.Data.Sqlite returns an INTEGER result such as COUNT as a long. Any other
        // result, or a count of zero, means no live supplier has that id.
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is long count && count > 0;
    }

    /// <summary>What a posted invoice of the supplier still owes after its settlements; null when it is not one.</summary>
    private static async Task<long?> ReadInvoiceOwedAsync(
        SqliteConnection connection, Guid invoiceId, Guid supplierId, CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            SELECT p.total_amount - (SELECT COALESCE(SUM(s.amount), 0) FROM supplier_settlements s
                                      WHERE s.purchase_invoice_id = p.id)
              FROM purchase_invoices p
             WHERE p.id = @id AND p.supplier_id = @supplier AND p.status = 'Posted';
            """;
        command.Parameters.Add(Blob("@id", invoiceId));
        command.Parameters.Add(Blob("@supplier", supplierId));
        // ExecuteScalar gives null when no invoice row matches, and the method returns that as
        // null. A fully settled invoice returns zero or less, so any positive amount against it is
        // rejected.
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is long owed ? owed : null;
    }

    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };

    private static SqliteParameter NullableBlob(string name, Guid? id) =>
        new(name, SqliteType.Blob) { Value = id is { } value ? GuidBigEndian.ToBytes(value) : DBNull.Value };

    /// <summary>A payment or a discount, in the one shape the write takes.</summary>
    private sealed record Settlement(
        string Type,
        Guid SupplierId,
        long AmountMinor,
        string PaymentMethod,
        string ReasonAr,
        string NoteAr,
        Guid? PurchaseInvoiceId,
        Guid? CashSessionId,
        Guid AppUserId,
        Guid? ApprovedByUserId,
        PosPermission Permission);

    /// <summary>A clock frozen at the write's instant, so the business date matches the rows.</summary>
    private sealed class FixedInstantClock(long ms) : IClock
    {
        public long UnixMillisecondsUtc() => ms;
    }
}
