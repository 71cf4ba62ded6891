using System.Collections.Immutable;

namespace AlsaNor.Core.Sync.Wire;

/// <summary>Desktop → server flags for an affected local transaction.</summary>
public sealed record LedgerFlagRequest(
    string DeviceId,
    string Flag,
    string Severity,
    string? EventId,
    string? TxnId,
    string EntityType,
    string ServerErrorCode,
    long OccurredAtUtc,
    string AffectedBusinessDate,
    long EstimatedMoneyImpactMinor);

/// <summary>Server receipt.</summary>
public sealed record LedgerFlagResponse(
    string LedgerState,
    string? FlagId,
    bool WebAppBannerEnabled,
    string ClearsOnlyBy);

/// <summary>A directive returned by the server.</summary>
public sealed record Directive(
    string Type,
    string? Reason = null,
    string? PayloadB64 = null,
    string? SignatureB64 = null,
    string? Alg = null);

/// <summary>Heartbeat response.</summary>
public sealed record HeartbeatResponse(
    long ServerTimeUnixMs, long MeasuredOffsetMs, long ServerSeq, long SafeSeq,
    string DeviceStatus, string TenantStatus,
    BaselineGate Gate, IReadOnlyList<Directive> Directives);
