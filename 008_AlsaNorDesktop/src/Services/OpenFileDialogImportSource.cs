using Microsoft.Win32;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Desktop.Services;

/// <summary>
/// The price-list import source over <see cref="OpenFileDialog"/> — the interaction seam that keeps
/// the import view model testable. <c>Multiselect</c> stays off: an admin imports one file at a time.
/// </summary>
public sealed class OpenFileDialogImportSource : IImportFileSource
{
    /// <summary>
    /// Returns the chosen path, or null when the administrator cancels; the import view model
    /// treats null as "nothing to import".
    /// </summary>
    public string? AskWhichFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "قوائم الأسعار (*.xlsx;*.csv)|*.xlsx;*.csv|كل الملفات (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };
        // ShowDialog returns a nullable bool, so comparing with true treats both false and null as
        // a cancel.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Opens <paramref name="path"/>, the file the administrator chose in the import dialog, for reading.
    /// </summary>
    /// <remarks>
    /// The file is opened read-only while still letting other programs read, write or delete it, so a
    /// spreadsheet that is still open elsewhere can be imported.
    /// </remarks>
    public Stream Open(string path)
    {
        // An empty or whitespace path throws here, before the file system is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }
}
