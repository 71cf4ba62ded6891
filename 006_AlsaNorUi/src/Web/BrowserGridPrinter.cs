/*
 * Builds a right-to-left HTML table from an export sheet: title heading, a header row of column
 * names, one row per data row, then notes as paragraphs. The markup goes to the browser print
 * channel that receipts also use. Every text value is HTML-encoded, so markup inside the data
 * prints as literal text.
 */
using System;
using System.Net;
using System.Text;
using AlsaNor.App;
using AlsaNor.Core.Export;
using AlsaNor.Desktop.Services;

namespace AlsaNor.Ui.Web;

/// <summary>
/// Prints a <see cref="ExportSheet"/> through the same print channel receipts
/// use, as an HTML table rather than an image.
/// </summary>
public sealed class BrowserGridPrinter : IGridPrinter
{
    private readonly BrowserPrintChannel channel;

    public BrowserGridPrinter(BrowserPrintChannel channel) => this.channel = channel;

    public bool Print(ExportSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        var html = new StringBuilder();
        html.Append("<div dir=\"rtl\" style=\"font-family:Tajawal,Inter,sans-serif;color:#000\">");
        html.Append("<h2 style=\"margin:0 0 12px\">")
            .Append(WebUtility.HtmlEncode(sheet.TitleAr))
            .Append("</h2>");

        html.Append("<table style=\"width:100%;border-collapse:collapse;font-size:12px\"><thead><tr>");

        foreach (var column in sheet.ColumnsAr)
        {
            // Under the enclosing dir="rtl", text-align:start aligns headers to the right edge.
            html.Append("<th style=\"border:1px solid #999;padding:4px 6px;text-align:start;background:#eee\">")
                .Append(WebUtility.HtmlEncode(column))
                .Append("</th>");
        }

        html.Append("</tr></thead><tbody>");

        foreach (var row in sheet.Rows)
        {
            html.Append("<tr>");

            // Each row emits one cell per value it holds, with no padding or trimming to the
            // column count.
            foreach (var cell in row)
            {
                html.Append("<td style=\"border:1px solid #bbb;padding:4px 6px\">")
                    .Append(WebUtility.HtmlEncode(cell.ToPlainText()))
                    .Append("</td>");
            }

            html.Append("</tr>");
        }

        html.Append("</tbody></table>");

        foreach (var note in sheet.NotesAr)
        {
            html.Append("<p style=\"font-size:11px\">")
                .Append(WebUtility.HtmlEncode(note))
                .Append("</p>");
        }

        html.Append("</div>");

        // Receipts fill the second slot with a base64 PNG and the fourth with 58 or 80; here the
        // image is null and the HTML goes in the third.
        channel.Print(new PrintRequest(sheet.TitleAr, null, html.ToString(), 0));
        // Returns true whenever the channel call returns without throwing.
        return true;
    }
}
