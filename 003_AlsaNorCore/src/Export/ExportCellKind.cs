namespace AlsaNor.Core.Export;

/// <summary>
/// How one report cell is turned into text for a delimited-text writer. The label travels
/// WITH the task through the queue (the sibling's durable tasks are payload-self-contained),
/// so a task queued before a relabel still writes the label it was forged with —
/// recorded reports never re-render under new inputs (the explicit contract of §1.2).
/// </summary>
public enum ExportCellKind
{
    /// <summary>
    /// Plain text with no numeric formatting.
    /// </summary>
    Text,

    /// <summary>Unscaled non-negative integer (quantity) — written bare, no grouping.</summary>
    Count,

    /// <summary>
    /// Money in the fixed currency's minor units — rendered as exactly three fractional
    /// digits, the currency's only exponent. INVARIANT-PREDICTION
    /// (Sightings/sightings.md §2): a later multi-currency product would carry the
    /// exponent on the cell, and every COLUMN containing more than one currency is
    /// refused by the writer — two exponents in one sheet is exactly the "106 or
    /// 10,600?" confusion this type exists to remove.
    /// </summary>
    MoneyMilli,

    /// <summary>Unix-millisecond instant — rendered via the injectable formatter, never <see cref="DateTime"/> formatting.</summary>
    Date,
}
