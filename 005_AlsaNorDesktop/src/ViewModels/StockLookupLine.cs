using System.Globalization;
using AlsaNor.Core;
using AlsaNor.Data.Inventory;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>One row of the stock table, with its display texts.</summary>
public sealed class StockLookupLine
{
    private const string EmDash = "—";

    public StockLookupLine(StockLookupRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Row = row;
    }

    public StockLookupRow Row { get; }

    /// <summary>
    /// Search matches NameEn even when SecondNameAr hides it for being empty or equal to the Arabic
    /// name.
    /// </summary>
    public string NameAr => Row.NameAr;

    /// <summary>The second name, or <c>""</c> when it is missing or the same as the Arabic one.</summary>
    public string SecondNameAr
        => Row.NameEn.Length > 0 && !string.Equals(Row.NameEn, Row.NameAr, StringComparison.Ordinal)
            ? Row.NameEn
            : string.Empty;

    public string FormAr => Row.FormAr;

    public string OnHandText => Row.OnHandBase.ToString("N0", CultureInfo.InvariantCulture);

    public string BatchCountText
        => Row.BatchCount == 0 ? EmDash : Row.BatchCount.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>The year and month of the nearest expiry.</summary>
    public string NearestExpiryText
        => Row.NearestExpiry.Length < 7 ? EmDash : Row.NearestExpiry.Substring(0, 7);

    public string PackPriceText => MoneyText.FormatWholeDinars(Money.FromMilli(Row.PackSalePriceMilli));

    public string ShelfValueText
        => Row.ShelfValueMilli == 0L ? EmDash : MoneyText.FormatWholeDinars(Money.FromMilli(Row.ShelfValueMilli));

    public string LocationText => Row.LocationCode.Length > 0 ? Row.LocationCode : EmDash;

    public string StateAr
        => Row.IsOut ? "نفد" : Row.IsLow ? "قارب النفاد" : "متوفّر";

    public string StateTone
        => Row.IsOut ? "Danger" : Row.IsLow ? "Warn" : "Ok";
}
