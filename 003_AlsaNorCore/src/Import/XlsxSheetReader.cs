namespace AlsaNor.Core.Import;

using System.IO.Compression;
using System.Text;
using System.Xml;

/// <summary>
/// Reads an Office Open XML workbook's first worksheet into an <see cref="ImportSheet"/>,
/// **without** a spreadsheet engine.
///
/// An `.xlsx` is a zip, so the format is read as what it is: a cell's `r` attribute is its column,
/// a `t="s"` value is an index into the workbook's shared strings, and every other value is the
/// text itself. The first non-blank row is the header; blank rows after it are dropped.
/// </summary>
public static class XlsxSheetReader
{
    public static ImportSheet Read(Stream source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // leaveOpen keeps the caller's stream usable; the caller owns and disposes it.
        using var zip = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
        // Shared strings are read first because cell values refer to them by index while the sheet
        // is streamed.
        var shared = ReadSharedStrings(zip);
        var part = FirstSheet(zip) ?? throw new InvalidDataException("This .xlsx holds no worksheet part (xl/worksheets/sheet*.xml).");
        var grid = new List<IReadOnlyList<string>>();
        using (var stream = part.Open())
        using (var reader = XmlReader.Create(stream, new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Prohibit }))
        {
            List<string>? current = null;
            var reference = string.Empty;
            var kind = string.Empty;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "row")
                {
                    current = new List<string>();
                    // A self-closed row never gets an end element, so it is added here or it would
                    // be lost.
                    if (reader.IsEmptyElement)
                    {
                        grid.Add(current);
                        current = null;
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "row" && current is not null)
                {
                    grid.Add(current);
                    current = null;
                }
                else if (current is not null)
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "c")
                    {
                        reference = reader.GetAttribute("r") ?? string.Empty;
                        kind = reader.GetAttribute("t") ?? string.Empty;
                        if (reader.IsEmptyElement)
                        {
                            // An empty cell still reserves its column so later cells keep their
                            // positions.
                            Place(current, ColumnIndex(reference), string.Empty);
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.Element && (reader.LocalName == "v" || reader.LocalName == "t"))
                    {
                        var asValue = reader.LocalName == "v";
                        var content = reader.ReadElementContentAsString();
                        // The kind stays from the enclosing cell, so it must be read before its
                        // value.
                        var resolved = kind == "s" && asValue ? Resolve(shared, content) : content;
                        Place(current, ColumnIndex(reference), resolved);
                    }
                }
            }
        }
        // A header that is not on the first row belongs to the first row that is not blank.
        var start = 0;
        // Blank rows ahead of the header are skipped, and a sheet of blank rows alone yields an
        // empty sheet.
        while (start < grid.Count && IsBlank(grid[start]))
        {
            start++;
        }
        if (start >= grid.Count)
        {
            return ImportSheet.Empty;
        }
        var body = new List<IReadOnlyList<string>>();
        for (var i = start + 1; i < grid.Count; i++)
        {
            if (!IsBlank(grid[i]))
            {
                body.Add(grid[i]);
            }
        }
        return new ImportSheet(grid[start], body);
    }

    /// <summary>`AA12` to the 0-based column `26`. `-1` when the reference does not start with a column letter.</summary>
    public static int ColumnIndex(string cellReference)
    {
        if (string.IsNullOrEmpty(cellReference))
        {
            return -1;
        }
        var letters = 0;
        var used = 0;
        foreach (var c in cellReference)
        {
            if (c is >= 'A' and <= 'Z')
            {
                // Letters count in bijective base 26: AA is 1x26+1 = 27, minus one gives column
                // 26.
                letters = letters * 26 + (c - 'A' + 1);
                used++;
            }
            else if (c is >= 'a' and <= 'z')
            {
                letters = letters * 26 + (c - 'a' + 1);
                used++;
            }
            else
            {
                // Reading stops at the first non-letter, so the row digits are never included.
                break;
            }
        }
        return used == 0 ? -1 : letters - 1;
    }

    private static void Place(List<string> row, int column, string value)
    {
        if (column < 0)
        {
            // A cell without a usable reference is appended after the last one.
            row.Add(value);
            return;
        }
        // Missing columns before this one are padded with empty cells.
        while (row.Count <= column)
        {
            row.Add(string.Empty);
        }
        // The reader trims — a trailing space in one header must not cost a column.
        row[column] = value.Trim();
    }

    /// <summary>
    /// `t="s"` values are an index into the workbook's own string table. A value that is not a whole
    /// number, or names an entry that is not there, is returned as written rather than thrown.
    /// </summary>
    private static string Resolve(IReadOnlyList<string> shared, string raw) =>
        int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var index) && index >= 0 && index < shared.Count
            ? shared[index]
            : raw;

    private static bool IsBlank(IReadOnlyList<string> row)
    {
        foreach (var cell in row)
        {
            if (!string.IsNullOrWhiteSpace(cell))
            {
                return false;
            }
        }
        return true;
    }

    private static ZipArchiveEntry? FirstSheet(ZipArchive zip)
    {
        // The worksheet part whose name sorts first, by ordinal comparison.
        ZipArchiveEntry? first = null;
        foreach (var entry in zip.Entries)
        {
            // Only top-level sheet parts by name are considered; with ordinal order "sheet10.xml"
            // sorts before "sheet2.xml".
            if (entry.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase)
                && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                && (first is null || string.CompareOrdinal(entry.FullName, first.FullName) < 0))
            {
                first = entry;
            }
        }
        return first;
    }

    private static IReadOnlyList<string> ReadSharedStrings(ZipArchive zip)
    {
        var entry = zip.GetEntry("xl/sharedStrings.xml");
        if (entry is null)
        {
            return [];
        }
        var strings = new List<string>();
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Prohibit });
        var current = new StringBuilder();
        var open = false;
        // Inside a phonetic run the `t` text is a reading aid, not part of the string.
        var phonetic = false;
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "si")
            {
                current.Clear();
                open = true;
                // A self-closed string entry still takes its index, so later indices stay aligned.
                if (reader.IsEmptyElement)
                {
                    strings.Add(string.Empty);
                    open = false;
                }
            }
            else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "si")
            {
                strings.Add(current.ToString());
                open = false;
            }
            else if (open && reader.NodeType == XmlNodeType.Element && reader.LocalName == "rPh")
            {
                phonetic = !reader.IsEmptyElement;
            }
            else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "rPh")
            {
                phonetic = false;
            }
            // A plain string's `t` and each rich run's `t` together make up what this string says.
            else if (open && !phonetic && reader.NodeType == XmlNodeType.Element && reader.LocalName == "t")
            {
                current.Append(reader.ReadElementContentAsString());
                // Reading the content can leave the reader on a phonetic run, which the loop's
                // next Read would step into.
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "rPh" && !reader.IsEmptyElement)
                {
                    phonetic = true;
                }
                // Reading the content can leave the reader on the closing si, which the loop's
                // next Read would step past, so the entry is closed here.
                if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "si")
                {
                    strings.Add(current.ToString());
                    open = false;
                }
            }
        }
        return strings;
    }
}
