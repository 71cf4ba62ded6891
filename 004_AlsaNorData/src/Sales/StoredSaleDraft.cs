/*
 * Immutable draft record that keeps its contents as one JSON string, with timestamps in Unix
 * milliseconds.
 */
namespace AlsaNor.Data.Sales;

public sealed record StoredSaleDraft(
    Guid DraftId,
    Guid AppUserId,
    Guid? CustomerId,
    SaleDraftState State,
    string Label,
    string PayloadJson,
    long CreatedAtUnixMs,
    long UpdatedAtUnixMs);
