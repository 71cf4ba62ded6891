namespace AlsaNor.Core.Ids;

using System.Buffers.Binary;

/// <summary>
/// Conversion between Guid and the 16-byte big-endian form the wire contract uses.
/// </summary>
public static class GuidBigEndian
{
    private const int ByteCount = 16;

    /// <summary>
    /// Big-endian so the bytes read in the same order as the text form of the UUID.
    /// </summary>
    public static byte[] ToBytes(Guid id) => id.ToByteArray(bigEndian: true);

    /// <summary>
    /// Reads exactly 16 big-endian bytes back into a Guid.
    /// </summary>
    public static Guid FromBytes(ReadOnlySpan<byte> bytes)
    {
        // Any length but 16 throws rather than being padded or cut.
        if (bytes.Length != ByteCount)
        {
            throw new ArgumentException($"A UUID must be exactly {ByteCount} bytes, got {bytes.Length}.", nameof(bytes));
        }

        return new Guid(bytes, bigEndian: true);
    }
}
