using AlsaNor.Desktop.Services;

namespace AlsaNor.App;

/// <summary>
/// The web tier's printing channel: each print request is raised through
/// <see cref="Requested"/> for the page to handle.
/// </summary>
public sealed class BrowserPrintChannel
{
    /// <summary>
    /// The page subscribes here; with no subscriber a print request is dropped without error.
    /// </summary>
    public event EventHandler<PrintRequest>? Requested;

    public void Print(PrintRequest request)
    {
        // Rejecting null here keeps handlers from ever receiving a null payload.
        ArgumentNullException.ThrowIfNull(request);
        Requested?.Invoke(this, request);
    }
}
