namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One row of the running sale, as the customer should read it.
/// </summary>
public sealed record CustomerDisplayLine(string NameAr, string QuantityText, string AmountText);
