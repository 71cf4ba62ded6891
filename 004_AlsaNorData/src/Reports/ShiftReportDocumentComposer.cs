using AlsaNor.Core;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;
using AlsaNor.Printing.Receipts;
using E = AlsaNor.Data.Reports.ReportDocumentBlocks;

namespace AlsaNor.Data.Reports;

/// <summary>
/// The shift report: one cashier's shift — its identity, its money, and the nine sales totals —
/// composed through the shared report blocks.
/// An unfrozen shift prints as a well-formed report too, carrying the explicit "still open" line:
/// the report is the operating picture of the shift at read time, not only a filed document.
/// </summary>
public sealed class ShiftReportDocumentComposer
{
    private readonly ShiftTotalsReader _reader;
    private readonly IMainDbConnectionSource _connections;
    private readonly LedgerStateReader _ledger;

    /// <summary>Builds the composer over the shift read, the paired branch source, and the
    /// ledger-state reader (the stamp carried right after the branding).</summary>
    public ShiftReportDocumentComposer(
        ShiftTotalsReader reader, IMainDbConnectionSource connections, LedgerStateReader ledger)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(ledger);
        _reader = reader;
        _connections = connections;
        _ledger = ledger;
    }

    /// <summary>Composes the shift's printable report from the paired building's branding and the
    /// shift's persisted totals; null when no shift carries this id (the caller falls back). The
    /// unreliable-ledger stamp is read per compose.</summary>
    public async Task<PrintedDocument?> ComposeAsync(
        Guid cashSessionId, CancellationToken cancellationToken = default)
    {
        // Branding is read before the shift lookup, so it is fetched even when the method ends up
        // returning null.
        var branding = await SaleReceiptComposer.ReadBrandingAsync(
            _connections, cancellationToken).ConfigureAwait(false);
        // An unknown session id returns null instead of an empty report.
        if (await _reader.ReadAsync(cashSessionId, cancellationToken).ConfigureAwait(false) is not { } shift)
        {
            return null;
        }

        // The ledger flag is read fresh on every compose, so a reprint reflects the ledger's
        // current state.
        return Compose(
            shift,
            branding,
            await _ledger.IsUnreliableAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Composes a shift report from an already-read shift and branding (pure, so the
    /// block layout and the print-reachability assertion are directly testable).</summary>
    internal static PrintedDocument Compose(
        ShiftReport shift, ReceiptBranding branding, bool ledgerUnreliable)
    {
        ArgumentNullException.ThrowIfNull(shift);
        ArgumentNullException.ThrowIfNull(branding);

        var blocks = new List<PrintedBlock>();
        E.AppendBranding(blocks, branding);
        E.AppendLedgerStamp(blocks, ledgerUnreliable);
        // A frozen shift is titled as a closing report; any other shift is titled as a running
        // report.
        blocks.Add(new PrintedBlock.Text(
            shift.IsFrozen ? "تقرير إغلاق الوردية: " + shift.SessionNumber : "تقرير الوردية: " + shift.SessionNumber,
            PrintedTextRole.Body,
            PrintedAlign.Center));
        blocks.Add(new PrintedBlock.Text(
            "الكاشير: " + shift.OpenedByDisplayName, PrintedTextRole.Body, PrintedAlign.Center));
        blocks.Add(new PrintedBlock.Text(
            "اليوم المحاسبي: " + shift.BusinessDate, PrintedTextRole.Body, PrintedAlign.Center));
        // An open shift has no close time, so only its start time is printed.
        blocks.Add(new PrintedBlock.Text(
            shift.ClosedAtUtc is { } closedAt
                ? "من " + LocalText(shift.OpenedAtUtc, branding) + " إلى " + LocalText(closedAt, branding)
                : "من " + LocalText(shift.OpenedAtUtc, branding),
            PrintedTextRole.Body,
            PrintedAlign.Center));
        // An unfrozen shift still prints a complete report, but it is marked as provisional.
        if (!shift.IsFrozen)
        {
            blocks.Add(new PrintedBlock.Text(
                "الوردية ما زالت مفتوحة — الأرقام غير نهائية",
                PrintedTextRole.Body,
                PrintedAlign.Center));
        }

        blocks.Add(new PrintedBlock.Divider());
        E.AppendNine(blocks, shift.Totals);

        blocks.Add(new PrintedBlock.Divider());
        blocks.Add(E.MoneyLine("الرصيد الافتتاحي", shift.OpeningFloatMinor));
        blocks.Add(E.MoneyLine("النقد المتوقّع", shift.ExpectedCashMinor));
        // A shift that hasn't been counted yet prints a "not counted yet" line instead of a
        // figure.
        if (shift.CountedCashMinor is { } counted)
        {
            blocks.Add(E.MoneyLine("النقد المعدود", counted));
        }
        else
        {
            blocks.Add(new PrintedBlock.Text(
                "النقد المعدود: لم يُحتسب بعد", PrintedTextRole.Body, PrintedAlign.Center));
        }

        if (shift.VarianceMinor is { } variance)
        {
            // '-' leads the printed figure when short: "الفرق (عجز)" for a negative balance,
            // "الفرق (زيادة)" for a positive one, plain "الفرق" at zero.
            var varianceText = E.Dinars(variance);
            // The label is chosen from the formatted text, not the raw value, so label and printed
            // figure always agree.
            blocks.Add(E.Line(VarianceLabel(varianceText), varianceText + " د.ع", PrintedTextRole.Strong));
        }

        if (!string.IsNullOrWhiteSpace(shift.VarianceReason))
        {
            blocks.Add(new PrintedBlock.Text(
                "سبب الفرق: " + shift.VarianceReason, PrintedTextRole.Body, PrintedAlign.Center));
        }

        // The signature spot: blank space to sign into, then the named line.
        blocks.Add(new PrintedBlock.Spacer(PrintedGap.Small));
        blocks.Add(new PrintedBlock.Text("توقيع الكاشير", PrintedTextRole.Body, PrintedAlign.Center));
        E.AppendFooter(blocks, branding);

        // Once counted, the printed expected cash plus the printed variance must reach the
        // printed counted cash.
        if (shift.CountedCashMinor is { } printedCounted && shift.VarianceMinor is { } printedVariance)
        {
            // This check runs only when both counted cash and variance exist. It uses the same
            // milli values that were printed, so expected + variance must equal counted. For
            // example, 100000 + (-2500) = 97500.
            E.AssertPrintedPartsReachThePrintedWhole(
                [Core.Money.FromMilli(shift.ExpectedCashMinor), Core.Money.FromMilli(printedVariance)],
                Core.Money.FromMilli(printedCounted),
                shift.SessionNumber);
        }

        // The session number serves as the document's identity.
        return new PrintedDocument(shift.SessionNumber, blocks);
    }

    private static string VarianceLabel(string printedVariance)
    {
        // A leading '-' marks a shortfall. A zero variance is detected only when it formats as
        // exactly "0"; any other text counts as a surplus.
        return printedVariance.StartsWith('-')
            ? "الفرق (عجز)"
            : string.Equals(printedVariance, "0", StringComparison.Ordinal)
                ? "الفرق"
                : "الفرق (زيادة)";
    }

    private static string LocalText(long utcMs, ReceiptBranding branding)
    {
        return SaleReceiptComposer.LocalDateText(utcMs, branding.TimeZoneId);
    }
}
