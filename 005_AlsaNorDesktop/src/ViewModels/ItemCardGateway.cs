/*
 * Gives the item card screen its catalogue reads and writes by forwarding each call, unchanged, to
 * one of five injected stores or readers, and adds no logic or caching of its own. Only
 * ReadCatalogueAsync does more, combining three list reads into one tuple. The fields are set once
 * in the constructor and never reassigned, so every call reaches the same instances.
 */
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Settings;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// قائمة الأصناف's behind-the-glass seam (DRUG-010): the catalogue writes and reads
/// the item card needs, forwarded so the screen cannot run a query the store does
/// not own (OP-MAINT).
/// </summary>
public sealed class ItemCardGateway : IItemCardGateway
{
    /// <summary>
    /// Backs item create, update, read-for-edit and search; the acting user id passes through
    /// untouched.
    /// </summary>
    private readonly ItemStore _items;
    /// <summary>
    /// Serves both the cash rounding step and the three choice lists read by ReadCatalogueAsync.
    /// </summary>
    private readonly ItemCatalogueReader _catalogue;
    private readonly ItemCategoryStore _categories;
    private readonly ManufacturerStore _manufacturers;
    /// <summary>
    /// Used only by ReadApprovalThresholdsAsync.
    /// </summary>
    private readonly ApprovalThresholdReader _thresholds;

    /// <summary>
    /// Any null dependency throws ArgumentNullException here, so a wiring slip shows up when the
    /// object is built rather than at the first forwarded call.
    /// </summary>
    public ItemCardGateway(
        ItemStore items, ItemCatalogueReader catalogue, ItemCategoryStore categories,
        ManufacturerStore manufacturers, ApprovalThresholdReader thresholds)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(manufacturers);
        ArgumentNullException.ThrowIfNull(thresholds);
        _items = items;
        _catalogue = catalogue;
        _categories = categories;
        _manufacturers = manufacturers;
        _thresholds = thresholds;
    }

    /// <inheritdoc/>
    public Task<ApprovalThresholds> ReadApprovalThresholdsAsync(
        CancellationToken cancellationToken = default)
        => _thresholds.ReadAsync(cancellationToken);

    /// <inheritdoc/>
    public Task<long> ReadCashRoundingStepMilliAsync(CancellationToken cancellationToken = default)
        => _catalogue.ReadCashRoundingStepMilliAsync(cancellationToken);

    /// <inheritdoc/>
    public Task<Guid> CreateAsync(NewItem item, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _items.CreateAsync(item, actingAppUserId, cancellationToken);

    /// <inheritdoc/>
    public Task UpdateAsync(Guid itemId, NewItem item, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _items.UpdateAsync(itemId, item, actingAppUserId, cancellationToken);

    /// <inheritdoc/>
    public Task<ItemEditCard?> ReadForEditAsync(Guid itemId, CancellationToken cancellationToken = default)
        => _items.ReadForEditAsync(itemId, cancellationToken);

    /// <inheritdoc/>
    public Task<IReadOnlyList<ItemCard>> SearchAsync(
        string? query, int limit, CancellationToken cancellationToken = default)
        => _items.SearchAsync(query, limit, cancellationToken);

    /// <inheritdoc/>
    public async Task<(IReadOnlyList<CatalogueChoice> Categories, IReadOnlyList<CatalogueChoice> Manufacturers,
        IReadOnlyList<CatalogueChoice> DosageForms)> ReadCatalogueAsync(
        CancellationToken cancellationToken = default)
    {
        // Sequential, not WhenAll: concurrent awaits on one connection throw (ADR-0008).
        var categories = await _catalogue.ListCategoriesAsync(cancellationToken).ConfigureAwait(false);
        // Starts only after the categories read has finished, and the dosage forms read only after
        // this one.
        var manufacturers = await _catalogue.ListManufacturersAsync(cancellationToken).ConfigureAwait(false);
        var dosageForms = await _catalogue.ListDosageFormsAsync(cancellationToken).ConfigureAwait(false);
        // All three lists share one type, so swapping the tuple order here would mislabel the
        // lists without a compile error; the order must match Categories, Manufacturers,
        // DosageForms.
        return (categories, manufacturers, dosageForms);
    }

    /// <inheritdoc/>
    public Task<Guid> CreateManufacturerAsync(
        string nameAr, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _manufacturers.CreateAsync(nameAr, actingAppUserId, cancellationToken);

    /// <inheritdoc/>
    public Task<Guid> CreateCategoryAsync(
        string nameAr, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _categories.CreateAsync(nameAr, actingAppUserId, cancellationToken);
}
