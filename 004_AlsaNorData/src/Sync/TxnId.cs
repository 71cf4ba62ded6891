/*
 * Creates sync transaction ids and converts them to and from a 26-character Crockford Base32 text
 * form, using the GUID's big-endian byte order on both sides.
 */
using AlsaNor.Core.Ids;

namespace AlsaNor.Data.Sync;
public static class TxnId
{
    public static Guid New() => Ids.NewId();

    public static string ToWire(Guid txnId) =>
        CrockfordBase32.Encode(GuidBigEndian.ToBytes(txnId));

    public static bool TryFromWire(string? wire, out Guid txnId)
    {
        txnId = Guid.Empty;
        // 16 bytes are 128 bits; at 5 bits per character that rounds up to 26 characters, so any
        // other length is rejected without decoding. When the method returns false, txnId stays
        // Guid.Empty.
        return wire is not null
            && wire.Length == 26
            && CrockfordBase32.TryDecode(wire.AsSpan(), out byte[]? bytes)
            && GuidBigEndian.FromBytes(bytes) is var decoded
            && (txnId = decoded) is var _; // assignment for inline out
    }
}
