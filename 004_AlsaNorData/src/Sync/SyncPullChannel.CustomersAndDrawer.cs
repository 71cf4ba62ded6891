/*
 * Applies pulled sync changes for customers, customer debt collections, expense categories and
 * drawer documents to the local SQLite database. Each apply method reads its fields from the JSON
 * payload, and for some ids falls back to the change envelope. It then checks for an existing row
 * and for clashing or missing related rows before it writes with ExecuteAsync. A problem is
 * recorded as a conflict row or a malformed-payload entry rather than thrown. Each outcome is
 * tallied on the shared PageApplication result, and paths that apply or skip a collection add its
 * customer to TouchedCustomers.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

public sealed partial class SyncPullChannel : ISyncPullChannel
{
    private Task UpdateCustomerAsync(
        SqliteConnection connection,
        byte[] key,
        JsonElement payload,
        long rowVersion,
        long now,
        CancellationToken cancellationToken) =>
        ExecuteAsync(
            connection,
            UpdateCustomerSql,
            cancellationToken,
            ("@id", key),
            ("@code", ReadText(payload, "customer_code") ?? (object)DBNull.Value),
            ("@name", ReadText(payload, "full_name") ?? (object)DBNull.Value),
            ("@phone", ReadText(payload, "phone") ?? (object)DBNull.Value),
            ("@nationalId", ReadText(payload, "national_id") ?? (object)DBNull.Value),
            ("@address", ReadText(payload, "address") ?? (object)DBNull.Value),
            ("@gender", ReadText(payload, "gender") ?? (object)DBNull.Value),
            ("@allergies", ReadText(payload, "allergies_note") ?? (object)DBNull.Value),
            ("@creditAllowed", ReadBool(payload, "is_credit_allowed") is { } cred ? cred ? (object)1L : 0L : DBNull.Value),
            ("@limitClaimed", ClaimsValue(payload, "credit_limit_amount") ? 1L : 0L),
            ("@creditLimit", ReadLong(payload, "credit_limit_amount") ?? (object)DBNull.Value),
            ("@wholesale", ReadBool(payload, "is_wholesale") is { } wh ? wh ? (object)1L : 0L : DBNull.Value),
            ("@deleted", ReadBool(payload, "is_deleted") is { } dl ? dl ? (object)1L : 0L : DBNull.Value),
            ("@rowVersion", rowVersion),
            ("@now", now));

    /// <summary>
    /// Runs five steps in order: check the required fields, check for a replay of the same id,
    /// check that the payment number is not already held, check that parent rows exist, then settle
    /// the approver and insert. Every early return leaves customer_payments untouched. Only the
    /// final insert increments MoneyApplied.
    /// </summary>
    private async Task ApplyCustomerPaymentAsync(
        SqliteConnection connection,
        PulledChange change,
        JsonElement payload,
        long now,
        PageApplication result,
        CancellationToken cancellationToken)
    {
        // The actor and the writing device may ride on the ENVELOPE rather than in the payload,
        // so the payload is read first and then the envelope the cloud sent it in.
        if ((ReadWireOrBaselineId(payload, "customer_payment_id")
                ?? ReadWireOrBaselineId(payload, "id")) is not { } id
            || ReadWireOrBaselineId(payload, "branch_id") is not { } branchId
            || ReadWireOrBaselineId(payload, "customer_id") is not { } customerId
            || (ReadWireOrBaselineId(payload, "app_user_id") ?? ActorOf(change)) is not { } appUserId
            || (ReadWireOrBaselineId(payload, "device_id") ?? WritingDeviceOf(change)) is not { } deviceId
            || ReadText(payload, "payment_number") is not { Length: > 0 } paymentNumber
            || ReadText(payload, "business_date") is not { Length: > 0 } businessDate
            || ReadLong(payload, "amount") is not { } amount)
        {
            // Any one absent required field lands here. The amount passed along is the payload's
            // amount when it could be read, otherwise 0. For example, a payload with no device id
            // but amount 2500 is reported with 2500.
            await MalformedAsync(
                    connection,
                    CustomerPaymentWireType,
                    change,
                    now,
                    result,
                    "pull_payload_incomplete",
                    "it is a CustomerPayment without a complete row -- an id, a branch, a customer, "
                        + "an actor, a writing device, a number, a business date and an amount are "
                        + "all required. The actor and the device come off the ENVELOPE, and the "
                        + "production payload names neither, so a collection pushed by a till on a "
                        + "build older than schema 40 arrives with no actor at all.",
                    ReadLong(payload, "amount") ?? 0,
                    cancellationToken)
                .ConfigureAwait(false);
            // Returning here keeps a partial row out of the append-only table.
            return;
        }

        // This byte form of the id is the @id used by every lookup and by the insert below.
        byte[] key = GuidBigEndian.ToBytes(id);

        // The row already here IS this payload's own write, so the idempotent answer is to do
        // nothing -- BUT ONLY when the money matches. When it does not, the stored collection
        // stands and a conflict row records that the event in hand named an amount this row does
        // not hold.
        if (await ReadLocalMoneyRowAsync(
                connection,
                "SELECT amount, received_at_utc FROM customer_payments WHERE id = @id;",
                key,
                cancellationToken).ConfigureAwait(false) is { } same)
        {
            // The stored row's received_at_utc is what goes out as same.CreatedAtUtc, and it
            // becomes the conflict's local timestamp.
            if (same.Amount != amount)
            {
                await WriteConflictAsync(
                        connection,
                        CustomerPaymentWireType,
                        key,
                        "LastWriterWinsRejected",
                        change,
                        localUpdatedAtUtc: same.CreatedAtUtc,
                        now,
                        $"this collection is already on this device and customer_payments is "
                            + "append-only",
                        cancellationToken)
                    .ConfigureAwait(false);
                // A mismatched replay counts only as a conflict, and the customer is not added to
                // TouchedCustomers.
                result.ConflictsRaised++;

                _log.LogWarning(
                    "sync.pull: debt collection {PaymentId} arrived with an amount that differs "
                    + "from the one already stored. The stored row stands and a conflict row "
                    + "records it, because a changed collection would restate a customer's "
                    + "balance.",
                    id);
                return;
            }

            // A replay whose amount matches is counted as already present and still marks the
            // customer as touched, just as a fresh insert does at the end.
            result.TouchedCustomers.Add(customerId);
            result.RowAlreadyPresent++;
            return;
        }

        // payment_number is not an identifier anyone may take twice.
        if (await FirstLongAsync(
                connection, OtherPaymentWithNumberSql, cancellationToken,
                ("@number", paymentNumber), ("@id", key)).ConfigureAwait(false) is { } holder)
        {
            // The value OtherPaymentWithNumberSql returns for the other row fills the argument
            // slot that the other calls pass as localUpdatedAtUtc.
            await WriteConflictAsync(
                    connection,
                    CustomerPaymentWireType,
                    key,
                    "DuplicateKey",
                    change,
                    holder,
                    now,
                    $"collection number {paymentNumber} is already held by another row",
                    cancellationToken)
                .ConfigureAwait(false);
            result.ConflictsRaised++;
            return;
        }

        // These four ids are optional, and a missing one reaches the insert as DBNull through
        // ToBytesOrNull.
        var saleId = ReadWireOrBaselineId(payload, "sale_id");
        var cashSessionId = ReadWireOrBaselineId(payload, "cash_session_id");
        var reverses = ReadWireOrBaselineId(payload, "reverses_payment_id");
        var approver = ReadWireOrBaselineId(payload, "approved_by_user_id");

        // A collection naming a parent row this device has never seen is not applied; a conflict
        // row records which table is missing and how the customer's balance here is off.
        if (await MissingParentTableAsync(
                connection,
                cancellationToken,
                ("branches", branchId),
                ("customers", customerId),
                ("app_users", appUserId),
                ("devices", deviceId),
                ("sales", saleId),
                ("cash_sessions", cashSessionId),
                ("customer_payments", reverses))
            .ConfigureAwait(false) is { } missing)
        {
            // A negative amount is treated as a reversal. For example, -500 produces the "lower
            // than the pharmacy's books" wording and 500 produces "higher". The approver is left
            // out of the parent list above and is checked on its own at the next step, so a
            // missing approver alone never blocks the insert.
            var direction = amount < 0
                ? "lower than the pharmacy's books, because the debt this reversal put back reads "
                    + "as still paid"
                : "higher than the pharmacy's books by this amount";

            await WriteConflictAsync(
                    connection,
                    CustomerPaymentWireType,
                    key,
                    "MissingForeignKey",
                    change,
                    localUpdatedAtUtc: null,
                    now,
                    $"no {missing} row on this device for this collection; the customer's balance "
                        + $"here is {direction}",
                    cancellationToken)
                .ConfigureAwait(false);
            result.ConflictsRaised++;

            _log.LogWarning(
                "sync.pull: debt collection {PaymentId} names a {MissingTable} row this device has "
                + "never seen, so it was not applied and nothing will re-deliver it. The "
                + "customer's balance on this device is {Direction}.",
                id, missing, direction);
            return;
        }

        // The approver is stored as-is when its row is present; when it is not, the collection
        // is still applied without him and the gap is recorded rather than discarded.
        Guid? storedApprover = approver;

        // This runs only when the payload named an approver. An unknown approver clears
        // storedApprover and raises a conflict, and the method then carries on to the insert.
        if (approver is { } named
            && await MissingParentTableAsync(
                connection,
                cancellationToken,
                ("app_users", named)).ConfigureAwait(false) is not null)
        {
            // Clearing this makes @approver bind DBNull at the insert.
            storedApprover = null;

            await WriteConflictAsync(
                    connection,
                    CustomerPaymentWireType,
                    key,
                    "MissingForeignKey",
                    change,
                    localUpdatedAtUtc: null,
                    now,
                    "this collection was approved by a user with no app_users row on this device; "
                        + "the collection is applied without him and he is still in the cloud's "
                        + "event log",
                    cancellationToken)
                .ConfigureAwait(false);
            result.ConflictsRaised++;

            _log.LogWarning(
                "sync.pull: debt collection {PaymentId} was approved by a user this device has "
                + "never seen, so it is stored with no approver. The money and the customer's "
                + "balance are correct; the second signature behind it is only in the cloud's "
                + "event log.",
                id);
        }

        // Absent optional fields get fixed values here. received_at_utc falls back to the
        // envelope's OccurredAtUtc, method to "Cash", reference to an empty string, and notes to
        // "note" and then an empty string.
        await ExecuteAsync(
                connection,
                InsertCustomerPaymentSql,
                cancellationToken,
                ("@id", key),
                ("@branch", GuidBigEndian.ToBytes(branchId)),
                ("@number", paymentNumber),
                ("@customer", GuidBigEndian.ToBytes(customerId)),
                ("@sale", ToBytesOrNull(saleId) ?? (object)DBNull.Value),
                ("@session", ToBytesOrNull(cashSessionId) ?? (object)DBNull.Value),
                ("@receivedAt", ReadLong(payload, "received_at_utc") ?? change.OccurredAtUtc),
                ("@date", businessDate),
                ("@amount", amount),
                ("@method", ReadText(payload, "method") ?? "Cash"),
                ("@reference", ReadText(payload, "reference") ?? string.Empty),
                ("@reverses", ToBytesOrNull(reverses) ?? (object)DBNull.Value),
                ("@user", GuidBigEndian.ToBytes(appUserId)),
                ("@approver", ToBytesOrNull(storedApprover) ?? (object)DBNull.Value),
                ("@device", GuidBigEndian.ToBytes(deviceId)),
                ("@notes", ReadText(payload, "notes")
                    ?? ReadText(payload, "note")
                    ?? string.Empty),
                ("@now", now))
            .ConfigureAwait(false);

        // Only a freshly inserted collection reaches this line, so MoneyApplied counts new rows
        // and not replays.
        result.MoneyApplied++;
        result.TouchedCustomers.Add(customerId);
    }

    /// <summary>
    /// Upserts an expense category keyed on its id. It first rejects a missing id or a name already
    /// held by another live row. An existing id then takes the UPDATE, and a new id takes the
    /// INSERT only when it has a name. Both write paths add one to MasterApplied.
    /// </summary>
    private async Task ApplyExpenseCategoryAsync(
        SqliteConnection connection,
        PulledChange change,
        JsonElement payload,
        long now,
        PageApplication result,
        CancellationToken cancellationToken)
    {
        // The live event's spelling first, then the baseline row's.
        if ((ReadWireOrBaselineId(payload, "expense_category_id")
                ?? ReadWireOrBaselineId(payload, "id")) is not { } id)
        {
            // Categories carry no money, so 0 goes in the amount position.
            await MalformedAsync(
                    connection,
                    ExpenseCategoryWireType,
                    change,
                    now,
                    result,
                    "pull_payload_incomplete",
                    "it is an ExpenseCategory naming no category id in either spelling -- "
                        + "neither `expense_category_id` on a live event nor `id` on a baseline "
                        + "row.",
                    0,
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        byte[] key = GuidBigEndian.ToBytes(id);

        // The name is trimmed, so a whitespace-only name_ar becomes empty and is treated as no
        // name. That keeps it out of both the uniqueness check and the insert.
        var name = ReadText(payload, "name_ar")?.Trim();

        // ux_expense_categories_name is PARTIAL -- WHERE is_deleted = 0 -- so this check is too:
        // two categories may share a name while one of them is deleted, and only a second LIVE
        // row would abort.
        if (name is { Length: > 0 }
            && await FirstLongAsync(
                    connection, OtherCategoryWithNameSql, cancellationToken,
                    ("@name", name), ("@id", key)).ConfigureAwait(false) is { } heldSince)
        {
            // The value OtherCategoryWithNameSql returns for the holding row fills the
            // local-timestamp slot of the conflict.
            await WriteConflictAsync(
                    connection,
                    ExpenseCategoryWireType,
                    key,
                    "DuplicateKey",
                    change,
                    heldSince,
                    now,
                    $"category name {name} is already held by another live row on this device; "
                        + "ux_expense_categories_name is partial on is_deleted = 0 and would abort "
                        + "the whole event, taking anything else in it with it",
                    cancellationToken)
                .ConfigureAwait(false);
            result.ConflictsRaised++;
            return;
        }

        // INSERT or UPDATE: a row already here takes the payload's columns through the guarded
        // UPDATE, and only a brand-new id goes through the INSERT.
        object nameValue = name is { Length: > 0 } ? name : DBNull.Value;
        // Read once and bound differently on the two paths: three-way on the UPDATE, and
        // false-when-absent on the INSERT.
        bool? payloadDel = ReadBool(payload, "is_deleted");

        if (await ExistsAsync(
                connection,
                "SELECT 1 FROM expense_categories WHERE id = @id LIMIT 1;",
                cancellationToken,
                ("@id", key)).ConfigureAwait(false))
        {
            // An existing row can receive DBNull for the name, sort order and deleted flag when
            // the payload omits them. What the SQL does with each DBNull is up to
            // UpdateExpenseCategorySql.
            await ExecuteAsync(
                    connection,
                    UpdateExpenseCategorySql,
                    cancellationToken,
                    ("@id", key),
                    ("@name", nameValue),
                    ("@sortOrder", ReadLong(payload, "sort_order") ?? (object)DBNull.Value),
                    ("@deleted", payloadDel is { } del ? del ? (object)1L : 0L : DBNull.Value),
                    ("@now", now))
                .ConfigureAwait(false);
            // The missing-name check below is skipped for existing rows, so an update without a
            // name is still counted as applied.
            result.MasterApplied++;
            return;
        }

        // A brand-new row needs its name -- CHECK (TRIM(name_ar) <> '').
        if (name is not { Length: > 0 })
        {
            // Reached only for an id not yet in expense_categories, where a blank name would break
            // the table's CHECK.
            await MalformedAsync(
                    connection,
                    ExpenseCategoryWireType,
                    change,
                    now,
                    result,
                    "pull_payload_incomplete",
                    "it is a new ExpenseCategory with no name, and 020's `CHECK (TRIM(name_ar) <> "
                        + "'')` refuses one -- a category with no name renders as a blank line on "
                        + "the drawer's ledger and there is no other column to tell it apart by.",
                    0,
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // A new row defaults to sort order 0 and not deleted. For example, a payload with no
        // sort_order and no is_deleted inserts 0 and 0.
        await ExecuteAsync(
                connection,
                InsertExpenseCategorySql,
                cancellationToken,
                ("@id", key),
                ("@name", name),
                ("@sortOrder", ReadLong(payload, "sort_order") ?? 0L),
                ("@deleted", payloadDel is { } insDel && insDel ? 1L : 0L),
                ("@now", now))
            .ConfigureAwait(false);
        result.MasterApplied++;
    }

    /// <summary>
    /// One wire type for the whole drawer transaction. Dispatch on which id the payload carries:
    /// an expense first, then an employee advance; a payload naming neither is left alone.
    /// </summary>
    private async Task ApplyDrawerDocumentAsync(
        SqliteConnection connection,
        PulledChange change,
        JsonElement payload,
        long now,
        PageApplication result,
        CancellationToken cancellationToken)
    {
        // The expense id is checked first, so a payload that carries both an expense_id and an
        // employee_advance_id is applied only as an expense.
        if (ReadWireOrBaselineId(payload, "expense_id").HasValue)
        {
            await ApplyExpenseAsync(connection, change, payload, now, result, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // A payload with neither id falls through without touching the database or any counter on
        // result.
        if (ReadWireOrBaselineId(payload, "employee_advance_id").HasValue)
        {
            await ApplyEmployeeAdvanceAsync(connection, change, payload, now, result, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
