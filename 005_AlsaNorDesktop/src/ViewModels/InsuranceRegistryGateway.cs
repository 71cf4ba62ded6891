using AlsaNor.Data.Sales;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Binds <see cref="IInsuranceRegistryGateway"/> to the store and reader that already exist.
///
/// <para>
/// Both are injected; this holds the references and <strong>opens nothing itself</strong>.
/// </para>
///
/// <para>
/// The reader is handed straight through, and this stays a thin translation: no second query,
/// no derived value with its own definition.
/// </para>
///
/// <para>
/// No fallback. If the list cannot be read the failure reaches the view model, which says so.
/// </para>
/// </summary>
public sealed class InsuranceRegistryGateway : IInsuranceRegistryGateway
{
    /// <summary>
    /// Each method forwards straight to one of these two. Cancellation tokens and exceptions pass
    /// through unchanged, so failures reach the view model as thrown.
    /// </summary>
    private readonly InsuranceCompanyReader _reader;
    private readonly InsuranceCompanyStore _companies;

    public InsuranceRegistryGateway(InsuranceCompanyReader reader, InsuranceCompanyStore companies)
    {
        // Fails at construction rather than at the first call that reaches a missing dependency.
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(companies);
        _reader = reader;
        _companies = companies;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<InsurerRow>> ReadAsync(CancellationToken cancellationToken = default)
        => _reader.ReadAsync(cancellationToken);

    /// <inheritdoc />
    public Task<Guid> CreateAsync(
        string nameAr, string nameEn, string contact, long claimTermsDays,
        Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _companies.CreateAsync(nameAr, nameEn, contact, claimTermsDays, actingAppUserId, cancellationToken);

    /// <inheritdoc />
    public Task<bool> SetActiveAsync(
        Guid companyId, bool active, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _companies.SetActiveAsync(companyId, active, actingAppUserId, cancellationToken);
}
