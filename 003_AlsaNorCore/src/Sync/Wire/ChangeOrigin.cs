namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// Change provenance (Core/SYNC_DESIGN.md §5.7).
/// </summary>
public sealed record ChangeOrigin(
    string Kind,
    string ActorUserId,
    string ActorName,
    string? DeviceId = null);
