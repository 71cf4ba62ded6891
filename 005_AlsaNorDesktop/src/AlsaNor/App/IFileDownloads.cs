using System.Threading.Tasks;

namespace AlsaNor.App;

/// <summary>
/// Offers downloadable bytes to whoever is driving the app; each host decides how
/// the file is handed over.
/// </summary>
public interface IFileDownloads
{
    /// <summary>
    /// Offers <paramref name="content"/> under <paramref name="suggestedFileName"/>.
    /// </summary>
    Task SaveAsync(string suggestedFileName, string contentType, byte[] content);
}
