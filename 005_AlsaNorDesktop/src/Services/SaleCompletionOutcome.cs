using AlsaNor.Data.Sales;

namespace AlsaNor.Desktop.Services;

/// <summary>
/// What one attempted sale completion produced as far as the window is concerned.
/// </summary>
/// <param name="Committed">True when the sale is held as committed.</param>
/// <param name="Result">The commit outcome, exactly as it was delivered.</param>
/// <param name="MessageAr">The operator-facing message for this outcome.</param>
/// <param name="ReceiptQueued">True when the receipt hand-off completed after the commit.</param>
public sealed record SaleCompletionOutcome(
    bool Committed,
    SaleCommitResult Result,
    string MessageAr,
    bool ReceiptQueued = false);
