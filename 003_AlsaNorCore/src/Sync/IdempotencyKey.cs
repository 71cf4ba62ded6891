namespace AlsaNor.Core.Sync;

/// <summary>
/// Idempotency key of a change event: "{device_id}:{event_uuid}".
/// The server splits the key on its first colon, so a device id must not contain one;
/// the event id is written in its canonical "D" form and is never normalized further.
/// </summary>
public static class IdempotencyKey
{
    /// <summary>
    /// A device id containing ':' would shift the server's first-colon split and merge two devices'
    /// keys, so it is refused rather than escaped.
    /// </summary>
    public static string For(string deviceId, Guid eventId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("Device id must not be blank.", nameof(deviceId));
        if (deviceId.Contains(':', StringComparison.Ordinal))
            throw new ArgumentException("Device id must not contain ':' — the server splits the key on its first colon.", nameof(deviceId));
        // Guid.Empty is refused because every device would produce the same event part.
        if (eventId == Guid.Empty)
            throw new ArgumentException("Event id must be a real UUIDv7, not Guid.Empty.", nameof(eventId));
        // The invariant culture and the "D" format give a lowercase, hyphenated 36-character GUID
        // with no braces, so the same event always produces an identical key.
        return FormattableString.Invariant($"{deviceId}:{eventId:D}");
    }
}
