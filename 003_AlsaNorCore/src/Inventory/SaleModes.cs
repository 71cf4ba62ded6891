/*
 * Converts SaleMode values to and from the exact text stored for them, with a strict parse that
 * throws and a lenient one that reports failure.
 */
namespace AlsaNor.Core.Inventory;

public static class SaleModes
{
    public static readonly IReadOnlyList<string> Names = ["Pack", "Unit", "Subpack", "Both"];

    /// <summary>
    /// Any value outside the four named members, such as an integer cast to SaleMode, throws here
    /// instead of being written.
    /// </summary>
    public static string ToDbText(this SaleMode mode) => mode switch
    {
        SaleMode.Pack => "Pack",
        SaleMode.Unit => "Unit",
        SaleMode.Subpack => "Subpack",
        SaleMode.Both => "Both",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Not a sale mode."),
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "pack" or " Pack" fails. On failure, mode is set to
    /// Pack only to fill the out parameter, so callers must check the return value.
    /// </summary>
    public static bool TryParse(string text, out SaleMode mode)
    {
        switch (text)
        {
            case "Pack": mode = SaleMode.Pack; return true;
            case "Unit": mode = SaleMode.Unit; return true;
            case "Subpack": mode = SaleMode.Subpack; return true;
            case "Both": mode = SaleMode.Both; return true;
            default: mode = SaleMode.Pack; return false;
        }
    }

    public static SaleMode Parse(string text)
        => TryParse(text, out var mode)
            ? mode
            : throw new ArgumentException($"sale_mode '{text}' is not one of: {string.Join(", ", Names)}.", nameof(text));
}
