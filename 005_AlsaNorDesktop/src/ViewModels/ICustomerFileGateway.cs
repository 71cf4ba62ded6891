namespace AlsaNor.Desktop.ViewModels;

using AlsaNor.Core;
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;

/// <summary>
/// Reads and edits one customer's general file (§6 H8 — <c>CustomerFileReader</c>,
/// <c>CustomerStore.SetWholesaleAsync</c>): everything the pharmacist knows about one person at a time,
/// and the onboarding write the rest of the screen can't make. (UX audit two-UI-tree screen contract:
/// this gateway is the only thing the screen talks to.)
/// </summary>
public interface ICustomerFileGateway
{
    /// <summary>
    /// One customer's aggregate file, keyed by id.
    /// </summary>
    Task<CustomerFile> ReadAsync(Guid customerId, CancellationToken cancellationToken = default);

    /// <summary>"عرض أكثر" beyond the newest few sales, in pages of <paramref name="limit"/>, most-recent first.</summary>
    Task<IReadOnlyList<CustomerPurchaseRow>> ReadPurchasesAsync(
        Guid customerId, int limit, CancellationToken cancellationToken = default);

    /// <summary>Sets the customer's wholesale posture (price level wholesale-or-default, no limits — never gated by credit settings).</summary>
    Task SetWholesaleAsync(Guid customerId, bool isWholesale, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>Saves the file's standing allergy note; trimmed, blank stores SQL NULL (the same "none recorded"). max_length 500 (§1.2; ADR 0045).</summary>
    Task SetAllergiesNoteAsync(Guid customerId, string? allergiesNote, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>The inline name/phone search the picker and the file's list both feed from — reused, never duplicated.</summary>
    Task<IReadOnlyList<CustomerListing>> SearchAsync(string? query, int limit, CancellationToken cancellationToken = default);

    /// <summary>Creates a customer (Arabic name required; phone optional and bypasses the duplicate check if blank) — the "+ كيف جديد" path (§1.3).</summary>
    Task<Guid> CreateAsync(string nameAr, string? phone, bool isCreditAllowed, long? creditLimitMinor, CancellationToken cancellationToken = default);
}
