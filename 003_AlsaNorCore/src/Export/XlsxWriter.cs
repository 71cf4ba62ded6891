using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SheetText = DocumentFormat.OpenXml.Spreadsheet.Text;

namespace AlsaNor.Core.Export;

/// <summary>
/// Writes an <see cref="ExportSheet"/> as an Office Open XML workbook of one right-to-left worksheet:
/// the column headers on the first row, one row per sheet row, then the notes under a blank row.
/// </summary>
/// <remarks>
/// A count is written as a number, money as a number with three fractional digits, and every other
/// cell as its plain text, so the file sorts and sums in a spreadsheet the way the grid showed it.
/// </remarks>
public static class XlsxWriter
{
    private const uint MoneyStyle = 1;

    /// <summary>Writes the workbook to <paramref name="destination"/>, which stays open.</summary>
    public static void Write(ExportSheet sheet, Stream destination)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(destination);

        // The package is built in memory first: the destination may be a write-only stream, and
        // the zip is only complete once the package is closed.
        using var buffer = new MemoryStream();
        using (var document = SpreadsheetDocument.Create(buffer, SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();
            var styles = workbookPart.AddNewPart<WorkbookStylesPart>();
            styles.Stylesheet = MoneyStylesheet();

            var data = new SheetData();
            uint rowIndex = 1;
            data.Append(TextRow(rowIndex++, sheet.ColumnsAr));
            foreach (var cells in sheet.Rows)
            {
                var row = new Row { RowIndex = rowIndex };
                for (var column = 0; column < cells.Count; column++)
                {
                    row.Append(ToCell(cells[column], Reference(column, rowIndex)));
                }

                data.Append(row);
                rowIndex++;
            }

            if (sheet.NotesAr.Count > 0)
            {
                rowIndex++;
                foreach (var note in sheet.NotesAr)
                {
                    data.Append(TextRow(rowIndex++, new[] { note }));
                }
            }

            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = new Worksheet(
                new SheetViews(new SheetView { RightToLeft = true, WorkbookViewId = 0U }),
                data);

            var sheets = workbookPart.Workbook.AppendChild(new Sheets());
            sheets.Append(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1U,
                Name = SheetName(sheet.TitleAr),
            });
        }

        buffer.Position = 0;
        buffer.CopyTo(destination);
    }

    private static Row TextRow(uint rowIndex, IReadOnlyList<string> texts)
    {
        var row = new Row { RowIndex = rowIndex };
        for (var column = 0; column < texts.Count; column++)
        {
            row.Append(TextCell(texts[column], Reference(column, rowIndex)));
        }

        return row;
    }

    private static Cell ToCell(ExportCell cell, string reference) => cell.Kind switch
    {
        ExportCellKind.Count => new Cell
        {
            CellReference = reference,
            DataType = CellValues.Number,
            CellValue = new CellValue(cell.ToPlainText()),
        },
        ExportCellKind.MoneyMilli => new Cell
        {
            CellReference = reference,
            DataType = CellValues.Number,
            StyleIndex = MoneyStyle,
            CellValue = new CellValue(cell.ToPlainText()),
        },
        _ => TextCell(cell.ToPlainText(), reference),
    };

    private static Cell TextCell(string text, string reference) => new()
    {
        CellReference = reference,
        DataType = CellValues.InlineString,
        InlineString = new InlineString(new SheetText(text) { Space = SpaceProcessingModeValues.Preserve }),
    };

    /// <summary>A1-style reference of a zero-based column on a one-based row.</summary>
    private static string Reference(int column, uint row)
    {
        var letters = string.Empty;
        for (var n = column + 1; n > 0; n = (n - 1) / 26)
        {
            letters = (char)('A' + ((n - 1) % 26)) + letters;
        }

        return letters + row;
    }

    /// <summary>The title as a worksheet name: at most 31 characters, none of <c>[]:*?/\</c>.</summary>
    private static string SheetName(string title)
    {
        var name = new string(title.Select(c => "[]:*?/\\".Contains(c) ? '-' : c).ToArray()).Trim('\'', ' ');
        if (name.Length > 31)
        {
            name = name[..31];
        }

        return name.Length == 0 ? "Sheet1" : name;
    }

    /// <summary>The default cell style, then one that shows three fractional digits.</summary>
    private static Stylesheet MoneyStylesheet() => new(
        new NumberingFormats(new NumberingFormat { NumberFormatId = 164U, FormatCode = "0.000" }) { Count = 1U },
        new Fonts(new Font()) { Count = 1U },
        new Fills(
            new Fill(new PatternFill { PatternType = PatternValues.None }),
            new Fill(new PatternFill { PatternType = PatternValues.Gray125 })) { Count = 2U },
        new Borders(new Border()) { Count = 1U },
        new CellFormats(
            new CellFormat(),
            new CellFormat { NumberFormatId = 164U, ApplyNumberFormat = true }) { Count = 2U });
}
