using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// A settlement type code with its Arabic label.
/// </summary>
public sealed record SettlementChoice(string Code)
{
    /// <summary>
    /// The label is resolved on every read from Code, so records with equal codes compare equal and
    /// show the same label.
    /// </summary>
    public string LabelAr => ArabicSettlementTypes.For(Code);
}
