using System;
using System.Globalization;
using AlsaNor.Data.Sales;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>One held draft, as the cashier's list draws it.</summary>
/// <remarks>
/// The subtitle reads the last update time, then the number of lines.
/// </remarks>
public sealed record HeldInvoiceRow(SaleDraftSummary Draft, bool ItIsSomebodyElses)
{
    public Guid DraftId => Draft.DraftId;
    /// <summary>
    /// An empty label shows a placeholder so the row is never blank.
    /// </summary>
    public string LabelAr => Draft.Label.Length > 0 ? Draft.Label : "بلا اسم";
    public string SubtitleAr =>
        DateTimeOffset.FromUnixTimeMilliseconds(Draft.UpdatedAtUnixMs).ToLocalTime().ToString("HH:mm")
        + " · " + Draft.LineCount.ToString(CultureInfo.InvariantCulture) + " سطر";
    /// <summary>
    /// Empty for the cashier's own drafts, so only a colleague's draft carries the note.
    /// </summary>
    public string OwnerAr => ItIsSomebodyElses ? "فاتورة زميل — ستنتقل إليك" : string.Empty;
}
