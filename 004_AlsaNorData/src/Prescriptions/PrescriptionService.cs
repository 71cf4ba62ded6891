using System.Data.Common;
using System.Text;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Prescriptions;

/// <summary>
/// The prescription book, and the step that decides what a prescription costs
/// and whether it happened at all.
///
/// <para>
/// A prescription is <b>priced the moment a pharmacist reviews it</b>, and the
/// price is fixed then. Until review it has no total, because a prescription is
/// written in Arabic — "ibuprofin 400 one strip", "a litre of Dettol" — and a
/// written line comes out unmatched more often than it comes out right, so no
/// honest total exists before a pharmacist has matched each line to an item.
/// </para>
///
/// <para>
/// Review and collection are <b>separate facts with separate actors and separate
/// times</b>, because nobody fetches the medicine he typed. The patient arrives
/// later, or sends someone, and the pharmacist goes to the shelf and finds the
/// product that is actually on it — possibly another brand. So: the pharmacist
/// who reads the prescription carries the *clinical* responsibility; the
/// assistant who walks the shelf carries the *picking* responsibility. Both are
/// recorded, and they need not be the same person — on a two-person shift they
/// usually are not.
/// </para>
///
/// <para>
/// The price on a prescription is fixed at review, and what is picked up
/// afterwards is whatever was priced. Collecting the prescription requires every
/// line's checkbox, so a line with no physical item behind it cannot be collected.
/// </para>
///
/// <para>
/// <b>No drug advice.</b> This records who wrote what, who matched it, and who
/// handed it over; it has no view of dosage, interactions, age or the
/// prescriber, and a draft still holds a line the pharmacist has not yet matched
/// to any catalogue item.
/// </para>
///
/// <para>
/// <b>Collection never deducts stock.</b> Nothing in this class decrements a batch.
/// </para>
/// </summary>
public sealed class PrescriptionService
{
    /// <summary>The entity type used for outbox rows and the audit log.</summary>
    public const string EntityType = "prescription";

    /// <summary>The queue, in arrival order, with the receipt totals the cashier needs.</summary>
    internal const string QueueSql = """
        SELECT p.id, p.patient_name, u.display_name, p.reviewed_at_utc, p.total_amount,
               (SELECT COUNT(*) FROM prescription_lines l WHERE l.prescription_id = p.id),
               (SELECT COUNT(*) FROM prescription_lines l WHERE l.prescription_id = p.id AND l.is_checked = 0)
          FROM prescriptions p
          LEFT JOIN app_users u ON u.id = p.reviewed_by_user_id
         WHERE p.status = 'Reviewed' AND p.branch_id = @branch AND p.is_deleted = 0
         ORDER BY p.reviewed_at_utc;
        """;

    /// <summary>One prescription's head.</summary>
    internal const string HeadSql = """
        SELECT p.id, p.patient_name, p.prescription_date, p.status,
               p.reviewed_by_user_id, u.display_name, p.total_amount
          FROM prescriptions p
          LEFT JOIN app_users u ON u.id = p.reviewed_by_user_id
         WHERE p.id = @id;
        """;

    /// <summary>One prescription's lines, in the order they were written.</summary>
    internal const string LinesSql = """
        SELECT l.id, l.line_no, l.written_text, l.item_id, i.name_ar,
               l.qty_base, l.unit_price, l.line_total, l.is_checked
          FROM prescription_lines l
          LEFT JOIN items i ON i.id = l.item_id
         WHERE l.prescription_id = @id
         ORDER BY l.line_no;
        """;

    /// <summary>
    /// The current sale price of each line's matched item, from this branch's
    /// oldest usable batch.
    /// </summary>
    internal const string PriceSql = """
        SELECT l.id, l.written_text, l.item_id, l.qty_base,
               (SELECT b.sale_price
                  FROM item_batches b
                 WHERE b.branch_id = @branch AND b.item_id = l.item_id
                   AND b.is_deleted = 0 AND b.status = 'Active' AND b.qty_on_hand_base > 0
                 ORDER BY b.expiry_date, b.received_at_utc, b.id
                 LIMIT 1)
          FROM prescription_lines l
         WHERE l.prescription_id = @id
         ORDER BY l.line_no;
        """;

    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    /// <summary>Initializes a new instance.</summary>
    public PrescriptionService(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);

        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// Opens a prescription in <c>Draft</c>.
    /// </summary>
    public Task<Guid> CreateAsync(
        string patientNameAr,
        string? prescriptionDate,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(patientNameAr);

        // Ids and the time are taken before the gate runs, so a retried delegate reuses the same
        // values.
        var prescriptionId = Ids.NewId();
        var txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("prescriptions", "outbox_messages", "sync_gate"),
            async (SqliteConnection connection, CancellationToken ct) =>
            {
                // The branch and device come from this database's own identity, never from the
                // caller.
                var context = await ReadContextAsync(
                    connection, txnId, nowUtcMs, actingAppUserId, ct).ConfigureAwait(false);

                await using (var command = WriteGate.CreateCommand(connection))
                {
                    command.CommandText = """
                        INSERT INTO prescriptions
                            -- doctor_name IS NOT IN THIS LIST AND IT IS NOT AN OVERSIGHT.
                            -- The owner ruled on 2026-08-21 that this product records no
                            -- prescriber: where a prescription is wrong the responsibility is the
                            -- doctor's, and a pharmacy that keeps his name is a pharmacy that
                            -- invites the argument. Three real prescriptions measured the same day
                            -- carried no doctor name and no licence number in any case — a
                            -- specialty stamp and nothing else. The column keeps its '' default.
                            (id, branch_id, patient_name, prescription_date, status,
                             created_at_utc, created_by_user_id, updated_at_utc, updated_by_user_id,
                             updated_by_device_id)
                        VALUES
                            (@id, @branch, @patient, @date, 'Draft',
                             @now, @user, @now, @user, @device);
                        """;

                    command.Parameters.Add(Blob("@id", prescriptionId));
                    command.Parameters.Add(Blob("@branch", context.BranchId));
                    // The name is trimmed both here and in the outbox payload so the two stay
                    // identical.
                    command.Parameters.Add(new SqliteParameter("@patient", patientNameAr.Trim()));
                    // A blank or whitespace date is stored as the column's empty default (it is NOT NULL).
                    command.Parameters.Add(new SqliteParameter("@date", string.IsNullOrWhiteSpace(prescriptionDate) ? string.Empty : prescriptionDate));
                    command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    command.Parameters.Add(Blob("@user", actingAppUserId));
                    command.Parameters.Add(Blob("@device", context.DeviceId));

                    await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                await OutboxWriter.AppendAsync(
                    connection,
                    context,
                    new OutboxRow(
                        prescriptionId, "Prescription", prescriptionId,
                        OutboxOperation.Insert, "master", "Prescription", prescriptionId,
                        new CanonicalJsonBuilder()
                            .AddId("prescription_id", prescriptionId)
                            .AddId("branch_id", context.BranchId)
                            .Add("patient_name", patientNameAr.Trim())
                            .Add("status", "Draft")
                            .Build(),
                        Array.Empty<Guid>(),
                        100),
                    ct).ConfigureAwait(false);

                // No audit row for opening a draft.

                return prescriptionId;
            },
            cancellationToken);
    }

    /// <summary>
    /// Adds one line to a <c>Draft</c> prescription, in the order it was written.
    /// </summary>
    /// <param name="writtenText">What the doctor wrote.</param>
    /// <param name="itemId">The catalogue item, when the line has been matched.</param>
    /// <param name="qtyBase">Quantity in the item's base unit; positive.</param>
    public Task<Guid> AddLineAsync(
        Guid prescriptionId,
        string writtenText,
        Guid? itemId,
        long qtyBase,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(writtenText);
        // Zero and negative quantities are refused here, so a line can never price at a negative
        // total.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(qtyBase);

        Guid lineId = Ids.NewId();
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("prescription_lines"),
            async (SqliteConnection connection, CancellationToken ct) =>
            {
                // Status is read here to give a clear error. The line number from NextLineNoAsync
                // below is only stable because the gate serializes the read and the insert.
                string? status = await ReadStatusAsync(connection, prescriptionId, ct)
                    .ConfigureAwait(false)
                    ?? throw new UnknownPrescriptionException(prescriptionId);

                if (!string.Equals(status, "Draft", StringComparison.Ordinal))
                {
                    throw new PrescriptionNotDraftException(prescriptionId, status);
                }

                // The next number is one past the highest existing line_no. On an empty
                // prescription that is 1, and after lines 1 and 2 it is 3.
                long lineNo = await NextLineNoAsync(connection, prescriptionId, ct)
                    .ConfigureAwait(false);

                await using (var command = WriteGate.CreateCommand(connection))
                {
                    command.CommandText = """
                        INSERT INTO prescription_lines
                            (id, prescription_id, line_no, written_text, item_id, qty_base,
                             unit_price, line_total, is_checked, created_at_utc)
                        VALUES
                            (@id, @rx, @lineNo, @text, @item, @qty, 0, 0, 0, @now);
                        """;

                    command.Parameters.Add(Blob("@id", lineId));
                    command.Parameters.Add(Blob("@rx", prescriptionId));
                    command.Parameters.Add(new SqliteParameter("@lineNo", lineNo));
                    command.Parameters.Add(new SqliteParameter("@text", writtenText.Trim()));
                    // An unmatched line stores NULL for item_id; ReviewAsync later refuses it
                    // until it is matched.
                    command.Parameters.Add(itemId is { } value ? Blob("@item", value) : new SqliteParameter("@item", System.DBNull.Value));
                    command.Parameters.Add(new SqliteParameter("@qty", qtyBase));
                    command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));

                    await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                return lineId;
            },
            cancellationToken);
    }

    /// <summary>Matches a written line to a catalogue item.</summary>
    public Task MatchLineAsync(
        Guid lineId,
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        return _gate.ExecuteAsync(
            WriteIntent.On("prescription_lines"),
            async (SqliteConnection connection, CancellationToken ct) =>
            {
                await using (var command = WriteGate.CreateCommand(connection))
                {
                    // The subquery ties the change to the line's own prescription still being a
                    // Draft. A line id that does not exist also updates no rows and lands in the
                    // same exception.
                    command.CommandText = """
                        UPDATE prescription_lines
                           SET item_id = @item
                         WHERE id = @id
                           AND (SELECT status FROM prescriptions WHERE id = prescription_id) = 'Draft';
                        """;

                    command.Parameters.Add(Blob("@item", itemId));
                    command.Parameters.Add(Blob("@id", lineId));

                    // Exactly one row must change; anything else means the line is gone or its
                    // prescription has left Draft.
                    if (await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                    {
                        throw new PrescriptionNotDraftException(
                            lineId, "not a draft line");
                    }
                }

                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Reviews a <c>Draft</c>: prices every line at the item's current sale price
    /// and fixes the total.
    /// </summary>
    /// <remarks>
    /// A line <i>without</i> a catalogue item is refused, because its price is a
    /// name and its quantity a guess — it must be matched first. That is the
    /// whole point of keeping <see cref="PrescriptionLine.WrittenText"/> (next to
    /// <see cref="PrescriptionLine.ItemId"/>): the pharmacist reads it, matches
    /// it, and only then is the prescription priced.
    /// </remarks>
    public Task<long> ReviewAsync(
        Guid prescriptionId,
        Guid pharmacistUserId,
        CancellationToken cancellationToken = default)
    {
        // Guid.Empty is refused before the gate is entered, because the reviewer is written into
        // the row, the outbox and the audit entry.
        if (pharmacistUserId == Guid.Empty)
        {
            throw new ArgumentException(
                "A prescription review always names the pharmacist who read it; Guid.Empty names nobody.",
                nameof(pharmacistUserId));
        }

        // The event id is made once outside the gate. It names the outbox row, and the audit id is
        // derived from it, so both refer to the same review.
        Guid eventId = Ids.NewId();
        var txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("prescriptions", "prescription_lines", "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            async (SqliteConnection connection, CancellationToken ct) =>
            {
                var context = await ReadContextAsync(
                    connection, txnId, nowUtcMs, pharmacistUserId, ct).ConfigureAwait(false);

                string? status = await ReadStatusAsync(connection, prescriptionId, ct)
                    .ConfigureAwait(false)
                    ?? throw new UnknownPrescriptionException(prescriptionId);

                if (!string.Equals(status, "Draft", StringComparison.Ordinal))
                {
                    throw new PrescriptionNotDraftException(prescriptionId, status);
                }

                // Prices are read inside the write gate, so the price each line gets and the
                // status change that fixes it come from the same snapshot of the batches.
                var lines = await PriceLinesAsync(connection, prescriptionId, context.BranchId, ct)
                    .ConfigureAwait(false);

                // A prescription with no lines would otherwise be reviewed at a total of 0 and go
                // to the queue with nothing to pick.
                if (lines.Count == 0)
                {
                    throw new PrescriptionLineUnmatchedException(
                        prescriptionId, "the prescription has no lines to review");
                }

                long total = 0L;

                foreach (var line in lines)
                {
                    // A line with no matched item stops the whole review before the status
                    // changes. The lines already priced in this loop are only kept if the gate
                    // commits, so the throw is meant to leave nothing half-written.
                    if (line.ItemId is null)
                    {
                        throw new PrescriptionLineUnmatchedException(prescriptionId, line.WrittenText);
                    }

                    // Quantity times the unit price in milli units; checked turns an overflow into
                    // an exception instead of a wrapped total. For example, 3 base units at 12500
                    // milli give 37500 milli.
                    long lineTotal = checked(line.QtyBase * line.UnitPriceMilli);

                    await using (var command = WriteGate.CreateCommand(connection))
                    {
                        command.CommandText =
                            "UPDATE prescription_lines SET unit_price = @unit, line_total = @total WHERE id = @id;";

                        command.Parameters.Add(new SqliteParameter("@unit", line.UnitPriceMilli));
                        command.Parameters.Add(new SqliteParameter("@total", lineTotal));
                        command.Parameters.Add(Blob("@id", line.Id));

                        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    }

                    // The running total is checked as well, so a long prescription cannot wrap
                    // past the range of long.
                    total = checked(total + lineTotal);
                }

                // The status guard belongs to the UPDATE itself; a read before is
                // not a guard, since a second process can move the row in between.
                await using (var command = WriteGate.CreateCommand(connection))
                {
                    command.CommandText = """
                        UPDATE prescriptions
                           SET status = 'Reviewed',
                               reviewed_by_user_id = @user,
                               reviewed_at_utc = @now,
                               total_amount = @total,
                               updated_at_utc = @now,
                               updated_by_user_id = @user,
                               updated_by_device_id = @device,
                               row_version = row_version + 1
                         WHERE id = @id AND status = 'Draft';
                        """;

                    command.Parameters.Add(Blob("@user", pharmacistUserId));
                    command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    command.Parameters.Add(new SqliteParameter("@total", total));
                    command.Parameters.Add(Blob("@device", context.DeviceId));
                    command.Parameters.Add(Blob("@id", prescriptionId));

                    // Zero rows means the row left Draft after the status was read. Throwing here
                    // abandons the line prices written above together with the status change.
                    if (await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                    {
                        throw new PrescriptionNotDraftException(prescriptionId, "reviewed concurrently");
                    }
                }

                await OutboxWriter.AppendAsync(
                    connection,
                    context,
                    new OutboxRow(
                        eventId, "Prescription", prescriptionId,
                        OutboxOperation.Update, "master", "Prescription", prescriptionId,
                        new CanonicalJsonBuilder()
                            .AddId("prescription_id", prescriptionId)
                            .Add("status", "Reviewed")
                            .AddId("reviewed_by_user_id", pharmacistUserId)
                            .Add("total_amount", total)
                            .Build(),
                        Array.Empty<Guid>(),
                        100),
                    ct).ConfigureAwait(false);

                // The audit id is derived from the event id, the time and a fixed tag, so the same
                // review always maps to the same audit id.
                await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                    Id: SaleContextReader.DerivedId(eventId, nowUtcMs, "rx-review"),
                    OccurredAtUnixMs: nowUtcMs,
                    BusinessDate: DateTimeOffset.FromUnixTimeMilliseconds(nowUtcMs).UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    AppUserId: pharmacistUserId,
                    DeviceId: context.DeviceId,
                    Action: "SettingChanged",
                    Severity: "Warning",
                    EntityType: EntityType,
                    EntityId: prescriptionId,
                    BeforeJson: string.Empty,
                    AfterJson: string.Empty,
                    AmountImpactMinor: total,
                    Note: FormattableString.Invariant(
                        $"Prescription {prescriptionId:D} reviewed and priced at {total} milli by {pharmacistUserId:D}.")), ct).ConfigureAwait(false);

                return total;
            },
            cancellationToken);
    }

    /// <summary>
    /// Ticks one line as checked against the shelf.
    ///
    /// <para>
    /// This is the <i>picking</i> step: the pharmacist priced the medicine the
    /// doctor wrote, the assistant walks the shelf, and the box on the shelf is
    /// not always the line that was priced. <c>is_checked</c> records that the
    /// line was matched to a physical unit, with the checker's own identity and
    /// time, separate from the review. A checked line cannot be unticked here.
    /// </para>
    /// </summary>
    public Task CheckLineAsync(
        Guid lineId,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("prescription_lines"),
            async (SqliteConnection connection, CancellationToken ct) =>
            {
                await using (var command = WriteGate.CreateCommand(connection))
                {
                    // The is_checked = 0 guard keeps the first checker's identity and time. A
                    // repeat tick changes no row and raises nothing.
                    command.CommandText = """
                        UPDATE prescription_lines
                           SET is_checked = 1, checked_at_utc = @now, checked_by_user_id = @user
                         WHERE id = @id AND is_checked = 0;
                        """;

                    command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    command.Parameters.Add(Blob("@user", actingAppUserId));
                    command.Parameters.Add(Blob("@id", lineId));

                    // The row count is not tested here, so an unknown line id or a line already
                    // ticked both return quietly.
                    await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Hands a <c>Reviewed</c> prescription over: <c>Collected</c>, and marks it
    /// controlled if anything on it is.
    ///
    /// <para>
    /// <b>Every line's checkbox must be set first.</b> A review is not a
    /// substitute for it: a reviewer prices what was written and attests that he
    /// read it, and the medicine actually in the bag must be tied to a physical
    /// unit before the prescription is handed over. A prescription with an
    /// unchecked line raises
    /// <see cref="PrescriptionChecklistIncompleteException"/> rather than being
    /// collected with an empty claim.
    /// </para>
    ///
    /// <para>
    /// <b>Nothing is deducted, and nothing is sold.</b> This method records the
    /// hand-over and has no view of stock at all.
    /// </para>
    /// </summary>
    /// <exception cref="PrescriptionNotReviewedException">Not in
    /// <c>Reviewed</c> — reviewing always precedes collection.</exception>
    /// <exception cref="PrescriptionChecklistIncompleteException">At least one
    /// line is not yet checked against the shelf.</exception>
    public Task CollectAsync(
        Guid prescriptionId,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        Guid eventId = Ids.NewId();
        var txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("prescriptions", "outbox_messages", "sync_gate"),
            async (SqliteConnection connection, CancellationToken ct) =>
            {
                var context = await ReadContextAsync(
                    connection, txnId, nowUtcMs, actingAppUserId, ct).ConfigureAwait(false);

                string? status = await ReadStatusAsync(connection, prescriptionId, ct)
                    .ConfigureAwait(false)
                    ?? throw new UnknownPrescriptionException(prescriptionId);

                if (!string.Equals(status, "Reviewed", StringComparison.Ordinal))
                {
                    throw new PrescriptionNotReviewedException(prescriptionId, status);
                }

                // The trailing underscore keeps the name clear of the C# unchecked keyword.
                long unchecked_ = await CountUncheckedAsync(connection, prescriptionId, ct)
                    .ConfigureAwait(false);

                // Any unchecked line blocks collection, whatever its price or item.
                if (unchecked_ > 0)
                {
                    throw new PrescriptionChecklistIncompleteException(prescriptionId, unchecked_);
                }

                // Controlled is a property of whether anything on it is, not of
                // whether the counter believes so.
                bool controlled = await IsControlledDispenseAsync(connection, prescriptionId, ct)
                    .ConfigureAwait(false);

                // The checklist count and the controlled flag are read before this UPDATE, so all
                // three come from the same gate call.
                await using (var command = WriteGate.CreateCommand(connection))
                {
                    command.CommandText = """
                        UPDATE prescriptions
                           SET status = 'Collected',
                               collected_at_utc = @now,
                               is_controlled = @controlled,
                               dispensed_by_user_id = COALESCE(dispensed_by_user_id, @user),
                               updated_at_utc = @now,
                               updated_by_user_id = @user,
                               updated_by_device_id = @device,
                               row_version = row_version + 1
                         WHERE id = @id AND status = 'Reviewed';
                        """;

                    command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    command.Parameters.Add(new SqliteParameter("@controlled", SqliteType.Integer) { Value = controlled ? 1L : 0L });
                    command.Parameters.Add(Blob("@user", actingAppUserId));
                    command.Parameters.Add(Blob("@device", context.DeviceId));
                    command.Parameters.Add(Blob("@id", prescriptionId));

                    // The WHERE on status makes a second collector find zero rows, so a
                    // prescription is collected at most once.
                    if (await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                    {
                        throw new PrescriptionNotReviewedException(prescriptionId, "collected concurrently");
                    }
                }

                await OutboxWriter.AppendAsync(
                    connection,
                    context,
                    new OutboxRow(
                        eventId, "Prescription", prescriptionId,
                        OutboxOperation.Update, "master", "Prescription", prescriptionId,
                        new CanonicalJsonBuilder()
                            .AddId("prescription_id", prescriptionId)
                            .Add("status", "Collected")
                            .Add("is_controlled", controlled)
                            .AddId("collected_by_user_id", actingAppUserId)
                            .Build(),
                        Array.Empty<Guid>(),
                        100),
                    ct).ConfigureAwait(false);

                return true;
            },
            cancellationToken);
    }

    /// <summary>Reviewed prescriptions awaiting hand-over, in arrival order.</summary>
    public async Task<IReadOnlyList<PrescriptionQueueRow>> ReadQueueAsync(CancellationToken cancellationToken = default)
    {
        var rows = new List<PrescriptionQueueRow>();

        // The queue is read on a read connection outside the write gate; it can trail a write that
        // is in progress.
        await using (SqliteConnection connection = _connections.OpenRead())
        {
            Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken)
                .ConfigureAwait(false);

            await using SqliteCommand command = WriteGate.CreateCommand(connection);
            command.CommandText = QueueSql;
            command.Parameters.Add(Blob("@branch", branchId));

            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A missing reviewer name and a missing review time read as empty and 0 rather
                // than failing the row.
                rows.Add(new PrescriptionQueueRow(
                    GuidBigEndian.FromBytes((byte[])reader[0]),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    reader.IsDBNull(3) ? 0L : reader.GetInt64(3),
                    reader.GetInt64(4),
                    reader.GetInt32(5),
                    reader.GetInt32(6)));
            }
        }

        return rows;
    }

    /// <summary>A prescription with its lines, or <c>null</c> when it does not exist.</summary>
    public async Task<PrescriptionDetail?> ReadAsync(Guid prescriptionId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();

        return await ReadOverAsync(connection, prescriptionId, cancellationToken).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------------

    internal static async Task<PrescriptionDetail?> ReadOverAsync(
        SqliteConnection connection,
        Guid prescriptionId,
        CancellationToken ct)
    {
        PrescriptionDetail? head = null;

        await using (var command = WriteGate.CreateCommand(connection))
        {
            command.CommandText = HeadSql;
            command.Parameters.Add(Blob("@id", prescriptionId));

            await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);

            // At most one head row is expected, since the query is by id.
            if (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                head = new PrescriptionDetail(
                    GuidBigEndian.FromBytes((byte[])reader[0]),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    reader.GetString(3),
                    reader.IsDBNull(4) ? null : GuidBigEndian.FromBytes((byte[])reader[4]),
                    reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                    reader.GetInt64(6),
                    Array.Empty<PrescriptionLine>());
            }
        }

        // Lines are only read for a prescription that exists, so a missing id returns null rather
        // than an empty detail.
        if (head is null)
        {
            return null;
        }

        var lines = new List<PrescriptionLine>();

        await using (var command = WriteGate.CreateCommand(connection))
        {
            command.CommandText = LinesSql;
            command.Parameters.Add(Blob("@id", prescriptionId));

            await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);

            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                lines.Add(new PrescriptionLine(
                    GuidBigEndian.FromBytes((byte[])reader[0]),
                    reader.GetInt32(1),
                    reader.GetString(2),
                    reader.IsDBNull(3) ? null : GuidBigEndian.FromBytes((byte[])reader[3]),
                    reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                    reader.GetInt64(5),
                    reader.GetInt64(6),
                    reader.GetInt64(7),
                    reader.GetInt64(8) == 1L));
            }
        }

        // The head is built with an empty line list first, then copied with the real lines.
        return head with { Lines = lines };
    }

    /// <summary>
    /// The priced form of one draft line, settled inside the write gate.
    /// </summary>
    private sealed record PricedLine(Guid Id, string WrittenText, Guid? ItemId, long QtyBase, long UnitPriceMilli);

    private static async Task<IReadOnlyList<PricedLine>> PriceLinesAsync(
        SqliteConnection connection,
        Guid prescriptionId,
        Guid branchId,
        CancellationToken ct)
    {
        var rows = new List<PricedLine>();

        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = PriceSql;
        command.Parameters.Add(Blob("@id", prescriptionId));
        command.Parameters.Add(Blob("@branch", branchId));

        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);

        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            rows.Add(new PricedLine(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : GuidBigEndian.FromBytes((byte[])reader[2]),
                reader.GetInt64(3),
                reader.IsDBNull(4)
                    ? (reader.IsDBNull(2) ? 0L : throw new PrescriptionLineUnmatchedException(prescriptionId, reader.GetString(1)))
                    : reader.GetInt64(4)));
        }

        return rows;
    }

    private static async Task<string?> ReadStatusAsync(SqliteConnection connection, Guid prescriptionId, CancellationToken ct)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = "SELECT status FROM prescriptions WHERE id = @id;";
        command.Parameters.Add(Blob("@id", prescriptionId));

        // A missing prescription gives no row, which reads as null here, and callers turn that
        // into UnknownPrescriptionException.
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
    }

    private static async Task<long> NextLineNoAsync(SqliteConnection connection, Guid prescriptionId, CancellationToken ct)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        // COALESCE turns the NULL from MAX over no rows into 0, so the first line is numbered 1.
        command.CommandText = "SELECT COALESCE(MAX(line_no), 0) + 1 FROM prescription_lines WHERE prescription_id = @id;";
        command.Parameters.Add(Blob("@id", prescriptionId));

        // A non-long scalar falls back to 1, the same number an empty prescription gets.
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is long value ? value : 1L;
    }

    private static async Task<long> CountUncheckedAsync(
        SqliteConnection connection,
        Guid prescriptionId,
        CancellationToken ct)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText =
            "SELECT COUNT(*) FROM prescription_lines WHERE prescription_id = @id AND is_checked = 0;";
        command.Parameters.Add(Blob("@id", prescriptionId));

        // COUNT always yields a row; the 0 fallback only covers a non-long scalar.
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is long value ? value : 0L;
    }

    /// <summary>
    /// True when the prescription flags a controlled-substance dispense, or any
    /// matched line's item is controlled.
    /// </summary>
    private static async Task<bool> IsControlledDispenseAsync(
        SqliteConnection connection,
        Guid prescriptionId,
        CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);

        // MAX of the stored flag and the EXISTS keeps a prescription already marked controlled as
        // controlled even when no line item is. A missing prescription row counts as 0.
        command.CommandText = """
            SELECT MAX(
                COALESCE((SELECT p.is_controlled FROM prescriptions p WHERE p.id = @id), 0),
                EXISTS (SELECT 1
                          FROM prescription_lines pl
                          JOIN items i ON i.id = pl.item_id
                         WHERE pl.prescription_id = @id AND i.is_controlled = 1));
            """;

        command.Parameters.Add(Blob("@id", prescriptionId));

        // SQLite returns this as an integer; any non-zero value means controlled.
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is long value && value != 0L;
    }

    /// <summary>
    /// The device identity's third element is discarded; only branch, device, actor device and
    /// device name feed the outbox context.
    /// </summary>
    private static async Task<OutboxContext> ReadContextAsync(
        SqliteConnection connection,
        Guid txnId,
        long nowUtcMs,
        Guid actorUserId,
        CancellationToken ct)
    {
        (Guid branchId, Guid deviceId, string _, Guid actorDeviceId, string deviceName) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

        return new OutboxContext(branchId, deviceName, deviceId, actorDeviceId, txnId, nowUtcMs, actorUserId);
    }

    /// <summary>
    /// Every Guid goes to SQLite as a big-endian blob. Readers here decode with
    /// GuidBigEndian.FromBytes, so both sides must keep the same byte order or lookups by id find
    /// nothing.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid value) => new(name, SqliteType.Blob)
    {
        Value = GuidBigEndian.ToBytes(value),
    };
}
