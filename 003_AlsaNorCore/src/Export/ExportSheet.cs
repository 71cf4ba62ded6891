namespace AlsaNor.Core.Export;

/// <summary>
/// One grid ready to export or print: an Arabic title, its column headers, its rows of
/// <see cref="ExportCell"/>s and any notes shown under the grid.
/// </summary>
public sealed class ExportSheet
{
    private readonly List<IReadOnlyList<ExportCell>> _rows = new();

    /// <summary>Starts an empty sheet with its title and column headers.</summary>
    public ExportSheet(string titleAr, params string[] columnsAr)
    {
        ArgumentNullException.ThrowIfNull(titleAr);
        ArgumentNullException.ThrowIfNull(columnsAr);
        TitleAr = titleAr;
        ColumnsAr = columnsAr;
    }

    /// <summary>The sheet's title, in Arabic.</summary>
    public string TitleAr { get; }

    /// <summary>The column headers, in Arabic.</summary>
    public IReadOnlyList<string> ColumnsAr { get; }

    /// <summary>The rows, in the order they were added.</summary>
    public IReadOnlyList<IReadOnlyList<ExportCell>> Rows => _rows;

    /// <summary>Notes written under the grid, in Arabic.</summary>
    public List<string> NotesAr { get; } = new();

    /// <summary>Adds one row.</summary>
    public void Add(params ExportCell[] cells)
    {
        ArgumentNullException.ThrowIfNull(cells);
        _rows.Add(cells);
    }
}
