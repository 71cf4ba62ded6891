using System.Globalization;

namespace AlsaNor.Core.Export;

/// <summary>
/// One cell of an <see cref="ExportSheet"/>: its value kept as written, with the
/// <see cref="ExportCellKind"/> that says how it is turned into text.
/// </summary>
public sealed record ExportCell(ExportCellKind Kind, string? Text, long Number)
{
    /// <summary>A plain-text cell; a null text is an empty cell.</summary>
    public static ExportCell Of(string? text) => new(ExportCellKind.Text, text, 0);

    /// <summary>A quantity, written bare with no grouping.</summary>
    public static ExportCell Count(long count) => new(ExportCellKind.Count, null, count);

    /// <summary>Money in minor units (thousandths), written with exactly three fractional digits.</summary>
    public static ExportCell Money(long milli) => new(ExportCellKind.MoneyMilli, null, milli);

    /// <summary>The cell as plain text, the way a delimited or printed sheet shows it.</summary>
    public string ToPlainText() => Kind switch
    {
        ExportCellKind.Count => Number.ToString(CultureInfo.InvariantCulture),
        ExportCellKind.MoneyMilli => (Number / 1000m).ToString("0.000", CultureInfo.InvariantCulture),
        _ => Text ?? string.Empty,
    };
}
