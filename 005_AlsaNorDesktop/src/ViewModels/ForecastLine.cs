using System.Globalization;
using AlsaNor.Data.Reports;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One row read back from the forecast report.
///
/// <para>
/// The Arabic name is what this row is called, with the SKU beside it. The Arabic
/// word that classes the row goes in a cell of its own, beside the name.
/// </para>
/// </summary>
public sealed class ForecastLine
{
    public ForecastLine(ForecastItemRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Row = row;
    }

    /// <summary>The row the screen was built from.</summary>
    public ForecastItemRow Row { get; }

    public string ItemNameAr => Row.NameAr;

    public string Sku => Row.Sku;

    /// <summary>
    /// The Arabic word for the class, in its own cell.
    /// <para>
    /// A new line is said with the floor's own shortfall, not as a bare "جديد" — a
    /// label that named a class and withheld the reason would be a verdict.
    /// </para>
    /// </summary>
    public string ClassAr => Row.Class switch
    {
        DemandClass.Star => "نجم",
        DemandClass.Earner => "رابح",
        DemandClass.Steady => "ثابت",
        DemandClass.Slow => "بطيء",
        DemandClass.Stagnant => "راكد",
        _ => Row.ClassFloorIsStockDays
            ? string.Create(CultureInfo.InvariantCulture,
                $"جديد — لم يتوفّر بالمخزون مدة كافية ({Row.ClassFloorElapsed} أيام من {Row.ClassFloorRequired})")
            : string.Create(CultureInfo.InvariantCulture,
                $"جديد — تاريخ غير كافٍ ({Row.ClassFloorElapsed} أيام من {Row.ClassFloorRequired})"),
    };

    /// <summary>Rising, flat, or falling — its own cell, not a word inside the line.</summary>
    public string MomentumAr => Row.Momentum switch
    {
        DemandMomentum.Rising => "▲",
        DemandMomentum.Falling => "▼",
        DemandMomentum.Level => "=",
        _ => string.Empty,
    };

    public string OnHandText => Row.OnHandBase.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The days the rate was measured over, and the units sold in them — read
    /// together, never as two separate halves of a sentence.
    /// </summary>
    public string RateBasisAr =>
        string.Create(CultureInfo.InvariantCulture,
            $"قيس على {Row.AvailableDays} أيام متاحة من {60} — بيع {Row.Evidence.SoldBase}");

    /// <summary>
    /// The suggestion in whole packs and the cover it buys — or, where there is no
    /// rate to multiply, the card's number carrying the opposite label.
    /// </summary>
    public string ReorderAr
    {
        get
        {
            // No suggestion: past sales mean stock already covers demand, and no sales means there
            // is nothing to size an order from.
            if (Row.Reorder is not { } suggestion)
            {
                return Row.Evidence.SoldBase > 0
                    ? "المخزون يغطي الشهر القادم."
                    : "لا بيع في المدة — لا اقتراح.";
            }

            string packs = string.Create(CultureInfo.InvariantCulture,
                $"اطلب {suggestion.SuggestedBase} ({suggestion.SuggestedPacks} علبة، مقرَّبة للأعلى)");

            // A card default has no measured cover, so no days-to-run-out figure is put in front
            // of it.
            if (suggestion.IsFromCard)
            {
                return "لا معدّل مقاس — الافتراضي من بطاقة الصنف: " + packs;
            }

            return string.Create(CultureInfo.InvariantCulture, $"ينفد خلال {suggestion.DaysOfCover} أيام — ") + packs;
        }
    }

    /// <summary>Empty stock with recorded sales — a lost sale.</summary>
    public string FlagAr => Row.IsOutOfStockWithSales ? "نفد بمبيعات" : string.Empty;

    /// <summary>The value at cost of stock that sits still — shown only for slow and dead lines.</summary>
    public string FrozenCapitalText
    {
        get
        {
            // Only a Slow or a Dead line holds frozen capital.
            bool idle = Row.Class is DemandClass.Slow or DemandClass.Stagnant;

            // "N0" with invariant culture groups thousands with commas and has no decimals; the
            // value is given as it stands, in its milli units.
            return idle ? Row.ValueAtCostMilli.ToString("N0", CultureInfo.InvariantCulture) : string.Empty;
        }
    }
}
