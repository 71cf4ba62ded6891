/*
 * Immutable records that together make up one heartbeat request, which nests an outbox summary, a
 * list of per-chain positions and optional LAN details; sealed records compare by value.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// The last two counters are nullable and default to null, so callers may leave them out.
/// </summary>
public sealed record HeartbeatOutbox(
    long Pending,
    long Buffered,
    long QuarantinedMoney,
    long QuarantinedMaster,
    long OldestPendingAgeS,
    long? UnreviewedConflicts = null,
    long? QuarantinePending = null);

public sealed record HeartbeatChain(string ChainDeviceId, long LastDeviceSeq);

public sealed record HeartbeatLan(
    bool Reachable,
    string DnsName,
    IReadOnlyList<string> Ipv4,
    string CertSpkiSha256B64,
    bool FirewallVerified);

/// <summary>
/// Lan, PullCursorServerSeq and DayCutoffMinutes default to null when not supplied.
/// </summary>
public sealed record HeartbeatRequest(
    string DeviceId,
    string AppVersion,
    long LocalUnixMs,
    long MonotonicUptimeMs,
    HeartbeatOutbox Outbox,
    long LastPulledServerSeq,
    IReadOnlyList<HeartbeatChain> Chains,
    string GateState,
    string LedgerState,
    string ClockConfidence,
    HeartbeatLan? Lan = null,
    long? PullCursorServerSeq = null,
    int? DayCutoffMinutes = null);
