using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Import;
using AlsaNor.Core.Security;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Import;

/// <summary>
/// The ONLY path that writes a supplier file into the database.
/// </summary>
/// <remarks>
/// <para>
/// ─────────────────────────────────────────────────────────────────────────────────────────────────
/// HOW A PRICE CHANGE TRAVELS — READ THIS BEFORE TOUCHING IT
/// ─────────────────────────────────────────────────────────────────────────────────────────────────
/// </para>
/// <para>
/// A changed price is an <c>"Item"</c> EDIT message (<c>operation = 2</c>) whose payload is the
/// ENTIRE item card — every field, not only the edited one. This reuses <see cref="ItemStore.CardPayload"/>
/// rather than hand-building one, so every field of the card travels with the value the item already
/// holds.
/// </para>
/// <para>
/// A stub's <c>costPriceMilli</c> is the IMPORTED list price, the same number as its sale price.
/// </para>
/// <para>
/// ─────────────────────────────────────────────────────────────────────────────────────────────────
/// STUBS
/// ─────────────────────────────────────────────────────────────────────────────────────────────────
/// </para>
/// <para>
/// The item is created through <see cref="ItemStore.CreateCoreAsync"/> — the SAME wiring
/// <c>CreateAsync</c> runs around it. A stub is an Item INSERT frame, not a private one: a peer applies
/// it through the ordinary <c>Item</c> handler with nothing new on the wire.
/// </para>
/// </remarks>
public sealed class PriceListImportService
{
    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    public PriceListImportService(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <summary>
    /// Record the imported list, write each price change as its own outbox frame, and stub the
    /// new items — all one transaction.
    /// </summary>
    /// <remarks>
    /// Unchanged and suspect verdicts contribute no wire artifact by design: every other machine
    /// already holds the same number for an unchanged line, and a suspect one is a human's call, not a
    /// rule's. The full plan — INCLUDING those lines — is still recorded on
    /// <c>price_list_lines</c>, because the ledger's job is to say what was true, not to say only what
    /// moved.
    /// </remarks>
    public Task<ImportOutcome> ConfirmAsync(ImportPlan plan, string fileName, Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // A plan with only unchanged, unknown or suspect lines is refused before any id is minted
        // or the gate is entered, so no price_lists row can exist for a run that moved nothing.
        if (plan.PriceChangeCount == 0 && plan.NewCount == 0)
        {
            throw new ArgumentException(
                "This plan changes no price and creates no item; confirming it would write a price " +
                "list row saying nothing happened.",
                nameof(plan));
        }

        // Every id this confirmation will need, minted UP FRONT and fixed for the entire run.
        var priceListId = Ids.NewId();
        var auditId = Ids.NewId();
        var txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        // One key set per plan line, indexed the same as plan.Lines, so keys[i] always belongs to
        // line i. Message is set only for PriceChange lines; Item, Barcode and Audit only for New
        // lines; every other slot stays Guid.Empty and is never read for that verdict.
        var keys = new LineKeys[plan.Lines.Count];
        for (int i = 0; i < plan.Lines.Count; i++)
        {
            var verdict = plan.Lines[i].Verdict;
            keys[i] = new LineKeys(
                Row: Ids.NewId(),
                Message: verdict == ImportLineVerdict.PriceChange ? Ids.NewId() : Guid.Empty,
                Item: verdict == ImportLineVerdict.New ? Ids.NewId() : Guid.Empty,
                Barcode: verdict == ImportLineVerdict.New ? Ids.NewId() : Guid.Empty,
                Audit: verdict == ImportLineVerdict.New ? Ids.NewId() : Guid.Empty);
        }

        // The intent names every table the run touches, including the ones CreateCoreAsync writes
        // (item_barcodes, item_search_docs, number_sequences, audit_chain); a stub write to a
        // table left off this list would fall outside the declared intent.
        return _gate.ExecuteAsync(
            WriteIntent.On("items", "item_barcodes", "item_search_docs", "number_sequences", "outbox_messages",
                "sync_gate", "audit_log", "audit_chain", "price_lists", "price_list_lines"),
            async (connection, ct) =>
            {
                // The permission check runs inside the gate, on the same connection, so the
                // actor's rights are read in the same unit of work that writes the prices.
                await ActorAuthority.RequireAsync(
                    connection, actingAppUserId, PosPermission.ItemEdit, ct).ConfigureAwait(false);

                // The context read here is handed to ApplyPriceAsync as its outbox context, and
                // its branch, business date and device id stamp the header, every edit and the
                // audit entry alike.
                var (context, businessDate, deviceId) = await ItemStore.ReadWriteContextAsync(
                    connection, txnId, nowUtcMs, ct).ConfigureAwait(false);
                Guid branchId = context.BranchId;

                int applied = 0;
                int stubbed = 0;

                // The header goes in before any line because each price_list_lines row carries
                // this price list's id.
                await InsertHeaderAsync(connection, priceListId, plan, fileName, branchId, actingAppUserId,
                    nowUtcMs, businessDate, ct).ConfigureAwait(false);

                for (int i = 0; i < plan.Lines.Count; i++)
                {
                    ImportPlanLine line = plan.Lines[i];
                    // itemId starts as the plan's match and, for a New line, is replaced by the
                    // stub's id, so the line row points at the item it actually created.
                    Guid? itemId = line.ItemId;

                    // Verdicts without a case here (Unchanged, Unknown, Suspect) write nothing but
                    // their line row.
                    switch (line.Verdict)
                    {
                        case ImportLineVerdict.PriceChange:
                            if (itemId.HasValue)
                            {
                                await ApplyPriceAsync(connection, context, itemId.Value, line.NewPriceMilli,
                                    keys[i].Message, actingAppUserId, deviceId, nowUtcMs, ct)
                                    .ConfigureAwait(false);
                                applied++;
                            }
                            // A PriceChange without an item id changes nothing; its line is still recorded.
                            break;

                        case ImportLineVerdict.New:
                            itemId = await CreateStubAsync(connection, line, keys[i], actingAppUserId,
                                    txnId, nowUtcMs, ct).ConfigureAwait(false);
                            stubbed++;
                            break;
                    }

                    // Every line is recorded whatever its verdict, in plan order; a throw on any
                    // earlier step, such as a missing item, aborts before this and the whole
                    // confirmation writes nothing.
                    await InsertLineAsync(connection, keys[i].Row, priceListId, line, itemId,
                        nowUtcMs, ct).ConfigureAwait(false);
                }

                // One audit entry covers the whole list; stubs also get their own entries through
                // CreateCoreAsync using keys[i].Audit.
                await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                    Id: auditId,
                    OccurredAtUnixMs: nowUtcMs,
                    BusinessDate: businessDate,
                    AppUserId: actingAppUserId,
                    DeviceId: deviceId,
                    Action: "PriceChanged",
                    Severity: "Warning",
                    EntityType: "price_list",
                    EntityId: priceListId,
                    BeforeJson: string.Empty,
                    string.Empty,
                    null,
                    string.Create(CultureInfo.InvariantCulture,
                        $"price list import: {plan.PriceChangeCount} price changes, {plan.NewCount} new, " +
                        $"{plan.UnknownCount} unknown, {plan.SuspectCount} flagged; no quantities " +
                        $"({fileName})")), ct).ConfigureAwait(false);

                // The skipped count is unchanged plus unknown; suspect lines are counted in
                // neither this nor applied or stubbed.
                return new ImportOutcome(priceListId, applied, stubbed,
                    plan.UnchangedCount + plan.UnknownCount);
            },
            cancellationToken);
    }

    // ===================================================================== internals

    /// <summary>Re-price one existing item and write the EDIT message that carries it to peers.</summary>
    /// <remarks>
    /// <c>expectedRowVersion</c> is deliberately omitted and the statement is guarded only by
    /// <c>is_deleted = 0</c>.
    ///
    /// And it does not clear <c>inventory_method_configure_required</c>: this is a price change, not an
    /// inventory-method decision.
    /// </remarks>
    private static async Task ApplyPriceAsync(
        SqliteConnection connection,
        OutboxContext outbox,
        Guid itemId,
        long newPriceMilli,
        Guid messageId,
        Guid appUserId,
        Guid deviceId,
        long nowUtcMs,
        CancellationToken ct)
    {
        // The card BEFORE the change is the base of the payload the message carries.
        var existing = await ItemStore.ReadForEditAsync(connection, itemId, ct).ConfigureAwait(false);
        // Reading the card before the UPDATE keeps every other field as it stood, so the payload
        // differs from the stored card only in the price.
        var before = existing ?? throw new ItemNotFoundException(itemId);

        await using var command = WriteGate.CreateCommand(connection);

        command.CommandText = """
            UPDATE items
               SET pack_sale_price = @price, updated_at_utc = @now,
                   updated_by_user_id = @user, updated_by_device_id = @device,
                   row_version = row_version + 1
             WHERE id = @id AND is_deleted = 0;
            """;
        command.Parameters.Add(new SqliteParameter("@price", newPriceMilli));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(new SqliteParameter("@user", SqliteType.Blob)
            { Value = GuidBigEndian.ToBytes(appUserId) });
        command.Parameters.Add(new SqliteParameter("@device", SqliteType.Blob)
            { Value = GuidBigEndian.ToBytes(deviceId) });
        command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(itemId) });

        // Exactly one row must change; zero means the item was deleted or is gone since the plan
        // was built, and that throw undoes the whole run.
        if (await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
            throw new ItemNotFoundException(itemId);

        // The whole card of the EXISTING item, with only the price changed.
        string payload = ItemStore.CardPayload(
            before.Draft with { PackSalePriceMilli = newPriceMilli },
            itemId,
            before.Sku);

        // The message id was minted up front, so a line's frame id is fixed before any row is
        // written.
        await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
            Id: messageId,
            EntityType: "Item",
            EntityId: itemId,
            Operation: OutboxOperation.Update,
            LedgerClass: "master",
            ParentType: "Item",
            ParentId: itemId,
            PayloadJson: payload,
            DependsOn: Array.Empty<Guid>(),
            Priority: 100), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Create one uncurated item for a name nobody knows yet — through the item master's OWN wiring.
    /// </summary>
    /// <remarks>
    /// Goes through <see cref="ItemStore.CreateCoreAsync"/> rather than a private INSERT.
    /// </remarks>
    private static Task<Guid> CreateStubAsync(
        SqliteConnection connection,
        ImportPlanLine line,
        LineKeys keys,
        Guid appUserId,
        Guid txnId,
        long nowUtcMs,
        CancellationToken ct)
    {
        // Every field that means "how stock is packed" gets the DECLARED DEFAULT rather than
        // anything invented from the row.

        return ItemStore.CreateCoreAsync(
            connection,
            new NewItem(
                NameAr: line.SourceName,
                NameEn: string.Empty,
                ScientificName: string.Empty,
                BaseUnitCode: "piece",
                UnitsPerPack: 1,
                UnitsPerSubpack: null,
                SaleMode: "Pack",
                PackSalePriceMilli: line.NewPriceMilli,
                DefaultSalePriceMilli: line.NewPriceMilli,
                UnitCostMilli: line.NewPriceMilli,   // the supplier's price — see the class doc
                Notes: "أُنشئ من استيراد قائمة أسعار — أكمل بطاقة الصنف."),
            keys.Item, keys.Barcode, keys.Audit,
            actingAppUserId: appUserId, txnId: txnId, nowUtcMs,
            ct);
    }

    /// <summary>
    /// Writes the one price_lists row for this run. The counts come from the plan, not from what
    /// the loop applied, so an Update line without an item still counts as a change here.
    /// </summary>
    private static async Task InsertHeaderAsync(
        SqliteConnection connection, Guid priceListId, ImportPlan plan, string fileName, Guid branchId,
        Guid appUserId, long nowUtcMs, string businessDate, CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);

        command.CommandText = """
            INSERT INTO price_lists
                (id, source_label, file_name, branch_id, imported_by_user_id, imported_at_utc,
                 business_date, line_count, price_change_count, new_item_count, unknown_count,
                 created_at_utc)
            VALUES (@id, @label, @file, @branch, @user, @now, @date,
                    @lines, @changes, @new, @unknown, @now);
            """;
        command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(priceListId) });
        command.Parameters.Add(new SqliteParameter("@label", plan.SourceLabel));
        // A null file name is stored as an empty string.
        command.Parameters.Add(new SqliteParameter("@file", fileName ?? string.Empty));
        command.Parameters.Add(new SqliteParameter("@branch", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(branchId) });
        command.Parameters.Add(new SqliteParameter("@user", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(appUserId) });
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(new SqliteParameter("@date", businessDate));
        command.Parameters.Add(new SqliteParameter("@lines", plan.Lines.Count));
        command.Parameters.Add(new SqliteParameter("@changes", plan.PriceChangeCount));
        command.Parameters.Add(new SqliteParameter("@new", plan.NewCount));
        command.Parameters.Add(new SqliteParameter("@unknown", plan.UnknownCount));

        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one price_list_lines row. The item id is nulled when the line has no match, and the
    /// verdict is stored as its enum name, so renaming an ImportLineVerdict member changes the
    /// stored text.
    /// </summary>
    private static async Task InsertLineAsync(
        SqliteConnection connection, Guid id, Guid priceListId, ImportPlanLine line,
        Guid? itemId, long nowUtcMs, CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);

        command.CommandText = """
            INSERT INTO price_list_lines
                (id, price_list_id, line_number, source_name, source_code, item_id, verdict,
                 old_price_milli, new_price_milli, change_bp, was_flagged, created_at_utc)
            VALUES (@id, @list, @number, @name, @code, @item, @verdict,
                    @old, @new, @bp, @flagged, @now);
            """;
        command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) });
        command.Parameters.Add(new SqliteParameter("@list", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(priceListId) });
        command.Parameters.Add(new SqliteParameter("@number", line.LineNumber));
        command.Parameters.Add(new SqliteParameter("@name", line.SourceName));
        command.Parameters.Add(new SqliteParameter("@code", line.SourceCode));
        command.Parameters.Add(new SqliteParameter("@item", SqliteType.Blob)
            { Value = itemId is { } v ? GuidBigEndian.ToBytes(v) : DBNull.Value });
        command.Parameters.Add(new SqliteParameter("@verdict", line.Verdict.ToString()));
        command.Parameters.Add(new SqliteParameter("@old", line.OldPriceMilli));
        command.Parameters.Add(new SqliteParameter("@new", line.NewPriceMilli));
        command.Parameters.Add(new SqliteParameter("@bp", line.ChangeBp));
        // Suspect lines are stored as 1, all others as 0.
        command.Parameters.Add(new SqliteParameter("@flagged", line.IsSuspect ? 1 : 0));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));

        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Every id one run will need, fixed before the first row is written.</summary>
    private readonly record struct LineKeys(Guid Row, Guid Message, Guid Item, Guid Barcode, Guid Audit);
}
