using AlsaNor.Data.Sales;

namespace AlsaNor.Desktop.Composition;

/// <summary>
/// What the shell frame is branded with: the pharmacy's own name and its logo.
/// </summary>
public interface IShellBranding
{
    /// <summary>
    /// The branding the frame carries.
    /// </summary>
    Task<ReceiptBranding> ReadBrandingAsync(CancellationToken cancellationToken = default);
}
