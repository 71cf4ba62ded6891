namespace AlsaNor.Data.Reports;

/// <summary>
/// A product's forecast class (<see cref="DemandForecastPolicy.Classify"/>). <see cref="New"/> leads: it is
/// the class a product keeps until its record supports a judgement, and the one that carries the class floor.
/// </summary>
public enum DemandClass
{
    /// <summary>Too little history, or too few days in stock, to be judged.</summary>
    New,

    /// <summary>In both the profit and the volume top bands.</summary>
    Star,

    /// <summary>In the profit top band only.</summary>
    Earner,

    /// <summary>Selling repeatedly in the recent window.</summary>
    Steady,

    /// <summary>Selling, but rarely, after the in-stock floor.</summary>
    Slow,

    /// <summary>No sales in the window after the in-stock floor.</summary>
    Stagnant,
}

/// <summary>A product's momentum between its two newest comparison windows (<see cref="DemandForecastPolicy.MomentumOf"/>).</summary>
public enum DemandMomentum
{
    /// <summary>Less than two full comparison windows of history.</summary>
    Unknown,

    /// <summary>The recent window within ×0.80 to ×1.20 of the prior one.</summary>
    Level,

    /// <summary>The recent window above ×1.20 of the prior one.</summary>
    Rising,

    /// <summary>The recent window below ×0.80 of the prior one.</summary>
    Falling,
}

/// <summary>One product's sales evidence over the forecast window.</summary>
/// <param name="HistoryDays">Days from the business day the item was catalogued to the window's end (0..60).</param>
/// <param name="AvailableDays">Days of the window the item started in stock or sold.</param>
/// <param name="SoldBase">Base units sold over the window.</param>
/// <param name="RecentSoldBase">Base units sold in the newest comparison window.</param>
/// <param name="PriorSoldBase">Base units sold in the comparison window before it.</param>
/// <param name="RecentSaleEvents">Distinct sale events in the newest comparison window.</param>
/// <param name="RecentGrossProfitMilli">Gross profit in the newest comparison window, in milli-dinar.</param>
public sealed record DemandEvidence(
    int HistoryDays,
    int AvailableDays,
    long SoldBase,
    long RecentSoldBase,
    long PriorSoldBase,
    int RecentSaleEvents,
    long RecentGrossProfitMilli);

/// <summary>A reorder suggestion (<see cref="DemandForecastPolicy.Suggest"/>), always a whole number of packs.</summary>
/// <param name="DaysOfCover">Whole days the shelf lasts at the recent rate; 0 for a card quantity.</param>
/// <param name="SuggestedBase">The suggested order in base units.</param>
/// <param name="SuggestedPacks">The suggested order in packs.</param>
/// <param name="IsFromCard">True when the quantity is the item card's own, there being no rate to project.</param>
public sealed record ReorderSuggestion(
    int DaysOfCover,
    long SuggestedBase,
    long SuggestedPacks,
    bool IsFromCard);
