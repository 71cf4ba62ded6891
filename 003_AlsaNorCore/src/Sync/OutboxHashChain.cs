// CONTRACT_Sync §3 defines the hashed fields of the change envelope without naming the
// serialization; this file is the single place that places them into a preimage, so the client's
// chain matches what the server recomputes (the server stores it as event_hash).

using System.Buffers.Binary;

namespace AlsaNor.Core.Sync;

/// <summary>
/// Computes the tamper-evident per-device hash chain over change envelopes (CONTRACT_Sync §3).
///
/// Each event's hash commits it to its predecessor, so removing, reordering, or editing any event
/// breaks verification from that point forward — which is the property the server relies on to
/// detect a tampered or duplicated local history.
/// </summary>
public static class OutboxHashChain
{
    /// <summary>prev_hash of a device's first event; CONTRACT_Sync §3/§7, matching the server's empty prev_hash.</summary>
    public const string GenesisHash = "";

    /// <summary>The preimage version new chain entries are hashed under.</summary>
    public const int PreimageVersion = 2;

    /// <summary>The oldest preimage version this build can still compute.</summary>
    public const int FirstPreimageVersion = 1;

    /// <summary>Whether this build holds a preimage function for <paramref name="version"/>.</summary>
    public static bool CanCompute(long version) =>
        version is FirstPreimageVersion or PreimageVersion;

    /// <summary>
    /// Computes the hash of a row under the preimage <paramref name="version"/> it was written
    /// with, against its chain predecessor. Throws for a version this build cannot compute.
    /// </summary>
    public static string ComputeHashFor(long version, string prevHash, OutboxEnvelope envelope) =>
        version switch
        {
            FirstPreimageVersion => ComputeHashV1(prevHash, envelope),
            PreimageVersion => ComputeHashV2(prevHash, envelope),
            _ => throw new ArgumentOutOfRangeException(nameof(version), version,
                "This build holds no preimage function for that version."),
        };

    /// <summary>
    /// Preimage v1: the fields of CONTRACT_Sync §3 in order, each string framed by its UTF-8
    /// length as a big-endian Int32, Guids as big-endian bytes and integers big-endian; the
    /// SHA-256 digest is returned Base64url-encoded.
    /// </summary>
    public static string ComputeHashV1(string prevHash, OutboxEnvelope envelope)
    {
        // A null prevHash throws rather than being read as genesis; the first event passes
        // GenesisHash explicitly.
        ArgumentNullException.ThrowIfNull(prevHash);
        ArgumentNullException.ThrowIfNull(envelope);

        using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);

        // Field order is part of the hash: swapping any two Append calls yields a different digest
        // for the same envelope.
        AppendString(hasher, prevHash);
        AppendGuid(hasher, envelope.Id);
        AppendString(hasher, envelope.EntityType);
        AppendGuid(hasher, envelope.EntityId);
        // The enum's numeric value is hashed, so renumbering OutboxOperation changes every v1
        // hash.
        AppendInt32(hasher, (int)envelope.Operation);  // CONTRACT_Sync §2/§3 ordered_int(operation)
        AppendString(hasher, envelope.PayloadJson);
        AppendGuid(hasher, envelope.DeviceId);
        AppendGuid(hasher, envelope.DbInstanceId);
        AppendInt64(hasher, envelope.DeviceSeq);
        AppendGuid(hasher, envelope.TxnId);
        AppendInt64(hasher, envelope.HlcPhysicalMs);
        AppendInt32(hasher, envelope.HlcLogical);

        // GetHashAndReset leaves the hasher reusable, but the using disposes it right after.
        var digest = hasher.GetHashAndReset();
        return ToBase64Url(digest);
    }

    /// <summary>
    /// Re-derives and verifies an ordered chain from <see cref="GenesisHash"/>.
    ///
    /// <paramref name="envelopes"/> and <paramref name="hashes"/> must be the same length and
    /// aligned: <c>hashes[i]</c> is the recorded <c>event_hash</c> of <c>envelopes[i]</c>
    /// (equivalently the next row's <c>prev_hash</c> in seq order). Returns true only when every
    /// recomputed hash matches its recorded counterpart, i.e. the stored history is internally
    /// consistent from genesis with no gap, reorder, or edit (Invariants #15, #52).
    /// </summary>
    public static bool VerifyChain(
        IReadOnlyList<OutboxEnvelope> envelopes,
        IReadOnlyList<string> hashes)
    {
        ArgumentNullException.ThrowIfNull(envelopes);
        ArgumentNullException.ThrowIfNull(hashes);

        // Mismatched lengths cannot be aligned, so they count as a failed chain rather than an
        // exception.
        if (envelopes.Count != hashes.Count)
        {
            return false;
        }

        // An empty list passes: no entries means nothing to contradict genesis.
        string prevHash = GenesisHash;
        for (int i = 0; i < envelopes.Count; i++)
        {
            // Always recomputes under v2, so rows hashed under v1 fail here; those go through
            // ComputeHashFor with their own version.
            string computed = ComputeHash(prevHash, envelopes[i]);
            if (!string.Equals(computed, hashes[i], StringComparison.Ordinal))
            {
                return false;
            }

            // Chaining from the recomputed value is equivalent to the recorded one here, since
            // they just compared equal ordinally.
            prevHash = computed;
        }

        return true;
    }

    // ---- preimage v2 -------------------------------------------------------
    //
    // v2 is the plain concatenation of eight string fields, in this order: prev_hash, device id,
    // device_seq, id, txn id, entity_type, the operation's name, payload_json. There are no
    // delimiters and no length prefixes. The id is spelled in the lowercase canonical 8-4-4-4-12
    // form, and device_seq is a decimal string in InvariantCulture — otherwise Arabic-Indic digits
    // on an ar-SA client would produce a chain that verifies against nothing. The concatenation is
    // hashed with SHA-256 over its UTF-8 bytes and the digest is returned in standard Base64.

    /// <summary>Preimage v2 — see the description above.</summary>
    public static string ComputeHashV2(string prevHash, OutboxEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(prevHash);
        ArgumentNullException.ThrowIfNull(envelope);

        // With no delimiters, moving characters between adjacent fields can keep the same
        // preimage, e.g. entity_type "SaleX" plus payload "{}" and "Sale" plus "X{}".
        string preimage = string.Concat(
            prevHash,
            AlsaNor.Core.Ids.WireId.Device(envelope.DeviceId),
            envelope.DeviceSeq.ToString(System.Globalization.CultureInfo.InvariantCulture),
            envelope.Id.ToString("D"),
            AlsaNor.Core.Ids.WireId.Txn(envelope.TxnId),
            envelope.EntityType,
            envelope.Operation.ToString(),
            envelope.PayloadJson);

        var digest = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(preimage));
        // Standard Base64 with padding, unlike v1's unpadded Base64url; a 32-byte digest gives 44
        // characters here and 43 in v1.
        return Convert.ToBase64String(digest);
    }

    /// <summary>
    /// The event's integrity hash under the current preimage, v2 — the same as
    /// <see cref="ComputeHashV2"/>. Code that verifies a stored row names the version it has.
    /// </summary>
    public static string ComputeHash(string prevHash, OutboxEnvelope envelope) =>
        ComputeHashV2(prevHash, envelope);

    private static void AppendString(System.Security.Cryptography.IncrementalHash hasher, string value)
    {
        var utf8 = System.Text.Encoding.UTF8.GetBytes(value);
        // v1 frames each string with its UTF-8 octet length as a fixed 4-byte big-endian Int32.
        AppendInt32(hasher, utf8.Length);
        // The 4-byte prefix keeps "ab"+"c" and "a"+"bc" distinct in v1.
        hasher.AppendData(utf8);
    }

    private static void AppendGuid(System.Security.Cryptography.IncrementalHash hasher, Guid value)
    {
        // Big-endian (network) byte order, not .NET's mixed-endian Guid.ToByteArray.
        hasher.AppendData(AlsaNor.Core.Ids.GuidBigEndian.ToBytes(value));
    }

    private static void AppendInt32(System.Security.Cryptography.IncrementalHash hasher, int value)
    {
        Span<byte> buf = stackalloc byte[sizeof(int)];
        BinaryPrimitives.WriteInt32BigEndian(buf, value);
        hasher.AppendData(buf);
    }

    private static void AppendInt64(System.Security.Cryptography.IncrementalHash hasher, long value)
    {
        Span<byte> buf = stackalloc byte[sizeof(long)];
        BinaryPrimitives.WriteInt64BigEndian(buf, value);
        hasher.AppendData(buf);
    }

    /// <summary>
    /// Base64url-encodes a SHA-256 digest, without padding.
    /// </summary>
    private static string ToBase64Url(ReadOnlySpan<byte> digest) =>
        Convert.ToBase64String(digest)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
}
