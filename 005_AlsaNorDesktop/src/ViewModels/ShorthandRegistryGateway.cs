/*
 * Forwards shorthand reads to the reader's ReadThisBranchAsync, and create, edit and retire calls
 * to the store. Each call passes its arguments, the acting login and the cancellation token
 * through unchanged, and returns the data layer's task as it is, with no checks or caching in
 * between.
 */
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlsaNor.Data.Prescriptions;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Passes shorthand reads and writes straight to the branch's data layer, under the
/// acting login the caller supplies.
/// </summary>
public sealed class ShorthandRegistryGateway : IShorthandRegistryGateway
{
    /// <summary>
    /// Only ReadAsync uses the reader; all three writes go through _shorthand, so each side can be
    /// supplied on its own.
    /// </summary>
    private readonly ShorthandReader _reader;
    private readonly ShorthandStore _shorthand;

    public ShorthandRegistryGateway(ShorthandReader reader, ShorthandStore shorthand)
    {
        // A missing dependency fails here with ArgumentNullException, not later at the first read
        // or write.
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(shorthand);
        _reader = reader;
        _shorthand = shorthand;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<ShorthandRow>> ReadAsync(CancellationToken cancellationToken = default)
        => _reader.ReadThisBranchAsync(cancellationToken);

    /// <inheritdoc />
    public Task<Guid> CreateAsync(
        string code, string expansionAr, Guid? itemId, long? qtyBase, string? notes,
        Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _shorthand.CreateAsync(code, expansionAr, itemId, qtyBase, notes, actingAppUserId, cancellationToken);

    /// <inheritdoc />
    public Task<bool> EditAsync(
        Guid shorthandId, string expansionAr, Guid? itemId, long? qtyBase, string? notes,
        Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _shorthand.EditAsync(shorthandId, expansionAr, itemId, qtyBase, notes, actingAppUserId, cancellationToken);

    /// <inheritdoc />
    public Task<bool> RetireAsync(Guid shorthandId, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _shorthand.RetireAsync(shorthandId, actingAppUserId, cancellationToken);
}
