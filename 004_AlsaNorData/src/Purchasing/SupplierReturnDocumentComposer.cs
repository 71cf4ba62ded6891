/*
 * Builds the printable document for one posted supplier return from two queries on a single read
 * connection. The header query supplies the return number, date, supplier, reason, settlement and
 * notes, and fails the whole call when no posted return matches. The lines query then adds one
 * block group per returned lot, in line order. The total printed at the foot is the header's
 * stored total, and the return number becomes the document's identifier.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using AlsaNor.Core;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Data.Purchasing;

/// <summary>
/// A posted supplier return as the document that goes back with the goods: its number and date,
/// the supplier, the reason and how it is settled, each returned lot, and the total at cost.
/// </summary>
public sealed class SupplierReturnDocumentComposer
{
    /// <summary>
    /// Only rows with status 'Posted' match, so a draft return, or an id that does not exist,
    /// yields no row and leads to the ArgumentException below.
    /// </summary>
    private const string HeadSql = """
        SELECT r.return_number, r.business_date, s.name_ar, s.supplier_code, r.reason,
               r.settlement_type, r.credit_note_no, r.total_amount, r.notes
          FROM supplier_returns r
          JOIN suppliers s ON s.id = r.supplier_id
         WHERE r.id = @id AND r.status = 'Posted';
        """;

    private const string LinesSql = """
        SELECT i.name_ar, b.batch_no, b.expiry_date, l.qty_base, l.line_total_amount
          FROM supplier_return_lines l
          JOIN items i ON i.id = l.item_id
          JOIN item_batches b ON b.id = l.item_batch_id
         WHERE l.supplier_return_id = @id
         ORDER BY l.line_no;
        """;

    private readonly IMainDbConnectionSource _connections;

    public SupplierReturnDocumentComposer(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>Composes one posted return's document.</summary>
    /// <exception cref="ArgumentException">No posted return has that id.</exception>
    public async Task<PrintedDocument> ComposeAsync(Guid supplierReturnId, CancellationToken cancellationToken = default)
    {
        // One connection serves both queries. The header reader is disposed at the end of its
        // block, before the lines command runs on the same connection.
        await using var connection = _connections.OpenRead();
        var blocks = new List<PrintedBlock>();
        string number;
        long total;
        await using (var head = WriteGate.CreateCommand(connection))
        {
            head.CommandText = HeadSql;
            head.Parameters.Add(Blob("@id", supplierReturnId));
            await using var reader = await head.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new ArgumentException(
                    FormattableString.Invariant($"No posted supplier return has id {supplierReturnId}."), nameof(supplierReturnId));
            }

            // The number and the total are copied into locals because the header reader is
            // disposed before the footer and the returned document are built.
            number = reader.GetString(0);
            total = reader.GetInt64(7);
            blocks.Add(new PrintedBlock.Text("مرتجع إلى المورّد", PrintedTextRole.Title, PrintedAlign.Center));
            blocks.Add(new PrintedBlock.Text("رقم: " + number, PrintedTextRole.Heading, PrintedAlign.Center));
            blocks.Add(new PrintedBlock.Text("التاريخ: " + reader.GetString(1), PrintedTextRole.Body, PrintedAlign.Start));
            blocks.Add(new PrintedBlock.Text(
                "المورّد: " + reader.GetString(2) + " (" + reader.GetString(3) + ")", PrintedTextRole.Body, PrintedAlign.Start));
            blocks.Add(new PrintedBlock.Text("السبب: " + ArabicReturnReasons.For(reader.GetString(4)), PrintedTextRole.Body, PrintedAlign.Start));
            string settlement = "التسوية: " + ArabicSettlementTypes.For(reader.GetString(5));
            // The credit-note suffix is added only when the stored credit note number is a
            // non-empty string. Otherwise the settlement line shows the settlement type alone.
            if (reader.GetString(6).Length > 0)
            {
                settlement += " — إشعار رقم " + reader.GetString(6);
            }

            blocks.Add(new PrintedBlock.Text(settlement, PrintedTextRole.Body, PrintedAlign.Start));
            // The notes line is printed only when the notes are non-empty, and it uses the smaller
            // Detail role.
            if (reader.GetString(8).Length > 0)
            {
                blocks.Add(new PrintedBlock.Text("ملاحظات: " + reader.GetString(8), PrintedTextRole.Detail, PrintedAlign.Start));
            }
        }

        blocks.Add(new PrintedBlock.Divider());
        await using (var lines = WriteGate.CreateCommand(connection))
        {
            lines.CommandText = LinesSql;
            lines.Parameters.Add(Blob("@id", supplierReturnId));
            await using var reader = await lines.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Each lot adds three blocks: the item name, a detail line with batch, expiry,
            // quantity in base units and line total, and an item spacer. A return with no lines
            // prints the two dividers with nothing between them.
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                blocks.Add(new PrintedBlock.Text(reader.GetString(0), PrintedTextRole.Body, PrintedAlign.Start));
                blocks.Add(new PrintedBlock.Text(
                    string.Format(CultureInfo.InvariantCulture, "تشغيلة {0} · انتهاء {1} · الكمية {2} · {3} د.ع",
                        reader.GetString(1), reader.GetString(2), reader.GetInt64(3), Dinars(reader.GetInt64(4))),
                    PrintedTextRole.Detail, PrintedAlign.Start));
                blocks.Add(new PrintedBlock.Spacer(PrintedGap.Item));
            }
        }

        blocks.Add(new PrintedBlock.Divider());
        // The total comes from the header's total_amount column, not from adding up the line
        // totals printed above it.
        blocks.Add(new PrintedBlock.Text("الإجمالي بالكلفة: " + Dinars(total) + " د.ع", PrintedTextRole.Total, PrintedAlign.Start));
        blocks.Add(new PrintedBlock.Spacer(PrintedGap.Section));
        blocks.Add(new PrintedBlock.Text("توقيع المستلم: ............", PrintedTextRole.Body, PrintedAlign.Start));
        return new PrintedDocument(number, blocks);
    }

    /// <summary>
    /// Stored amounts are in thousandths of a dinar. They are wrapped in Money and printed as whole
    /// dinars, so every amount on the page uses the same formatting.
    /// </summary>
    private static string Dinars(long milli) => MoneyText.FormatWholeDinars(Money.FromMilli(milli));

    /// <summary>
    /// Encodes the id in the same big-endian byte layout the readers decode, so the blob compares
    /// equal to the stored id.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };
}
