/*
 * Builds and checks a SHA-256 hash chain over audit ledger rows. ComputeHash feeds the previous
 * row's hash, the row's sequence number and every AuditEntry field into an incremental SHA-256 in
 * a fixed order, encoding each field so boundaries are unambiguous. It returns the digest as
 * unpadded base64url. VerifyChain recomputes the chain starting from GenesisHash, so rows must be
 * given in chain order with hashes aligned by index.
 */
using System.Text.Json.Serialization;

namespace AlsaNor.Core.Audit;

/// <summary>A single entry in the financial audit ledger.</summary>
public sealed record AuditEntry(
    Guid Id,
    long OccurredAtUnixMs,
    string BusinessDate,
    Guid? AppUserId,
    Guid DeviceId,
    string Action,
    string Severity,
    string EntityType,
    Guid? EntityId,
    string BeforeJson,
    string AfterJson,
    long? AmountImpactMinor,
    string Note);

/// <summary>
/// SHA256 hash chain over a relational ledger. Canonical form: prevHash, chainSeq, Id bytes,
/// OccurredAtUnixMs, BusinessDate, nullable AppUserId, DeviceId, Action, Severity, EntityType,
/// nullable EntityId, BeforeJson, AfterJson, nullable AmountImpactMinor, Note. Strings are UTF-8
/// prefixed by their length, nullable values by a presence byte.
/// </summary>
public static class AuditHashChain
{
    /// <summary>
    /// The prevHash fed in for the first row of a chain; VerifyChain starts from it.
    /// </summary>
    public const string GenesisHash = "";

    /// <summary>
    /// The order of these appends is the hash format: reordering, adding or dropping a field
    /// changes every stored hash.
    /// </summary>
    public static string ComputeHash(string prevHash, long chainSeq, AuditEntry entry)
    {
        ArgumentNullException.ThrowIfNull(prevHash);
        ArgumentNullException.ThrowIfNull(entry);
        using var hasher = global::System.Security.Cryptography.IncrementalHash.CreateHash(
            global::System.Security.Cryptography.HashAlgorithmName.SHA256);
        AppendString(hasher, prevHash);
        AppendInt64(hasher, chainSeq);
        AppendGuid(hasher, entry.Id);
        AppendInt64(hasher, entry.OccurredAtUnixMs);
        AppendString(hasher, entry.BusinessDate);
        AppendNullableGuid(hasher, entry.AppUserId);
        AppendGuid(hasher, entry.DeviceId);
        AppendString(hasher, entry.Action);
        AppendString(hasher, entry.Severity);
        AppendString(hasher, entry.EntityType);
        AppendNullableGuid(hasher, entry.EntityId);
        AppendString(hasher, entry.BeforeJson);
        AppendString(hasher, entry.AfterJson);
        AppendNullableInt64(hasher, entry.AmountImpactMinor);
        AppendString(hasher, entry.Note);
        return ToBase64Url(hasher.GetHashAndReset());
    }

    public static bool VerifyChain(
        IReadOnlyList<(long ChainSeq, AuditEntry Entry)> rows,
        IReadOnlyList<string> hashes)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(hashes);
        // A missing or extra hash cannot be paired with a row, so a count mismatch rejects the
        // chain without hashing anything.
        if (rows.Count != hashes.Count) return false;
        var prev = GenesisHash;
        for (var i = 0; i < rows.Count; i++)
        {
            var expected = ComputeHash(prev, rows[i].ChainSeq, rows[i].Entry);
            if (!string.Equals(expected, hashes[i], StringComparison.Ordinal)) return false;
            // Each row is chained on the recomputed hash, which equals the stored one at this
            // point, so changing any earlier row changes every later expected hash.
            prev = expected;
        }
        return true;
    }

    private static void AppendString(global::System.Security.Cryptography.IncrementalHash hasher, string value)
    {
        var bytes = global::System.Text.Encoding.UTF8.GetBytes(value);
        // The 4-byte length prefix counts UTF-8 bytes, not characters, and keeps "ab" followed by
        // "c" distinct from "a" followed by "bc".
        AppendInt32(hasher, bytes.Length);
        hasher.AppendData(bytes);
    }

    private static void AppendGuid(global::System.Security.Cryptography.IncrementalHash hasher, Guid value) =>
        hasher.AppendData(Ids.GuidBigEndian.ToBytes(value));

    private static void AppendNullableGuid(global::System.Security.Cryptography.IncrementalHash hasher, Guid? value)
    {
        // A null writes only the 0 byte, while a value writes 1 and then the value, so null cannot
        // collide with any encoded value.
        hasher.AppendData(value is null ? new byte[] { 0 } : new byte[] { 1 });
        if (value is not null) AppendGuid(hasher, value.Value);
    }

    private static void AppendNullableInt64(global::System.Security.Cryptography.IncrementalHash hasher, long? value)
    {
        hasher.AppendData(value is null ? new byte[] { 0 } : new byte[] { 1 });
        if (value is not null) AppendInt64(hasher, value.Value);
    }

    private static void AppendInt32(global::System.Security.Cryptography.IncrementalHash hasher, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        // Big-endian fixes the byte order, so the hash does not depend on the machine's
        // endianness.
        global::System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        hasher.AppendData(bytes);
    }

    private static void AppendInt64(global::System.Security.Cryptography.IncrementalHash hasher, long value)
    {
        Span<byte> bytes = stackalloc byte[8];
        global::System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        hasher.AppendData(bytes);
    }

    private static string ToBase64Url(ReadOnlySpan<byte> digest) =>
        Convert.ToBase64String(digest, Base64FormattingOptions.None)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
