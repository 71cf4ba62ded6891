using System.Collections.Frozen;

namespace AlsaNor.Printing.Receipts;

/// <summary>
/// Arabic for a payment method code (<c>sale_payments.method</c>), as it is printed on receipts and shown in lists.
/// Unknown codes pass through unchanged.
/// </summary>
public static class ArabicPaymentMethods
{
	/// <summary>
	/// Keys are matched ordinally, so case must match exactly, as in <see cref="ArabicSettlementTypes"/>.
	/// </summary>
	private static readonly FrozenDictionary<string, string> Words =
		new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["Cash"] = "نقدًا",
			["Card"] = "بطاقة",
			["Credit"] = "آجل",
			["Insurance"] = "تأمين",
			["Mixed"] = "مختلط",
			["Transfer"] = "تحويل",
			["Cheque"] = "صك",
			["Adjustment"] = "تسوية",
			["Exchange"] = "استبدال",
		}.ToFrozenDictionary(StringComparer.Ordinal);

	/// <summary>
	/// The printed Arabic for <paramref name="paymentMethod"/>, or the raw code when there is no bundled word.
	/// </summary>
	/// <exception cref="ArgumentNullException"><paramref name="paymentMethod"/> is null.</exception>
	public static string For(string paymentMethod)
	{
		ArgumentNullException.ThrowIfNull(paymentMethod);
		return Words.TryGetValue(paymentMethod, out string? word) ? word : paymentMethod;
	}
}
