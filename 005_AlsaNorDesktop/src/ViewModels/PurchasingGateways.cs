using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Purchasing;
using AlsaNor.Data.Settings;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The logged-in pharmacy's own identity and its default depot.</summary>
public interface ISettingsGateway
{
    /// <summary>THIS pharmacy's identity as the UI shows it; blank fields surface as the operator's to finish.</summary>
    Task<PharmacyIdentity> ReadIdentityAsync(CancellationToken cancellationToken = default);

    /// <summary>Saves the identity.</summary>
    Task SaveIdentityAsync(PharmacyIdentity identity, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>The pharmacy's operating configuration as the General Settings screen reads it —
    /// one value per configuration key.</summary>
    Task<IReadOnlyDictionary<string, string>> ReadSettingsAsync(CancellationToken cancellationToken = default);

    /// <summary>Saves the operating configuration the UI changed.</summary>
    Task SaveSettingsAsync(IReadOnlyDictionary<string, string> values, Guid actingAppUserId,
        CancellationToken cancellationToken = default);

    /// <summary>Verifies a manager's own stock-PIN — the authorisation read for the approval-
    /// threshold edit.</summary>
    Task<PinVerifyResult> VerifyPinAsync(Guid appUserId, string pin, CancellationToken cancellationToken = default);

    /// <summary>Sets a manager's own stock-PIN.</summary>
    Task SetPinAsync(Guid appUserId, string pin, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>The receipt printer's print-width class, in dots per line.</summary>
    int PrinterDotsPerLine { get; }

    /// <summary>Prints a simple test slip.</summary>
    Task TestPrintAsync(CancellationToken cancellationToken = default);
}
