namespace AlsaNor.Data.Sync;

using System.Globalization;

/// <summary>
/// Reads the `Retry-After` header into seconds — the two forms RFC 9110 allows, a delta in
/// seconds and an absolute HTTP-date — clamped into `[0, MaxSeconds]`. One reader for every
/// place honouring the header, so the delay can never differ by path.
/// </summary>
public static class RetryAfterHeader
{
    /// <summary>The ceiling in seconds: an hour is already far past any honest Retry-After.</summary>
    public const int MaxSeconds = 3600;

    public const string Name = "Retry-After";

    /// <summary>
    /// The delay in whole seconds, or `null` when the header is absent or unparseable. Takes
    /// the current time so callers — and tests — decide what "now" means.
    /// </summary>
    public static int? Read(System.Net.Http.Headers.HttpResponseHeaders? headers, long nowUnixMs)
    {
        if (headers is null || !headers.TryGetValues(Name, out IEnumerable<string>? values))
        {
            return null;
        }

        string? value = values.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The delta-seconds form is tried first; a negative delta clamps to 0, and anything above
        // an hour clamps to 3600.
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds))
        {
            return Math.Clamp(seconds, 0, MaxSeconds);
        }

        // Otherwise the value is read as an HTTP-date. A date in the past gives a negative
        // difference, which clamps to 0. The division truncates, so a date 2.9 s ahead yields 2.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset date))
        {
            return Math.Clamp((int)((date.ToUnixTimeMilliseconds() - nowUnixMs) / 1000), 0, MaxSeconds);
        }

        // A value in neither form is treated the same as an absent header.
        return null;
    }
}
