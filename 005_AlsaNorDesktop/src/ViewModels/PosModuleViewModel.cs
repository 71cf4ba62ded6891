/*
 * Holds one point-of-sale basket line as an observable object: it copies the item's id, name and
 * base unit when created, keeps quantity, discount, batch and preview values that raise change
 * notifications, and derives display texts from them. Two records carry a manager's approved line
 * or invoice discount amount and approver id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlsaNor.Core;
using AlsaNor.Data.Inventory;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

public sealed partial class PosBasketLine : ObservableObject
{
    [ObservableProperty]
    private long _qtyBase;

    /// <summary>
    /// A discount change also refreshes the discount text, the net preview and the discounted flag.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineDiscountText))]
    [NotifyPropertyChangedFor(nameof(PreviewNetText))]
    [NotifyPropertyChangedFor(nameof(IsDiscounted))]
    private long _lineDiscountMinor;

    [ObservableProperty]
    private Guid? _forcedBatchId;

    [ObservableProperty]
    private string? _scannedLot;

    [ObservableProperty]
    private string? _scannedExpiry;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewGrossText))]
    [NotifyPropertyChangedFor(nameof(PreviewNetText))]
    private long _previewGrossMilli;

    [ObservableProperty]
    private string? _batchWarningAr;

    /// <summary>
    /// A new pick location refreshes the combined unit-and-shelf text.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnitAndShelfAr))]
    private string? _pickLocationAr;

    public PosBasketLine(ItemCard item, long qtyBase)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The quantity must be at least 1, so a zero or negative quantity throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(qtyBase, 1L);
        ItemId = item.ItemId;
        NameAr = item.NameAr;
        BaseUnitCode = item.BaseUnitCode;
        // Setting the backing field directly raises no change notification while the line is
        // built.
        _qtyBase = qtyBase;
    }

    public Guid ItemId { get; }

    public string NameAr { get; }

    public string BaseUnitCode { get; }

    public string BaseUnitAr => ArabicUnitLabels.Base(BaseUnitCode);

    public string PreviewGrossText => MoneyText.FormatWholeDinars(Money.FromMilli(PreviewGrossMilli));

    /// <summary>
    /// This is empty for no discount, otherwise the amount with a leading minus.
    /// </summary>
    public string LineDiscountText => LineDiscountMinor == 0
        ? string.Empty
        : "-" + MoneyText.FormatWholeDinars(Money.FromMilli(LineDiscountMinor));

    public bool IsDiscounted => LineDiscountMinor != 0;

    /// <summary>كود الوحدة + رف الصنف في سطر واحد داخل بطاقة الفاتورة.</summary>
    public string UnitAndShelfAr => !string.IsNullOrEmpty(PickLocationAr)
        ? BaseUnitAr + " · " + PickLocationAr
        : BaseUnitAr;

    /// <summary>
    /// The net never goes below zero: a gross of 5000 with a discount of 7000 shows 0.
    /// </summary>
    public string PreviewNetText => MoneyText.FormatWholeDinars(
        Money.FromMilli(Math.Max(0L, PreviewGrossMilli - LineDiscountMinor)));
}

/// <summary>Manager approval for a line discount (money minor 3-dp).</summary>
public sealed record ApprovedLineDiscount(long AmountMinor, Guid? ApprovedByUserId);

/// <summary>Manager approval for an invoice-level discount (money minor 3-dp).</summary>
public sealed record ApprovedInvoiceDiscount(long AmountMinor, Guid? ApprovedByUserId);
