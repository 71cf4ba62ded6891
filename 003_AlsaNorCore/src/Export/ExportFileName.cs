using System.Globalization;

namespace AlsaNor.Core.Export;

/// <summary>The file name offered for an exported sheet: its title and the local time of the export.</summary>
public static class ExportFileName
{
    // Characters no Windows file name may hold; the same set is used on every host so a name
    // suggested in a browser also saves on the desktop.
    private const string Forbidden = "\\/:*?\"<>|";

    /// <summary>
    /// <c>title yyyy-MM-dd HH-mm</c> plus <paramref name="extension"/>, with characters a file name
    /// cannot hold replaced by a dash.
    /// </summary>
    public static string For(string title, DateTimeOffset localTime, string extension)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(extension);
        var cleaned = new string(title
            .Select(c => char.IsControl(c) || Forbidden.Contains(c) ? '-' : c)
            .ToArray()).Trim(' ', '.');
        var stamp = localTime.ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture);
        return (cleaned.Length == 0 ? stamp : cleaned + " " + stamp) + extension;
    }
}
