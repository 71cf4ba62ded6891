using System.Collections.Frozen;

namespace AlsaNor.Printing.Receipts;

/// <summary>
/// The Arabic words for a supplier return's reason code (<c>supplier_returns.reason</c>), as the
/// return document and its form print them.
/// </summary>
public static class ArabicReturnReasons
{
	private static readonly FrozenDictionary<string, string> Words =
		new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["Expiry"] = "منتهي الصلاحية",
			["NearExpiry"] = "قريب الانتهاء",
			["Damage"] = "تالف",
			["Recall"] = "سحب من السوق",
			["WrongItem"] = "صنف خطأ",
			["Overstock"] = "فائض عن الحاجة",
			["Other"] = "سبب آخر",
		}.ToFrozenDictionary(StringComparer.Ordinal);

	/// <summary>The Arabic word for a reason; an unknown code is returned as it is.</summary>
	public static string For(string reason)
	{
		ArgumentNullException.ThrowIfNull(reason);
		return Words.TryGetValue(reason, out string? word) ? word : reason;
	}
}
