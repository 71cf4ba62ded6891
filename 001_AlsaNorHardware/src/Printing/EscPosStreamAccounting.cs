using System;
using System.Collections.Generic;

namespace AlsaNor.Hardware.Printing;

/// <summary>
/// Decodes the command streams <see cref="GenericEscPosPrinter"/> emits, so that their feed amounts
/// and raster band heights can be checked rather than assumed.
///
/// THIS DECODER IS NOT GENERIC ESC/POS. It understands only the commands this library puts on the
/// wire: <c>ESC @</c>, <c>ESC J n</c>, <c>GS V m</c> and <c>GS v 0</c>. An unexplained byte is
/// therefore a defect reported at the place it is found, with the offset named in the message,
/// rather than a command skipped.
/// </summary>
internal static class EscPosStreamAccounting
{
    /// <summary>
    /// Byte values of the only commands the decoder accepts; a new emitted command needs its
    /// constant here and a branch in Decode.
    /// </summary>
    private const byte Esc = 0x1B;
    private const byte Gs = 0x1D;
    private const byte CommandAt = 0x40;
    private const byte CommandJ = 0x4A;
    private const byte CommandUppercaseV = 0x56;
    private const byte CommandLowercaseV = 0x76;
    private const byte RasterSubcommandZero = 0x30;

    /// <summary>The summed <c>ESC J</c> feed operands and the summed raster band heights.</summary>
    internal static (int RawBytes, int RasterRows) Measure(ReadOnlySpan<byte> stream)
    {
        int raw = 0;
        int rows = 0;
        // Both totals come from one decode, so an unknown byte anywhere throws before either total
        // is returned.
        foreach ((bool isRaster, int value) in Decode(stream))
        {
            if (isRaster)
                rows += value;
            else
                raw += value;
        }

        return (raw, rows);
    }

    /// <summary>
    /// The <c>yL+(yH*256)</c> height in dot rows of each <c>GS v 0</c> band, in emission order.
    /// </summary>
    internal static IReadOnlyList<int> BandHeights(ReadOnlySpan<byte> stream)
    {
        var bands = new List<int>();
        foreach ((bool isRaster, int value) in Decode(stream))
        {
            if (isRaster)
                bands.Add(value);
        }

        return bands;
    }

    /// <summary>
    /// A command stream is a sequence of self-delimiting commands, so the accounting needs each
    /// command's exact length. Raster is reported as its row count; <c>ESC J</c> as its operand.
    /// An unrecognised byte throws rather than being advanced past, since the length of an unknown
    /// command can only be guessed.
    /// </summary>
    private static List<(bool IsRaster, int Value)> Decode(ReadOnlySpan<byte> stream)
    {
        var commands = new List<(bool, int)>();
        int index = 0;
        while (index < stream.Length)
        {
            // ESC @ carries no operand and adds nothing to either total; it is just skipped.
            if (Match(stream, index, Esc, CommandAt))
            {
                index += 2;
            }
            else if (Match(stream, index, Esc, CommandJ) && index + 2 < stream.Length)
            {
                // The single operand byte is the feed amount, so each ESC J contributes 0 to 255.
                commands.Add((false, stream[index + 2]));
                index += 3;
            }
            else if (Match(stream, index, Gs, CommandUppercaseV) && index + 2 < stream.Length)
            {
                // GS V m is treated as a three-byte command that adds nothing to the totals.
                index += 3;
            }
            else if (Match(stream, index, Gs, CommandLowercaseV) && index + 7 < stream.Length
                && stream[index + 2] == RasterSubcommandZero)
            {
                // Both fields are little-endian: bytes 04 00 give width 4, and 10 01 give height
                // 16 + 256 = 272.
                int byteWidth = stream[index + 4] | (stream[index + 5] << 8);
                int heightDots = stream[index + 6] | (stream[index + 7] << 8);
                commands.Add((true, heightDots));
                // The header is eight bytes and is followed by width times height data bytes, so a
                // band 72 bytes wide and 255 rows tall advances 8 + 18360 bytes. Data past the
                // stream end ends the loop instead of throwing.
                index += 8 + (byteWidth * heightDots);
            }
            else
            {
                throw new InvalidOperationException(
                    $"Unrecognised ESC/POS byte 0x{stream[index]:X2} at offset {index}; the accounting decoder "
                    + "knows only ESC @, ESC J, GS V and GS v 0 and must be extended alongside the emitter.");
            }
        }

        return commands;
    }

    /// <summary>
    /// Needs both bytes present, so a trailing lone ESC or GS falls through to the throw.
    /// </summary>
    private static bool Match(ReadOnlySpan<byte> stream, int index, byte first, byte second) =>
        index + 1 < stream.Length && stream[index] == first && stream[index + 1] == second;
}
