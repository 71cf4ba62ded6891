namespace AlsaNor.Core.Scanning;

/// <summary>
/// A barcode as the scanner delivered it. The decoded fields are only what
/// appeared in the GS1 element string; a plain code carries none of them.
/// </summary>
public sealed record ScannedCode(
    string Raw,
    string? Gtin,
    string? ExpiryDate,
    string? Lot,
    string? Serial,
    long? Quantity)
{
    /// <summary>
    /// Whether a GTIN, expiry, lot or serial was decoded.
    /// </summary>
    public bool IsGs1 => Gtin is not null || ExpiryDate is not null || Lot is not null || Serial is not null;

    /// <summary>A code with no decoded fields, holding only the raw string.</summary>
    public static ScannedCode Plain(string raw) =>
        new(raw, Gtin: null, ExpiryDate: null, Lot: null, Serial: null, Quantity: null);
}
