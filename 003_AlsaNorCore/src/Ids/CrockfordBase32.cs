/*
 * Turns bytes into Crockford base32 text and back, taking five bits per character from the most
 * significant end. The two methods share only the alphabet. Decoding refuses any character the
 * ordinal lookup does not find, lowercase included, and any set bits left over at the end.
 */
namespace AlsaNor.Core.Ids;

/// <summary>
/// Crockford base32 encoding, without padding.
/// </summary>
public static class CrockfordBase32
{
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Largest byte length whose encoding still fits into one string.
    /// </summary>
    public const int MaxEncodableByteCount = 1_342_177_275;

    public static string Encode(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0)
        {
            return string.Empty;
        }

        if (data.Length > MaxEncodableByteCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(data),
                data.Length,
                $"Crockford base32 can encode at most {MaxEncodableByteCount} bytes into one string.");
        }
        // Bits rounded up to whole characters: 16 bytes give (128 + 4) / 5 = 26.
        var result = new char[((long)data.Length * 8 + 4) / 5];
        uint buffer = 0;
        var bits = 0;
        var index = 0;
        foreach (var b in data)
        {
            // Bits shifted past the top of the uint are already written, so losing them is
            // harmless.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                result[index++] = Alphabet[(int)(buffer >> bits) & 31];
            }
        }
        if (bits > 0)
        {
            // Leftover bits are zero-padded on the right: one byte leaves 3 bits, shifted up by 2.
            result[index] = Alphabet[(int)(buffer << (5 - bits)) & 31];
        }
        return new string(result);
    }

    public static bool TryDecode(ReadOnlySpan<char> text, out byte[] data)
    {
        data = [];
        if (text.Length == 0)
        {
            return true;
        }
        // Rounds down: 26 characters hold 130 bits, which is 16 bytes plus 2 spare bits.
        var result = new byte[(long)text.Length * 5 / 8];
        uint buffer = 0;
        var bits = 0;
        var index = 0;
        foreach (var c in text)
        {
            var value = Alphabet.IndexOf(c, StringComparison.Ordinal);
            if (value < 0)
            {
                return false;
            }
            buffer = (buffer << 5) | (uint)value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                result[index++] = (byte)((buffer >> bits) & 0xFF);
            }
        }
        // Spare bits must be zero, as Encode writes them.
        if ((buffer & ((1u << bits) - 1)) != 0)
        {
            return false;
        }
        data = result;
        return true;
    }
}
