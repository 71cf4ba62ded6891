using AlsaNor.Core.Search;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Data.Search;

/// <summary>
/// One search result, carrying the ranking so a view can render it without re-running anything.
/// </summary>
/// <param name="InStock">
/// Advisory only.
/// </param>
public sealed record RankedItem(
    ItemCard Card,
    SearchLayer? Layer,
    string? MatchedTerm,
    int Distance,
    bool InStock);

/// <param name="Lasa">
/// The verdict computed for the whole result set.
/// </param>
public sealed record ItemSearchOutcome(
    IReadOnlyList<RankedItem> Items,
    LasaVerdict Lasa)
{
    /// <summary>
    /// The empty outcome has no items and a Silent verdict.
    /// </summary>
    public static ItemSearchOutcome Empty { get; } = new([], LasaVerdict.Silent);
}
