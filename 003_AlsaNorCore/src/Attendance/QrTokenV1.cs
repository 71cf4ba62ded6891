using System.Buffers.Binary;
using System.Security.Cryptography;

namespace AlsaNor.Core.Attendance;

/// <summary>
/// A signed attendance token: 33 bytes, shown as '<c>TC1:</c>' plus Base32 (57 characters in all) as a QR code with the fallback code beneath
/// (design 1.1 rec.10 (A3)). Every field defends something specific &#8212; the 15-second slot bounds replay (attack A1), the signing device identifier
/// ties a token to the device that displayed it (attack A2lost), the LAN address is why the tablet's clock need not be trusted (E-i).
/// </summary>
public readonly record struct QrTokenV1
{
    /// <summary>The signed bytes: every field except the MAC bytes (23 bytes).</summary>
    public const int PayloadLength = 22 + 1;

    /// <summary>The truncated authenticity tag carried on the wire; verification recomputes the full HMAC-SHA256 and compares this prefix.</summary>
    public const int MacLength = 80 / 8;

    /// <summary>The serialised token before Base32 (payload plus MAC).</summary>
    public const int TotalLength = PayloadLength + MacLength;

    /// <summary>The seconds one slot spans.</summary>
    public const int SlotSeconds = 1 * 15;

    /// <summary>The format tag that scopes V1 as a closed format.</summary>
    public const string Prefix = "TC1:";

    /// <summary>The exact validator length: '<c>TC1:</c>' plus 33 bytes at eight bits to five (57).</summary>
    public const int TextLength = 4 + (TotalLength * 8 + 4) / 5;

    /// <summary>
    /// Bits 0 to 4 are the only defined flags; the remaining bits are written as zero.
    /// </summary>
    public const byte FlagLanPresent = 1 << 0;

    /// <summary>Reserved; never set in 2.3.0 (Q5). Defined so a verifier can test for it without inventing the value independently of the issuer.</summary>
    public const byte FlagConfirmCodeOn = 1 << 1;

    public const byte FlagLanProofRequested = 1 << 2;

    public const byte FlagClockDegraded = 1 << 3;

    /// <summary>Marks a token issued by the cloud rather than a device; such a token carries <see cref="CloudDeviceSid"/>.</summary>
    public const byte FlagIssuerIsCloud = 1 << 4;

    /// <summary>The signing device sentinel on a cloud issuer &#8212; outside the 1..4093 device band, so a counter or index keyed by 'DeviceSid' can never collide with a device.</summary>
    public const ushort CloudDeviceSid = 0xFFFF;

    private const byte Version = 1;

    private const long SlotMs = SlotSeconds * 1000;
    /// <summary>
    /// This is the last millisecond whose slot still fits in a uint: 2^32 slots × 15000 ms − 1 =
    /// 64424509439999.
    /// </summary>
    private const long MaxUnixMs = ((long)uint.MaxValue + 1) * SlotMs - 1;

    /// <summary>The capability flags; bits 0 to 4 are defined, 5 to 7 reserved and written as zero.</summary>
    public byte Flags { get; }

    /// <summary>The owning tenant: keys are per-tenant and stores refuse cross-tenant adoption.</summary>
    public uint TenantSid { get; }

    /// <summary>The signing device, including '<c>CloudDeviceSid</c>' as the cloud issuer outside the 1..4093 device band.</summary>
    public ushort DeviceSid { get; }

    /// <summary>The signing key version, for roll-over without breaking in-progress scans.</summary>
    public byte Kid { get; }

    /// <summary>The 15-second slot: Unix milliseconds divided by the slot's length in milliseconds.</summary>
    public uint Slot { get; }

    /// <summary>Unique per issuance &#8212; two tokens in the same slot from the same tablet are never byte-identical.</summary>
    public uint Nonce { get; }

    /// <summary>The network address the verifier must already be on; '<c>0xFFFFFFFF</c>' when the tablet had none.</summary>
    public uint LanIpv4 { get; }

    /// <summary>The tablet's service port on the advertised address; 0 is how <see cref="FlagLanProofRequested"/> asks on the wire.</summary>
    public ushort LanPort { get; }

    private QrTokenV1(byte flags, uint tenantSid, ushort deviceSid, byte kid, uint slot, uint nonce, uint lanIpv4, ushort lanPort)
    {
        Flags = flags;
        TenantSid = tenantSid;
        DeviceSid = deviceSid;
        Kid = kid;
        Slot = slot;
        Nonce = nonce;
        LanIpv4 = lanIpv4;
        LanPort = lanPort;
    }

    public static QrTokenV1 Create(byte flags, uint tenantSid, ushort deviceSid, byte kid, uint slot, uint nonce, uint lanIpv4, ushort lanPort) =>
        new(flags, tenantSid, deviceSid, kid, slot, nonce, lanIpv4, lanPort);

    /// <summary>The slot number for an instant in Unix milliseconds.</summary>
    public static uint SlotFor(long unixMs)
    {
        // Reject every instant outside the slot space before dividing, so a far-future instant cannot wrap into an ordinary slot.
        if (unixMs < 0 || unixMs > MaxUnixMs)
        {
            throw new ArgumentOutOfRangeException(nameof(unixMs), unixMs, "unixMs must be within [0, 64424509439999].");
        }

        // The range check above guarantees the quotient fits in uint, so this cast cannot
        // truncate.
        return (uint)(unixMs / SlotMs);
    }

    /// <summary>The encoded text: <see cref="Prefix"/> followed by the Base32 token bytes.</summary>
    public string Encode(ReadOnlySpan<byte> key)
    {
        // Layout: the 23 payload bytes come first and the 10 MAC bytes follow at offset 23.
        Span<byte> totalBytes = stackalloc byte[TotalLength];
        WritePayload(totalBytes);
        Span<byte> fullMac = stackalloc byte[32];
        // The MAC covers only the payload, so the version byte and every field are authenticated,
        // but the MAC bytes themselves are not.
        HMACSHA256.HashData(key, totalBytes[..PayloadLength], fullMac);
        fullMac[..MacLength].CopyTo(totalBytes[PayloadLength..]);
        return Prefix + Base32.Encode(totalBytes);
    }

    /// <summary>Total and safe: exactly 57 characters, correct prefix, valid Base32, the V1 version byte, recomputed MAC comparison.</summary>
    public static bool TryParse(string text, ReadOnlySpan<byte> key, out QrTokenV1 token)
    {
        token = default;
        // The exact length is checked first: 33 bytes × 8 bits = 264 bits, which rounds up to 53
        // Base32 characters, plus the 4 prefix characters gives 57. Any other length is refused
        // before decoding.
        if (text == null || text.Length != TextLength)
        {
            return false;
        }

        if (!text.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        if (!Base32.TryDecode(text[Prefix.Length..], out byte[] totalBytes))
        {
            return false;
        }

        if (totalBytes.Length != TotalLength)
        {
            return false;
        }

        // An unknown version is refused before any key work is done.
        if (totalBytes[0] != Version)
        {
            return false;
        }

        Span<byte> fullMac = stackalloc byte[32];
        HMACSHA256.HashData(key, totalBytes.AsSpan(0, PayloadLength), fullMac);
        // A constant-time comparison of the 10-byte prefix, so the time taken does not reveal how
        // many leading bytes matched.
        if (!CryptographicOperations.FixedTimeEquals(fullMac[..MacLength], totalBytes.AsSpan(PayloadLength, MacLength)))
        {
            return false;
        }

        // These offsets must mirror WritePayload exactly. Moving one field on either side breaks
        // every token issued by the other.
        token = new QrTokenV1(
            flags: totalBytes[1],
            tenantSid: BinaryPrimitives.ReadUInt32BigEndian(totalBytes.AsSpan(2, 4)),
            deviceSid: BinaryPrimitives.ReadUInt16BigEndian(totalBytes.AsSpan(6, 2)),
            kid: totalBytes[8],
            slot: BinaryPrimitives.ReadUInt32BigEndian(totalBytes.AsSpan(9, 4)),
            nonce: BinaryPrimitives.ReadUInt32BigEndian(totalBytes.AsSpan(13, 4)),
            lanIpv4: BinaryPrimitives.ReadUInt32BigEndian(totalBytes.AsSpan(17, 4)),
            lanPort: BinaryPrimitives.ReadUInt16BigEndian(totalBytes.AsSpan(21, 2)));
        return true;
    }

    /// <summary>
    /// Fields are big-endian at fixed offsets, and the destination must be at least 23 bytes long.
    /// </summary>
    private void WritePayload(Span<byte> destination)
    {
        destination[0] = Version;
        destination[1] = Flags;
        BinaryPrimitives.WriteUInt32BigEndian(destination[2..6], TenantSid);
        BinaryPrimitives.WriteUInt16BigEndian(destination[6..8], DeviceSid);
        destination[8] = Kid;
        BinaryPrimitives.WriteUInt32BigEndian(destination[9..13], Slot);
        BinaryPrimitives.WriteUInt32BigEndian(destination[13..17], Nonce);
        BinaryPrimitives.WriteUInt32BigEndian(destination[17..21], LanIpv4);
        BinaryPrimitives.WriteUInt16BigEndian(destination[21..23], LanPort);
    }
}
