using System.Globalization;
using AlsaNor.Core;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Prescriptions;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The prescription screen's whole port onto the machine's data layer: the
/// pharmacy-review queue (read, create, line, review), plus the item search — a
/// prescription line resolves its written text to a pharmacy item through this.</summary>
public sealed class PrescriptionsGateway : IPrescriptionsGateway
{
    /// <summary>How many matches one item search shows.</summary>
    private const int SearchLimit = 20;

    private readonly PrescriptionService _prescriptions;
    private readonly ItemStore _items;
    private readonly PrescriptionDocumentComposer _composer;

    /// <summary>Arguments are ArgumentNullException-guarded — these are never user-supplied,
    /// so a factory that forgot to register one of them must fail loud at construction, not
    /// at the first unrelated method call.</summary>
    public PrescriptionsGateway(PrescriptionService prescriptions, ItemStore items, PrescriptionDocumentComposer composer)
    {
        // Each dependency is checked before any field is set, and the exception names the first
        // missing one.
        ArgumentNullException.ThrowIfNull(prescriptions);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(composer);
        _prescriptions = prescriptions;
        _items = items;
        _composer = composer;
    }

    /// <remarks>Reads the pharmacy-review queue.</remarks>
    public Task<IReadOnlyList<PrescriptionQueueRow>> ReadQueueAsync(CancellationToken cancellationToken = default) =>
        _prescriptions.ReadQueueAsync(cancellationToken);

    /// <remarks>Reads one prescription with its lines.</remarks>
    public Task<PrescriptionDetail> ReadAsync(Guid prescriptionId, CancellationToken cancellationToken = default) =>
        _prescriptions.ReadAsync(prescriptionId, cancellationToken);

    /// <remarks>One prescription per call, no batching.</remarks>
    public Task<Guid> CreateAsync(string patientNameAr, string prescriptionDate, Guid actingAppUserId, CancellationToken cancellationToken = default) =>
        _prescriptions.CreateAsync(patientNameAr, prescriptionDate, actingAppUserId, cancellationToken);

    /// <remarks>Free text stays free text — <paramref name="writtenText"/> is exactly what
    /// pharmacy typed, kept verbatim on the line whether or not it resolves to an
    /// <paramref name="itemId"/>.</remarks>
    public Task<Guid> AddLineAsync(Guid prescriptionId, string writtenText, Guid? itemId, long qtyBase, CancellationToken cancellationToken = default) =>
        _prescriptions.AddLineAsync(prescriptionId, writtenText, itemId, qtyBase, cancellationToken);

    /// <remarks>Returns the total in thousandths of a dinar.</remarks>
    public Task<long> ReviewAsync(Guid prescriptionId, Guid pharmacistUserId, CancellationToken cancellationToken = default) =>
        _prescriptions.ReviewAsync(prescriptionId, pharmacistUserId, cancellationToken);

    /// <summary>
    /// This only forwards the line and the acting user. Whatever the data layer rejects comes back
    /// through this task unchanged.
    /// </summary>
    public Task CheckLineAsync(Guid lineId, Guid actingAppUserId, CancellationToken cancellationToken = default) =>
        _prescriptions.CheckLineAsync(lineId, actingAppUserId, cancellationToken);

    /// <summary>
    /// Collecting is a single data-layer call with the acting user. Nothing is printed or composed
    /// here, and the receipt stays with ComposeAsync.
    /// </summary>
    public Task CollectAsync(Guid prescriptionId, Guid actingAppUserId, CancellationToken cancellationToken = default) =>
        _prescriptions.CollectAsync(prescriptionId, actingAppUserId, cancellationToken);

    /// <remarks>One line's item picker — reads the item table through ItemStore.SearchAsync,
    /// so a prescription line resolves against the same catalogue an OTC sale searches.</remarks>
    public Task<IReadOnlyList<ItemCard>> SearchItemsAsync(string query, CancellationToken cancellationToken = default) =>
        _items.SearchAsync(query, SearchLimit, cancellationToken);

    /// <remarks>A READ, not an action — returns the receipt. Printing it is a separate
    /// step.</remarks>
    public Task<Printing.Receipts.PrintedDocument> ComposeAsync(Guid prescriptionId, CancellationToken cancellationToken = default) =>
        _composer.ComposeAsync(prescriptionId, cancellationToken);
}

/// <summary>One prescription LINE as the screen shows it — a thin wrapper over the data
/// layer's own [PrescriptionLine]. A written line with NO item match still shows: its
/// "صنف الصيدلية" cell shows "غير مطابَق" instead of hiding the row. Every property is
/// COMPUTED from <see cref="Line"/> alone — nothing here is a second copy of a value that
/// could drift out of step with the record the screen just read.</summary>
public sealed record PrescriptionLineRow(PrescriptionLine Line)
{
    /// <summary>
    /// The Id is passed through unchanged, so a row the screen keys by Id always matches the data
    /// record it was read from.
    /// </summary>
    public Guid Id => Line.Id;
    /// <summary>Verbatim whatever pharmacy typed.</summary>
    public string WrittenText => Line.WrittenText;

    /// <summary>"غير مطابَق" when the line has no inventory match — shown, never hidden.</summary>
    public string MatchAr => Line.ItemNameAr.Length > 0 ? Line.ItemNameAr : "غير مطابَق";

    /// <remarks>The quantity in base units.</remarks>
    public string QtyAr => Line.QtyBase.ToString(CultureInfo.InvariantCulture);

    /// <remarks>"—" when both the unit price and the line total are zero.</remarks>
    public string PriceAr =>
        Line.UnitPriceMilli == 0 && Line.LineTotalMilli == 0
            ? "—"
            : MoneyText.FormatWholeDinars(Money.FromMilli(Line.LineTotalMilli)) + " د.ع";

    /// <summary>"تم" once the line is checked, "لم يتم" before.</summary>
    public string CheckedAr => Line.IsChecked ? "تم" : "لم يتم";
}

/// <summary>One prescription's queue line as the screen shows it — a thin wrapper over the
/// data layer's own [PrescriptionQueueRow], computed properties only.</summary>
public sealed record PrescriptionQueueItem(PrescriptionQueueRow Row)
{
    /// <summary>
    /// The queue item's Id is the prescription's own Id, so the screen can hand it straight to
    /// ReadAsync, CollectAsync or ComposeAsync.
    /// </summary>
    public Guid Id => Row.Id;
    /// <summary>
    /// The patient name is shown exactly as stored. Nothing here trims or reformats it.
    /// </summary>
    public string PatientAr => Row.PatientNameAr;
    /// <summary>A separate, read-only fact — never editable on this screen.</summary>
    public string ReviewerAr => Row.ReviewedByNameAr;
    /// <summary>
    /// TotalMilli counts thousandths of a dinar, so 12500 means twelve and a half dinars before
    /// MoneyText renders it as whole dinars. The suffix is appended after formatting, so MoneyText
    /// never sees it.
    /// </summary>
    public string TotalAr => MoneyText.FormatWholeDinars(Money.FromMilli(Row.TotalMilli)) + " د.ع";
    /// <summary>"بقي N صنف" while [PrescriptionQueueRow.UncheckedCount] is non-zero,
    /// "مكتملة" once it is zero.</summary>
    public string OutstandingAr =>
        Row.UncheckedCount == 0 ? "مكتملة" : $"بقي {Row.UncheckedCount.ToString(CultureInfo.InvariantCulture)} صنف";

    /// <summary>Warning-amber while anything is still unchecked, OK-green once it all is.</summary>
    public Controls.BadgeTone OutstandingTone =>
        Row.UncheckedCount == 0 ? Controls.BadgeTone.Ok : Controls.BadgeTone.Warn;
}

/// <summary>The prescriptions a save rang up, returned for the screen's single print step.
/// [UnmatchedCount] is how many named lines had no pharmacy match and so no known charge,
/// so an unfinished charge is never mistaken for a paid one.</summary>
/// <remarks>Carries the whole [Matched] SET alongside <c>PrescriptionId</c>, so the sale's
/// receipt reaches every checked prescription, not only the first one.</remarks>
public sealed record PrescriptionHandover(
    Guid PrescriptionId,
    IReadOnlyList<(Guid ItemId, long QtyBase)> Matched,
    int UnmatchedCount);
