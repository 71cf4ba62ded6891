using System.Globalization;
using AlsaNor.Core;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Data.Prescriptions;

/// <summary>
/// A prescription as the slip handed over with it: the patient, the date, its status and who
/// reviewed it, each written line beside the item it was matched to with its quantity and price,
/// whether it was checked off, and the total fixed at review.
/// </summary>
public sealed class PrescriptionDocumentComposer
{
    private readonly PrescriptionService _prescriptions;

    public PrescriptionDocumentComposer(PrescriptionService prescriptions)
    {
        ArgumentNullException.ThrowIfNull(prescriptions);
        _prescriptions = prescriptions;
    }

    /// <summary>Composes one prescription's slip.</summary>
    /// <exception cref="UnknownPrescriptionException">No prescription has that id.</exception>
    public async Task<PrintedDocument> ComposeAsync(Guid prescriptionId, CancellationToken cancellationToken = default)
    {
        PrescriptionDetail detail = await _prescriptions.ReadAsync(prescriptionId, cancellationToken).ConfigureAwait(false)
            ?? throw new UnknownPrescriptionException(prescriptionId);
        return Compose(detail);
    }

    internal static PrintedDocument Compose(PrescriptionDetail detail)
    {
        var blocks = new List<PrintedBlock>
        {
            new PrintedBlock.Text("وصفة طبية", PrintedTextRole.Title, PrintedAlign.Center),
            new PrintedBlock.Text("المريض: " + detail.PatientNameAr, PrintedTextRole.Heading, PrintedAlign.Start),
        };
        if (detail.PrescriptionDate.Length > 0)
        {
            blocks.Add(new PrintedBlock.Text("التاريخ: " + detail.PrescriptionDate, PrintedTextRole.Body, PrintedAlign.Start));
        }

        blocks.Add(new PrintedBlock.Text("الحالة: " + detail.StatusAr, PrintedTextRole.Body, PrintedAlign.Start));
        if (detail.ReviewedByNameAr.Length > 0)
        {
            blocks.Add(new PrintedBlock.Text("راجعها الصيدلاني: " + detail.ReviewedByNameAr, PrintedTextRole.Body, PrintedAlign.Start));
        }

        blocks.Add(new PrintedBlock.Divider());
        foreach (PrescriptionLine line in detail.Lines)
        {
            blocks.Add(new PrintedBlock.Text(
                line.WrittenText + " — " + (line.IsChecked ? "تم" : "لم يتم"), PrintedTextRole.Body, PrintedAlign.Start));
            string match = line.ItemNameAr.Length > 0 ? line.ItemNameAr : "غير مطابَق";
            blocks.Add(new PrintedBlock.Text(
                string.Format(CultureInfo.InvariantCulture, "{0} · الكمية {1} · {2} د.ع",
                    match, line.QtyBase, Dinars(line.LineTotalMilli)),
                PrintedTextRole.Detail, PrintedAlign.Start));
        }

        blocks.Add(new PrintedBlock.Divider());
        blocks.Add(new PrintedBlock.Text("الإجمالي: " + Dinars(detail.TotalMilli) + " د.ع", PrintedTextRole.Total, PrintedAlign.Start));
        return new PrintedDocument(
            "وصفة " + detail.Id.ToString("N", CultureInfo.InvariantCulture)[..8], blocks);
    }

    private static string Dinars(long milli) => MoneyText.FormatWholeDinars(Money.FromMilli(milli));
}
