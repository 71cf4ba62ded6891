using System.Globalization;
using Microsoft.Data.Sqlite;
using AlsaNor.Core;
using AlsaNor.Core.Time;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Data.Sales;

/// <summary>
/// Maps a <see cref="StoredSale"/> onto the layout-layer <see cref="ReceiptDocument"/> and, under the
/// requirement that every figure agrees, onto nothing else — a receipt that contradicts the ledger is
/// worse than no receipt (PRPT-03.3, THREAT.md T10).
///
/// The pharmacy block (name, address, phone) and the business timezone are BOTH read from the
/// <c>tenant</c> row, never from options or from the host machine's clock: the building sold from, and the
/// timezone the business day was decided in, must be the same building and the same day everywhere
/// (ADR-025). Reading them live also means a just-saved Settings edit shows on the next print.
/// </summary>
public sealed class SaleReceiptComposer
{
    /// <summary>
    /// Printed when the operator has never filled in the pharmacy name — deliberately unnamed rather than
    /// invented, but still a sentence they can see and act on, because a blank header reads as a defect.
    /// </summary>
    internal const string UnnamedPharmacyArabic = "صيدلية";

    /// <summary>The holding company this application ships under, printed in the footer brand line.</summary>
    private const string FooterBrandName = "AlsaNor";

    /// <summary>The one date-time format a receipt uses — year-month-day hour:minute (PRPT-03.4).</summary>
    private const string DateTimeFormat = "yyyy-MM-dd HH:mm";

    /// <summary>The default thank-you line for the receipt footer.</summary>
    internal const string DefaultFooterThanks = "شكرًا لزيارتكم";

    private readonly SaleReceiptReader _reader;
    private readonly IMainDbConnectionSource _connections;

    public SaleReceiptComposer(SaleReceiptReader reader, IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(connections);
        _reader = reader;
        _connections = connections;
    }

    /// <summary>
    /// The tenant's pharmacy block and its business timezone — read fresh on every print so a just-saved
    /// Settings edit shows on the very next one (ADR-025).
    /// </summary>
    public Task<ReceiptBranding> ReadBrandingAsync(CancellationToken cancellationToken = default) =>
        ReadBrandingAsync(_connections, cancellationToken);

    /// <summary>
    /// The tenant's pharmacy block and its business timezone from ANY connection source, without composing a
    /// receipt — what settings reads use when they happen to have a connection in hand and no interest in
    /// rebuilding one. One reader, because the timezone is the single thing that turns a Unix instant into the
    /// calendar day the business filed it under (ADR-025).
    /// </summary>
    public static async Task<ReceiptBranding> ReadBrandingAsync(
        IMainDbConnectionSource connections,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connections);

        await using var connection = connections.OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT pharmacy_name_ar, address, phone, timezone_id, receipt_footer_thanks FROM tenant WHERE singleton_guard = 1;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        // With no row here, this throws instead of returning defaults, so a receipt never prints
        // with an invented pharmacy block or timezone.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The seeder writes this row before anything else; losing it means the database was never
            // seeded, and no receipt should be printed from that machine until someone works out why.
            throw new InvalidOperationException("The tenant row is missing; the database was never seeded.");
        }

        // Only the name gets a fallback; an empty string here, or a whitespace name, prints the
        // generic label, while address, phone and footer pass through as stored.
        string name = reader.GetString(0);
        return new ReceiptBranding(
            string.IsNullOrWhiteSpace(name) ? UnnamedPharmacyArabic : name,
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            FooterBrandName);
    }

    /// <summary>
    /// Composes the printable document for the given sale, or <c>null</c> when no sale with that id exists.
    /// </summary>
    public Task<ReceiptDocument?> ComposeAsync(
        Guid saleId,
        CancellationToken cancellationToken = default) =>
        ComposeAsync(saleId, isReprint: false, cancellationToken);

    /// <summary>
    /// Composes the document, with <paramref name="isReprint"/> stamping the copy a customer asked for
    /// again — the original figures and date are untouched, because a reprint reports history and never
    /// changes it (PRPT-03.3).
    /// </summary>
    public async Task<ReceiptDocument?> ComposeAsync(
        Guid saleId,
        bool isReprint,
        CancellationToken cancellationToken = default)
    {
        StoredSale? sale = await _reader.ReadAsync(saleId, cancellationToken).ConfigureAwait(false);
        if (sale is null)
        {
            return null;
        }

        // Branding is read only once the sale is found, so a missing sale returns null without
        // touching the tenant row.
        ReceiptBranding branding =
            await ReadBrandingAsync(cancellationToken).ConfigureAwait(false);
        return Compose(sale, branding, isReprint);
    }

    /// <summary>Pure mapping, kept free of I/O so the draft-versus-receipt agreement is testable directly.</summary>
    public static ReceiptDocument Compose(StoredSale sale, ReceiptBranding branding) =>
        Compose(sale, branding, isReprint: false);

    /// <summary>Pure mapping, with <paramref name="isReprint"/> stamping a copy of a recorded invoice.</summary>
    public static ReceiptDocument Compose(StoredSale sale, ReceiptBranding branding, bool isReprint)
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(branding);

        List<ReceiptLineItem> lines = [];
        // Stored rows sharing a DraftLineNo print as one receipt line: base quantities and gross
        // amounts are summed, while pack count and pack price take the largest value among the
        // group. Name, unit and unit price come from the first row only.
        foreach (IGrouping<int, ReceiptSaleLine> group in sale.Lines.GroupBy(l => l.DraftLineNo).OrderBy(g => g.Key))
        {
            ReceiptSaleLine first = group.First();
            lines.Add(ReceiptLineItem.ForStoredSaleLine(
                first.ItemNameSnapshot,
                ArabicUnitLabels.Base(first.BaseUnitCode),
                SubpackLabelFor(first),
                ArabicUnitLabels.Pack(first.BaseUnitCode),
                first.ToPackModel(),
                qtyBase: group.Sum(l => l.QtyBase),
                qtyPacksDisplay: group.Max(l => l.QtyPacksDisplay),
                storedUnitPrice: Money.FromMilli(first.UnitPriceMilli),
                storedPackPriceApplied: Money.FromMilli(group.Max(l => l.PackPriceAppliedMilli)),
                storedLineTotal: Money.FromMilli(group.Sum(l => l.GrossAmountMilli))));
        }

        ReceiptDocument document = new(
            PharmacyNameArabic: branding.PharmacyNameArabic,
            PharmacyAddressArabic: branding.AddressArabic,
            PharmacyPhoneArabic: branding.PhoneArabic,
            InvoiceNumber: sale.InvoiceNumber,
            DateText: LocalDateText(sale.SaleDateTimeUtc, branding.TimeZoneId),
            Items: lines,
            Subtotal: Money.FromMilli(sale.SubtotalMinor),
            Discount: Money.FromMilli(sale.LineDiscountMinor + sale.InvoiceDiscountMinor),
            RoundingAdjustment: Money.FromMilli(sale.RoundingAdjustmentMinor),
            Total: Money.FromMilli(sale.TotalMinor),
            AmountPaid: Money.FromMilli(sale.PaidMinor),
            ChangeGiven: Money.FromMilli(sale.ChangeMinor),
            PaymentMethod: sale.PaymentMethod,
            // Only a sale that actually left a balance carries the customer's balance.
            CustomerBalance: sale.CreditMinor > 0 && sale.CustomerBalanceMinor is { } balance
                ? Money.FromMilli(balance)
                : null,
            FooterThanksArabic: branding.FooterThanksArabic,
            FooterBrand: branding.FooterBrand,
            IsReprint: isReprint);

        // A receipt whose own figures disagree must not leave the building — a customer and the till's
        // daily reconciliation would be working from different numbers (THREAT.md T10).
        ReceiptArithmetic.AssertPrintedFiguresAgree(document, sale.InvoiceNumber);

        return document;
    }

    /// <summary>
    /// The Arabic name for the subpack, shown beneath a two-tier line; withheld when the item has no pack
    /// sale price.
    /// </summary>
    private static string? SubpackLabelFor(ReceiptSaleLine line) =>
        line.ItemPackSalePriceMilli > 0
            ? ArabicUnitLabels.Subpack(line.BaseUnitCode)
            : null;

    /// <summary>
    /// Renders a UTC Unix-ms instant as YYYY-MM-DD HH:mm in the business timezone — the same zone the
    /// ledger's business_date was decided in, never the host machine's (ADR-025).
    /// </summary>
    internal static string LocalDateText(long saleDateTimeUtcMs, string timeZoneId)
    {
        // The zone comes from the tenant row via BusinessCalendar, not TimeZoneInfo.Local, so two
        // tills in different host zones print the same local time.
        TimeZoneInfo zone = BusinessCalendar.FindZone(timeZoneId);
        DateTimeOffset utc = DateTimeOffset.FromUnixTimeMilliseconds(saleDateTimeUtcMs);
        DateTimeOffset local = TimeZoneInfo.ConvertTime(utc, zone);
        // Invariant culture keeps the digits and separators fixed whatever the host's culture; for
        // example 1700000000000 in a UTC+3 zone prints 2023-11-15 01:13.
        return local.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
    }
}
