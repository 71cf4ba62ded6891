using System;

namespace AlsaNor.Core.Pricing;

/// <summary>
/// Which column a line's unit price came from (FUNCTIONAL_SPECIFICATION §6.5), so a report can split retail from
/// wholesale revenue without re-deriving it from the customer row's <c>is_wholesale</c> flag, which may have changed
/// by the time the report runs.
/// </summary>
public enum PackPriceBasis
{
	/// <summary>A non-wholesale customer: the pack's <c>retail_price</c>.</summary>
	Retail,

	/// <summary>A wholesale customer on a pack that has a wholesale price: the pack's <c>wholesale_price</c>.</summary>
	Wholesale,

	/// <summary>
	/// A wholesale customer on a pack whose <c>wholesale_price</c> is zero (its "not configured" sentinel): falls back
	/// to <c>retail_price</c>, and is recorded as such so a report can show, not hide, that a wholesale customer was
	/// charged retail because no wholesale price was set.
	/// </summary>
	RetailBecauseNoWholesalePrice,
}

/// <summary>
/// One resolved pack unit price plus where it came from - the two facts a caller that writes a sale line needs
/// together and nothing else.
/// </summary>
/// <param name="PriceMilli">The chosen pack price, non-negative (see <see cref="WholesalePriceRule.ChoosePackPrice" />).</param>
/// <param name="Basis">Which column <paramref name="PriceMilli" /> came from.</param>
public readonly record struct PackPriceChoice(long PriceMilli, PackPriceBasis Basis)
{
	/// <summary>Shorthand for <c>Basis == PackPriceBasis.Wholesale</c>.</summary>
	public bool IsWholesale => Basis is PackPriceBasis.Wholesale;

	/// <summary>
	/// The Arabic label shown next to this line's unit price. Centralized here so every screen and printout uses the
	/// same wording for the same basis.
	/// </summary>
	public string LabelAr => Basis switch
	{
		PackPriceBasis.Retail => "سعر المفرد",
		PackPriceBasis.Wholesale => "سعر الجملة",
		PackPriceBasis.RetailBecauseNoWholesalePrice => "سعر المفرد (لا يوجد سعر جملة لهذا الصنف)",
		_ => throw new ArgumentOutOfRangeException(nameof(Basis), Basis, "Unknown pack price basis."),
	};
}

/// <summary>
/// Chooses a sale line's pack unit price from the customer's wholesale flag and the pack's two price columns
/// (FUNCTIONAL_SPECIFICATION §6.5): the single place this decision is made, so every caller that needs to know
/// which column a line came from applies the same rule.
/// </summary>
/// <remarks>
/// Stock is **not** this rule's concern and neither input nor output of it: whichever price the customer pays, the
/// quantity taken from stock is the same.
/// </remarks>
public static class WholesalePriceRule
{
	/// <summary>
	/// Returns the pack price to charge for a sale of one pack to this customer, and which column it came from.
	/// A non-wholesale customer is always charged <paramref name="packRetailPriceMilli" />; a wholesale customer is
	/// charged <paramref name="packWholesalePriceMilli" /> whenever it is set (a positive value), and otherwise falls
	/// back to <paramref name="packRetailPriceMilli" /> with <see cref="PackPriceBasis.RetailBecauseNoWholesalePrice" />
	/// recorded, so a wholesale customer charged retail for lack of a wholesale price is visibly distinguishable.
	/// </summary>
	/// <param name="packRetailPriceMilli">The pack's <c>retail_price</c> column; must not be negative.</param>
	/// <param name="packWholesalePriceMilli">The pack's <c>wholesale_price</c> column; 0 means "not configured for this pack" (FUNCTIONAL_SPECIFICATION §6.1.3), not a zero price.</param>
	public static PackPriceChoice ChoosePackPrice(
		bool customerIsWholesale, long packRetailPriceMilli, long packWholesalePriceMilli)
	{
		// Both prices are validated even when the wholesale one will not be read, so a negative
		// wholesale column fails for retail customers as well.
		ArgumentOutOfRangeException.ThrowIfNegative(packRetailPriceMilli);
		ArgumentOutOfRangeException.ThrowIfNegative(packWholesalePriceMilli);

		// A non-wholesale customer never even reads the wholesale column - the stored wholesale price is irrelevant
		// to them.
		if (!customerIsWholesale)
		{
			// The basis is recorded alongside the price, so reports do not need to reread the
			// customer's current wholesale flag, which may since have changed.
			return new PackPriceChoice(packRetailPriceMilli, PackPriceBasis.Retail);
		}

		// Only a strictly positive wholesale price counts as set, and 0 is the "not configured"
		// sentinel. Example: retail 1500 and wholesale 0 for a wholesale customer gives 1500 with
		// RetailBecauseNoWholesalePrice. Wholesale 1200 gives 1200 with Wholesale, even when it
		// exceeds retail, since the two are never compared.
		return packWholesalePriceMilli > 0
			? new PackPriceChoice(packWholesalePriceMilli, PackPriceBasis.Wholesale)
			: new PackPriceChoice(packRetailPriceMilli, PackPriceBasis.RetailBecauseNoWholesalePrice);
	}
}
