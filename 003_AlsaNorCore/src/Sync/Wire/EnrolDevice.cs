using System.Collections.Generic;

namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// Enrolment request for a workstation device identified by its existing <c>device_id</c>.
/// <c>LocalRowCounts</c> carries the client's local row count per table.
/// </summary>
public sealed record EnrolDevice(
  string DeviceId,
  string DeviceName,
  string DeviceCode,
  string DeviceKind,
  string MachineFingerprint,
  string DataRootId,
  string AppVersion,
  string OsVersion,
  string BinaryInstallScope,
  string DataScope,
  string DataRoot,
  string? LocalDbCreatedAt = null,
  IReadOnlyDictionary<string, long>? LocalRowCounts = null);
