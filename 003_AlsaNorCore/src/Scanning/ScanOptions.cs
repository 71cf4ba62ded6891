namespace AlsaNor.Core.Scanning;

/// <summary>
/// Thresholds for telling a hardware scanner's keystroke burst from a person
/// typing.
/// </summary>
public sealed record ScanOptions(
    double MaxGapMs,
    double BurstBreakMs,
    int MinLength,
    double PerCharacterAllowanceMs,
    double FixedAllowanceMs)
{
    /// <summary>
    /// The gap MaxGapMs may not be configured at or above.
    ///
    /// <para>A fast typist comes close to this pace, so a threshold here or
    /// higher would classify a person typing as a scanner.</para>
    ///
    /// <para><see cref="Validate"/> enforces it.</para>
    /// </summary>
    public const double HumanFloorMs = 100.0;

    /// <summary>
    /// Validates these options.
    ///
    /// <para>Not called from the constructor; the burst classifier calls it
    /// when it is created.</para>
    /// </summary>
    public void Validate()
    {
        // Written as !(x > 0) so that NaN fails the check too, which a plain x <= 0 would let
        // through.
        if (!(MaxGapMs > 0) || MaxGapMs >= HumanFloorMs)
        {
            throw new ArgumentOutOfRangeException(nameof(MaxGapMs), MaxGapMs,
                $"MaxGapMs must be above 0 and below {HumanFloorMs} ms: at or above it, a person "
                + "typing is classified as a scanner and a product nobody asked for enters the sale.");
        }

        // NaN and infinity are refused; the comparison with MaxGapMs relies on MaxGapMs already
        // being validated above.
        if (!(BurstBreakMs >= MaxGapMs) || double.IsInfinity(BurstBreakMs))
        {
            throw new ArgumentOutOfRangeException(nameof(BurstBreakMs), BurstBreakMs,
                "BurstBreakMs must be finite and at least MaxGapMs: a break narrower than the widest "
                + "machine gap would end a scanner's own burst in the middle of it.");
        }

        // Only a lower bound: no upper limit is enforced on MinLength.
        if (MinLength < 4)
        {
            // The shortest symbology in the field is EAN-8: 7 data digits
            // and a computed check digit, 8 characters. The default 6 is two
            // below it, which already allows for a scanner configured to
            // strip its check digit. The floor exists for the other failure
            // mode: a quantity or a price typed quickly enough to look like
            // a burst would become a product lookup.
            throw new ArgumentOutOfRangeException(nameof(MinLength), MinLength,
                "MinLength must be at least 4. The shortest symbology in the field is EAN-8, and "
                + "the default 6 already allows for a scanner that strips its check digit; below 4, "
                + "a quantity or a price typed quickly is looked up as a product.");
        }

        // The negated comparison rejects NaN as well as negatives.
        if (!(PerCharacterAllowanceMs >= 0) || double.IsInfinity(PerCharacterAllowanceMs))
        {
            throw new ArgumentOutOfRangeException(nameof(PerCharacterAllowanceMs), PerCharacterAllowanceMs,
                "Must be finite and not negative.");
        }

        if (!(FixedAllowanceMs >= 0) || double.IsInfinity(FixedAllowanceMs))
        {
            throw new ArgumentOutOfRangeException(nameof(FixedAllowanceMs), FixedAllowanceMs,
                "Must be finite and not negative.");
        }
    }

    /// <summary>
    /// Arguments are, in order, max gap 35 ms, burst break 120 ms, minimum length 6, 35 ms per
    /// character and 200 ms fixed; they pass Validate.
    /// </summary>
    public static ScanOptions Default { get; } = new(35.0, 120.0, 6, 35.0, 200.0);
}
