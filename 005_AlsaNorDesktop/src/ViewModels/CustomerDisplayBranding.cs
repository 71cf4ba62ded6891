using AlsaNor.Data.Sales;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Reads the pharmacy name from the same <see cref="SaleReceiptComposer"/> the receipt reads, so the
/// displayed name agrees with the printed one.
/// </summary>
public sealed class CustomerDisplayBranding : ICustomerDisplayBranding
{
    private readonly SaleReceiptComposer _receipts;

    public CustomerDisplayBranding(SaleReceiptComposer receipts)
    {
        // Fails at construction so the display cannot start without the composer the receipt also
        // uses.
        ArgumentNullException.ThrowIfNull(receipts);
        _receipts = receipts;
    }

    /// <summary>
    /// Branding is read fresh on every call, so a changed pharmacy name shows up on the next read
    /// without restarting.
    /// </summary>
    public async Task<string> ReadPharmacyNameArAsync(CancellationToken cancellationToken = default) =>
        (await _receipts.ReadBrandingAsync(cancellationToken).ConfigureAwait(false)).PharmacyNameArabic;
}
