namespace AlsaNor.Printing.Receipts;

/// <summary>
/// One logical unit of a receipt or label. The fixed closed set of concrete blocks, nested
/// inside the abstract base.
/// </summary>
public abstract record PrintedBlock
{
	/// <summary>
	/// A private constructor means only the nested records can derive, so a switch over these four
	/// cases covers every block.
	/// </summary>
	private PrintedBlock()
	{
	}

	/// <summary>A run of text with a role and alignment.</summary>
	public sealed record Text(string Value, PrintedTextRole Role, PrintedAlign Align) : PrintedBlock;

	/// <summary>A horizontal rule: the divider between copies in a run.</summary>
	public sealed record Divider : PrintedBlock;

	/// <summary>
	/// A barcode: <see cref="Value"/> is the data encoded, <see cref="HeightDots"/> the bar's
	/// height in dots.
	/// </summary>
	public sealed record Barcode(string Value, float HeightDots) : PrintedBlock;

	/// <summary>Vertical whitespace between logical blocks; the renderer maps each gap to its measured unit.</summary>
	public sealed record Spacer(PrintedGap Gap) : PrintedBlock;
}
