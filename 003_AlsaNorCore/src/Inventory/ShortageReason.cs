namespace AlsaNor.Core.Inventory;

/// <summary>
/// The two reasons the sale-level taxonomy splits at the allocation boundary (Design 2.1
/// §6.3). This is distinct from
/// <see cref="AlsaNor.Core.Pricing.SaleRefusalReason.QuantityUnavailableNoExpiredAuthorised"/>
/// (<em>every</em> live batch is expired) which is the taxonomy's top level; these two are
/// what <em>allocation</em> observes and <see cref="StockShortageDecision.Plan"/>
/// branches on (§6.5). Kept separate rather than reusing one enum, exactly as the
/// design does, because the adjustment's reason travels on
/// <c>Ledger.StockCorrection</c> (§11.4), not on the sale event.
/// </summary>
public enum ShortageReason
{
    /// <summary>Not enough stock salable overall: a shortage a price change alone cannot fix.</summary>
    InsufficientQuantity,

    /// <summary>
    /// Stock exists but only in batches past their expiry date (§6.5) — a
    /// pricing observation, never a reason to hide stock.
    /// </summary>
    AllBatchesExpired,
}
