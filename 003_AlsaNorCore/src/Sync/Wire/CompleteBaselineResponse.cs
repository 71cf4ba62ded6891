namespace AlsaNor.Core.Sync.Wire;

/// <summary>Gate state the client stores locally after baseline-complete.</summary>
public sealed record BaselineGate(
  string State,
  string LedgerState);

/// <summary>
/// Baseline-complete response. Returns the number of rows ingested, the first
/// post-baseline cursor and the gate state.
/// </summary>
public sealed record CompleteBaselineResponse(
  string State,
  long RowsIngested,
  long ServerSeq,
  long SafeSeq,
  string Cursor,
  BaselineGate Gate);
