/*
 * Serves the catalogue CSV files from one folder, by default Catalogue under the application's
 * base directory. FileNames lists the top-level *.csv names, and ReadText reads one of them back
 * by name from the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Desktop.Services;

public sealed class ShippedCatalogueFiles : IBundledCatalogueSource
{
    public const string FolderName = "Catalogue";

    private readonly string _folder;

    public ShippedCatalogueFiles()
        : this(Path.Combine(AppContext.BaseDirectory, FolderName))
    {
    }

    public ShippedCatalogueFiles(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        _folder = folder;
    }

    /// <summary>
    /// A missing folder gives an empty list rather than an exception. Ordinal sorting puts
    /// uppercase before lowercase, so "B.csv" comes before "a.csv". Only bare file names are
    /// returned.
    /// </summary>
    public IReadOnlyList<string> FileNames()
    {
        if (!Directory.Exists(_folder))
        {
            return Array.Empty<string>();
        }

        var paths = Directory.GetFiles(_folder, "*.csv", SearchOption.TopDirectoryOnly);
        Array.Sort(paths, StringComparer.Ordinal);

        var names = new List<string>(paths.Length);
        foreach (var path in paths)
        {
            names.Add(Path.GetFileName(path));
        }
        return names;
    }

    public string ReadText(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        // Only the last segment of fileName is used, so "x/items.csv" reads items.csv from
        // _folder. A missing file throws from File.ReadAllText.
        return File.ReadAllText(Path.Combine(_folder, Path.GetFileName(fileName)));
    }
}
