namespace AlsaNor.Data.Reports;

/// <summary>
/// The nine theft-shaped signals the theft watch names. Seven are measured from the ledger; free sale and
/// item deletion have no path in the program to count (see <see cref="TheftSignalPolicy.Unmeasured"/>).
/// </summary>
public enum TheftSignal
{
    /// <summary>A closed till whose counted cash differs from the expected cash beyond the tolerance.</summary>
    CashVariance,

    /// <summary>A posted stocktake line short by at least the value floor.</summary>
    StocktakeShortage,

    /// <summary>A completed sale return refunded in cash.</summary>
    SaleReturn,

    /// <summary>A sale outside the priced catalogue (not measured).</summary>
    FreeSale,

    /// <summary>A damage or expiry write-off; a damage write-off is the aggravated form.</summary>
    WriteOff,

    /// <summary>A sale discounted by <see cref="TheftSignalPolicy.HighDiscountBp"/> or more of its subtotal.</summary>
    HighDiscount,

    /// <summary>An item or batch deleted (not measured).</summary>
    ItemDeletion,

    /// <summary>A petty expense paid from the till and never reversed.</summary>
    PettyExpense,

    /// <summary>A recorded price change.</summary>
    PriceChange,
}

/// <summary>The risk level a staff account's summed score falls in (<see cref="TheftSignalPolicy.LevelOf"/>).</summary>
public enum TheftRiskLevel
{
    /// <summary>A score of exactly zero.</summary>
    Clean,

    /// <summary>A score from 1 below <see cref="TheftSignalPolicy.WatchAt"/>.</summary>
    Low,

    /// <summary>A score from <see cref="TheftSignalPolicy.WatchAt"/> below <see cref="TheftSignalPolicy.InvestigateAt"/>.</summary>
    Watch,

    /// <summary>A score of <see cref="TheftSignalPolicy.InvestigateAt"/> or more.</summary>
    Investigate,
}

/// <summary>One signal counted against one staff account over the watched range.</summary>
/// <param name="Signal">The signal counted.</param>
/// <param name="Occurrences">Every occurrence, aggravated ones included.</param>
/// <param name="AggravatedOccurrences">The occurrences that weigh at the aggravated weight (a subset).</param>
/// <param name="ValueMilli">The money the occurrences moved, in milli-dinar.</param>
public sealed record TheftSignalTally(
    TheftSignal Signal,
    int Occurrences,
    int AggravatedOccurrences,
    long ValueMilli)
{
    /// <summary>The occurrences that are not aggravated, weighed at the ordinary weight.</summary>
    public int OrdinaryOccurrences => Occurrences - AggravatedOccurrences;
}
