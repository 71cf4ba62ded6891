namespace AlsaNor.Desktop.ViewModels;

/// <summary>Which rows the stock view shows.</summary>
public enum StockFilter
{
    /// <summary>
    /// Every item, whatever its stock.
    /// </summary>
    All = 0,
    /// <summary>
    /// Only items that hold at least one batch.
    /// </summary>
    WithBatches = 1,
    /// <summary>
    /// Items whose stock is low.
    /// </summary>
    Low = 2,
    /// <summary>
    /// Items with no stock left.
    /// </summary>
    Out = 3,
}
