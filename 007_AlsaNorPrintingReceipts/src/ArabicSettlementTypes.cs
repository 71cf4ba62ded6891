using System.Collections.Frozen;

namespace AlsaNor.Printing.Receipts;

/// <summary>
/// Arabic for a purchase's settlement type, as it is read aloud and printed on receipts.
/// Unknown values pass through unchanged.
/// </summary>
public static class ArabicSettlementTypes
{
	/// <summary>
	/// Keys are matched ordinally, so case must match exactly: "cash" misses and prints as the raw
	/// code.
	/// </summary>
	private static readonly System.Collections.Frozen.FrozenDictionary<string, string> Words =
		new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
		{
			["CreditNote"] = "إشعار دائن",
			["Replacement"] = "استبدال",
			["Cash"] = "نقدًا",
			["Pending"] = "قيد التسوية",
		}.ToFrozenDictionary(System.StringComparer.Ordinal);

	/// <summary>
	/// The spoken/printed Arabic for <paramref name="settlementType"/> (a
	/// <c>SettlementType.Code</c>), or the raw code when there is no bundled word.
	/// </summary>
	/// <exception cref="System.ArgumentNullException"><paramref name="settlementType"/> is null.</exception>
	public static string For(string settlementType)
	{
		ArgumentNullException.ThrowIfNull(settlementType);
		// A miss returns the input itself, so a new settlement code prints in Latin until a word
		// is added here.
		return Words.TryGetValue(settlementType, out string? word) ? word : settlementType;
	}
}
