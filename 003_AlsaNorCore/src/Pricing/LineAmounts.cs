using System.Diagnostics.CodeAnalysis;

namespace AlsaNor.Core.Pricing;

/// <summary>
/// The tenant-policy rounding applied to one priced line: the stored money of one e-Fatura
/// line. Every field is an integer (milli) and the whole record is deterministic -- no float,
/// no locale, no clock.
/// </summary>
/// <param name="UnitPriceMilli">The unit price the line actually sold at, whole milli.</param>
/// <param name="PackPriceAppliedMilli">
/// The pack price the line actually used ("جملة"), whole milli; zero when the line used neither
/// a whole pack nor a strip, or when no pack price was set.
/// </param>
/// <param name="GrossAmountMilli">The GROSS line amount, whole milli, BEFORE any discount.</param>
/// <param name="QtyPacksDisplay">Floor(qty / UnitsPerPack): whole packs charged at the pack price
/// (the e-Fatura display view, D-23). The remainder is charged as strips and/or loose units.</param>
/// <param name="UnitsPerPackSnapshot">The pack size frozen onto the line.</param>
public readonly record struct LineAmounts(
    long UnitPriceMilli,
    long PackPriceAppliedMilli,
    long GrossAmountMilli,
    long QtyPacksDisplay,
    int UnitsPerPackSnapshot);
