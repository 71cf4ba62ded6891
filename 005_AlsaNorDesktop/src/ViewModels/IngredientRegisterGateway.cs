/*
 * Exposes the ingredient register's reads and writes behind one interface by forwarding each call,
 * with the same arguments and the same task, to one of three collaborators. Register, composition
 * and shared-ingredient reads go to the reader, create, attach, detach and retire go to the
 * ingredient store, and item search goes to the item store. No state is held beyond the three
 * references fixed at construction. Nothing is cached, retried or translated, so results and
 * exceptions reach the caller exactly as the underlying call produces them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The ingredient register's gateway over the inventory reader and stores.</summary>
/// <remarks>
/// Thin composition: the reads go through <c>IngredientReader</c>, the writes through
/// <c>IngredientStore</c>, and the item search is <c>ItemStore.SearchAsync</c> verbatim.
/// </remarks>
public sealed class IngredientRegisterGateway : IIngredientRegisterGateway
{
    private readonly IngredientReader _reader;
    private readonly IngredientStore _ingredients;
    private readonly ItemStore _items;

    /// <summary>
    /// Each collaborator is checked for null, so a constructed gateway can always forward every
    /// call.
    /// </summary>
    public IngredientRegisterGateway(IngredientReader reader, IngredientStore ingredients, ItemStore items)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(ingredients);
        ArgumentNullException.ThrowIfNull(items);
        _reader = reader;
        _ingredients = ingredients;
        _items = items;
    }

    /// <summary>
    /// The query, null included, reaches the reader unchanged; the view model passes its search
    /// text as typed.
    /// </summary>
    public Task<IReadOnlyList<IngredientRow>> ReadRegisterAsync(string? query = null,
        CancellationToken cancellationToken = default) => _reader.ReadRegisterAsync(query, cancellationToken);

    public Task<IReadOnlyList<CompositionRow>> ReadCompositionAsync(Guid itemId,
        CancellationToken cancellationToken = default) => _reader.ReadCompositionAsync(itemId, cancellationToken);

    /// <summary>
    /// The view model passes Guid.Empty as excludeItemId when no item is selected.
    /// </summary>
    public Task<IReadOnlyList<SharesIngredientRow>> ReadSharesAsync(Guid ingredientId, Guid excludeItemId,
        CancellationToken cancellationToken = default) => _reader.ReadSharesAsync(ingredientId, excludeItemId, cancellationToken);

    /// <summary>
    /// The caller supplies the limit; the register view model passes its SearchLimit of 20.
    /// </summary>
    public Task<IReadOnlyList<ItemCard>> SearchItemsAsync(string query, int limit,
        CancellationToken cancellationToken = default) => _items.SearchAsync(query, limit, cancellationToken);

    public Task<Guid> CreateAsync(string nameEn, string nameAr, Guid actingAppUserId,
        CancellationToken cancellationToken = default) =>
        _ingredients.CreateAsync(nameEn, nameAr, actingAppUserId, cancellationToken);

    public Task AttachAsync(Guid itemId, Guid ingredientId, long strengthScaled, string strengthUnit,
        bool isPrimary, Guid actingAppUserId, CancellationToken cancellationToken = default) =>
        _ingredients.AttachAsync(itemId, ingredientId, strengthScaled, strengthUnit, isPrimary,
            actingAppUserId, cancellationToken);

    public Task<bool> DetachAsync(Guid itemIngredientId, Guid actingAppUserId,
        CancellationToken cancellationToken = default) =>
        _ingredients.DetachAsync(itemIngredientId, actingAppUserId, cancellationToken);

    /// <summary>
    /// The returned bool is not interpreted here; the view model treats false as a refused
    /// retirement.
    /// </summary>
    public Task<bool> RetireAsync(Guid ingredientId, Guid actingAppUserId,
        CancellationToken cancellationToken = default) =>
        _ingredients.RetireAsync(ingredientId, actingAppUserId, cancellationToken);
}
