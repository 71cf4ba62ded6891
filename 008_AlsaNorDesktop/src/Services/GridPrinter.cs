using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using AlsaNor.Core.Export;

namespace AlsaNor.Desktop.Services;

/// <summary>
/// Prints a <see cref="ExportSheet"/> on a Windows printer the user picks, as a right-to-left
/// table: the title, the column headers, one row per sheet row and the notes under it.
/// </summary>
public sealed class GridPrinter : IGridPrinter
{
    /// <summary>False when the user closed the print dialog without printing.</summary>
    public bool Print(ExportSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        var document = Build(sheet);
        // The page size comes from the chosen printer, so the table wraps to its printable width.
        document.PageWidth = dialog.PrintableAreaWidth;
        document.PageHeight = dialog.PrintableAreaHeight;
        document.ColumnWidth = dialog.PrintableAreaWidth;
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, sheet.TitleAr);
        return true;
    }

    private static FlowDocument Build(ExportSheet sheet)
    {
        var document = new FlowDocument
        {
            FlowDirection = FlowDirection.RightToLeft,
            FontFamily = new FontFamily("Tajawal, Segoe UI"),
            FontSize = 12,
            PagePadding = new Thickness(40),
        };
        document.Blocks.Add(new Paragraph(new Run(sheet.TitleAr)) { FontSize = 18, FontWeight = FontWeights.Bold });

        var table = new Table { CellSpacing = 0, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.5) };
        foreach (var _ in sheet.ColumnsAr)
        {
            table.Columns.Add(new TableColumn());
        }

        var group = new TableRowGroup();
        var header = new TableRow { Background = Brushes.Gainsboro, FontWeight = FontWeights.Bold };
        foreach (var column in sheet.ColumnsAr)
        {
            header.Cells.Add(Cell(column));
        }

        group.Rows.Add(header);
        foreach (var row in sheet.Rows)
        {
            var tableRow = new TableRow();
            // Cells are written in row order, as the browser printer does; a short row has fewer cells.
            foreach (var cell in row)
            {
                tableRow.Cells.Add(Cell(cell.ToPlainText()));
            }

            group.Rows.Add(tableRow);
        }

        table.RowGroups.Add(group);
        document.Blocks.Add(table);

        foreach (var note in sheet.NotesAr)
        {
            document.Blocks.Add(new Paragraph(new Run(note)) { FontSize = 11 });
        }

        return document;
    }

    private static TableCell Cell(string text) =>
        new(new Paragraph(new Run(text)))
        {
            BorderBrush = Brushes.DarkGray,
            BorderThickness = new Thickness(0.5),
            Padding = new Thickness(4, 2, 4, 2),
        };
}
