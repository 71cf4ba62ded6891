/*
 * Immutable listing entry for a draft, where UpdatedAtUnixMs counts Unix milliseconds.
 */
namespace AlsaNor.Data.Sales;

public sealed record SaleDraftSummary(
    Guid DraftId,
    Guid AppUserId,
    Guid? CustomerId,
    SaleDraftState State,
    string Label,
    int LineCount,
    long UpdatedAtUnixMs);
