using System.Collections.Frozen;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Sync.Wire;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sync;

// ---------------------------------------------------------------------------------------------
// THE SECOND CHAIN (D-60) — PULL
//
// Any UUID that arrives more than once is applied once. The last master arrival decides
// master state; money never overwrites money — on conflict it is reversed, never updated.
//
// Pull applies whole transaction groups only, in chain order, in the same transaction as the
// idempotency record. A group's members share one ServerSeq — the FIRST segment's — and one
// transaction id. Applied_Events is per-EVENT, because a replay of a half-applied group must
// finish the group: record-per-group would leave a split group permanently half-applied and
// block the cursor forever. The first call recorded members and never wrote pull_group_parts,
// so the receipt stayed Pending and gate.safe_seq never advanced past it.
//
// A pull page is applied as ONE apply boundary per page, not one per event. Per event meant
// one write transaction per row: the desktop simulation's catch-up dragged for those reasons
// at pour scale, and the same cost waited on a cash till. A page is at most 500 events, so a
// torn page is re-pulled from the same cursor and re-applied idempotently. RESIDUAL: a HARD
// crash inside a page (not a handled exception) could checkpoint a page in which a yielded
// group's members did not all reach disk. SQLite itself — which this ADR already accepted —
// makes that window machine power loss rather than process kill.
// ---------------------------------------------------------------------------------------------

/// <summary>
/// Pulls forward past this device's cursor; the second chain's inbound half (ADR-0041, D-60.30).
/// </summary>
public sealed partial class SyncPullChannel : ISyncPullChannel
{
    /// <summary>Rows per pull page. Named, never a magic number.</summary>
    public const int PageLimit = 500;

    /// <summary>Pages applied in one turn before yielding.</summary>
    public const int MaxPagesPerTurn = 20;

    /// <summary>
    /// Consecutive non-advancing responses before the condition is ALERTED on the outbound
    /// presentation model. Below the threshold it is Info-only by design: one hiccup clears
    /// itself, and a Warning badge would train the operator to ignore the dot.
    /// </summary>
    public const int NonAdvanceAlertThreshold = 3;

    /// <summary>
    /// The AUTHORITATIVE discriminant for «a page returned HasMore=true while the cursor did
    /// not advance» (ADR-0047 / D-60.60), loggable, rendered on the Alerts screen and the SSE
    /// event, and the exact string an integrity reconciliation matches
    /// <c>LastError LIKE '%has_more_cursor_did_not_advance%'</c> against. A follower must MATCH
    /// this substring — no copy of these few bytes lives anywhere else.
    /// </summary>
    internal const string NonAdvanceError = "HTTP 200 has_more_cursor_did_not_advance";

    /// <summary>
    /// The hard shape-agnostic byte ceiling behind the pull channel's stored-message, log and
    /// alert field — <c>last_error</c>, <c>log_summary</c>, <c>detail</c> (ADR-0049 / D-60.64).
    /// ONLY persisted and display strings may be truncated; the live <see cref="SyncFailure"/> is
    /// returned whole, the apply transaction rolls back, and because nothing consumed it, not one
    /// byte shrank — a 1.5 MiB severed message raised «The SQL is too big» (observed live, build
    /// d.119), and a silent discard would have been worse. SINGLE-SOURCED: every pull storage and
    /// display surface derives from <see cref="NonAdvanceError"/> via the bounded composers, which
    /// route through <see cref="SyncOutboundChannel.Clamp"/> — a SECOND overload of the SAME method,
    /// never a copy — so ADR-0048's atomicity is untouched and there is nothing to pin.
    /// </summary>
    public const int MaxErrorLength = 160;

    /// <summary>
    /// The byte ceiling for one caller- or response-derived part spliced into a bounded string
    /// (<see cref="TransportPullError"/>'s cursor, <see cref="CorruptPullDetail"/>'s payload id and
    /// code). Sized beneath the outbound <c>MaxPartLength</c> so the composed worst cases cannot
    /// exceed <see cref="MaxErrorLength"/> (ADR-0049 / D-60.64).
    /// </summary>
    public const int MaxErrorPartLength = 64;

    /// <summary>«This client, pulling changes from the shared history.»</summary>
    public const string StreamName = "_global";

    // 001-sync-foundation.sql:66-82 (sync_state) — D-60.30's cursor bookmark. Server sequences
    // are never copied from one baseline to another; only the opaque cursor bookmark follows.
    private const string ReadCursorSql = "SELECT last_pull_cursor FROM sync_state WHERE stream_name = @stream;";

    // ON CONFLICT UPSERT, never INSERT OR REPLACE: REPLACE deletes-and-reinserts the row, which
    // CASCADE-wipes anything keyed on it. This row is never cascade-wiped.
    private const string SaveCursorSql =
        """
        INSERT INTO sync_state (stream_name, last_pull_cursor, last_pulled_server_seq,
                                last_pulled_at_utc, last_successful_sync_at_utc, updated_at_utc)
        VALUES (@stream, @cursor, @serverSeq, @now, @now, @now)
        ON CONFLICT(stream_name) DO UPDATE
           SET last_pull_cursor            = @cursor,
               last_pulled_server_seq      = MAX(last_pulled_server_seq, @serverSeq),
               last_pulled_at_utc          = @now,
               last_successful_sync_at_utc = @now,
               last_error                  = '',
               updated_at_utc              = @now;
        """;

    // 004-commerce.sql:620-643 (sync_gate). safe_seq_seen is MONOTONIC: it must never step
    // back even if an earlier run saw a higher maximum.
    private const string SaveSafeSeqSeenSql =
        """
        UPDATE sync_gate
           SET safe_seq_seen = MAX(safe_seq_seen, @safe), updated_at_utc = @now
         WHERE id = 1;
        """;

    // The PULL family's surface (ADR-0048). Distinct from the outbound channel's
    // RecordRejectionAsync, which zero-rows on a pull-only tick when its rejected channel is
    // empty. This writes the SAME shape into the SAME column, so every consumer above is
    // unchanged and the streams stay distinguishable by STREAM NAME.
    private const string RecordPullFailureSql =
        """
        UPDATE sync_state
           SET last_error     = @error,
               updated_at_utc = @now
         WHERE stream_name    = @stream
           AND last_error    <> @error;
        """;

    /// <summary>
    /// Keyed on the single event id, matching the per-event rows RecordAppliedSql writes.
    /// </summary>
    private const string SeenSql = "SELECT 1 FROM applied_events WHERE event_id = @eventId;";

    // Events this device itself logged are already applied; re-applying its own outbox stream back
    // at it is pointless and, for a money event, would double it. Matched on the NUMERIC id the
    // server sender_id carries (ADR-0041), never a per-platform path.
    private const string ReadOwnWireIdSql = "SELECT enrolled_device_id FROM devices WHERE is_this_device = 1;";

    // The chain this device has already APPLIED. Money ledger events carry the GLOBAL device
    // chain (sync_gate.chain_device_id, 004-commerce.sql:630), read once per page below.
    // Master Data events do not, because master change has no causal relationship to another
    // device's device-local money sequence (ADR-0041).
    private const string ReadChainDeviceSql = "SELECT chain_device_id FROM sync_gate WHERE id = 1;";

    /// <summary>
    /// Per-event, not per-group. A replay of an event already recorded inserts nothing and raises
    /// nothing, so one duplicate never aborts the page transaction. The first arrival's server_seq,
    /// txn_id and source are the ones kept.
    /// </summary>
    private const string RecordAppliedSql =
        """
        INSERT INTO applied_events
            (event_id, server_seq, txn_id, origin_kind, origin_device_id, entity_type, ledger_class,
             applied_at_utc, source)
        VALUES (@eventId, @serverSeq, @txnId, @originKind, @originDevice, @entityType, @ledgerClass,
                @now, @source)
        ON CONFLICT(event_id) DO NOTHING;
        """;

    // Records the last restore chunk applied on the owning `sync_gate` row.
    private const string AdvanceRestoreChunkSql =
        """
        UPDATE sync_gate
           SET restore_chunk_done = @chunk,
               updated_at_utc     = @now
         WHERE id = 1;
        """;

    /// <summary>
    /// The deliver source a money line carries into the projection's census receipt. «pull» is the
    /// incremental conduit's word and outranks «restore» on replay (004-commerce.sql:1160), so the
    /// same _global event arriving first over the restored baseline and later by pull SHEDS the
    /// restore receipt.
    /// </summary>
    public const string SourcePull = "pull";

    /// <summary>The baseline's supersede tier -- the LEFT factor of the receipt's source monotone.</summary>
    public const string SourceRestore = "restore";

    // 005-data-safety.sql:363-387.
    const string RecordPullBatchSql =
        """
        INSERT INTO sync_batches
            (id, direction, started_at_utc, finished_at_utc, message_count, accepted_count,
             rejected_count, bytes_sent, http_status, result, error_text, duration_ms)
        VALUES
            (@id, 'Pull', @started, @finished, @messages, @accepted,
             @rejected, 0, NULL, @result, '', @duration);
        """;

    private const string CashSessionWireType = "CashSession";

    private const string OpenSessionStatus = "Open";

    /// <summary>
    /// No ON CONFLICT clause, unlike the line and payment inserts. Absent totals land as 0 and
    /// absent reasons as '', so a payload that names only the opening still produces a complete
    /// row.
    /// </summary>
    private const string InsertCashSessionSql =
        """
        INSERT INTO cash_sessions
               (id, branch_id, session_number, device_id, opened_by_user_id, opened_at_utc,
                business_date, opening_float_amount, status,
                closed_by_user_id, closed_at_utc,
                expected_cash_amount, counted_cash_amount, variance_amount, variance_reason,
                total_sales_amount, total_cash_sales_amount, total_card_sales_amount,
                total_credit_sales_amount, total_refunds_amount, total_payins_amount,
                total_payouts_amount, total_customer_payments_amount, sales_count,
                force_close_reason, row_version, created_at_utc, updated_at_utc)
        VALUES (@id, @branch, @number, @device, @openedBy, @openedAt,
                @businessDate, COALESCE(@float, 0), @status,
                @closedBy, @closedAt,
                @expected, @counted, @variance, COALESCE(@reason, ''),
                COALESCE(@totalSales, 0), COALESCE(@cashSales, 0), COALESCE(@cardSales, 0),
                COALESCE(@creditSales, 0), COALESCE(@refunds, 0), COALESCE(@payIns, 0),
                COALESCE(@payOuts, 0), COALESCE(@customerPayments, 0), COALESCE(@salesCount, 0),
                COALESCE(@forceReason, ''), COALESCE(@rowVersion, 0), @now, @now);
        """;

    /// <summary>
    /// Only a row still 'Open' is closed. A replayed or second close matches zero rows and cannot
    /// rewrite figures already closed. A null parameter keeps the stored column. row_version never
    /// steps back: stored 7 with payload 5 stays 7, and a null payload gives MAX(0, 7) = 7.
    /// </summary>
    private const string CloseCashSessionSql =
        """
        UPDATE cash_sessions
           SET status                         = @status,
               closed_by_user_id              = COALESCE(@closedBy, closed_by_user_id),
               closed_at_utc                  = COALESCE(@closedAt, closed_at_utc),
               expected_cash_amount           = COALESCE(@expected, expected_cash_amount),
               counted_cash_amount            = COALESCE(@counted, counted_cash_amount),
               variance_amount                = COALESCE(@variance, variance_amount),
               variance_reason                = COALESCE(@reason, variance_reason),
               total_sales_amount             = COALESCE(@totalSales, total_sales_amount),
               total_cash_sales_amount        = COALESCE(@cashSales, total_cash_sales_amount),
               total_card_sales_amount        = COALESCE(@cardSales, total_card_sales_amount),
               total_credit_sales_amount      = COALESCE(@creditSales, total_credit_sales_amount),
               total_refunds_amount           = COALESCE(@refunds, total_refunds_amount),
               total_payins_amount            = COALESCE(@payIns, total_payins_amount),
               total_payouts_amount           = COALESCE(@payOuts, total_payouts_amount),
               total_customer_payments_amount = COALESCE(@customerPayments,
                                                         total_customer_payments_amount),
               sales_count                    = COALESCE(@salesCount, sales_count),
               force_close_reason             = COALESCE(@forceReason, force_close_reason),
               row_version                    = MAX(COALESCE(@rowVersion, 0), row_version),
               updated_at_utc                 = @now
         WHERE id = @id AND status = 'Open';
        """;

    internal const string OtherCustomerWithCodeSql =
        """
        SELECT updated_at_utc
          FROM customers
         WHERE customer_code = @code AND is_deleted = 0 AND id <> @id
         LIMIT 1;
        """;

    internal const string OtherPaymentWithNumberSql =
        """
        SELECT received_at_utc
          FROM customer_payments
         WHERE payment_number = @number AND id <> @id
         LIMIT 1;
        """;

    private const string CustomerWireType = "Customer";

    private const string CustomerPaymentWireType = "CustomerPayment";

    /// <summary>
    /// An existing row is left untouched. Later changes to a known customer go through
    /// UpdateCustomerSql.
    /// </summary>
    private const string InsertCustomerSql =
        """
        INSERT INTO customers
            (id, customer_code, full_name, phone, national_id, address, gender, allergies_note,
             is_credit_allowed, credit_limit_amount, is_wholesale, is_deleted, row_version,
             created_at_utc, updated_at_utc)
        VALUES
            (@id, @code, @name, @phone, @nationalId, @address, @gender, @allergies,
             @creditAllowed, @creditLimit, @wholesale, @deleted, @rowVersion, @now, @now)
        ON CONFLICT(id) DO NOTHING;
        """;

    /// <summary>
    /// Every COALESCE column treats a null parameter as «unchanged». row_version and updated_at_utc
    /// are the only columns always overwritten.
    /// </summary>
    private const string UpdateCustomerSql =
        """
        UPDATE customers
           SET customer_code       = COALESCE(@code, customer_code),
               full_name           = COALESCE(@name, full_name),
               phone               = COALESCE(@phone, phone),
               national_id         = COALESCE(@nationalId, national_id),
               address             = COALESCE(@address, address),
               gender              = COALESCE(@gender, gender),
               allergies_note      = COALESCE(@allergies, allergies_note),
               is_credit_allowed   = COALESCE(@creditAllowed, is_credit_allowed),
               -- *** THE ONE COLUMN HERE THAT IS NOT A COALESCE, AND IT CANNOT BE. ***
               -- D-28's unlimited ceiling travels as `credit_limit_amount:null` -- a real VALUE,
               -- says CanonicalJsonBuilder's own remark -- so «clear this ceiling» and «say nothing
               -- about it» arrive as the same bound NULL, and COALESCE reads both as «say nothing».
               -- Until 2026-10-21 the column was simply LEFT OUT of this list for that reason,
               -- which made it write-once on the pull side: whatever the first payload to reach
               -- this device happened to put there, stayed. A shell row from a PARTIAL payload puts
               -- NULL there, and 004-commerce.sql:166-169 defines NULL as «no ceiling at all
               -- (unlimited credit)» -- so a customer the owner capped came out uncapped on a
               -- second till, and no later merge or baseline could correct it.
               --   `@limitClaimed` is the tri-state ReadLong cannot express, exactly as Supersedes
               -- reads row_version: 1 when the payload really makes a claim about the ceiling, 0
               -- when it is silent. A key holding anything but a number or an explicit null is not
               -- a claim -- see ClaimsValue -- so a garbled value cannot clear a ceiling.
               credit_limit_amount = CASE WHEN @limitClaimed = 1
                                          THEN @creditLimit
                                          ELSE credit_limit_amount
                                     END,
               is_wholesale        = COALESCE(@wholesale, is_wholesale),
               is_deleted          = COALESCE(@deleted, is_deleted),
               row_version         = @rowVersion,
               updated_at_utc      = @now
         WHERE id = @id;
        """;

    /// <summary>
    /// ON CONFLICT(id) DO NOTHING: an existing payment is never overwritten by a later arrival.
    /// device_sequence is always NULL on the pulled side.
    /// </summary>
    private const string InsertCustomerPaymentSql =
        """
        INSERT INTO customer_payments
            (id, branch_id, payment_number, device_sequence, customer_id, sale_id, cash_session_id,
             received_at_utc, business_date, amount, method, reference, reverses_payment_id,
             app_user_id, approved_by_user_id, device_id, notes, created_at_utc)
        VALUES
            (@id, @branch, @number, NULL, @customer, @sale, @session,
             @receivedAt, @date, @amount, @method, @reference, @reverses,
             @user, @approver, @device, @notes, @now)
        ON CONFLICT(id) DO NOTHING;
        """;

    /// <summary>
    /// The balance is recomputed from the rows, never incremented, so re-applying a page cannot
    /// count a sale or payment twice. It equals credit on non-voided sales minus all payments.
    /// Example: credit sales of 300 and 200, the 200 one voided, with payments of 120, gives 300 -
    /// 120 = 180. No sales and no payments gives 0 - 0 = 0, not NULL.
    /// </summary>
    private const string RebuildCustomerBalanceSql =
        """
        UPDATE customers
           SET balance_amount = COALESCE((SELECT SUM(s.credit_amount) FROM sales s
                                           WHERE s.customer_id = @customer
                                             AND s.status <> 'Voided'), 0)
                              - COALESCE((SELECT SUM(p.amount) FROM customer_payments p
                                           WHERE p.customer_id = @customer), 0),
               balance_recomputed_at_utc = @now
         WHERE id = @customer;
        """;

    private const string SaleWireType = "Sale";

    private const string SaleLineWireType = "SaleLine";

    private const string PaymentWireType = "Payment";

    private const string CashMovementWireType = "CashMovement";

    private const string ItemWireType = "Item";

    private const string ItemBatchWireType = "ItemBatch";

    private const string StockMovementWireType = "StockMovement";

    private const string CompletedSaleStatus = "Completed";

    private const string ParkedSaleStatus = "Parked";

    private const string SaleReferenceDocType = "Sale";

    private const string ManualReferenceDocType = "Manual";

    private const string PurchaseInvoiceReferenceDocType = "PurchaseInvoice";

    private const string SupplierReturnReferenceDocType = "SupplierReturn";

    private const string StockCountReferenceDocType = "StockCount";

    private const string AdjustmentReferenceDocType = "Adjustment";

    private const string CashTenderMethod = "Cash";

    /// <summary>
    /// No ON CONFLICT clause. total, paid, credit, method and status are bound as given with no
    /// fallback. device_sequence is always NULL for a pulled sale, since the sequence belongs to
    /// the device that created it.
    /// </summary>
    private const string InsertSaleSql =
        """
        INSERT INTO sales
               (id, branch_id, invoice_number, device_sequence, sale_datetime_utc, business_date,
                cash_session_id, app_user_id, pharmacist_user_id, customer_id, prescription_id,
                device_id,
                subtotal_amount, line_discount_amount, invoice_discount_amount,
                discount_reason, discount_approved_by_user_id,
                taxable_base_amount, tax_amount,
                rounding_adjustment_amount, total_amount,
                paid_amount, change_amount, credit_amount, insurance_amount,
                cost_of_goods_amount,
                payment_method, status, void_reason, voided_at_utc, voided_by_user_id,
                is_offline_created, printed_count, notes, row_version,
                created_at_utc, updated_at_utc)
        VALUES (@id, @branch, @invoice, NULL, @soldAt, @businessDate,
                @session, @user, @pharmacist, @customer, @prescription,
                @device,
                COALESCE(@subtotal, 0), COALESCE(@lineDiscount, 0), COALESCE(@invoiceDiscount, 0),
                COALESCE(@discountReason, ''), @discountApprover,
                COALESCE(@taxableBase, 0), COALESCE(@tax, 0),
                COALESCE(@rounding, 0), @total,
                @paid, COALESCE(@change, 0), @credit,
                COALESCE(@insurance, 0),
                COALESCE(@cost, 0),
                @method, @status, COALESCE(@voidReason, ''), @voidedAt, @voidedBy,
                COALESCE(@offline, 0), COALESCE(@printed, 0), COALESCE(@notes, ''),
                COALESCE(@rowVersion, 0),
                @now, @now);
        """;

    /// <summary>
    /// ON CONFLICT(id) DO NOTHING: a replayed line keeps its first stored form.
    /// </summary>
    private const string InsertSaleLineSql =
        """
        INSERT INTO sale_lines
               (id, branch_id, sale_id, line_no, draft_line_no, item_id, item_batch_id,
                item_name_snapshot, batch_no_snapshot, expiry_date_snapshot,
                qty_base, qty_packs_display, units_per_pack_snapshot,
                unit_price, pack_price_applied, unit_cost_snapshot,
                gross_amount, line_discount_amount, tax_rate_bp, tax_amount, line_total_amount,
                is_prescription_item, dosage_note, created_at_utc)
        VALUES (@id, @branch, @sale, @lineNo, @draftLineNo, @item, @batch,
                @itemName, COALESCE(@batchNo, ''), COALESCE(@expiry, ''),
                @qty, COALESCE(@packs, 0), @unitsPerPack,
                @unitPrice, COALESCE(@packPrice, 0), COALESCE(@unitCost, 0),
                @gross, COALESCE(@lineDiscount, 0), COALESCE(@taxRate, 0), COALESCE(@tax, 0),
                @lineTotal,
                COALESCE(@prescriptionItem, 0), COALESCE(@dosage, ''), @now)
        ON CONFLICT(id) DO NOTHING;
        """;

    /// <summary>
    /// reference and card_last4 are always written empty for a pulled payment. A missing tendered
    /// or change amount lands as 0.
    /// </summary>
    private const string InsertSalePaymentSql =
        """
        INSERT INTO sale_payments
               (id, branch_id, sale_id, method, amount, amount_tendered, change_amount,
                reference, card_last4, received_at_utc, app_user_id, cash_session_id,
                created_at_utc)
        VALUES (@id, @branch, @sale, @method, @amount, COALESCE(@tendered, 0),
                COALESCE(@change, 0), '', '', @receivedAt, @user, @session, @now)
        ON CONFLICT(id) DO NOTHING;
        """;

    /// <summary>
    /// ON CONFLICT(id) DO NOTHING: a replayed movement is not added a second time.
    /// </summary>
    private const string InsertCashMovementSql =
        """
        INSERT INTO cash_movements
               (id, branch_id, cash_session_id, movement_type, amount, occurred_at_utc,
                reference_doc_type, reference_doc_id, reason, app_user_id, device_id,
                created_at_utc)
        VALUES (@id, @branch, @session, @type, @amount, @occurredAt,
                @refType, @refId, @reason, @user, @device, @now)
        ON CONFLICT(id) DO NOTHING;
        """;

    /// <summary>
    /// At most one other sale already carrying this invoice number. The row's own id is excluded.
    /// </summary>
    internal const string OtherSaleWithInvoiceSql = "SELECT updated_at_utc FROM sales WHERE invoice_number = @invoice AND id <> @id LIMIT 1;";

    /// <summary>
    /// At most one other line already occupying this line number in the same sale.
    /// </summary>
    internal const string OtherLineAtSql =
        """
        SELECT created_at_utc
          FROM sale_lines
         WHERE sale_id = @sale AND line_no = @lineNo AND id <> @id
         LIMIT 1;
        """;

    /// <summary>
    /// Matches on document type, document id and movement type together. Only another movement of
    /// the same kind for the same document counts as a rival.
    /// </summary>
    internal const string OtherMovementForDocSql =
        """
        SELECT created_at_utc
          FROM cash_movements
         WHERE reference_doc_type = @refType
           AND reference_doc_id = @refId
           AND movement_type = @type
           AND id <> @id
         LIMIT 1;
        """;

    private const string ExpenseCategoryWireType = "ExpenseCategory";

    /// <summary>
    /// Only live categories compete for a name. A deleted one with the same name_ar is ignored.
    /// </summary>
    internal const string OtherCategoryWithNameSql =
        """
        SELECT updated_at_utc
          FROM expense_categories
         WHERE name_ar = @name AND is_deleted = 0 AND id <> @id
         LIMIT 1;
        """;

    /// <summary>
    /// ON CONFLICT(id) DO NOTHING: changes to a known category go through UpdateExpenseCategorySql.
    /// </summary>
    private const string InsertExpenseCategorySql =
        """
        INSERT INTO expense_categories
            (id, name_ar, sort_order, created_at_utc, updated_at_utc, is_deleted)
        VALUES
            (@id, @name, @sortOrder, @now, @now, @deleted)
        ON CONFLICT(id) DO NOTHING;
        """;

    /// <summary>
    /// No row_version guard. Every applied update stamps updated_at_utc with the page time, even
    /// when all parameters are null.
    /// </summary>
    private const string UpdateExpenseCategorySql =
        """
        UPDATE expense_categories
           SET name_ar        = COALESCE(@name, name_ar),
               sort_order     = COALESCE(@sortOrder, sort_order),
               is_deleted     = COALESCE(@deleted, is_deleted),
               updated_at_utc = @now
         WHERE id = @id;
        """;

    private const string ExpenseWireType = "Expense";

    private const string EmployeeAdvanceWireType = "EmployeeAdvance";

    /// <summary>
    /// ON CONFLICT(id) DO NOTHING: a replayed expense is not added a second time.
    /// </summary>
    private const string InsertExpenseSql =
        """
        INSERT INTO expenses
            (id, branch_id, cash_session_id, cash_movement_id, expense_category_id, amount,
             occurred_at_utc, business_date, note, app_user_id, device_id, approved_by_user_id,
             reverses_expense_id, created_at_utc)
        VALUES
            (@id, @branch, @session, @movement, @category, @amount,
             @occurredAt, @date, @note, @user, @device, @approver,
             @reverses, @now)
        ON CONFLICT(id) DO NOTHING;
        """;

    /// <summary>
    /// ON CONFLICT(id) DO NOTHING: a replayed advance is not added a second time.
    /// </summary>
    private const string InsertEmployeeAdvanceSql =
        """
        INSERT INTO employee_advances
            (id, branch_id, employee_id, cash_session_id, cash_movement_id, amount, note_ar,
             occurred_at_utc, business_date, granted_by_user_id, device_id, created_at_utc)
        VALUES
            (@id, @branch, @employee, @session, @movement, @amount, @note,
             @occurredAt, @date, @grantedBy, @device, @now)
        ON CONFLICT(id) DO NOTHING;
        """;

    private const string SaleReturnWireType = "SaleReturn";

    private const string SaleReturnLineWireType = "SaleReturnLine";

    private const string CompletedReturnStatus = "Completed";

    private const string DefaultReturnReason = "CustomerChange";

    private const string CashRefundMethod = "Cash";

    private const string CreditRefundMethod = "Credit";

    private const string SaleReturnReferenceDocType = "SaleReturn";

    /// <summary>
    /// No ON CONFLICT clause, and device_sequence is always NULL for a pulled return. refund,
    /// method, status and reason are bound as given. Only notes and row_version fall back.
    /// </summary>
    private const string InsertSaleReturnSql =
        """
        INSERT INTO sale_returns
               (id, branch_id, return_number, device_sequence, original_sale_id,
                return_datetime_utc, business_date, cash_session_id, app_user_id,
                approved_by_user_id, customer_id, device_id, reason, total_refund_amount,
                refund_method, status, notes, row_version, created_at_utc, updated_at_utc)
        VALUES (@id, @branch, @number, NULL, @originalSale,
                @returnedAt, @businessDate, @session, @user,
                @approver, @customer, @device, @reason, @refund,
                @method, @status, COALESCE(@notes, ''), COALESCE(@rowVersion, 0), @now, @now);
        """;

    /// <summary>
    /// ON CONFLICT(id) DO NOTHING: a replayed return line keeps its first stored form.
    /// </summary>
    private const string InsertSaleReturnLineSql =
        """
        INSERT INTO sale_return_lines
               (id, branch_id, sale_return_id, line_no, original_sale_line_id, item_id,
                item_batch_id, qty_base, unit_price, refund_amount, restock, item_condition,
                created_at_utc)
        VALUES (@id, @branch, @return, @lineNo, @originalLine, @item,
                @batch, @qty, @unitPrice, @refund, @restock, @condition,
                @now)
        ON CONFLICT(id) DO NOTHING;
        """;

    /// <summary>
    /// At most one other return already carrying this return number.
    /// </summary>
    internal const string OtherReturnWithNumberSql = "SELECT updated_at_utc FROM sale_returns WHERE return_number = @number AND id <> @id LIMIT 1;";

    /// <summary>
    /// At most one other line already occupying this line number in the same return.
    /// </summary>
    internal const string OtherReturnLineAtSql =
        """
        SELECT created_at_utc
          FROM sale_return_lines
         WHERE sale_return_id = @return AND line_no = @lineNo AND id <> @id
         LIMIT 1;
        """;

    /// <summary>
    /// outbox_sequence is always 0 here, because a pulled event has no local outbox position. ON
    /// CONFLICT(event_id) keeps one quarantine row per event, so re-pulling the same page does not
    /// quarantine it twice. Every row starts as 'Pending'.
    /// </summary>
    private const string QuarantinePulledEventSql =
        """
        INSERT INTO sync_quarantine
            (id, outbox_sequence, event_id, txn_id, ledger_class, entity_type,
             server_error_code, server_error_detail, original_payload, original_sha256,
             original_size_bytes, money_impact_minor, quarantined_at_utc, resolution)
        VALUES
            (@id, 0, @eventId, @txnId, @ledgerClass, @entityType,
             @code, @detail, @payload, @sha256,
             @bytes, @money, @now, 'Pending')
        ON CONFLICT(event_id) DO NOTHING;
        """;

    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _reads;
    private readonly ISyncTransport _transport;
    private readonly ISyncHlc _hlc;
    private readonly ISyncGateWriter _gateWriter;
    private readonly IClock _clock;
    private readonly ILogger<SyncPullChannel> _log;

    /// <summary>
    /// Consecutive turns whose page reported <c>has_more</c> without advancing the cursor —
    /// the DS-14 / ADR-0047 condition. Reset on every successful page (ADR-0049).
    /// </summary>
    private int _consecutiveNonAdvances;

    /// <summary>
    /// Wires the write gate, the read connections, the transport, the hybrid logical clock, the gate
    /// writer, the clock and the logger.
    /// </summary>
    public SyncPullChannel(
        IMainDbWriteGate gate, IMainDbConnectionSource reads, ISyncTransport transport,
        ISyncHlc hlc, ISyncGateWriter gateWriter, IClock clock,
        ILogger<SyncPullChannel> log)
    {
        // A missing dependency fails at construction, never on the first pull.
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(hlc);
        ArgumentNullException.ThrowIfNull(gateWriter);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);

        _gate = gate;
        _reads = reads;
        _transport = transport;
        _hlc = hlc;
        _gateWriter = gateWriter;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// Whether a pull may apply (ADR-0044 / D-59.10): any state outside
    /// <see cref="PullBlockingGateStates"/>, or no state at all, lets it through.
    /// </summary>
    public static bool GateAllowsPull(string gateState)
    {
        // A missing gate state never blocks. Only a state listed in PullBlockingGateStates does.
        return gateState is null || !PullBlockingGateStates.Contains(gateState);
    }

    /// <inheritdoc />
    public async Task<SyncPullOutcome> PullOnceAsync(CancellationToken cancellationToken)
    {
        // The pause is a SOFT stop (ADR-0044) — but only for a pull that is parked in front of a
        // TICK. The SCHEDULER'S pipe is cut at that pipe instead (ADR-0039 §7, TruncateForPause), so a
        // pull already in flight completes and a tick that has not started stops there. A plain
        // fail-closed read: this runs ahead of the first request on every turn.
        var gateState = await OutboxFlusher.ReadGateStateAsync(_reads, cancellationToken).ConfigureAwait(false);
        // A blocked turn returns Idle before any request is sent, so neither the cursor nor the
        // failure surfaces are touched.
        if (!GateAllowsPull(gateState))
        {
            return SyncPullOutcome.Idle;
        }
        return await DrainAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task<SyncPullOutcome> CatchUpIgnoringGateAsync(CancellationToken cancellationToken)
    {
        // The pause is enforced by NOT CALLING this (ADR-0044) - AlsaNor.App's installer pipes
        // only the outbound service, so pull stops alongside the outbound tick. Two entry points
        // cannot stand here: the gated one sends at sites where a pause would change behaviour,
        // and this one sits behind the switch + cancellation in front of the forced backup.
        return DrainAsync(cancellationToken);
    }

    /// <summary>
    /// Applies one chunk of a restored baseline with the restore source tier, in ONE transaction
    /// that also records the chunk number as done.
    /// </summary>
    public async Task<RestoreChunkApplication> ApplyRestoreChunkAsync(
        IReadOnlyList<PulledChange> changes, int chunkNumber, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // Chunk numbers start at 1. Anything lower is rejected before any write.
        ArgumentOutOfRangeException.ThrowIfLessThan(chunkNumber, 1);

        // One timestamp for the whole chunk, shared by every row it writes.
        var now = _clock.UnixMillisecondsUtc();
        // Read before entering the write gate, outside the transaction, exactly as the pull turn
        // does.
        var lineage = await ReadLineageAsync(cancellationToken).ConfigureAwait(false);

        // This list has neither sync_state nor sync_batches. A restore chunk never moves the pull
        // cursor and never records a pull batch row, both of which only the pull page writes.
        return await _gate.ExecuteAsync(
            WriteIntent.On(
                "applied_events", "sync_gate", "pull_group_parts", "sync_conflicts", "sync_quarantine", "devices",
                "expenses", "employee_advances", "expense_categories",
                "items", "item_search_docs", "stock_movements", "item_batches",
                "cash_sessions", "customers", "customer_payments",
                "sales", "sale_lines", "sale_payments", "cash_movements", "sale_returns", "sale_return_lines",
                "alerts", "integrity_checks"),
            async (connection, ct) =>
            {
                var result = new PageApplication();

                // Applied in the order given, all inside the single chunk transaction.
                foreach (var change in changes)
                {
                    // The restore tier is stamped here. A later pull of the same event carries the
                    // higher «pull» tier and sheds this receipt.
                    await ApplyGuardedAsync(connection, change, lineage, now, result, SourceRestore, ct).ConfigureAwait(false);
                }

                // Run once after every change in the chunk, and before the chunk is marked done,
                // so the done mark never covers stale batch or balance figures.
                await RebuildTouchedBatchesAsync(connection, result, now, ct).ConfigureAwait(false);
                await RebuildTouchedCustomersAsync(connection, result, now, ct).ConfigureAwait(false);

                // Recorded in the same transaction as the chunk's rows. A failure anywhere rolls
                // the mark back too, and the chunk is applied again whole, never half-marked.
                await ExecuteAsync(connection, AdvanceRestoreChunkSql, ct,
                    ("@chunk", chunkNumber),
                    ("@now", now)).ConfigureAwait(false);

                // Negative batches are reported as a count, not as the list.
                return new RestoreChunkApplication(
                    result.Recorded, result.AlreadySeen, result.OwnEchoes, result.MasterApplied,
                    result.MoneyApplied, result.Unprojected, result.Malformed, result.NegativeBatches.Count,
                    result.Refused, result.RowAlreadyPresent, result.ConflictsRaised);
            },
            cancellationToken).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------------------------------------
    // PULL
    // ---------------------------------------------------------------------------------------------

    private async Task<SyncPullOutcome> DrainAsync(CancellationToken cancellationToken)
    {
        // Only the success path reads these three; both early returns build their own outcome.
        var attemptedAny = false;
        var hasMore = false;
        var receivedChanges = false;

        // Read ONCE per turn, outside every transaction — the same seam the outbound channels use,
        // and the lineage set never changes inside one turn. Applies to every gate state, mid-restore
        // included: turning this off while the restore reconciliation runs (ADR-0044 / D-59.10) would
        // BUFFER, not DROP — the cursor only advances past what returns — so every own event that landed during
        // a restore would replay as foreign money, twice. The allowlist itself is one echo instead
        // (PullApply_ReEchoedEvent_IsSkipped): the server's sender id constraint is ALSO its
        // own-event marker (the server carries no other), so a re-echo is recognised «own» whatever
        // sender it names.
        var lineage = await ReadLineageAsync(cancellationToken).ConfigureAwait(false);

        int page;
        // At most 20 pages of 500, so 10,000 events per turn. When the cap is hit with more still
        // waiting, the outcome carries HasMore=true and the caller decides when to continue.
        for (page = 0; page < MaxPagesPerTurn; page++)
        {
            // Re-read from the database on every page rather than taken from the previous
            // response. The next request therefore starts from exactly what the last page
            // committed.
            var cursorBefore = await ReadCursorAsync(cancellationToken).ConfigureAwait(false);

            var pulled = await _transport.PullAsync(cursorBefore, PageLimit, false, cancellationToken).ConfigureAwait(false);
            attemptedAny = true;

            // Pages applied earlier in this turn remain committed. Only this request is abandoned,
            // and the next turn resumes from the saved cursor.
            if (pulled.Failure is { } failure)
            {
                await OnFailureAsync(failure, cancellationToken).ConfigureAwait(false);
                // A pull failure is not proof the outbox flush is corrupt. Retry later.
                return new SyncPullOutcome(true, HasMore: false, Received: false);
            }

            // Value is taken as present whenever Failure is absent.
            var body = pulled.Value!;

            // has_more driven by the server's cursor VALUE, never its sequences (§4.3.13, 004:292,
            // 309): a response that claims more while steadfastly not moving the cursor is
            // hostile/broken and is handled as a refused contact, never a normal empty tick.
            if (body.HasMore && string.Equals(body.Cursor, cursorBefore, StringComparison.Ordinal))
            {
                // DS-14 / ADR-0047: name the condition instead of emitting nothing, so the alert
                // can find it.
                await OnCursorDidNotAdvanceAsync(cancellationToken).ConfigureAwait(false);
                // HasMore is reported false so the caller does not immediately pull again into the
                // same stuck cursor. Pages committed earlier in this turn stay committed.
                return new SyncPullOutcome(true, HasMore: false, Received: false);
            }

            // Reset only once the cursor check has passed. The streak therefore counts
            // back-to-back non-advancing responses only, and any advancing page clears it.
            _consecutiveNonAdvances = 0;
            // True once any page carried rows, even if every one was an echo or already applied.
            receivedChanges |= body.Changes.Count > 0;

            var applied = await ApplyPulledPageAsync(body, lineage, cancellationToken).ConfigureAwait(false);
            // Runs after the page transaction has returned. The page stays applied whatever
            // happens here.
            await PersistClockAsync(cancellationToken).ConfigureAwait(false);

            // The corrections THIS page caused: masters revived, sales marked changed, the
            // rows removed with the tombstone. Deliberately unconditional on HasMore — a page
            // can correct without applying anything new, so gating this on «this turn applied
            // money» would lose exactly those corrections.
            await ReportProjectionCorrectionsAsync(applied, cancellationToken).ConfigureAwait(false);

            // The last page's flag is what the turn reports. After the cap it can still be true.
            hasMore = body.HasMore;
            if (!hasMore)
            {
                break;
            }
        }

        // attemptedAny is true whenever at least one request went out. The loop always sends one,
        // so a turn reaching here always reports an attempt.
        return new SyncPullOutcome(attemptedAny, hasMore, receivedChanges);
    }

    /// <summary>
    /// Applies a pulled page — each event idempotently inside ONE transaction alongside the
    /// per-event bookkeeping, group part reassembly, and a single cursor save (see the note at
    /// the top of this file).
    /// </summary>
    private Task<PageApplication> ApplyPulledPageAsync(
        PullPage page, IReadOnlySet<string> lineage, CancellationToken cancellationToken)
    {
        // One timestamp for the whole page. Every row it writes shares the same applied and
        // updated time.
        var now = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            WriteIntent.On(
                "applied_events", "sync_state", "sync_gate", "pull_group_parts", "sync_conflicts", "devices",
                "sync_quarantine", // OWNED (ADR-0088 §7) -- into the same page transaction as the apply it negates
                "expenses", "employee_advances", "expense_categories",
                "items", "item_search_docs", "stock_movements", "item_batches",
                "cash_sessions", "sales", "sale_lines", "sale_payments", "cash_movements", "sale_returns", "sale_return_lines",
                "customers", "customer_payments", "sync_batches",
                "alerts", "integrity_checks"), // ADR-0049: the converged owners of the two pull surfaces.
            async (connection, ct) =>
            {
                var result = new PageApplication();

                // Applied in page order, each guarded on its own, all inside the single page
                // transaction.
                foreach (var change in page.Changes)
                {
                    await ApplyGuardedAsync(connection, change, lineage, now, result, SourcePull, ct).ConfigureAwait(false);
                }

                // Once per page, over every batch the page touched. NEVER inside the per-event
                // work: that was the O(events²) that made the desktop simulation's catch-up drag.
                await RebuildTouchedBatchesAsync(connection, result, now, ct).ConfigureAwait(false);
                // Follows the batch rebuild. Every touched customer is recomputed once, from the
                // rows the page left behind.
                await RebuildTouchedCustomersAsync(connection, result, now, ct).ConfigureAwait(false);

                // The cursor is saved in the same transaction as the events it covers. If anything
                // in the page throws, the cursor stays put and the whole page is pulled again from
                // the same cursor. The re-apply is then idempotent per event.
                // last_pulled_server_seq only rises: stored 900 with a page reporting 850 keeps
                // 900. last_pull_cursor takes the page's value as given, and last_error is
                // cleared.
                await SaveCursorAsync(connection, page, now, ct).ConfigureAwait(false);
                // MAX keeps safe_seq_seen monotonic. A page reporting a lower safe sequence than
                // one already seen leaves it unchanged.
                await ExecuteAsync(connection, SaveSafeSeqSeenSql, ct,
                    ("@safe", page.SafeSeq),
                    ("@now", now)).ConfigureAwait(false);

                // One row per PULL turn that brought something (ACCEPTANCE-TEMPLATE §7.14b).
                // Recorded here, in the same transaction as what it records — see the note at
                // the top of this file.
                await RecordPullBatchAsync(connection, page, result, now, ct).ConfigureAwait(false);
                return result;
            },
            cancellationToken);
    }

    const string MainMovementRole = "Main";
}
