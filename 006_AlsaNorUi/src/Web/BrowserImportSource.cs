using System.IO;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Ui.Web;

/// <summary>
/// The file offered for the next import; it is handed out once and then
/// forgotten.
/// </summary>
public sealed class BrowserImportSource : IImportFileSource
{
    private string? _next;

    /// <summary>
    /// A new offer replaces any earlier one that has not yet been taken.
    /// </summary>
    public void Offer(string path) => _next = path;

    public string? AskWhichFile()
    {
        // Taking the path clears it, so a second ask returns null until another file is offered.
        string? p = _next;
        _next = null;
        return p;
    }

    public Stream Open(string path) => File.OpenRead(path);
}
