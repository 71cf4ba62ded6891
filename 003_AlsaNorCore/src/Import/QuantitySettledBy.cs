namespace AlsaNor.Core.Import;

/// <summary>Where an imported quantity's meaning was settled.</summary>
public enum QuantitySettledBy
{
    /// <summary>
    /// Unsettled means no header fixed what the quantity means.
    /// </summary>
    Header = 0,
    Unsettled = 1,
}
