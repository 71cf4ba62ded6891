/*
 * Immutable positional records that carry a device push: the device and batch identity, client
 * clock details, chain sequence ranges and groups.
 */
using System.Collections.Generic;

namespace AlsaNor.Core.Sync.Wire;

public sealed record EventActor(string AppUserId, string EmployeeName, string Role);

public sealed record PushRequest(
    string DeviceId,
    string BatchId,
    long ClientUnixMs,
    string ClockConfidence,
    long ClockOffsetMs,
    IReadOnlyList<ChainRange> Chains,
    IReadOnlyList<PushGroup> Groups);

/// <summary>
/// Each ChainRange is one device's span from FirstDeviceSeq to LastDeviceSeq, with hash strings for
/// both ends; record equality compares all five fields by value.
/// </summary>
public sealed record ChainRange(
    string ChainDeviceId,
    long FirstDeviceSeq,
    long LastDeviceSeq,
    string PrevHash,
    string LastRowHash);
