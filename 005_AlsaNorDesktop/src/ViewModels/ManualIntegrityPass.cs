namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// What one press of «فحص السلامة» found and fixed, carried from the gateway out to the screen's
/// status line; the gateway owns what "a drift" means, so the screen names a press's outcome here
/// without ever adding two audit totals of its own.
/// </summary>
/// <param name="CustomerDrifts">
/// How many customers' stored balances had drifted from their own entries.
/// </param>
/// <param name="BalancesRebuilt">
/// How many customers' balances the correction pass rewrote — null when autocorrect was off,
/// which is what lets a clean result still mean "read-only verified" rather than "repaired".
/// </param>
/// <param name="AutoCorrected">
/// Whether the pass rebuilt what it found; carried so the screen's line can say a repair just
/// happened (متطابق بعد ضبط الحركة) rather than only listing what was already clean.
/// </param>
public sealed record ManualIntegrityPass(int BatchRowsChecked, int BatchDrifts, int NegativeBatches,
    int CustomerDrifts, bool AutoCorrected, int? BalancesRebuilt = null)
{
    /// <summary>Nothing drifted in either pass the press ran.</summary>
    public bool IsClean => BatchDrifts == 0 && NegativeBatches == 0 && CustomerDrifts == 0;
}
