namespace AlsaNor.Data.Reports;

/// <summary>
/// The paging window every bounded report query uses. Nothing may grow without bound: a caller
/// hands a page index and a page size, the query fetches exactly one row past the window to learn
/// whether a next page exists, and the window is clamped to <see cref="MaxPageSize"/> so a hostile
/// caller cannot ask for an arbitrary slab.
/// </summary>
internal static class ReportPaging
{
    /// <summary>The largest page ever returned — the hard ceiling on any single report read.</summary>
    internal const int MaxPageSize = 500;

    /// <summary>The smallest useful page.</summary>
    internal const int MinPageSize = 1;

    /// <summary>Validates a window: a zero-or-positive index and a size within
    /// [<see cref="MinPageSize"/>, <see cref="MaxPageSize"/>]. The pages are 0-based and sequential
    /// — there is no past-the-end sentinel to ask for.</summary>
    internal static void Require(int pageIndex, int pageSize)
    {
        // Page indexes start at 0; a negative index would produce a negative OFFSET.
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        // A size of 0 or less could never return a row or show that a next page exists.
        ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, MinPageSize);
        // The 500-row ceiling keeps any single report read bounded.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(pageSize, MaxPageSize);
    }

    /// <summary>The LIMIT to bind: one row past the page so the caller can learn whether a next
    /// page exists without a second COUNT pass.</summary>
    internal static long LimitFor(int pageSize) => (long)pageSize + 1;

    /// <summary>The OFFSET to bind: whole pages skipped before this one.</summary>
    internal static long OffsetFor(int pageIndex, int pageSize) => (long)pageIndex * pageSize;

    /// <summary>Turns the over-fetched rows into the public page: trims the lookahead row, stamps
    /// whether another page lies beyond this one.</summary>
    internal static ReportPage<T> PageOf<T>(
        List<T> fetched, int pageIndex, int pageSize)
    {
        // Only the lookahead row can push the count past pageSize, so count > pageSize means
        // another page exists. With size 50, fetching 51 rows gives hasMore true and a 50-row
        // page.
        var hasMore = fetched.Count > pageSize;
        if (hasMore)
        {
            // Drops the lookahead row so the page holds at most pageSize rows. The fetched list is
            // trimmed in place and then handed on.
            fetched.RemoveAt(fetched.Count - 1);
        }

        // A short final page, or an empty one past the end, comes back with hasMore false.
        return new ReportPage<T>(fetched, pageIndex, pageSize, hasMore);
    }
}
