using System;
using System.Globalization;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One batch row on the selected shelf, presented for the Shelf Register
/// re-assign action. Wraps the immutable <see cref="ShelfBatchRow"/>.
/// </summary>
public sealed class ShelfBatchLine
{
    /// <summary>
    /// A null row is rejected here, so BatchText, ExpiryText and QtyText never see a missing Row.
    /// </summary>
    public ShelfBatchLine(ShelfBatchRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Row = row;
    }

    public ShelfBatchRow Row { get; }

    public Guid ItemBatchId => Row.ItemBatchId;

    /// <summary>Arabic item name.</summary>
    public string NameAr => Row.ItemNameAr;

    /// <summary>Batch number, or "—" when the batch has none.</summary>
    public string BatchText => Row.BatchNo.Length > 0 ? Row.BatchNo : "—";

    /// <summary>Expiry date as stored on the row.</summary>
    public string ExpiryText => Row.ExpiryDate;

    /// <summary>On-hand quantity in base units.</summary>
    public string QtyText =>
        Row.QtyOnHandBase.ToString("N0", CultureInfo.InvariantCulture);
}
