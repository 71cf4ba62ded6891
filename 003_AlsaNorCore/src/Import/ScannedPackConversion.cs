namespace AlsaNor.Core.Import;

/// <summary>
/// What a billed line means in base units, where the page denominates in packs.
/// The figures are integral thousandths of a dinar.
/// </summary>
public sealed record ScannedPackConversion(long QtyBase, long BonusQtyBase, long UnitCostMilli, long LostMilli)
{
    private const long MilliPerDinar = 1000;

    /// <summary>
    /// The line in base units of a package holding <paramref name="cardUnitsPerPack"/> units apiece.
    /// Null when the line's own arithmetic does not close, or when the pack size printed in the
    /// line's text disagrees with the card.
    /// </summary>
    public static ScannedPackConversion? For(ScannedInvoiceLine line, int cardUnitsPerPack)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (cardUnitsPerPack < 1 || line.Qty < 1)
        {
            return null;
        }
        // Only a line whose own arithmetic closes converts: the money written is the unit price's reading.
        if (!line.ArithmeticCloses)
        {
            return null;
        }
        // A pack size printed on the line overrides nothing; it only vetoes a card that disagrees
        // with it.
        if (ScannedPackSize.TryRead(line.RawItemText, out var visible) && visible != cardUnitsPerPack)
        {
            return null;
        }
        // Checked, so a price too large for thousandths of a dinar throws instead of wrapping.
        var dinars = checked(line.UnitPriceDinars * MilliPerDinar);
        // Rounded to the nearest thousandth per unit; the remainder is reported as the line's
        // measurement loss.
        var cost = (dinars + cardUnitsPerPack / 2) / cardUnitsPerPack;
        // Base quantities are multiplied inside the checked context, so a huge pack count throws
        // rather than overflowing.
        return checked(new ScannedPackConversion(
            BonusQtyBase: line.FreeQty * cardUnitsPerPack,
            QtyBase: line.Qty * cardUnitsPerPack,
            UnitCostMilli: cost,
            LostMilli: dinars - cost * cardUnitsPerPack));
    }
}

/// <summary>
/// The package size the page itself prints — "24 TABS", "30 caps", "10 sachets" — taken from the
/// last such figure in the item text.
/// </summary>
public static partial class ScannedPackSize
{
    /// <summary>
    /// The bare "t" form lets "24 t" count as tablets; \b stops "30 capsule" from matching "caps".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<count>\d{1,4})\s*(?<form>tabs?|caps?|t|vials?|amps?|sachets?|pcs)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex PackPattern { get; }

    public static bool TryRead(string? itemText, out int unitsPerPack)
    {
        unitsPerPack = 0;
        if (string.IsNullOrWhiteSpace(itemText))
        {
            return false;
        }
        System.Text.RegularExpressions.Match? last = null;
        // Only the last match counts, so a strength such as "500 tabs" earlier in the text is
        // superseded by a later figure.
        foreach (System.Text.RegularExpressions.Match m in PackPattern.Matches(itemText))
        {
            last = m;
        }
        return last is not null && int.TryParse(last.Groups["count"].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out unitsPerPack) && unitsPerPack >= 1;
    }
}
