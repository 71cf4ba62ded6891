/*
 * Wraps an inventory row for display, formatting its strength through StrengthScale and its stock
 * as text.
 */
using System.Globalization;

using AlsaNor.Core;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

public sealed record SharesIngredientLine(SharesIngredientRow Row)
{
    public string NameAr => Row.NameAr;

    public string Sku => Row.Sku;

    public string StrengthAr => StrengthScale.Describe(Row.StrengthScaled, Row.StrengthUnit);

    /// <summary>
    /// Zero or negative stock shows fixed text; positive stock uses invariant digits.
    /// </summary>
    public string StockAr => Row.QuantityOnHandBase > 0
        ? string.Create(CultureInfo.InvariantCulture, $"{Row.QuantityOnHandBase}")
        : "لا رصيد";
}
