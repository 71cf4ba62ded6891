namespace AlsaNor.Core.Pricing;

/// <summary>
/// Which wholesale agreement a pack line's unit price came from (Design 2.1 §6.1 step 4):
/// branches on a scalar the window cannot disturb, never on the descriptor's own price, so
/// a changed retail price cannot flip which bank quantity applies.
/// </summary>
public enum PackPriceBasis
{
    /// <summary>
    /// The retail price applies. §6.1 requires this be
    /// distinguishable from the case below.
    /// </summary>
    Retail,

    /// <summary>
    /// The price came from a wholesale agreement, as distinct from both retail cases.
    /// </summary>
    Wholesale,

    /// <summary>
    /// Step 4b: a pack line that prices at retail because no wholesale price applies,
    /// named as such — a recorded fact, not a silent default.
    /// </summary>
    RetailBecauseNoWholesalePrice,
}
