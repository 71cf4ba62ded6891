using System;
using System.Collections.Generic;

using System.Data.Common;

using AlsaNor.Core.Sync;

namespace AlsaNor.Data.Sync;

/// <summary>How the sync client reaches the cloud: identity, address, pins and timeouts.</summary>
public sealed record SyncClientOptions
{
    /// <summary>
    /// Empty until the composition root supplies the tenant.
    /// </summary>
    public string TenantId { get; init; } = string.Empty;

    /// <summary>
    /// Empty until supplied, like the tenant id.
    /// </summary>
    public string DeviceWireId { get; init; } = string.Empty;

    /// <summary>
    /// Relative request paths such as "v1/sync/…" resolve against this address, so it needs its
    /// trailing slash.
    /// </summary>
    public Uri BaseAddress { get; init; } = new("https://api.alsanor.example/");

    /// <summary>Optional lowercase-hex SHA-256 certificate pins.</summary>
    public IReadOnlyList<string> CertificatePins { get; init; } = [];

    /// <summary>Connection-establishment bound.</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Budget for the small request/response calls.</summary>
    public TimeSpan InteractiveTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Budget for the bulk calls.</summary>
    public TimeSpan BulkTimeout { get; init; } = TimeSpan.FromSeconds(120);
}
