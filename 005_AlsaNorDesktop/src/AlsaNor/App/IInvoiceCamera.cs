namespace AlsaNor.App;

/// <summary>
/// Takes a still of a scanned supplier invoice.
/// </summary>
public interface IInvoiceCamera
{
    /// <summary>
    /// Saves the frame to a file in <paramref name="intoFolder"/> and returns its name,
    /// or an empty string when there is no frame to save.
    /// </summary>
    string Capture(string intoFolder);
}
