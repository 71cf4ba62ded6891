using System.Text.RegularExpressions;
using AlsaNor.Core.Ids;

namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// Shared validator for wire-form device ids at enrol and resume boundaries.
/// </summary>
public static class DeviceWireId
{
    public const string Prefix = "dev_";
    public static readonly Regex Pattern = new(
        "^dev_[0-9A-HJKMNP-TV-Z]{26}$",
        RegexOptions.CultureInvariant);

    public const int DecodedBytes = 16;

    /// <summary>
    /// The regex runs first, so TryDecode only sees 26 uppercase Crockford characters. Those carry
    /// 130 bits, more than 16 bytes hold, so the decoded length is still checked.
    /// </summary>
    public static bool IsValid(string? id) =>
        id is not null
        && Pattern.IsMatch(id)
        && CrockfordBase32.TryDecode(id.AsSpan(Prefix.Length), out byte[] decoded)
        && decoded.Length == DecodedBytes;
}
