/*
 * Covers the QR token's encode and parse round trip and its refusals, the 15-second slot
 * arithmetic, and BusinessCalendar's dates. The calendar tests use a fixed clock set to the
 * instant under test. They show that the business day rolls over at 02:00 local time and that an
 * expiry date counts as expired only once it is before today.
 */
using AlsaNor.Core.Attendance;
using AlsaNor.Core.Time;

namespace AlsaNor.Tests.Core;

public class AttendanceAndCalendarTests
{
    /// <summary>
    /// The key is the bytes 1 to 32, which keeps the round trip repeatable between runs.
    /// </summary>
    private static readonly byte[] Key = [.. Enumerable.Range(1, 32).Select(i => (byte)i)];

    private sealed class FixedClock(long unixMs) : IClock
    {
        public long UnixMillisecondsUtc() => unixMs;
    }

    [Fact]
    public void Qr_token_issued_by_the_kiosk_reads_back_with_the_same_key()
    {
        var slot = QrTokenV1.SlotFor(1_780_000_000_000);
        var issued = QrTokenV1.Create(QrTokenV1.FlagLanPresent, 42, 7, 1, slot, 0xDEADBEEF, 0x7F000001, 5080);

        var text = issued.Encode(Key);

        Assert.Equal(QrTokenV1.TextLength, text.Length);
        Assert.StartsWith(QrTokenV1.Prefix, text);
        Assert.True(QrTokenV1.TryParse(text, Key, out var read));
        Assert.Equal(issued, read);
    }

    [Fact]
    public void Qr_token_with_another_key_or_an_altered_character_is_refused()
    {
        var text = QrTokenV1.Create(0, 42, 7, 1, 100, 1, 0, 0).Encode(Key);
        var otherKey = Key.Reverse().ToArray();
        // Swapping between 'A' and 'B' at index 10 always changes that character, whatever the
        // encoder put there.
        var altered = text[..10] + (text[10] == 'A' ? 'B' : 'A') + text[11..];

        Assert.False(QrTokenV1.TryParse(text, otherKey, out _));
        Assert.False(QrTokenV1.TryParse(altered, Key, out _));
        // Dropping the last character breaks the fixed length, and that alone is enough for a
        // refusal.
        Assert.False(QrTokenV1.TryParse(text[..^1], Key, out _));
    }

    [Theory]
    [InlineData(0, 0u)]
    [InlineData(29_999, 1u)]
    [InlineData(30_000, 2u)]
    public void Qr_slot_is_fifteen_seconds(long unixMs, uint slot)
    {
        // Slot is milliseconds divided by 15 000, rounded down. For example, 29 999 ms gives 1 and
        // 30 000 ms gives 2.
        Assert.Equal(slot, QrTokenV1.SlotFor(unixMs));
    }

    [Theory]
    [InlineData("2026-05-10T01:30:00+03:00", "2026-05-09")] // before the 02:00 cutoff: yesterday's business
    [InlineData("2026-05-10T02:00:00+03:00", "2026-05-10")]
    [InlineData("2026-05-10T23:59:00+03:00", "2026-05-10")]
    public void Business_day_rolls_over_at_two_in_the_morning(string local, string businessDate)
    {
        var instant = DateTimeOffset.Parse(local, System.Globalization.CultureInfo.InvariantCulture).ToUnixTimeMilliseconds();
        var calendar = new BusinessCalendar(new FixedClock(instant));

        Assert.Equal(businessDate, calendar.BusinessDate());
        Assert.Equal(businessDate, calendar.BusinessDateOf(instant));
        // Today matches the date as written with its +03:00 offset, so the calendar's local time
        // here is UTC+3.
        Assert.Equal(local[..10], calendar.Today());
    }

    [Theory]
    [InlineData("2026-05-10", false)] // its last good day
    [InlineData("2026-05-09", true)]
    [InlineData("10/05/2026", true)]  // unreadable counts as expired
    public void Expiry_is_strictly_before_today(string expiry, bool expired)
    {
        // A date equal to today is still good. A date that is not in yyyy-MM-dd form counts as
        // expired.
        Assert.Equal(expired, BusinessCalendar.IsExpiredOn(expiry, "2026-05-10"));
    }
}
