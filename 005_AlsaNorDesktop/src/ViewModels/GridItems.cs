namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Rows handed to a grid: taken once, in order, so the grid never re-runs the query behind them.
/// </summary>
internal static class GridItems
{
    /// <summary>The items, read once into a list the grid cannot change.</summary>
    public static IReadOnlyList<T> Of<T>(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        return items.ToArray();
    }
}
