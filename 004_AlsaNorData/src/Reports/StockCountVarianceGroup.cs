namespace AlsaNor.Data.Reports;

/// <summary>
/// One day-and-operator group of approved count lines. The "counted by <em>operator-day</em>"
/// suggestion is valid <b>per (operator, day)</b>, not per operator:
/// keying on the operator alone would wrongly admit a "this pattern recurs" action on a window
/// that counted the same operator in two different days.
/// </summary>
/// <param name="Key">The (operator, date) identity: the counter's user id, or one shared
/// "System" bucket for the counts with no operator.</param>
/// <param name="LabelAr">The Arabic group label.</param>
/// <param name="Lines">Differing count lines.</param>
/// <param name="ShortLines">Count-short lines (the <c>SHRINK</c> movement).</param>
/// <param name="VarianceQtyBase">Signed base-unit variance: gains − losses.</param>
/// <param name="VarianceValueMinor">Signed monetary variance in piasters (the inventory
/// journal's net debit).</param>
public sealed record StockCountVarianceGroup(
    string Key,
    string LabelAr,
    int Lines,
    int ShortLines,
    long VarianceQtyBase,
    long VarianceValueMinor);
