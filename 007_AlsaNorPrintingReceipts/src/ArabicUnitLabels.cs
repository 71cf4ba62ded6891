using System.Collections.Frozen;

namespace AlsaNor.Printing.Receipts;

/// <summary>
/// The spoken/printed Arabic nouns for a line's unit hierarchy, read off its <c>BaseUnitCode</c>
/// (<c>"tablet"</c>, <c>"ml"</c>, ...).
/// </summary>
public static class ArabicUnitLabels
{
	/// <summary>The pack noun ("علبة").</summary>
	private const string PackNoun = "علبة";

	/// <summary>The strip noun ("شريط") for kinds that sell by the strip.</summary>
	private const string StripNoun = "شريط";

	/// <summary>
	/// The noun for the bottom unit of each known unit code.
	/// </summary>
	private static readonly System.Collections.Frozen.FrozenDictionary<string, string> BaseNouns =
		new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
		{
			["tablet"] = "قرص",
			["capsule"] = "كبسولة",
			["ml"] = "مل",
			["g"] = "غم",
			["bottle"] = "قنينة",
			["tube"] = "أنبوب",
			["piece"] = "قطعة",
			["sachet"] = "كيس",
			["ampoule"] = "أمبولة",
			["patch"] = "لصقة",
			["suppository"] = "تحميلة",
		}.ToFrozenDictionary(System.StringComparer.Ordinal);

	/// <summary>Unit kinds that sell by the strip. Liquids, bottles and tubes have no strip.</summary>
	private static readonly System.Collections.Frozen.FrozenSet<string> StripBearing =
		System.Collections.Frozen.FrozenSet.ToFrozenSet(
			["tablet", "capsule", "sachet", "ampoule", "patch", "suppository"],
			System.StringComparer.Ordinal);

	/// <summary>
	/// The bottom unit's noun, or the raw code when there is no bundled noun.
	/// </summary>
	/// <exception cref="System.ArgumentNullException"><paramref name="baseUnitCode"/> is null.</exception>
	public static string Base(string baseUnitCode)
	{
		// Null throws here rather than passing through as an empty fallback, since the miss path
		// returns the input.
		ArgumentNullException.ThrowIfNull(baseUnitCode);
		return BaseNouns.TryGetValue(baseUnitCode, out string? noun) ? noun : baseUnitCode;
	}

	/// <summary>
	/// The noun for the sub-unit below the pack: strip-bearing kinds read "شريط"; kinds with
	/// no strip fall back to <see cref="Base"/>.
	/// </summary>
	/// <exception cref="System.ArgumentNullException"><paramref name="baseUnitCode"/> is null.</exception>
	public static string Subpack(string baseUnitCode)
	{
		ArgumentNullException.ThrowIfNull(baseUnitCode);
		// Only the six listed kinds get the strip noun; "ml", "g", "bottle", "tube", "piece" and
		// any unknown code fall back to Base, which may itself be the raw code.
		return StripBearing.Contains(baseUnitCode) ? StripNoun : Base(baseUnitCode);
	}

	/// <summary>
	/// The pack noun; the same for every unit code.
	/// </summary>
	/// <exception cref="System.ArgumentNullException"><paramref name="baseUnitCode"/> is null.</exception>
	public static string Pack(string baseUnitCode)
	{
		// The argument takes no part in the result, yet null is still rejected so the three
		// lookups throw alike.
		ArgumentNullException.ThrowIfNull(baseUnitCode);

		// Every unit code, known or not, gets the same pack noun.
		return PackNoun;
	}
}
