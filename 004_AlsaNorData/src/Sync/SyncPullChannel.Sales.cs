/*
 * Applies pulled Sale and SaleLine envelopes to the local SQLite store, inserting each row whole
 * or recording why it cannot be stored. Both apply methods follow the same sequence: check that
 * the payload carries every required field, compare it with any row already stored, look up the
 * parents the foreign keys need, and check for a unique key that a different row holds. Only after
 * all of that do they insert. Refusals are written through MalformedAsync or WriteConflictAsync on
 * the same connection. Conflicts and applied rows are counted on the shared PageApplication, which
 * also collects the customers whose credit a sale touched.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

public sealed partial class SyncPullChannel : ISyncPullChannel {
    /// <summary>
    /// Answers whether a row with this id exists in the named table. The table name is concatenated
    /// into the SQL text, because SQLite parameters can bind values but not identifiers. Only the
    /// id is bound, as big-endian bytes, the same form every insert in this file uses for ids.
    /// </summary>
    private static Task<bool> ParentExistsAsync(SqliteConnection connection, string table, Guid id,
                                                CancellationToken cancellationToken)
        => ExistsAsync(connection, "SELECT 1 FROM " + table + " WHERE id = @id LIMIT 1;", cancellationToken,
            ("@id", GuidBigEndian.ToBytes(id)));

    /// <summary>
    /// Looks for a cash session, other than the one whose id bytes are key, that is still Open for
    /// the same device and opening user. It returns that session's updated_at_utc, or null when
    /// there is none. LIMIT 1 means only one such session is reported even if several exist.
    /// </summary>
    private static async Task<long?> OtherOpenSessionAtAsync(SqliteConnection connection, byte[] key, Guid deviceId,
                                                             Guid openedByUserId, CancellationToken cancellationToken) {
        // The command is built on the caller's connection, and await using disposes it when the
        // method returns.
        await using var cmd = WriteGate.CreateCommand(connection);
        cmd.CommandText = "SELECT updated_at_utc\r\n"
                        + "  FROM cash_sessions\r\n"
                        + " WHERE device_id = @device\r\n"
                        + "   AND opened_by_user_id = @user\r\n"
                        + "   AND status = 'Open'\r\n"
                        + "   AND id <> @id\r\n"
                        + " LIMIT 1;";
        cmd.Parameters.Add(new SqliteParameter("@device", GuidBigEndian.ToBytes(deviceId)));
        cmd.Parameters.Add(new SqliteParameter("@user", GuidBigEndian.ToBytes(openedByUserId)));
        cmd.Parameters.Add(new SqliteParameter("@id", key));
        var scalar = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite hands integers back as long. When no row matches, ExecuteScalarAsync gives null,
        // and a NULL column gives DBNull, so both cases end up as null here.
        return scalar is long l ? l : null;
    }

    /// <summary>
    /// Inserts one Sale header from a pulled envelope, or refuses it. The stored-row comparison
    /// runs before the parent lookups. As a result, a re-delivered sale already held here ends at
    /// that comparison and never reaches the parent or invoice-number checks.
    /// </summary>
    private async Task ApplySaleAsync(SqliteConnection connection, PulledChange change, JsonElement payload,
                                      long now, PageApplication result, CancellationToken cancellationToken) {
        // Each id is tried under its wire name first and then under the generic name, so a payload
        // carrying only id still resolves a sale id.
        var saleId    = ReadWireOrBaselineId(payload, "sale_id")     ?? ReadWireOrBaselineId(payload, "id");
        // When the payload names no cashier or till, they are taken from the envelope's actor and
        // writing device. If those are also absent, the head check below refuses the sale.
        var cashierId = ReadWireOrBaselineId(payload, "app_user_id") ?? ActorOf(change);
        var tillId    = ReadWireOrBaselineId(payload, "device_id")   ?? WritingDeviceOf(change);

        // A Sale without a head -- a branch, a cashier, a till, an invoice number, a date and a total --
        // names nothing that can be inserted, and it is refused the same way a line with no branch is.
        if (! (saleId is { } sid && ReadWireOrBaselineId(payload, "branch_id") is { } branchId && cashierId is { } cashier && tillId is { } till &&
               ReadText(payload, "invoice_number") is { Length: > 0 } invoiceNumber && ReadText(payload, "business_date") is { Length: > 0 } businessDate &&
               ReadLong(payload, "total_amount") is { } totalAmount)) {
            // The refusal records total_amount when it can be read and 0 otherwise, since the head
            // check may have failed on the total itself.
            await MalformedAsync(connection, "Sale", change, now, result, "pull_payload_incomplete",
                "it is a Sale without a complete head -- an id, a branch, a cashier, a device, an " +
                "invoice number, a business date and a total are all required, and a till on a " +
                "build older than schema 40 sends no actor.", ReadLong(payload, "total_amount") ?? 0L, cancellationToken).ConfigureAwait(false);
            return;
        }

        // key is the sale id in the byte form used by every lookup, every conflict row and the
        // insert below.
        var key         = GuidBigEndian.ToBytes(sid);
        // A payload with no status is treated as Completed, which also means it must carry a cash
        // session to pass the next check.
        var status      = ReadText(payload, "status") ?? "Completed";
        // cash_session_id stays optional at this point; only the Parked check below decides
        // whether its absence is allowed.
        var cashSessionId    = ReadWireOrBaselineId(payload, "cash_session_id");
        var customerId       = ReadWireOrBaselineId(payload, "customer_id");
        var pharmacistId     = ReadWireOrBaselineId(payload, "pharmacist_user_id");
        var prescriptionId   = ReadWireOrBaselineId(payload, "prescription_id");
        var discountApprover = ReadWireOrBaselineId(payload, "discount_approved_by_user_id");
        var voidedBy         = ReadWireOrBaselineId(payload, "voided_by_user_id");
        // A missing credit amount counts as zero. When paid_amount is absent, the insert derives
        // it as total minus credit, floored at zero. For example, a total of 5000 with credit 1500
        // gives 3500, and credit 6000 gives 0.
        var creditAmount     = ReadLong(payload, "credit_amount") ?? 0L;

        // 004_commerce's CHECK forces a cash session on every sale that is not Parked. A non-Parked sale
        // that names no cash_session_id is an envelope minted before 2026-10-17; its sale_lines say the
        // same and are refused below.
        if (! string.Equals(status, ParkedSaleStatus, StringComparison.Ordinal) && cashSessionId is null) {
            // Parked is compared ordinally, so a status spelled in any other case is not Parked
            // and needs a session.
            await MalformedAsync(connection, "Sale", change, now, result, "pull_payload_incomplete",
                "it is a sale that is not Parked and names no cash session, which 004-commerce's CHECK " +
                "refuses. A Sale envelope minted before 2026-10-17 carries no cash_session_id, and its " +
                "lines will say the same.", totalAmount, cancellationToken).ConfigureAwait(false);
            return;
        }

        // 006's immunity trigger makes a stored sale final. Arriving again, it is compared on its total
        // and its status; differing is a dispute, and the stored row stands while a conflict row records it.
        var existing = await ReadLocalSaleAsync(connection, key, cancellationToken).ConfigureAwait(false);
        if (existing is { } local) {
            // Only total and status are compared. A re-sent sale that differs in any other field,
            // such as its discounts or customer, is treated as identical and left alone.
            if (local.TotalAmount != totalAmount || ! string.Equals(local.Status, status, StringComparison.Ordinal)) {
                await WriteConflictAsync(connection, "Sale", key, "LastWriterWinsRejected", change,
                    local.UpdatedAtUtc, now,
                    "this invoice is already on this device and its stored figures are the ones the receipt was printed from",
                    cancellationToken).ConfigureAwait(false);
                // Each conflict path increments ConflictsRaised and returns before MoneyApplied,
                // so a page's counts keep applied and refused rows apart.
                result.ConflictsRaised++;
                _log.LogWarning("sync.pull: sale {InvoiceNumber} arrived with a total or a status that differs from the one " +
                                "this device already holds. The stored row stands -- 006's immunity trigger makes it final -- " +
                                "and a conflict row records it.", invoiceNumber);
                return;
            }
            // With the same figures nothing is written and no counter moves, which makes
            // re-delivering an already applied sale harmless.
            _log.LogDebug("sync.pull: sale {InvoiceNumber} is already on this device with the same figures; the event changed nothing.", invoiceNumber);
            return;
        }

        // A sale whose branch, cashier, till, voider, discount approver, customer, pharmacist or prescription
        // is unknown here is refused: a foreign key refuses a parent this device has never seen, and nothing
        // will re-deliver the event.
        var missing = await MissingParentTableAsync(connection, cancellationToken,
            ("branches", branchId), ("devices", till), ("app_users", cashier),
            ("app_users", pharmacistId), ("app_users", discountApprover), ("app_users", voidedBy),
            ("cash_sessions", cashSessionId), ("customers", customerId), ("prescriptions", prescriptionId)).ConfigureAwait(false);
        // missing names the table whose row was not found. No local row exists for this sale, so
        // the conflict records no local timestamp and passes null.
        if (missing is not null) {
            await WriteConflictAsync(connection, "Sale", key, "MissingForeignKey", change, null, now,
                "no " + missing + " row on this device for sale " + invoiceNumber,
                cancellationToken).ConfigureAwait(false);
            result.ConflictsRaised++;
            _log.LogWarning("sync.pull: sale {InvoiceNumber} names a {MissingTable} row this device has never seen, so the " +
                            "invoice was not applied and nothing will re-deliver it. Its lines and its tenders are refused " +
                            "on this same sale, and its drawer row is refused on it too for as long as reference_doc_type is " +
                            "'Sale' -- which is the one value ApplyCashMovementAsync treats as a parent, and the reason it " +
                            "has to.", invoiceNumber, missing);
            return;
        }

        // FirstLongAsync returns a value from another sale, excluding this sale's own id, that
        // already holds this invoice number. That value is passed to the conflict row as the
        // stored side's timestamp.
        if (await FirstLongAsync(connection, OtherSaleWithInvoiceSql, cancellationToken,
                ("@invoice", invoiceNumber), ("@id", key)).ConfigureAwait(false) is { } heldAt) {
            await WriteConflictAsync(connection, "Sale", key, "DuplicateKey", change, heldAt, now,
                "another sale on this device already holds invoice number " + invoiceNumber, cancellationToken).ConfigureAwait(false);
            result.ConflictsRaised++;
            _log.LogWarning("sync.pull: invoice number {InvoiceNumber} is already held on this device by a different " +
                            "sale, which ux_sales_invoice_number refuses. The arriving invoice was not applied.", invoiceNumber);
            return;
        }

        // The head values were proven non-null above. Optional columns the payload lacks are bound
        // as DBNull so they become NULL. A few columns get a default instead: sale time falls back
        // to the envelope's OccurredAtUtc, and payment method falls back to Cash.
        await ExecuteAsync(connection, InsertSaleSql, cancellationToken,
            ("@id", key),
            ("@branch", GuidBigEndian.ToBytes(branchId)),
            ("@invoice", invoiceNumber),
            ("@soldAt", ReadLong(payload, "sale_datetime_utc") ?? change.OccurredAtUtc),
            ("@businessDate", businessDate),
            ("@session", ToBytesOrNull(cashSessionId) ?? (object)DBNull.Value),
            ("@user", GuidBigEndian.ToBytes(cashier)),
            ("@pharmacist", ToBytesOrNull(pharmacistId) ?? (object)DBNull.Value),
            ("@customer", ToBytesOrNull(customerId) ?? (object)DBNull.Value),
            ("@prescription", ToBytesOrNull(prescriptionId) ?? (object)DBNull.Value),
            ("@device", GuidBigEndian.ToBytes(till)),
            ("@subtotal", ReadLong(payload, "subtotal_amount") ?? (object)DBNull.Value),
            ("@lineDiscount", ReadLong(payload, "line_discount_amount") ?? (object)DBNull.Value),
            ("@invoiceDiscount", ReadLong(payload, "invoice_discount_amount") ?? (object)DBNull.Value),
            ("@discountReason", ReadText(payload, "discount_reason") ?? (object)DBNull.Value),
            ("@discountApprover", ToBytesOrNull(discountApprover) ?? (object)DBNull.Value),
            ("@taxableBase", ReadLong(payload, "taxable_base_amount") ?? (object)DBNull.Value),
            ("@tax", ReadLong(payload, "tax_amount") ?? (object)DBNull.Value),
            ("@rounding", ReadLong(payload, "rounding_adjustment_amount") ?? (object)DBNull.Value),
            ("@total", totalAmount),
            ("@paid", ReadLong(payload, "paid_amount") ?? Math.Max(0L, totalAmount - creditAmount)),
            ("@change", ReadLong(payload, "change_amount") ?? (object)DBNull.Value),
            ("@credit", creditAmount),
            ("@insurance", ReadLong(payload, "insurance_amount") ?? (object)DBNull.Value),
            ("@cost", ReadLong(payload, "cost_of_goods_amount") ?? (object)DBNull.Value),
            ("@method", ReadText(payload, "payment_method") ?? "Cash"),
            ("@status", status),
            ("@voidReason", ReadText(payload, "void_reason") ?? (object)DBNull.Value),
            ("@voidedAt", ReadLong(payload, "voided_at_utc") ?? (object)DBNull.Value),
            ("@voidedBy", ToBytesOrNull(voidedBy) ?? (object)DBNull.Value),
            ("@offline", ReadLong(payload, "is_offline_created") ?? (object)DBNull.Value),
            ("@printed", ReadLong(payload, "printed_count") ?? (object)DBNull.Value),
            ("@notes", ReadText(payload, "notes") ?? (object)DBNull.Value),
            ("@rowVersion", ReadLong(payload, "row_version") ?? (object)DBNull.Value),
            ("@now", now)).ConfigureAwait(false);
        // The sale counts as applied only once the insert has run without throwing.
        result.MoneyApplied++;
        // A customer is marked as touched only when the sale carries a non-zero credit amount,
        // negative values included. Cash-only sales for a named customer are not collected.
        if (customerId is { } custId && (ReadLong(payload, "credit_amount") ?? 0L) != 0L) {
            result.TouchedCustomers.Add(custId);
        }
    }

    /// <summary>
    /// Applies one invoice line -- sale_lines is frozen by 006's triggers the instant the row lands, so
    /// a line is inserted whole or skipped whole, never fixed up afterwards.
    ///
    /// A line whose branch, sale, item or batch this device has never seen is not storable; it is a
    /// conflict row.
    /// </summary>
    private async Task ApplySaleLineAsync(SqliteConnection connection, PulledChange change, JsonElement payload,
                                          long now, PageApplication result, CancellationToken cancellationToken) {
        // The same fallback as for the sale id: the wire name sale_line_id first, then id.
        var lineId = ReadWireOrBaselineId(payload, "sale_line_id") ?? ReadWireOrBaselineId(payload, "id");

        // Every value the insert binds without a DBNull fallback must be present here. Text must
        // also be non-empty, so an empty item name refuses the line.
        if (! (lineId is { } id && ReadWireOrBaselineId(payload, "sale_id") is { } saleId &&
               ReadWireOrBaselineId(payload, "branch_id") is { } branchId && ReadWireOrBaselineId(payload, "item_id") is { } itemId &&
               ReadWireOrBaselineId(payload, "item_batch_id") is { } batchId &&
               ReadText(payload, "item_name_snapshot") is { Length: > 0 } itemName &&
               ReadLong(payload, "line_no") is { } lineNo && ReadLong(payload, "draft_line_no") is { } draftLineNo &&
               ReadLong(payload, "qty_base") is { } qtyBase && ReadLong(payload, "units_per_pack_snapshot") is { } unitsPerPack &&
               ReadLong(payload, "unit_price") is { } unitPrice && ReadLong(payload, "gross_amount") is { } grossAmount &&
               ReadLong(payload, "line_total_amount") is { } lineTotal)) {
            // As for a sale, the recorded amount is the line total when it can be read and 0
            // otherwise.
            await MalformedAsync(connection, SaleLineWireType, change, now, result, "pull_payload_incomplete",
                "it is a SaleLine this build cannot complete. The row is frozen the moment it lands, so a line is " +
                "applied whole or not at all; an envelope minted before 2026-10-17 carries no branch and no item name.",
                ReadLong(payload, "line_total_amount") ?? 0L, cancellationToken).ConfigureAwait(false);
            return;
        }

        var key = GuidBigEndian.ToBytes(id);

        // Stored lines are compared on line_total_amount alone. created_at_utc is read so that a
        // conflict can record the stored row's timestamp.
        var existing = await ReadLocalMoneyRowAsync(connection,
            "SELECT line_total_amount, created_at_utc FROM sale_lines WHERE id = @id;", key, cancellationToken).ConfigureAwait(false);
        if (existing is { } local) {
            // A differing unit price or quantity with the same total is not treated as a dispute;
            // only the total decides.
            if (local.Amount != lineTotal) {
                await WriteConflictAsync(connection, SaleLineWireType, key, "LastWriterWinsRejected", change,
                    local.CreatedAtUtc, now,
                    "this invoice line is already on this device and 006's immunity trigger makes it final",
                    cancellationToken).ConfigureAwait(false);
                result.ConflictsRaised++;
                _log.LogWarning("sync.pull: sale line {LineId} arrived with a line total that differs from the one already " +
                                "stored. sale_lines cannot be updated at all, so the stored row stands and a conflict row " +
                                "records it.", id);
                return;
            }
            _log.LogDebug("sync.pull: sale line {LineId} is already on this device with the same total.", id);
            return;
        }

        // The sale itself must already be stored here. A line pulled before its sale header is
        // therefore refused as a missing sales row rather than held back for later.
        var missing = await MissingParentTableAsync(connection, cancellationToken,
            ("branches", branchId), ("sales", saleId), ("items", itemId), ("item_batches", batchId)).ConfigureAwait(false);
        if (missing is not null) {
            await WriteConflictAsync(connection, SaleLineWireType, key, "MissingForeignKey", change, null, now,
                "no " + missing + " row on this device for this invoice line",
                cancellationToken).ConfigureAwait(false);
            result.ConflictsRaised++;
            _log.LogWarning("sync.pull: sale line {LineId} names a {MissingTable} row this device has never seen, so the " +
                            "line was not applied and nothing will re-deliver it.", id, missing);
            return;
        }

        // The position is keyed by sale and line_no, excluding this line's own id. draft_line_no
        // plays no part in this check.
        if (await FirstLongAsync(connection, OtherLineAtSql, cancellationToken,
                ("@sale", GuidBigEndian.ToBytes(saleId)), ("@lineNo", lineNo), ("@id", key)).ConfigureAwait(false) is { } heldAt) {
            await WriteConflictAsync(connection, SaleLineWireType, key, "DuplicateKey", change, heldAt, now,
                "another row on this device already holds this position in the invoice", cancellationToken).ConfigureAwait(false);
            result.ConflictsRaised++;
            _log.LogWarning("sync.pull: sale line {LineId} claims line {LineNo} of an invoice where a different row already " +
                            "sits, which ux_sale_lines_line refuses. Nothing was applied.", id, lineNo);
            return;
        }

        // Every required value from the head check is bound as read. Absent optional snapshots,
        // such as batch number, expiry, pack price and unit cost, are bound as DBNull.
        await ExecuteAsync(connection, InsertSaleLineSql, cancellationToken,
            ("@id", key),
            ("@branch", GuidBigEndian.ToBytes(branchId)),
            ("@sale", GuidBigEndian.ToBytes(saleId)),
            ("@lineNo", lineNo),
            ("@draftLineNo", draftLineNo),
            ("@item", GuidBigEndian.ToBytes(itemId)),
            ("@batch", GuidBigEndian.ToBytes(batchId)),
            ("@itemName", itemName),
            ("@batchNo", ReadText(payload, "batch_no_snapshot") ?? (object)DBNull.Value),
            ("@expiry", ReadText(payload, "expiry_date_snapshot") ?? (object)DBNull.Value),
            ("@qty", qtyBase),
            ("@packs", ReadLong(payload, "qty_packs_display") ?? (object)DBNull.Value),
            ("@unitsPerPack", unitsPerPack),
            ("@unitPrice", unitPrice),
            ("@packPrice", ReadLong(payload, "pack_price_applied") ?? (object)DBNull.Value),
            ("@unitCost", ReadLong(payload, "unit_cost_snapshot") ?? (object)DBNull.Value),
            ("@gross", grossAmount),
            ("@lineDiscount", ReadLong(payload, "line_discount_amount") ?? (object)DBNull.Value),
            ("@taxRate", ReadLong(payload, "tax_rate_bp") ?? (object)DBNull.Value),
            ("@tax", ReadLong(payload, "tax_amount") ?? (object)DBNull.Value),
            ("@lineTotal", lineTotal),
            ("@prescriptionItem", ReadLong(payload, "is_prescription_item") ?? (object)DBNull.Value),
            ("@dosage", ReadText(payload, "dosage_note") ?? (object)DBNull.Value),
            ("@now", now)).ConfigureAwait(false);
        // Lines count toward MoneyApplied the same way sale headers do, so the counter does not
        // tell the two apart.
        result.MoneyApplied++;
    }
}
