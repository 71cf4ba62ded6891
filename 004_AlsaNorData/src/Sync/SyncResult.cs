namespace AlsaNor.Data.Sync;

/// <summary>
/// The answer of one cloud call: the value the server sent, or why there is none. Exactly one of
/// <see cref="Value"/> and <see cref="Failure"/> is set.
/// </summary>
public sealed record SyncResult<T>(T? Value, SyncFailure? Failure) where T : class
{
    /// <summary>Whether the call came back with a value.</summary>
    public bool IsSuccess => Failure is null;

    public static SyncResult<T> Ok(T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SyncResult<T>(value, null);
    }

    public static SyncResult<T> Failed(SyncFailure failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return new SyncResult<T>(null, failure);
    }
}

/// <summary>The answer of a cloud call that returns no body.</summary>
public sealed record SyncResult(SyncFailure? Failure)
{
    public static SyncResult Ok { get; } = new((SyncFailure?)null);

    public bool IsSuccess => Failure is null;

    public static SyncResult Failed(SyncFailure failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return new SyncResult(failure);
    }
}

/// <summary>
/// Why a cloud call gave no value: the server's error envelope when one came back, otherwise the
/// transport fault. <see cref="HttpStatus"/> is 0 when no response arrived.
/// </summary>
/// <param name="Code">The envelope's code, or <c>NETWORK</c>/<c>TIMEOUT</c>/<c>TLS_PIN_FAILURE</c> for a fault.</param>
/// <param name="Message">The server's or the fault's message.</param>
/// <param name="MessageAr">The server's Arabic message, when it sent one.</param>
/// <param name="HttpStatus">The response status, 0 without a response.</param>
/// <param name="Retriable">Whether the same call may be repeated.</param>
/// <param name="RetryAfterSeconds">The server's Retry-After (header or envelope), if any.</param>
/// <param name="Attempt">Which attempt of the caller failed.</param>
/// <param name="RequestId">The server's request id, for support.</param>
public sealed record SyncFailure(
    string Code,
    string Message,
    string? MessageAr,
    int HttpStatus,
    bool Retriable,
    int? RetryAfterSeconds,
    int Attempt,
    string? RequestId = null);

/// <summary>
/// Whether an answer may engage the "client too old" brake (HTTP 426), which stops the sync
/// calls until the program is updated.
/// </summary>
public enum SyncBrake
{
    /// <summary>A 426 answer engages the brake.</summary>
    Applies,

    /// <summary>A 426 answer is reported but leaves the brake as it was (the licence refetch).</summary>
    Exempt,
}
