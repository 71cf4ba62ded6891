using AlsaNor.Core;

namespace AlsaNor.Data.Reports;

/// <summary>Report 68's explainable stock-count lines and Arabic section/counter/shift roll-ups.</summary>
/// <param name="Lines">Every stock-count adjustment in the period.</param>
/// <param name="BySection">Variance grouped by item section, with an explicit unclassified group.</param>
/// <param name="ByCounter">Variance grouped by counting user, with a missing-user group.</param>
/// <param name="ByShift">Variance grouped by cash session, with an outside-shift group.</param>
public sealed record StockCountVarianceReport(
	IReadOnlyList<StockCountVarianceRow> Lines,
	IReadOnlyList<StockCountVarianceGroup> BySection,
	IReadOnlyList<StockCountVarianceGroup> ByCounter,
	IReadOnlyList<StockCountVarianceGroup> ByShift)
{
	/// <summary>Sum of all line value variances (increases minus decreases), in minor units.</summary>
	public long TotalVarianceValueMinor { get; } = Sum(Lines);

	private static long Sum(IReadOnlyList<StockCountVarianceRow> lines)
	{
		// Runs from the property initializer, so a null Lines list throws while the record is
		// being constructed.
		ArgumentNullException.ThrowIfNull(lines);
		var total = 0L;
		for (var index = 0; index < lines.Count; index++)
		{
			// checked makes an overflowing total throw OverflowException instead of wrapping, so a
			// huge report fails rather than showing a wrong sign.
			total = checked(total + lines[index].VarianceValueMinor);
		}

		return total;
	}
}
