/*
 * Tests barcode input in two parts. Gs1Parser turns a GS1 element string into a ScannedCode with
 * GTIN, expiry, lot, serial and count, or keeps plain raw text when it cannot. ScanBurstClassifier
 * takes timed keystrokes through NotePrefix, NoteCharacter and NoteEnter, in that order. On Enter
 * it decides whether the burst came from a scanner and how many characters to swallow.
 */
using AlsaNor.Core.Scanning;

namespace AlsaNor.Tests.Core;

public class ScanningTests
{
    private const char Gs = Gs1Parser.GroupSeparator;

    [Fact]
    public void Gs1_element_string_is_decoded()
    {
        // "]d2" is the GS1 DataMatrix symbology prefix. AI 01 carries the 14-digit GTIN and 17 a
        // YYMMDD expiry. AIs 10 and 21 are the variable-length lot and serial, each ended by the
        // group separator, and 30 is a count.
        var raw = $"]d201062912345678931726053110LOT42{Gs}21SER1{Gs}3012";

        var code = Gs1Parser.Parse(raw);

        Assert.Equal(new ScannedCode(raw, "06291234567893", "2026-05-31", "LOT42", "SER1", 12), code);
        Assert.True(code.IsGs1);
    }

    [Theory]
    [InlineData("0106291234567893" + "17250200", "2025-02-28")] // day 00 = last day of the month
    [InlineData("0106291234567893" + "17240229", "2024-02-29")]
    [InlineData("0106291234567893" + "17250229", null)]         // no 29 February in 2025
    [InlineData("0106291234567893" + "99ABC", null)]            // an AI this system does not read
    [InlineData("(01)06291234567893", null)]                    // the bracketed human form
    public void Expiry_dates_and_unknown_input(string raw, string? expiry)
    {
        var code = Gs1Parser.Parse(raw);

        Assert.Equal(expiry, code.ExpiryDate);
        // A code with an invalid date or an AI the parser does not read is not taken as GS1 at
        // all. Raw keeps the input in every case here.
        Assert.Equal(expiry is not null, code.IsGs1);
        Assert.Equal(raw, code.Raw);
    }

    [Fact]
    public void Prefixed_burst_is_a_certain_scan_and_is_swallowed()
    {
        var classifier = new ScanBurstClassifier(ScanOptions.Default);
        classifier.NotePrefix(0);
        // Characters arrive 10 ms after the prefix and 20 ms apart. A prefixed burst is Certain,
        // and all 5 characters are swallowed.
        Feed(classifier, "12345", start: 10, gap: 20);

        var decision = classifier.NoteEnter(120);

        Assert.Equal(new BurstDecision(true, ScanConfidence.Certain, ScannedCode.Plain("12345"), 5), decision);
    }

    [Theory]
    [InlineData("06291234567893", 10, true)]  // scanner pace and length: heuristic scan
    [InlineData("12345", 10, false)]          // too short to be a code
    [InlineData("06291234567893", 60, false)] // gaps above the machine gap: a person typing
    public void Unprefixed_burst_is_judged_by_pace_and_length(string text, double gap, bool isScan)
    {
        var classifier = new ScanBurstClassifier(ScanOptions.Default);
        Feed(classifier, text, start: 0, gap: gap);

        // Enter comes one gap after the last character, at text length × gap.
        var decision = classifier.NoteEnter(text.Length * gap);

        Assert.Equal(isScan, decision.IsScan);
        Assert.Equal(ScanConfidence.Heuristic, decision.Confidence);
        Assert.Equal(0, decision.CharactersToSwallow);
    }

    [Fact]
    public void A_slow_first_character_after_the_prefix_voids_the_prefix()
    {
        var classifier = new ScanBurstClassifier(ScanOptions.Default);
        classifier.NotePrefix(0);
        // The first character comes 80 ms after the prefix.
        Feed(classifier, "1234", start: 80, gap: 10);

        Assert.False(classifier.NoteEnter(120).IsScan);
    }

    private static void Feed(ScanBurstClassifier classifier, string text, double start, double gap)
    {
        for (var i = 0; i < text.Length; i++)
        {
            classifier.NoteCharacter(text[i], start + i * gap);
        }
    }
}
