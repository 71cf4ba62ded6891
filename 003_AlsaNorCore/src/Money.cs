using System.Globalization;

namespace AlsaNor.Core;

/// <summary>
/// An amount of money held as a whole count of milli (fils): 1,000 milli make one dinar. Integer
/// arithmetic only, so sums and products never drift; negative amounts are allowed (refunds,
/// adjustments).
/// </summary>
public readonly record struct Money(long Milli)
{
    /// <summary>Milli in one major unit (dinar).</summary>
    public const long MilliPerMajor = 1_000;

    public static Money Zero { get; } = new(0);

    public static Money FromMilli(long milli) => new(milli);

    /// <summary>Whole major units (dinars), checked against overflow.</summary>
    public static Money FromMajor(long major) => new(checked(major * MilliPerMajor));

    /// <summary>The amount in major units, exact.</summary>
    public decimal ToMajor() => (decimal)Milli / MilliPerMajor;

    /// <summary>To the nearest multiple of <paramref name="step"/> milli, midpoints away from zero.</summary>
    public Money RoundToStep(long step)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(step, 1L);
        var rounded = Math.Round((decimal)Milli / step, 0, MidpointRounding.AwayFromZero);
        return new(checked((long)rounded * step));
    }

    /// <summary>Up to the next multiple of <paramref name="step"/> milli (1,034 at step 50 gives 1,050).</summary>
    public Money CeilingToStep(long step)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(step, 1L);
        var rounded = Math.Ceiling((decimal)Milli / step);
        return new(checked((long)rounded * step));
    }

    public static Money operator +(Money left, Money right) => new(checked(left.Milli + right.Milli));

    public static Money operator -(Money left, Money right) => new(checked(left.Milli - right.Milli));

    public static Money operator -(Money value) => new(checked(-value.Milli));

    public static Money operator *(Money price, long quantity) => new(checked(price.Milli * quantity));

    /// <summary>Major units with three decimals, invariant digits ("12.250").</summary>
    public override string ToString() => ToMajor().ToString("0.000", CultureInfo.InvariantCulture);
}
