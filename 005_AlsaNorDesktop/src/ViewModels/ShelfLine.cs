using System;
using System.Globalization;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One shelf row, presented for the Shelf Register grid. Wraps the
/// immutable <see cref="ShelfRow"/> read model so its presentation
/// strings live in one place rather than in the view.
/// </summary>
public sealed class ShelfLine
{
    /// <summary>
    /// Grid text for the pseudo-shelf whose location code is empty; WhereAr shows it in place of a
    /// blank cell.
    /// </summary>
    public const string UnlocatedAr = "بلا موقع";

    public ShelfRow Row { get; }

    public ShelfLine(ShelfRow row)
    {
        // Rejects null at construction, so every property below can read Row without a null check.
        ArgumentNullException.ThrowIfNull(row);
        Row = row;
    }

    public string LocationCode => Row.LocationCode;

    /// <summary>The location code, or "بلا موقع" when the batches are unlocated.</summary>
    public string WhereAr =>
        Row.LocationCode.Length > 0 ? Row.LocationCode : UnlocatedAr;

    /// <summary>True when this shelf is the unlocated pseudo-shelf ("").</summary>
    public bool IsUnlocated => Row.LocationCode.Length == 0;

    /// <summary>"دفعات: N · أصناف: M · وحدات: K".</summary>
    public string CountsAr =>
        string.Create(CultureInfo.InvariantCulture,
            $"دفعات: {Row.BatchCount} · أصناف: {Row.ItemCount} · وحدات: {Row.UnitsOnHand:N0}");
}
