using System.Collections.Frozen;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// The four stocktake scope types — the one place they are spelled in
/// <c>AlsaNor.Data</c>.
/// </summary>
public static class StockCountScopes
{
    /// <summary>The whole-store scope.</summary>
    public const string Full = "Full";
    /// <summary>
    /// These spellings are stored and compared as they stand, so a change here must match the
    /// values scope_type accepts.
    /// </summary>
    public const string Category = "Category";
    public const string Item = "Item";
    public const string Location = "Location";

    /// <summary>The scopes, in display order.</summary>
    public static IReadOnlyList<string> Ordered { get; } = [Full, Location, Item, Category];

    /// <summary>
    /// Ordinal lookup: a scope type only passes when its case matches exactly, so "full" is not a
    /// member.
    /// </summary>
    public static IReadOnlySet<string> All { get; } = Ordered.ToFrozenSet(StringComparer.Ordinal);
}
