namespace AlsaNor.Core.Import;

/// <summary>
/// The behaviour every recogniser in this project backs — what a reader IS
/// (a read of a physical page, not a store). Named here,
/// exactly like <see cref="ISaleCalculator"/>: a consumer holds the READER, so
/// the device can substitute the one that runs on its operating system while
/// the flow, the rows, and the honest endings stay compiled once.
/// </summary>
public interface IPageTextReader
{
    /// <summary>The reader's Arabic name — the receipt spells who read the page.</summary>
    string NameAr { get; }

    /// <summary>
    /// True when the reader sends the photograph to a network service. The flag is where
    /// that choice meets the trust statement, so an in-build reader states whether it can keep its
    /// promise instead of one always speaking for all of them.
    /// </summary>
    bool LeavesTheBuilding { get; }

    /// <summary>One page's words with their place, in reading order. The work is abandoned when <paramref name="cancellationToken"/> fires.</summary>
    Task<IReadOnlyList<ScannedWord>> ReadAsync(Stream image,
                                               CancellationToken cancellationToken = default);
}
