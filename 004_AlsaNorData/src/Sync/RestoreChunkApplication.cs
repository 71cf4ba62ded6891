namespace AlsaNor.Data.Sync;

/// <summary>What a restore chunk actually did, per row. The order is the projection's
/// decision order and the bucket names are canonical locked vocabulary (shared with the
/// web client, the notice user and ops).</summary>
public sealed record RestoreChunkApplication(
    int Recorded, int AlreadyHeld, int OwnEchoes, int MasterApplied,
    int MoneyApplied, int Unprojected, int Malformed, int NegativeBatches, int Refused,
    int RowAlreadyPresent, int ConflictsRaised);
