namespace AlsaNor.Desktop.ViewModels;

/// <summary>How a sale is paid.</summary>
public enum TenderMode
{
    /// <summary>
    /// Paid wholly in cash.
    /// </summary>
    Cash = 0,
    /// <summary>
    /// Paid wholly by card.
    /// </summary>
    Card = 1,
    /// <summary>
    /// Payment divided between two tenders.
    /// </summary>
    Split = 2,
    /// <summary>
    /// Sold on credit, to be paid later.
    /// </summary>
    Credit = 3,
}
