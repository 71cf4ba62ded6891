namespace AlsaNor.Core.Search;

/// <summary>
/// Which searchable surface carried a candidate (Sightings/sightings.md §1 — every
/// catalogue FIELD the site searched, PLUS the per-tenant synonym groups a
/// pharmacist teaches and the learned aliases the product assigns). Duplicate
/// barcodes match exactly — all of them, so ambiguity is decided by the owner rather
/// than by row order. Declaration order is the tie-break
/// rank after revenue: catalogue truth outranks a hand-teaching, which outranks an
/// inferred learned alias — best commercial intent first.
/// </summary>
public enum SearchTermSource
{
    /// <summary>
    /// The declaration order is the tie-break rank after revenue, so reordering the members changes
    /// which candidate wins.
    /// </summary>
    Catalogue = 0,
    Manual = 1,
    Learned = 2,
}
