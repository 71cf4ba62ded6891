using System.Globalization;
using AlsaNor.Printing.Barcodes;

namespace AlsaNor.Printing.Receipts;

/// <summary>
/// One cell of a shelf label run (<see cref="BarcodeLabelComposer.ComposeShelf"/>).
/// </summary>
/// <param name="LocationCode">The shelf/drawer code, printed biggest and first.</param>
/// <param name="ContentsAr">What lives there ("المسقطات", "إبر"): optional.</param>
/// <param name="Copies">How many times the cell is printed.</param>
public sealed record ShelfLabelRequest(string LocationCode, string ContentsAr, int Copies);

/// <summary>
/// One item's barcode label request (<see cref="BarcodeLabelComposer.Compose"/>).
/// </summary>
/// <param name="ItemNameAr">The item's Arabic name.</param>
/// <param name="Barcode">The barcode data to encode.</param>
/// <param name="PriceText">The price line: optional.</param>
/// <param name="Copies">How many identical labels are printed.</param>
public sealed record BarcodeLabelRequest(string ItemNameAr, string Barcode, string PriceText, int Copies);

/// <summary>
/// One item's barcode label(s): the Arabic name, the bar, the human-readable digits, and
/// optionally the price; N identical copies.
/// </summary>
/// <remarks>
/// Pure: <see cref="PrintedBlock.Barcode"/> carries the barcode data to encode; drawing the
/// bar is left to the renderers.
/// </remarks>
public static class BarcodeLabelComposer
{
	/// <summary>The largest number of copies in one run.</summary>
	public const int MaxCopies = 50;

	/// <summary>
	/// Barcode height in dots, passed to every barcode block.
	/// </summary>
	public const float BarHeightDots = 96f;

	/// <summary>
	/// Whether <paramref name="code"/> prints as a Code 128 bar that scans on a head <paramref name="dotsPerLine"/> dots wide.
	/// </summary>
	/// <exception cref="System.ArgumentException"><paramref name="code"/> is empty or cannot be encoded in Code 128.</exception>
	public static bool Fits(string code, int dotsPerLine) =>
		Code128Sizing.TryFit(Code128.Encode(code), dotsPerLine) is not null;

	/// <summary>
	/// Composes a run of identical barcode labels: divider between copies (never before the first).
	/// </summary>
	/// <exception cref="System.ArgumentNullException"><paramref name="request"/> is null.</exception>
	/// <exception cref="System.ArgumentException">Name or barcode is blank.</exception>
	/// <exception cref="System.ArgumentOutOfRangeException">Copies is outside 1..<see cref="MaxCopies"/>.</exception>
	public static PrintedDocument Compose(BarcodeLabelRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);
		ArgumentException.ThrowIfNullOrWhiteSpace(request.ItemNameAr);
		ArgumentException.ThrowIfNullOrWhiteSpace(request.Barcode);
		// Zero or negative copies throw rather than giving an empty document.
		ArgumentOutOfRangeException.ThrowIfLessThan(request.Copies, 1);
		// The cap bounds the run: 50 copies is at most 50 cells and 49 dividers.
		ArgumentOutOfRangeException.ThrowIfGreaterThan(request.Copies, MaxCopies);

		var blocks = new List<PrintedBlock>();
		for (int i = 0; i < request.Copies; i++)
		{
			// Divider only between copies, so N copies yield N-1 dividers and the run neither
			// starts nor ends on a rule.
			if (i > 0)
			{
				blocks.Add(new PrintedBlock.Divider());
			}

			blocks.Add(new PrintedBlock.Text(request.ItemNameAr, PrintedTextRole.Body, PrintedAlign.Center));
			blocks.Add(new PrintedBlock.Barcode(request.Barcode, BarHeightDots));
			// The digits under the bar: a cashier who can't scan reads them aloud
			blocks.Add(new PrintedBlock.Text(request.Barcode, PrintedTextRole.Small, PrintedAlign.Center));
			// A null, empty or whitespace price drops the whole line, so no blank row is printed.
			if (!string.IsNullOrWhiteSpace(request.PriceText))
			{
				blocks.Add(new PrintedBlock.Text(request.PriceText, PrintedTextRole.Body, PrintedAlign.Center));
			}

			// Every copy, including the last, ends with a section spacer, which sits before the
			// next copy's divider.
			blocks.Add(new PrintedBlock.Spacer(PrintedGap.Section));
		}

		// Invariant culture keeps the title's formatting the same on any machine locale.
		return new PrintedDocument(
			string.Create(CultureInfo.InvariantCulture, $"ملصقات: {request.Barcode}"),
			blocks);
	}

	/// <summary>
	/// Composes the shelf labels: one cell per shelf/drawer, location code + contents, with a
	/// divider between copies; <see cref="MaxCopies"/> caps the same way.
	/// </summary>
	/// <exception cref="System.ArgumentNullException"><paramref name="request"/> is null.</exception>
	/// <exception cref="System.ArgumentException">LocationCode is blank.</exception>
	/// <exception cref="System.ArgumentOutOfRangeException">Copies is outside 1..<see cref="MaxCopies"/>.</exception>
	public static PrintedDocument ComposeShelf(ShelfLabelRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);
		// Contents are optional but the location code is not: an empty code leaves the cell with
		// no big line.
		ArgumentException.ThrowIfNullOrWhiteSpace(request.LocationCode);
		ArgumentOutOfRangeException.ThrowIfLessThan(request.Copies, 1);
		ArgumentOutOfRangeException.ThrowIfGreaterThan(request.Copies, MaxCopies);

		var blocks = new List<PrintedBlock>();
		for (int i = 0; i < request.Copies; i++)
		{
			if (i > 0)
			{
				blocks.Add(new PrintedBlock.Divider());
			}

			// The location code uses the Total role so it prints largest, above the contents.
			blocks.Add(new PrintedBlock.Text(request.LocationCode, PrintedTextRole.Total, PrintedAlign.Center));
			// Blank contents leave a cell with only the code and the spacer.
			if (!string.IsNullOrWhiteSpace(request.ContentsAr))
			{
				blocks.Add(new PrintedBlock.Text(request.ContentsAr, PrintedTextRole.Small, PrintedAlign.Center));
			}

			blocks.Add(new PrintedBlock.Spacer(PrintedGap.Section));
		}

		return new PrintedDocument(string.Create(CultureInfo.InvariantCulture, $"ملصق رفّ: {request.LocationCode}"), blocks);
	}
}
