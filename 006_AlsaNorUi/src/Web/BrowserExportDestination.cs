using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AlsaNor.App;
using AlsaNor.Desktop.Services;

namespace AlsaNor.Ui.Web;

/// <summary>
/// Export destination for the browser host: an export is written to a temp
/// file, read back, deleted and handed to <see cref="IFileDownloads"/> as a
/// download.
/// </summary>
public sealed class BrowserExportDestination : IExportDestination, IExportDelivery
{
    private readonly IFileDownloads downloads;

    public BrowserExportDestination(IFileDownloads downloads) => this.downloads = downloads;

    public string AskWhereToSave(string suggestedFileName)
    {
        var temp = Path.Combine(Path.GetTempPath(), "care-exports");
        Directory.CreateDirectory(temp);
        // A random name in a shared temp folder keeps concurrent exports from colliding; only the
        // extension of the suggested name is kept.
        return Path.Combine(temp, Guid.NewGuid().ToString("N") + Path.GetExtension(suggestedFileName));
    }

    public async Task DeliverAsync(string path, string suggestedFileName, CancellationToken cancellationToken)
    {
        // The file is read completely before it is deleted, so the download does not depend on the
        // temp file.
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(true);

        try
        {
            // A failed delete is ignored so the download still goes ahead; the temp file may then
            // stay behind.
            File.Delete(path);
        }
        catch (IOException)
        {
        }

        // The content type is always the spreadsheet type, whatever the file's extension.
        await downloads.SaveAsync(
            suggestedFileName,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            bytes);
    }
}
