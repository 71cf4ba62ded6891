namespace AlsaNor.Core.Inventory;

/// <summary>The route a sale takes when its allocation finds a shortage.</summary>
public enum ShortageRoute
{
    /// <summary>
    /// None (0) is the default value, meaning no shortage route is taken.
    /// </summary>
    None = 0,
    RecordAdjustmentAndProceed = 1,
    RefuseExpired = 2,
    PartlyExpired = 3,
}
