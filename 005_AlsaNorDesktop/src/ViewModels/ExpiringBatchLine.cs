using CommunityToolkit.Mvvm.ComponentModel;
using AlsaNor.Data.Reports;
using AlsaNor.Desktop.Controls;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One batch on the dashboard, with its status, its distance from expiry, and
/// a mark the operator may set for a write-off or a return.
/// </summary>
public sealed partial class ExpiringBatchLine : ObservableObject
{
    public ExpiringBatchLine(ExpiringBatchRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Row = row;
    }

    public ExpiringBatchRow Row { get; }

    public string ItemNameAr => Row.ItemNameAr;

    public string BatchNo => Row.BatchNo;

    public string ExpiryDate => Row.ExpiryDate;

    public string StatusText => BatchStatusText.For(Row.Status);

    /// <summary>How far away the date is, spoken plainly.</summary>
    public string DaysText => Row.DaysUntilExpiry >= 0
        ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"خلال {Row.DaysUntilExpiry} يومًا")
        : string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"منتهية منذ {-Row.DaysUntilExpiry} يومًا");

    /// <summary>
    /// The urgency badge: expired batches are a danger, the nearer horizons a
    /// warning or a notice.
    /// </summary>
    public BadgeTone DaysTone => Row.DaysUntilExpiry switch
    {
        < 0 => BadgeTone.Danger,
        <= 30 => BadgeTone.Warn,
        <= 60 => BadgeTone.Info,
        _ => BadgeTone.Neutral,
    };

    /// <summary>
    /// Any status other than exactly "Active", including a different case, shows as a warning.
    /// </summary>
    public BadgeTone StatusTone => Row.Status == "Active"
        ? BadgeTone.Neutral
        : BadgeTone.Warn;

    public string QtyText => Row.QtyOnHandBase
        .ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string ValueAtCostText => Row.ValueAtCostMilli
        .ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Set by the operator; the dashboard reads it through SelectedRows when handing batches on.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
