namespace AlsaNor.Core.Attendance;

/// <summary>
/// RFC 4648 Base32 without padding, implemented in this project (not a third-party package) so the decoder is total and
/// allocation-bounded (design 1.1 attack A3). Encode writes the upper-case alphabet; the decoder accepts that alphabet only, and
/// any other character &#8212; lowercase included &#8212; refuses.
/// </summary>
public static class Base32
{
    // The exact RFC 4648 alphabet.
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// The largest text decoded on the verification path. A text length is a value a hostile
    /// peer chooses freely; sized from it alone, 'int.MaxValue' characters would reserve 1.342GB before the decoder ran.
    /// This bound refuses before a single byte is reserved. A million characters is ~625KB of payload &#8212; enormous headroom
    /// over any token's 57 characters.
    /// </summary>
    public const int MaxDecodableTextLength = 1024 * 1024;

    /// <summary>
    /// The largest byte count <c>Encode</c> accepts: 5/8 of '<c>int.MaxValue</c>', so the encoded length, computed in 64 bits,
    /// never passes '<c>int.MaxValue</c>' characters.
    /// </summary>
    public const int MaxEncodableByteCount = int.MaxValue / 8 * 5;

    /// <summary>Encodes bytes as Base32 with no '=' padding &#8212; an empty input yields an empty string.</summary>
    /// <exception cref="ArgumentOutOfRangeException"/>
    public static string Encode(ReadOnlySpan<byte> data)
    {
        // An empty input returns before the size check and allocates nothing.
        if (data.Length == 0)
        {
            return string.Empty;
        }

        if (data.Length > MaxEncodableByteCount)
        {
            throw new ArgumentOutOfRangeException(nameof(data), data.Length, $"Base32 can encode at most {MaxEncodableByteCount} bytes into one string.");
        }

        // The output length is the bit count divided by 5, rounded up: 33 bytes give (264 + 4) / 5
        // = 53 characters. Doing the sum in 64 bits keeps it from overflowing int.
        return string.Create((int)((data.Length * 8L + 4) / 5), data, static (destination, encodingSource) =>
        {
            int accumulator = 0;
            int bitCount = 0;
            int outputIndex = 0;
            foreach (byte b in encodingSource)
            {
                // The accumulator's high bits are shifted out and lost, but only the low bits are
                // ever read, so the overflow has no effect.
                accumulator = (accumulator << 8) | b;
                bitCount += 8;
                while (bitCount >= 5)
                {
                    bitCount -= 5;
                    destination[outputIndex++] = Alphabet[(accumulator >> bitCount) & 0x1F];
                }
            }

            if (bitCount > 0)
            {
                // Fewer than 5 bits remain, so they are padded with zero bits on the right to make
                // the final character. TryDecode refuses any text where those padding bits are not
                // zero.
                destination[outputIndex] = Alphabet[(accumulator << (5 - bitCount)) & 0x1F];
            }
        });
    }

    /// <summary>
    /// Total decoder: a null text, any character outside the alphabet (lowercase included), any nonzero
    /// unused bit, or five or more trailing bits returns '<c>false</c>' and <paramref name="data"/> as empty. An empty text decodes to no bytes.
    /// </summary>
    public static bool TryDecode(string text, out byte[] data)
    {
        data = [];
        if (text == null)
        {
            return false;
        }

        // An empty text is a valid encoding of zero bytes.
        if (text.Length == 0)
        {
            return true;
        }

        // Measured before a single byte is reserved: the text length is the surface a peer would instinctively reach for.
        if (text.Length > MaxDecodableTextLength)
        {
            return false;
        }

        // The exact output size: a Base32 character carries five bits, a byte carries eight.
        byte[] output = new byte[checked(text.Length * 5) / 8];
        int accumulator = 0;
        int bitCount = 0;
        int outputIndex = 0;
        foreach (char c in text)
        {
            int value = ValueOf(c);
            if (value < 0)
            {
                return false;
            }

            accumulator = (accumulator << 5) | value;
            bitCount += 5;
            if (bitCount >= 8)
            {
                bitCount -= 8;
                output[outputIndex++] = (byte)((accumulator >> bitCount) & 0xFF);
            }
        }

        // RFC 4648 §6: the unused bits in the final group must be zero, so one byte string has exactly one accepted
        // spelling. Five or more trailing bits cannot come from a valid encoding.
        if (bitCount >= 5)
        {
            // Five or more leftover bits means a whole extra character that no encoding would
            // produce.
            return false;
        }

        // This mask keeps only the leftover bits, which must all be zero. That gives each byte
        // string exactly one accepted text.
        if ((accumulator & ((1 << bitCount) - 1)) != 0)
        {
            return false;
        }

        data = output;
        return true;
    }

    /// <summary>
    /// Only upper-case A–Z and 2–7 map to values; everything else, including lowercase letters,
    /// returns -1 and the decode is refused.
    /// </summary>
    private static int ValueOf(char c) => c switch
    {
        >= 'A' and <= 'Z' => c - 'A',
        >= '2' and <= '7' => c - '2' + 26,
        _ => -1,
    };
}
