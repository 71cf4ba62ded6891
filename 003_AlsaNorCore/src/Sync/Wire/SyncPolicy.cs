namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// Server-issued operational limits the client uses to cap batch size, page size,
/// intervals and retention.
/// </summary>
public sealed record SyncPolicy(
  int PushMaxEvents,
  int PushMaxBytes,
  int PullPageMaxBytes,
  int PullPageSizeHint,
  int HeartbeatIntervalS,
  int PullIntervalOnlineS,
  int QrRotationSeconds,
  int QrMaxSkewToleranceS,
  int EventRetentionDays,
  bool AcceptsRequestGzip);
