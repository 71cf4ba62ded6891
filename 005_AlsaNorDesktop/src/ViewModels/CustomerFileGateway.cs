using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Forwards the Customers screen to <see cref="CustomerFileReader"/> / <see cref="CustomerStore"/> (the
/// aggregate file, paged purchases, after-the-fact wholesale + allergy-note edits) and
/// <see cref="CustomerLookupReader"/> / <see cref="CustomerStore"/> (the name/phone picker and the inline
/// new-customer create). The POS search uses <see cref="CustomerSearchGateway"/>, a separate registration,
/// so this gateway has no consumer outside the admin customers screen — see implementation-plan §6 H8a/H8b.
/// Same pass-through shape as <see cref="CashCountGateway"/> / <see cref="DoorPasscodeGateway"/>.
/// </summary>
public sealed class CustomerFileGateway : ICustomerFileGateway
{
    /// <summary>
    /// Aggregate file and paged purchase reads.
    /// </summary>
    private readonly CustomerFileReader _reader;
    /// <summary>
    /// Every write goes through this store: wholesale flag, allergy note and customer create.
    /// </summary>
    private readonly CustomerStore _customers;
    /// <summary>
    /// Backs the name/phone search only.
    /// </summary>
    private readonly CustomerLookupReader _lookup;

    public CustomerFileGateway(CustomerFileReader reader, CustomerStore customers, CustomerLookupReader lookup)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(lookup);
        _reader = reader;
        _customers = customers;
        _lookup = lookup;
    }

    /// <summary>
    /// Every member forwards its arguments unchanged, cancellation token included; nothing is
    /// validated or caught here, so exceptions from the readers and store reach the caller.
    /// </summary>
    public Task<CustomerFile> ReadAsync(Guid customerId, CancellationToken cancellationToken = default)
        => _reader.ReadAsync(customerId, cancellationToken);

    public Task<IReadOnlyList<CustomerPurchaseRow>> ReadPurchasesAsync(
        Guid customerId, int limit, CancellationToken cancellationToken = default)
        => _reader.ReadPurchasesAsync(customerId, limit, cancellationToken);

    /// <summary>
    /// The acting user id is passed through to the store with each edit.
    /// </summary>
    public Task SetWholesaleAsync(Guid customerId, bool isWholesale, Guid actingAppUserId,
        CancellationToken cancellationToken = default)
        => _customers.SetWholesaleAsync(customerId, isWholesale, actingAppUserId, cancellationToken);

    public Task SetAllergiesNoteAsync(Guid customerId, string? allergiesNote, Guid actingAppUserId,
        CancellationToken cancellationToken = default)
        => _customers.SetAllergiesNoteAsync(customerId, allergiesNote, actingAppUserId, cancellationToken);

    public Task<IReadOnlyList<CustomerListing>> SearchAsync(string? query, int limit,
        CancellationToken cancellationToken = default)
        => _lookup.SearchAsync(query, limit, cancellationToken);

    /// <summary>
    /// The interface names the first parameter nameAr; it arrives here as fullName and is forwarded
    /// as is.
    /// </summary>
    public Task<Guid> CreateAsync(string fullName, string? phone, bool isCreditAllowed, long? creditLimitMinor,
        CancellationToken cancellationToken = default)
        => _customers.CreateAsync(fullName, phone, isCreditAllowed, creditLimitMinor, cancellationToken);
}
