using System.Globalization;
using AlsaNor.Core;

namespace AlsaNor.Printing.Receipts;

/// <summary>
/// The raw money formatters behind <see cref="Receipts.MoneyText"/>.
/// </summary>
internal static class MoneyFormatting
{
	/// <summary>
	/// Groups with invariant commas whatever the locale: 10,500.4 dinars prints "10,500".
	/// </summary>
	public static string FormatWholeDinars(Money amount) =>
		WholeDinars(amount).ToString("N0", CultureInfo.InvariantCulture);

	/// <summary>
	/// Milli is printed raw, not divided, so 5.4 dinars prints "5,400".
	/// </summary>
	public static string FormatFils(Money amount) => amount.Milli.ToString("N0", CultureInfo.InvariantCulture);

	/// <summary>
	/// Midpoints round away from zero, so 10.5 gives 11 and -10.5 gives -11 rather than banker's 10
	/// and -10.
	/// </summary>
	public static long WholeDinars(Money amount) =>
		(long)Math.Round(amount.ToMajor(), 0, MidpointRounding.AwayFromZero);
}

/// <summary>
/// The public membership point for Iraqi dinar display strings.
/// </summary>
public static class MoneyText
{
	/// <summary>Dinars in whole units, midpoints rounded away from zero ("10,500").</summary>
	public static string FormatWholeDinars(Money amount) => MoneyFormatting.FormatWholeDinars(amount);

	/// <summary>Raw fils, grouped with invariant digits ("5,400").</summary>
	public static string FormatFils(Money amount) => MoneyFormatting.FormatFils(amount);
}
